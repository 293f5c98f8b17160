namespace NodeNet {
  public class WebServer {
  } // class WebServer

  public class WebSocketConnectArgs : GCallbackArgs {
    public WebSocket Socket;
    public int ErrNo;
  }

  public class WebSocketCloseArgs : GCallbackArgs {
    public WebSocket Socket;
  }

  public class WebSocketServer : SocketServer {

    protected override void OnConnect(SocketConnectArgs a) {
      // Each accepted socket is wrapped in a WebSocket that is given this server.
      new WebSocket(this, a.Socket);
    }

  } // class WebSocketServer

  public class WebSocketIdleArgs : GCallbackArgs {
    public WebSocket Socket;
  }
  
  public class WebSocketDataArgs : GCallbackArgs {
    public int OpCode;
    public int Offset;
    public int Length;
    public byte[] Data;
    public int PayloadLength;
    int consumed;

    public WebSocketDataArgs() {
      consumed = 0;
    }

    // Consume all data
    public void ConsumeAll() {
      Consume(Length);
    }

    // Consume some data - by specific number of bytes
    public void Consume(int nBytes) {
      consumed += nBytes;
      Offset += nBytes;
      Length -= nBytes;
    }

    public int Consumed { get { return consumed; } }

    /// <summary>
    /// The bytes of Data from Offset for Length are decoded.
    /// </summary>
    public string Text { get { return System.Text.Encoding.UTF8.GetString(Data, Offset, Length); } }

  }

} // namespace
