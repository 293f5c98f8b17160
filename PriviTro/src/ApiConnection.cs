using System.Collections.Generic;
using NodeNet;

namespace PriviTro
{
    /// <summary>
    /// A Component app marks every channel it is handed as routed through the cloud.
    /// </summary>
    public enum AppType { Application, Component }

    /// <summary>
    /// One WebSocket to another device or to the cloud relay, carrying many channels. Frames are
    /// single WebSocket messages: T/B (text/binary payload), E (EOF), e (end of command),
    /// N/n (open channel / opened), C (close), P/p (channel ping / pong); numbers are Base62.
    /// </summary>
    public abstract class ApiConnection : EventEmitter
    {
        public static AppType AppType = AppType.Application;

        public ConnectionStatus Status = ConnectionStatus.NotConnected;
        public long ObjectID;
        public string LocalDeviceName;
        public string RemoteUserName;
        protected WebSocket ws;
        protected List<ApiChannel> freeChannels = new List<ApiChannel>();
        public int BytesIn;
        public int BytesOut;

        protected ApiConnection()
        {
            ObjectID = Node.GetObjectID();
            AddSupportedEvents("connection");
            AddSupportedEvents("drain");
        }

        public bool IsConnected
        {
            get { return Status == ConnectionStatus.Online || Status == ConnectionStatus.Connected; }
        }

        public bool IsConnecting
        {
            get { return (int)Status > 100 && (int)Status < 200 && !IsConnected; }
        }

        public bool IsDisconnected
        {
            get { return (int)Status >= 200; }
        }

        public long SocketHandle
        {
            get { return ws == null || ws.Socket == null ? 0 : ws.Socket.Handle; }
        }

        public abstract string LocalUserNameUpper { get; }

        public string RemoteUserNameUpper
        {
            get { return RemoteUserName == null ? null : RemoteUserName.ToUpper(); }
        }

        public void Log(string t)
        {
            Node.Log("con " + ObjectID + ": " + t, "Log");
        }

        public void SetAutoFlush(bool autoFlush)
        {
            if (ws != null && ws.Socket != null)
                ws.SetAutoFlush(autoFlush);
        }

        public void WriteTextFrame(string s)
        {
            if (ws == null || ws.Socket == null)
                return;
            BytesOut += s.Length;
            ws.Write(s);
        }

        public void WriteTextFrame(RefByteBuffer b)
        {
            if (ws == null || ws.Socket == null)
                return;
            BytesOut += b.Length;
            ws.BeginTextFrame(b.Length);
            ws.Write(b.Data, b.Offset, b.Length);
        }

        public void WriteBinaryFrame(RefByteBuffer b)
        {
            if (ws == null || ws.Socket == null)
                return;
            BytesOut += b.Length;
            ws.BeginBinaryFrame(b.Length);
            ws.Write(b.Data, b.Offset, b.Length);
        }

        public bool IsFreeChannel(ApiChannel ch)
        {
            return freeChannels.Contains(ch);
        }

        public abstract void ReleaseChannel(ApiChannel ch);

        public abstract void RemoveChannel(ApiChannel ch);

        public void Ping(ApiChannel ch)
        {
            WriteTextFrame("P" + Base62.ToString(ch.TheirChannelID, 4));
        }

        public void Pong(ApiChannel ch)
        {
            WriteTextFrame("p" + Base62.ToString(ch.TheirChannelID, 4));
        }

        public abstract void Disconnect();
    }
}
