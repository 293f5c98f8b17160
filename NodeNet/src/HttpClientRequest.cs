/*
 * Implements an HTTP/1.1 client request over a plain or SSL socket, reporting progress through
 * emitted events. Bytes written before the socket is connected are held in sendBuffer.
 * BeginRequest sends them after the request line and headers. End() starts the connection when
 * nothing is connected yet. Socket data flows through onData: the status line and headers are
 * parsed first, then body bytes go to a chunked or unchunked decoder, which either raises "data"
 * on the response or gathers them into buffer when BufferContent is set. EmitEnd emits the final
 * "response" and the response's "end", and Execute wraps the whole exchange in a Promise.
 */
using System;
using System.Globalization;
using System.Text;

namespace NodeNet
{
    public class HttpClientRequest : EventEmitter
    {
        public string HostName;
        public int Port;
        public bool UseHttps;
        public string Path;
        public string Method;
        public HttpHeaders Headers;

        /// <summary>
        /// When true, EmitEnd closes the socket right after the response's "end" event. init sets
        /// it to true.
        /// </summary>
        public bool CloseOnEnd;

        /// <summary>
        /// Write reads the stage to choose between queuing bytes in sendBuffer and sending them
        /// straight to the socket. In this class only init sets StageNotConnected.
        /// </summary>
        private static int StageNotConnected = 0;
        private static int StageConnecting = 1;
        private static int StageConnected = 2;
        private int stage;
        /// <summary>
        /// Holds body bytes written before the request head has gone out. BeginRequest sends them
        /// after the head, sets Content-Length from their count unless a header already gives one,
        /// and then clears the buffer.
        /// </summary>
        private ByteBuffer sendBuffer;
        /// <summary>
        /// Kept across Connect calls. When it is non-null, Connect sends the next request on it
        /// instead of opening a new connection.
        /// </summary>
        public Socket socket;

        private bool isChunked;
        /// <summary>
        /// Stays -1 until a Content-Length header is parsed. It is handed to listeners in the
        /// response and progress args.
        /// </summary>
        private int ExpectedLength;
        private int BytesReceived;
        /// <summary>
        /// Its meaning depends on the body framing. Without chunking it counts the body bytes still
        /// due from Content-Length, and -1 means no length was given, so the body ends when the
        /// socket closes. With chunking it counts the bytes left in the current chunk: 0 means the
        /// chunk's data is done and its trailing CRLF is awaited, and -1 means a chunk-size line
        /// comes next.
        /// </summary>
        private int chunkRemaining;
        private bool hasHeaders;
        private HttpClientResponse response;
        /// <summary>
        /// Makes sure the response's "end" is emitted only once per Connect. The socket "close"
        /// handler checks it so it does not end the response twice.
        /// </summary>
        private bool hasHttpClientResponseEmittedEndEvent;
        public bool BufferContent;
        /// <summary>
        /// Created with room for 10000 bytes when the header block ends with BufferContent set. It
        /// collects the whole body for the final "response" event.
        /// </summary>
        private ByteBuffer buffer;
        public int TimeoutInMilliseconds;
        /// <summary>
        /// Set by NoMoreData. Once true, drain events no longer ask for more body through
        /// "needdata".
        /// </summary>
        private bool bNoMoreData;
        /// <summary>
        /// Records whether "response" has gone out in the current Connect. EmitEnd emits a
        /// null-response one when it has not, and DoEmitProgress stops once it is set.
        /// </summary>
        private bool emittedResponse;
        public bool EmitProgress;
        /// <summary>
        /// Reset increments this counter. EmitEnd keeps a snapshot of it to see whether a handler
        /// reset the object while an event was being emitted.
        /// </summary>
        private int nReset;
        public HttpClientRequest()
        {
            init();
        }

        public HttpClientRequest(string url)
        {
            init();
            SetUrl(url);
        }

        public HttpClientRequest(string method, string url)
        {
            init();
            SetUrl(url);
            Method = method;
        }

        /// <summary>
        /// Port -1 means "not chosen yet"; Connect later replaces it with 443 or 80 depending on
        /// UseHttps.
        /// </summary>
        private void init()
        {
            AddSupportedEvents("progress");
            AddSupportedEvents("response");
            AddSupportedEvents("needdata");
            stage = StageNotConnected;
            UseHttps = false;
            CloseOnEnd = true;
            Port = -1;
            Reset();
        }

        private void Log(string t)
        {
            if (socket != null)
                Node.Log("HttpClientRequest(socket=" + socket.Handle.ToString() + "): " + t);
            else
                Node.Log("HttpClientRequest: " + t);
        }

        /// <summary>
        /// Restores the per-request defaults without touching HostName, Port, Path, UseHttps or the
        /// socket. The new response is bound to the current socket, so the same object and
        /// connection can carry another request.
        /// </summary>
        public void Reset()
        {
            nReset++;
            EmitProgress = false;
            ExpectedLength = -1;
            BufferContent = false;
            Method = "GET";
            Headers = new HttpHeaders();
            isChunked = false;
            bNoMoreData = false;
            response = new HttpClientResponse();
            hasHeaders = false;
            response.Socket = socket;
            response.Headers = new HttpHeaders();
        }

        /// <summary>
        /// UseHttps is only switched on here, never off: a non-https URL leaves an earlier true
        /// value in place. Port changes only when the URL names one explicitly.
        /// </summary>
        public void SetUrl(string url)
        {
            Url u = new Url(url);
            if (u.Protocol != null)
            {
                if (u.Protocol.ToLower() == "https")
                    UseHttps = true;
            }
            HostName = u.HostName;

            if (u.Port != -1)
                Port = u.Port;

            Path = u.PathQueryHash(true);
        }

        /// <summary>
        /// Both branches clear the end flags so that each request can emit its own "response" and
        /// "end".
        /// </summary>
        public void Connect()
        {
            emittedResponse = false;
            hasHttpClientResponseEmittedEndEvent = false;
            // An open socket is reused: the new request head is written straight onto it, with no
            // connect step.
            if (socket != null)
            {
                Node.Log("HttpClientRequest.Connect - reuse");
                BeginRequest();
            }
            else
            {
                Node.Log("HttpClientRequest.Connect - connect");
                stage = StageConnecting;

                if (Port == -1)
                {
                    if (UseHttps)
                        Port = 443;
                    else
                        Port = 80;
                }

                response = new HttpClientResponse();
                hasHttpClientResponseEmittedEndEvent = false;
                hasHeaders = false;
                // For HTTPS the SslSocket is given HostName as its ServerName before it connects.
                if (UseHttps)
                {
                    SslSocket s = new SslSocket();
                    s.ServerName = HostName;
                    socket = s;
                }
                else
                {
                    socket = new Socket();
                }
                socket.AllowHalfOpen = true;
                response.Socket = socket;
                response.Headers = new HttpHeaders();

                if (Node.IsDebug)
                    Node.Debug("HttpClientRequest.Connect to " + HostName + ":" + Port.ToString());
                // Every socket listener is registered with this object as the owner. Connect
                // events go to onConnect, data to onData, and drain to onDrain.
                socket.Listen(this,
                    "connect",
                    delegate (object _e)
                    {
                        onConnect((SocketConnectArgs)_e);
                    }
                );
                socket.Listen(this,
                    "data",
                    delegate (object _e)
                    {
                        onData((StreamDataArgs)_e);
                    }
                );
                socket.Listen(this,
                    "drain",
                    onDrain
                );
                socket.Listen(this,
                    "close",
                    delegate (object _e)
                    {
                        // A close after EmitEnd has already run is ignored. Otherwise a close ends
                        // the response, which is how a body with no Content-Length finishes.
                        if (hasHttpClientResponseEmittedEndEvent)
                            return;
                        // The message is logged when a Content-Length body was declared but not
                        // fully counted down before the socket closed.
                        if (!isChunked && chunkRemaining != -1)
                        {
                            Node.Log("We didn't receive (or consume) all the data for an unchunked response - still expecting " + response.ContentLength.ToString("#,##0") + " bytes");
                        }
                        EmitEnd();
                    }
                );
                socket.Connect(Port, HostName, TimeoutInMilliseconds);
            }
        }

        private void onConnect(SocketConnectArgs e)
        {
            // A failed connect is reported as a "response" whose Response is null and whose ErrNo
            // holds the socket error.
            if (e.ErrNo != 0)
            {
                HttpClientRequest_ResponseArgs re = new HttpClientRequest_ResponseArgs();
                re.Request = this;
                re.Response = null;
                re.ErrNo = e.ErrNo;
                emittedResponse = true;
                Emit("response", re);
            }
            else
                BeginRequest();
        }

        /// <summary>
        /// The stage becomes connected before anything is written, so that these Write calls go to
        /// the socket instead of back into sendBuffer.
        /// </summary>
        private void BeginRequest()
        {
            stage = StageConnected;
            chunkRemaining = -1;
            StringBuilder s = new StringBuilder();
            s.Append(Method);
            s.Append(" ");
            s.Append(Path);
            // For example, GET with Path "/a?b=1", HostName "h" and Port 8080 gives "GET /a?b=1
            // HTTP/1.1\r\nHost: h:8080\r\n". Ports 80 and 443 are left out of Host whatever the
            // scheme.
            s.Append(" HTTP/1.1\r\nHost: ");
            s.Append(HostName);
            if (Port != -1 && Port != 80 && Port != 443)
            {
                s.Append(":" + Port.ToString());
            }
            s.Append("\r\n");
            bool bContentLength = false;
            if (Headers != null)
            {
                foreach (KeyValue kv in Headers)
                {
                    // The header name is compared case-insensitively, so a caller-supplied
                    // "content-length" stops the automatic header from being added.
                    if (kv.Key.ToLower() == "content-length")
                        bContentLength = true;
                    s.Append(kv.Key);
                    s.Append(": ");
                    s.Append(kv.Value);
                    s.Append("\r\n");
                }
            }
            // For example, 12 queued body bytes and no such header add "Content-Length: 12".
            if (sendBuffer != null && !bContentLength)
            {
                s.Append("Content-Length: " + sendBuffer.Length.ToString() + "\r\n");
            }
            // The blank line ends the header block. The queued body, if any, follows right after
            // it.
            s.Append("\r\n");
            Node.Log("HttpClientRequest.BeginRequest socket=" + socket.Handle.ToString());
            Node.Log(s.ToString());
            Write(s.ToString(), SocketEncoding.Utf8);

            if (sendBuffer != null)
            {
                Write(sendBuffer.Data, sendBuffer.Offset, sendBuffer.Length);
                sendBuffer = null;
            }

            Node.Resume();
        }

        private void onData(StreamDataArgs e)
        {
            Log("onData hasHeaders=" + hasHeaders.ToString()
                + ", isChunked=" + isChunked.ToString()
                + ", e.Buffer.Length=" + e.Buffer.Length.ToString());
            // Until the blank line ending the headers has been seen, the event goes only to the
            // header parser, which consumes exactly the lines it reads. After that, body bytes go
            // to the decoder picked by Transfer-Encoding, and progress is reported after each
            // delivery.
            if (!hasHeaders)
                onData_Headers(e);
            else
            {
                if (isChunked)
                    onData_Chunked(e);
                else
                    onData_Unchunked(e);
                DoEmitProgress();
            }
        }

        private void onData_Headers(StreamDataArgs e)
        {
            // Each pass handles one CRLF-terminated line, whose CRLF FindEOL locates at index n.
            // An incomplete line makes the method return with its bytes left unconsumed, so they
            // are parsed once more data has arrived.
            for (; ; )
            {
                int n = e.Buffer.FindEOL(0);
                if (n == -1)
                {
                    return;
                }
                string s;
                // An empty line ends the header block. Its two bytes are consumed so that the body
                // starts at offset 0.
                if (n == 0)
                {
                    Node.Log("onData_Headers socket=" + socket.Handle.ToString() + " end of headers, BufferContent=" + BufferContent.ToString() + ", chunkRemaining=" + chunkRemaining.ToString());
                    e.Consume(2); // \r\n
                    hasHeaders = true;
                    // In streaming mode "response" fires now, and listeners then receive the body
                    // as "data" events on the response. In buffered mode only buffer is created
                    // here, and "response" waits until EmitEnd.
                    if (!BufferContent)
                    {
                        HttpClientRequest_ResponseArgs re = new HttpClientRequest_ResponseArgs();
                        re.Request = this;
                        re.ExpectedLength = ExpectedLength;
                        re.Response = response;
                        emittedResponse = true;
                        Emit("response", re);

                        // BeginRequest set chunkRemaining to -1, and only a Content-Length header
                        // changes it. A value of 0 therefore means "Content-Length: 0", so no body
                        // follows and the response ends at once.
                        if (chunkRemaining == 0)
                            EmitEnd();
                    }
                    else
                    {
                        buffer = new ByteBuffer(10000);
                        if (chunkRemaining == 0)
                            EmitEnd();
                    }
                    return;
                }

                s = e.Buffer.GetAscii(n);
                Node.Log("onData_Headers socket=" + socket.Handle.ToString() + ", header: " + s);
                e.Consume(n + 2);
                // The first line is the status line. For example, "HTTP/1.1 200 OK" gives version
                // "HTTP/1.1", StatusCode "200" and StatusMessage "OK".
                if (response.HttpVersion == null)
                {
                    int v;
                    int start = 0;
                    v = s.IndexOf(" ", start);
                    // A line with no space is skipped, and HttpVersion stays null, so the next
                    // line is tried as the status line again.
                    if (v == -1)
                    {
                        // that's odd - it should be HTTP/1.1 200 OK
                        continue;
                    }
                    response.SetHttpVersion(s.Substring(start, v - start));
                    start = v + 1;

                    v = s.IndexOf(" ", start);
                    // Without a second space the version is already set. Later lines are then read
                    // as headers, and StatusCode stays unset.
                    if (v == -1)
                    {
                        continue;
                    }
                    response.StatusCode = s.Substring(start, v - start);
                    start = v + 1;

                    response.StatusMessage = s.Substring(start);
                }
                else
                {
                    int colAt = s.IndexOf(":");
                    if (colAt == -1 || colAt > n)
                    {
                        // some headers do not have :
                        response.Headers.Add(s.Trim(), null);
                        continue;
                    }
                    string name = s.Substring(0, colAt).Trim();
                    string value = s.Substring(colAt + 1).Trim();
                    response.Headers.Add(name, value);
                    name = name.ToLower();
                    if (name == "content-length")
                    {

                        isChunked = false;
                        // If parsing fails, TryParse leaves ContentLength at 0. The header-end
                        // check then treats the body as empty.
                        int.TryParse(value, out response.ContentLength);
                        chunkRemaining = response.ContentLength;
                        ExpectedLength = chunkRemaining;
                    }
                    else if (name == "transfer-encoding")
                    {
                        // Only the exact value "chunked", in any letter case, turns on chunked
                        // decoding.
                        if (value.ToLower() == "chunked")
                            isChunked = true;
                        else
                            isChunked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Decodes one step of the chunked format per call: size line CRLF, data, CRLF, ending with
        /// "0\r\n\r\n". Anything past the current step stays unconsumed in e. For example, with
        /// "5\r\nhello\r\n0\r\n\r\n" the first call reads size 5 and takes "hello". The next call
        /// skips the CRLF, reads size 0, consumes the final five bytes and ends the response.
        /// </summary>
        private void onData_Chunked(StreamDataArgs e)
        {
            Node.Log("onData_Chunked(" + socket.Handle.ToString() + ", chunkRemaining=" + chunkRemaining.ToString() + ", e.Buffer.Length=" + e.Buffer.Length.ToString());

            if (chunkRemaining == 0)
            {
                // The CRLF after a chunk's data has to be present before the next size line can be
                // read.
                if (e.Buffer.Length < 2)
                    return;
                chunkRemaining = -1;
                e.Consume(2); // \r\n
            }
            bool last = false;
            if (chunkRemaining == -1)
            {
                int i = e.Buffer.FindEOL(0);
                if (i == -1)
                {
                    return;
                }
                string s = e.Buffer.GetAscii(0, i);
                // The size line is hexadecimal, so "1A" gives 26.
                int.TryParse(s, NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out chunkRemaining);
                if (chunkRemaining == 0)
                {
                    // The last chunk needs its size line plus the closing blank line. With fewer
                    // bytes on hand, the state returns to -1 so that the size line is parsed again
                    // on the next delivery.
                    if (e.Buffer.Length < i + 4) // \r\n + \r\n
                    {
                        chunkRemaining = -1;
                        return;
                    }
                    last = true;
                    e.Consume(2); // \r\n
                }
                e.Consume(i + 2);
                Node.Log(" new chunk, chunkRemaining=" + chunkRemaining.ToString());
            }
            // When more bytes are present than the chunk holds, only the chunk's own bytes are
            // taken. In streaming mode a view of exactly chunkRemaining bytes is emitted, and the
            // count drops only by what the listener consumed.
            if (e.Buffer.Length > chunkRemaining)
            {
                BytesReceived += chunkRemaining;
                if (BufferContent)
                {
                    buffer.Add(e.Buffer.Data, e.Buffer.Offset, chunkRemaining);
                    e.Consume(chunkRemaining);
                    chunkRemaining = 0;
                }
                else
                {
                    StreamDataArgs er = new StreamDataArgs();
                    er.Buffer = new ByteBuffer(e.Buffer, 0, chunkRemaining);
                    response.Emit("data", er);
                    chunkRemaining -= er.Consumed;
                }
            }
            else
            {
                // Here every byte present belongs to the current chunk.
                BytesReceived += e.Buffer.Length;
                if (BufferContent)
                {
                    buffer.Add(e.Buffer.Data, e.Buffer.Offset, e.Buffer.Length);
                    chunkRemaining -= e.Buffer.Length;
                    e.Consume(e.Buffer.Length);
                }
                else
                {
                    StreamDataArgs er = new StreamDataArgs();
                    er.Buffer = e.Buffer;
                    response.Emit("data", er);
                    chunkRemaining -= er.Consumed;
                }
            }
            if (last)
            {
                chunkRemaining = -1;
                EmitEnd();
            }
        }

        private void onData_Unchunked(StreamDataArgs e)
        {
            if (BufferContent)
            {
                // In buffered mode the slice is capped at the bytes still due. For example, with
                // 100 remaining and 150 received, 100 are kept, the count reaches 0 and the
                // response ends. With no Content-Length (-1) everything is kept, and the end comes
                // from the socket closing.
                int len = e.Length;
                if (chunkRemaining != -1)
                {
                    if (len > chunkRemaining)
                        len = chunkRemaining;
                    chunkRemaining -= len;
                }
                BytesReceived += len;
                buffer.Add(e.Buffer.Data, e.Buffer.Offset, len);
                Node.Log("onData_Unchunked recv=" + e.Length.ToString()
                        + ", totalRecv=" + buffer.Length.ToString()
                        + ", chunkRemaining=" + chunkRemaining.ToString()
                        + ", len=" + len.ToString()
                        + ", ExpectedLength=" + ExpectedLength.ToString());
                e.Consume(len);
                if (chunkRemaining == 0)
                    EmitEnd();
                return;
            }
            // In streaming mode the listener decides how much it consumes, and only that amount
            // counts toward the declared length. Without a declared length nothing is counted, and
            // the end comes from the close handler.
            response.Emit("data", e);
            if (chunkRemaining == -1)
                return;
            BytesReceived += e.Consumed;
            chunkRemaining -= e.Consumed;
            // A listener that consumes more than the declared length drives the count negative,
            // and that is reported through Node.Error.
            if (chunkRemaining < 0)
                Node.Error("HttpClientRequest.TooMuchData", "Received too much data for unchunked response. contentLength is " + chunkRemaining.ToString());
            if (chunkRemaining > 0)
                return;
            EmitEnd();
        }

        private void DoEmitProgress()
        {
            // Progress fires only while "response" has not gone out yet, which in practice means
            // buffered mode. Data is null unless BufferContent created buffer.
            if (!EmitProgress)
                return;
            if (emittedResponse)
                return;
            HttpClientRequest_ResponseArgs re = new HttpClientRequest_ResponseArgs();
            re.Request = this;
            re.ExpectedLength = ExpectedLength;
            re.ActualLength = BytesReceived;
            re.Response = response;
            re.Data = buffer;
            Emit("progress", re);
        }

        private void EmitEnd()
        {
            // Handlers emitted below may call Reset, which bumps nReset. Comparing against this
            // snapshot stops the method from touching state that now belongs to a new request.
            int n = nReset;

            Log("HttpClientRequest.EmitEnd socket=" + socket.Handle.ToString());
            if (BufferContent)
            {
                // buffer is null when the header block never finished. No data response is emitted
                // then, and the fallback below reports a null Response instead.
                if (buffer != null)
                {
                    HttpClientRequest_ResponseArgs re = new HttpClientRequest_ResponseArgs();
                    re.Request = this;
                    re.ExpectedLength = ExpectedLength;
                    re.ActualLength = BytesReceived;
                    re.Response = response;
                    re.Data = buffer;
                    emittedResponse = true;
                    Emit("response", re);
                }
            }
            if (n != nReset)
                return; // our event handler has freed us
            // This fallback makes sure every Connect produces some "response", for example when
            // the socket closes before the headers are complete.
            if (!emittedResponse)
            {
                Log("HttpClientRequest didn't emit 'response'");
                HttpClientRequest_ResponseArgs re = new HttpClientRequest_ResponseArgs();
                re.Request = this;
                re.Response = null;
                emittedResponse = true;
                Emit("response", re);
            }
            if (n != nReset)
                return; // our event handler has freed us
            // The guard flag is set before emitting, so the close caused by CloseOnEnd, or any
            // re-entry, does not emit "end" twice.
            if (!hasHttpClientResponseEmittedEndEvent)
            {
                hasHttpClientResponseEmittedEndEvent = true;
                response.Emit("end", null);
                if (CloseOnEnd)
                {
                    socket.Close();
                }
            }
        }

        public void Write(string chunk, SocketEncoding encoding = SocketEncoding.Utf8)
        {
            // Before connection, text is turned into bytes so that it can join sendBuffer. Only
            // ASCII and UTF-8 are handled, and any other encoding fails an assertion.
            if (stage != StageConnected)
            {
                if (encoding == SocketEncoding.Ascii)
                {
                    Write(ASCIIEncoding.ASCII.GetBytes(chunk.ToCharArray()));
                }
                else if (encoding == SocketEncoding.Utf8)
                {
                    Write(UTF8Encoding.UTF8.GetBytes(chunk.ToCharArray()));
                }
                else Assert.Fail();
            }
            else
            {
                Log("Write string " + chunk.Length.ToString());
                socket.Write(chunk, encoding);
            }
        }

        public void Write(byte[] b)
        {
            Write(b, 0, b.Length);
        }

        public void Write(byte[] b, int length)
        {
            Write(b, 0, length);
        }

        public void Write(byte[] b, int offset, int length)
        {
            // The first queued write sizes sendBuffer to its own length. Later writes are appended
            // through Add.
            if (stage != StageConnected)
            {
                if (sendBuffer == null)
                    sendBuffer = new ByteBuffer(length);
                sendBuffer.Add(b, offset, length);
            }
            else
            {
                Assert.AreEqual(StageConnected, stage);
                Log("Write byte[] " + length.ToString());
                socket.Write(b, offset, length);
            }
        }

        private void onDrain(object a)
        {
            SocketDrainArgs e = (SocketDrainArgs)a;
            // Drain events from a closed socket are ignored.
            if (!e.Socket.IsOpen)
                return;
            // Once the head has been sent, each drain asks the caller for more body through
            // "needdata", until NoMoreData is called.
            if (stage == StageConnected)
                if (!bNoMoreData)
                    Emit("needdata", null);
        }

        public void NoMoreData()
        {
            this.bNoMoreData = true;
        }

        public void End()
        {
            // The first End opens the connection, and the queued body goes out after the head. The
            // stage is set back to StageNotConnected only by init, so a later End on the same
            // object closes the socket instead.
            if (stage == StageNotConnected)
            {
                Connect();
            }
            else
                socket.Close();
        }

        /// <summary>
        /// Buffered mode is forced so that a single "response" carries the whole body. The promise
        /// then resolves with "req", "res" and, when a response exists, "data". A connect failure
        /// or a missing response still resolves, with Response null in "res".
        /// </summary>
        public Promise Execute()
        {
            Promise p = new Promise();
            p.SetObjectValue("req", this);
            BufferContent = true;
            Listen(this, "response", delegate (object _e)
            {
                HttpClientRequest_ResponseArgs re = (HttpClientRequest_ResponseArgs)_e;
                p.SetObjectValue("res", re);
                if (re.Response == null)
                {
                    p.Resolve();
                }
                else
                {
                    p.SetObjectValue("data", re.Data);
                    p.Resolve();
                }
            });
            End();
            return p;
        }
    }
}
