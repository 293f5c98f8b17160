/*
 * Implements both ends of a WebSocket connection on top of the event-driven Socket. As a client it
 * opens a plain or TLS socket, sends the HTTP upgrade request and checks the returned accept key;
 * as the server side it answers the upgrade with a 101 response. After the handshake, bytes flow
 * from the socket's data event through onSocketData into onData, which parses frame headers,
 * unmasks payloads and emits data, while ping, pong and close frames are answered in place.
 * Outgoing frames are started by BeginWrite and filled by Write into a shared buffer that Flush
 * hands to the socket. Every close path funnels through CloseSocket and EmitClose, so the closing
 * event is raised at most once.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace NodeNet
{
    public class WebSocket : EventEmitter, IDisposable
    {
        /// <summary>
        /// Connect sets this for a wss URL; if it is already true before Connect, a TLS socket is
        /// used whatever the scheme.
        /// </summary>
        public bool        UseHttps = false;
        /// <summary>
        /// Copied onto the SslSocket when Connect creates it, so it must be set before connecting.
        /// </summary>
        public bool IgnoreCertErrors = false;
        WebSocketServer   server = null;
        public Socket     Socket = null;
        bool   isUpgraded = false;
        bool isClient = false;
        /// <summary>
        /// Masking key of the frame being written; BeginWrite fills it with fresh random bytes when
        /// EnableMask is on.
        /// </summary>
        byte[] writeMask = null;
        /// <summary>
        /// Position in writeMask for the next outgoing payload byte; it carries over between Write
        /// calls for one frame and BeginWrite resets it to 0.
        /// </summary>
        int outMaskOffset = 0;
        /// <summary>
        /// Close-handshake state: the two frame flags gate ping replies and incoming data, and
        /// hasEmittedClose makes EmitClose fire once, so setting it early suppresses the closing
        /// event, as a failed handshake does.
        /// </summary>
        bool hasReceivedCloseFrame = false;
        bool hasSentCloseFrame = false;
        bool hasEmittedClose = false;
        public DateTime LastPongTime;
        /// <summary>
        /// When false, a data frame is emitted only once its whole payload is buffered; when true,
        /// each arriving chunk is emitted and the listener reports through Consumed how much it
        /// took.
        /// </summary>
        public bool EmitPartialPackets = false;
        /// <summary>
        /// Fixed GUID that the handshake appends to the key before hashing.
        /// </summary>
        string uniqueID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        /// <summary>
        /// Accept value the client computes from its own key, compared with the server's reply in
        /// onSocketData.
        /// </summary>
        string expectedAcceptKey;
        /// <summary>
        /// Clients mask every outgoing frame; Connect turns this on.
        /// </summary>
        public bool EnableMask = false;
        Url url;
        /// <summary>
        /// True once the handshake is done; Close uses it to choose between sending a close frame
        /// and just dropping the socket.
        /// </summary>
        bool isOpen = false;
        /// <summary>
        /// One hasher reused for every accept-key computation and released by Dispose.
        /// </summary>
        SHA1 sha1Crypto = SHA1.Create();

        /// <summary>
        /// Releases only the SHA-1 hasher; the socket is left as it is, so Close must be called
        /// separately.
        /// </summary>
        public void Dispose()
        {
            if (sha1Crypto != null)
            {
                sha1Crypto.Dispose();
                sha1Crypto = null;
            }
        }


        /// <summary>
        /// Shared by all constructors: registers the events and sets up framing state; auto-flush
        /// starts on, so each completed frame goes out at once.
        /// </summary>
        void AddSupportedEvents()
        {
            AddSupportedEvents("connect");
            AddSupportedEvents("data");
            AddSupportedEvents("closing");
            AddSupportedEvents("drain");
            AddSupportedEvents("idle");
            bAutoFlush = true;
            writeMask = new byte[4];
            opcode = -1;
            mask = new byte[4];
        }

        public WebSocket()
        {
            AddSupportedEvents();
        }

        /// <summary>
        /// The connection completes asynchronously; success or failure arrives through the connect
        /// event.
        /// </summary>
        public WebSocket(string url, int timeoutInMilliseconds)
        {
            AddSupportedEvents();
            Connect(url, timeoutInMilliseconds);
        }

        /// <summary>
        /// For a raw accepted socket whose upgrade request has not been read yet; onSocketData
        /// parses it and reports through the owning server's connect event.
        /// </summary>
        public WebSocket(WebSocketServer server, Socket socket)
        {
            AddSupportedEvents();
            this.server = server;
            SetSocket(socket);
            this.isClient = false;
        }

        /// <summary>
        /// For a request the HTTP server has already parsed: the 101 reply is written at once and
        /// the connection is open without waiting for data; server stays null here.
        /// </summary>
        public WebSocket(HttpServerRequestArgs e)
        {
            AddSupportedEvents();
            SetSocket(e.Request.Socket);
            this.isClient = false;
            UpgradeIncomingConnection(e.Request.Headers.GetStringIgnoreCase("Sec-WebSocket-Key", null));
            isUpgraded = true;
            isOpen = true;
        }

        /// <summary>
        /// Parses the URL, chooses port and transport and creates the socket; the handshake
        /// continues in onOutgoingConnect when the TCP connect finishes.
        /// </summary>
        public void Connect(string url, int timeoutInMilliseconds)
        {
            isClient = true;
            EnableMask = true;
            
            this.url = new Url(url);
            string protocol = this.url.Protocol;
            if (protocol != null) protocol = protocol.ToLower();

            if (this.url.Port == -1)
            {
                if (protocol == "wss")
                    this.url.Port = 443;
                else
                    this.url.Port = 80;
            }
            if (protocol == "wss")
                UseHttps = true;


            if (UseHttps)
            {
                SslSocket sslSocket = new SslSocket();
                sslSocket.IgnoreCertErrors = IgnoreCertErrors;
                sslSocket.ServerName = this.url.HostName;
                Socket = sslSocket;
            }
            else
            {
                Socket = new Socket();
            }
            // The connect listener is attached before Connect so the completion cannot be missed.
            Socket.Listen(this, "connect", onOutgoingConnect);
            Socket.Connect(this.url.Port, this.url.HostName, timeoutInMilliseconds);
        }

        /// <summary>
        /// Prefixes the message with the socket handle and logs the list of open handles after it.
        /// </summary>
        private void Log(string t)
        {
            if (Socket == null)
                Node.Log("wslog wsClosed:" + t);
            else
                Node.Log("wslog wshandle=" + Socket.Handle + ": " + t);

            Node.Log("wslog opensockets=" + opensockets);
        }

        private void onOutgoingConnect(object _e)
        {
            Node.AssertIsEventThread();
            SocketConnectArgs e = (SocketConnectArgs)_e;
            Node.Log("ws connected " + e.ErrNo.ToString());

            if (e.ErrNo == 0)
            {
                // Re-attaching the same socket drops this object's connect listener and registers
                // the data, closing, destroy, drain and idle listeners needed to read the
                // handshake reply.
                SetSocket(Socket);
                // The key is 20 random bytes in Base64; the expected accept value is computed now
                // so the reply can be checked later.
                byte[] random = new byte[20];
                Node.Random.NextBytes(random);
                string secWebSocketKey = Convert.ToBase64String(random);


                expectedAcceptKey = CalculateSecWebSocketAccept(secWebSocketKey);

                // now send the http upgrade message
                string path = url.PathQueryHash(true);
                // The request target must start with "/", e.g. "chat?x=1" becomes "/chat?x=1".
                if (!path.StartsWith("/")) path = "/" + path;

                string s = "GET " + path + " HTTP/1.1\r\nHost: " + url.HostName + "\r\nUpgrade: websocket\r\nConnection: upgrade\r\nSec-WebSocket-Key: " + secWebSocketKey + "\r\nSec-WebSocket-Version: 13\r\n\r\n";
                Socket.Write(s, SocketEncoding.Default);
            }
            else
            {
                // TCP connect failed: no upgrade is sent and the socket's error number is passed
                // on through this object's connect event.
                WebSocketConnectArgs eNew = new WebSocketConnectArgs();
                eNew.ErrNo = e.ErrNo;
                eNew.Socket = this;
                Emit("connect", eNew);
            }
        }

        /// <summary>
        /// Moves this object's listeners onto the given socket, detaching them from any previous
        /// one first so its events stop arriving here. The handle is recorded and appended to
        /// opensockets, e.g. "|" becomes "|5|" for handle 5; a null socket only detaches.
        /// </summary>
        void SetSocket(Socket socket)
        {
            if (Socket != null)
                Socket.RemoveListener(this);
            Socket = socket;
            if (Socket == null) return;
            sockHandle = socket.Handle.ToString();
            opensockets = opensockets + socket.Handle + "|";
            Log("socketset " + socket.IdleTimeAllowed);

            Socket.Listen(this, "data", onSocketData);
            Socket.Listen(this, "closing", onSocketClosing);
            Socket.Listen(this, "destroy", onSocketDestroy);
            // Drain is passed through as is; idle is re-emitted with this WebSocket as its Socket.
            Socket.Listen(this, "drain", (object a) =>
            {
                Emit("drain");
            });
            Socket.Listen(this, "idle", (object _a) =>
            {
                WebSocketIdleArgs e = new WebSocketIdleArgs();
                e.Socket = this;
                Emit("idle", e);
            });
        }

        /// <summary>
        /// Before the upgrade, waits until the buffered bytes hold a complete HTTP header ending in
        /// a blank line; returning without consuming leaves the bytes in place so the next read
        /// retries with more. After the upgrade, every read goes to onData.
        /// </summary>
        void onSocketData(object e)
        {
            StreamDataArgs info = (StreamDataArgs)e;
            if (!isUpgraded)
            {
                string text = info.Buffer.GetUtf8(info.Buffer.Length);
                if (text == null) return;
                int headerEnd = text.IndexOf("\r\n\r\n");
                if (headerEnd == -1)
                {
                    return;
                }
                // Only the header is consumed: frames that came in the same read stay in the
                // buffer, and the socket passes them on to onData.
                info.Consume(Encoding.UTF8.GetByteCount(text.Substring(0, headerEnd + 4)));
                isUpgraded = true;
                isOpen = true;
                HttpHeaders headers = new HttpHeaders();
                headers.Parse(text);
                // Client side: the accept value must equal the hash of our own key; on mismatch
                // the socket is closed and connect reports ErrNo 1000, with hasEmittedClose set
                // first so no closing event follows.
                if (isClient)
                {
                    WebSocketConnectArgs connectArgs = new WebSocketConnectArgs();
                    connectArgs.Socket = this;

                    string secWebSocketAccept = headers.GetString("Sec-WebSocket-Accept");
                    if (secWebSocketAccept != expectedAcceptKey)
                    {
                        hasEmittedClose = true;
                        CloseSocket();
                        connectArgs.ErrNo = 1000;
                    }
                   Emit("connect", connectArgs);
                }
                else
                {
                    // Server side: a missing key is rejected the same way, otherwise the 101 reply
                    // is sent; either way the result goes to the owning server's connect event.
                    WebSocketConnectArgs connectArgs = new WebSocketConnectArgs();
                    connectArgs.Socket = this;

                    string secWebSocketKey = headers.GetString("Sec-WebSocket-Key");
                    if (secWebSocketKey == null)
                    {
                        hasEmittedClose = true;
                        CloseSocket();
                        connectArgs.ErrNo = 1000;
                    }
                    else
                        UpgradeIncomingConnection(secWebSocketKey);

                    server.Emit("connect", connectArgs);
                }
            }
            else
            {
                onData(info);
            }
        }

        /// <summary>
        /// Raises closing at most once per instance, whichever close path reaches it first.
        /// </summary>
        void EmitClose()
        {
            if (hasEmittedClose)
                return;
            hasEmittedClose = true;
            WebSocketCloseArgs e = new WebSocketCloseArgs();
            e.Socket = this;
            Emit("closing", e);
        }

        /// <summary>
        /// Detaches, closes and forgets the socket, then emits closing. Listeners are removed
        /// before Close, so the socket's own closing event does not come back here, and a second
        /// call finds Socket null and does nothing.
        /// </summary>
        void CloseSocket()
        {
            if (Socket != null)
            {
                // E.g. "|5|7|" with handle 5 removed becomes "|7|".
                opensockets = opensockets.Replace("|" + sockHandle + "|", "|");
                Log("CloseSocket");
                Socket.RemoveListener(this);
                Socket.Close();
                Socket = null;
                EmitClose();
            }
        }

        /// <summary>
        /// The socket is closing on its own, so the WebSocket is torn down with it.
        /// </summary>
        void onSocketClosing(object _e)
        {
            SocketCloseArgs socketCloseArgs = (SocketCloseArgs)_e;
            opensockets = opensockets.Replace("|" + sockHandle + "|", "|");
            Log("onSocketClosing");
            CloseSocket();
        }

        /// <summary>
        /// The socket is already gone, so it is only detached and never closed again before closing
        /// is emitted.
        /// </summary>
        void onSocketDestroy(object e)
        {
            opensockets = opensockets.Replace("|" + sockHandle + "|", "|");
            Log("onSocketDestroy");
            Socket.RemoveListener(this);
            Socket = null;
            EmitClose();
        }

        string sockHandle;

        /// <summary>
        /// Starts the closing handshake: when open, sends an empty close frame once and leaves the
        /// socket open; before the handshake completes, drops the socket directly. Does nothing
        /// once the socket is null.
        /// </summary>
        public void Close()
        {
            Log("Close isOpen=" + isOpen);
            if (Socket == null)
                return;
            if (!hasSentCloseFrame)
            {
                if (!isOpen)
                {
                    CloseSocket();
                    return;
                }
                hasSentCloseFrame = true;
                BeginWrite(8, 0);
            }
        }

        /// <summary>
        /// Trims the key, appends the GUID, hashes the ASCII bytes with SHA-1 and Base64-encodes
        /// the 20-byte digest, giving a 28-character value.
        /// </summary>
        private string CalculateSecWebSocketAccept(string secWebSocketKey)
        {
            string concat = secWebSocketKey.Trim() + uniqueID;

            byte[] hash  = sha1Crypto.ComputeHash(Encoding.ASCII.GetBytes(concat));


            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Replies to the client's upgrade request with 101 and the accept value derived from its
        /// key.
        /// </summary>
        private void UpgradeIncomingConnection(string secWebSocketKey)
        {
            string secWebSocketAccept = CalculateSecWebSocketAccept(secWebSocketKey);
            string s = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + secWebSocketAccept + "\r\n\r\n";
            Socket.Write(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// Rotates the 4-byte receive mask left by n mod 4 so that mask[0] applies to the first
        /// byte still unread after n payload bytes were consumed; e.g. [a,b,c,d] after 5 bytes
        /// becomes [b,c,d,a].
        /// </summary>
        void RotateMask(int n)
        {
            n %= 4;
            if (n == 0) return;
            byte b;
            if (n == 1)
            {
                b = mask[0];
                mask[0] = mask[1];
                mask[1] = mask[2];
                mask[2] = mask[3];
                mask[3] = b;
            }
            else if (n == 2)
            {
                b = mask[0];
                mask[0] = mask[2];
                mask[2] = b;
                b = mask[3];
                mask[3] = mask[1];
                mask[1] = b;
            }
            else if (n == 3)
            {
                b = mask[3];
                mask[3] = mask[2];
                mask[2] = mask[1];
                mask[1] = mask[0];
                mask[0] = b;
            }
            else
            {
                Assert.Fail("RotateMask(" + n + ") failed.");
            }
        }


        /// <summary>
        /// Shared by every instance: the handles of open sockets between "|" separators, used only
        /// in log output.
        /// </summary>
        public static string opensockets = "|";


        /// <summary>
        /// Receive state: opcode -1 means the next bytes start a new frame; otherwise it holds the
        /// current data frame's opcode while payloadRemaining bytes are still owed across reads.
        /// </summary>
        int opcode = -1;
        bool hasMask = false;
        byte[] mask = new byte[4];
        int payloadLength = 0;
        int payloadRemaining = 0;

        /// <summary>
        /// Parses one frame header when between frames, answers control frames at once, then emits
        /// the payload of text, binary and continuation frames, possibly spread over several reads.
        /// Returning without consuming keeps incomplete input buffered for the next call.
        /// </summary>
        void onData(StreamDataArgs e)
        {
            // Once a close frame has been sent, incoming bytes are discarded unread.
            if (hasSentCloseFrame)
            {
                Log("onData when hasSentCloseFrame=true");
                e.ConsumeAll();
                return;
            }
            byte[] data = e.Buffer.Data;
            int offset = e.Buffer.Offset;
            int length = e.Buffer.Length;
            if (opcode == -1)
            {
                // it's a new frame

                if (length < 2) return;

                // Byte 1 holds the mask flag in bit 7 and a 7-bit length; a set flag adds 4 key
                // bytes to the header.
                byte b = data[offset + 1];
                hasMask = false;
                int headerLength = 0;
                if ((b & 128) == 128)
                {
                    hasMask = true;
                    b -= 128;
                    headerLength += 4;
                    if (length < 6) return;
                }

                int maskOffset = 0;
                payloadLength = 0;
                // Values up to 125 are the length itself; 126 and 127 select a 16-bit or 64-bit
                // length field.
                if (b <= 125)
                {
                    payloadLength = b;
                    maskOffset = offset + 2;
                    headerLength += 2;
                }
                else if (b == 126)
                {
                    // 16 bit length
                    if (length < 8)
                    {
                        return;
                    }
                    // Bytes 2-3 are big-endian, so they are swapped for BitConverter on a
                    // little-endian machine; e.g. 0x01,0x2C gives 300.
                    payloadLength = BitConverter.ToUInt16(new byte[2] { data[offset + 3], data[offset + 2] }, 0);
                    maskOffset = offset + 4;
                    headerLength += 4;
                }
                else 
                {
                    // 64 bit length
                    if (length < 14)
                    {
                        return;
                    }
                    // Bytes 2-9 are swapped the same way; a value that does not fit an int can
                    // turn negative when cast.
                    payloadLength = (int)BitConverter.ToUInt64(new byte[8]
                        {
                data[offset + 9], data[offset + 8], data[offset + 7], data[offset + 6], data[offset + 5], data[offset + 4], data[offset + 3], data[offset + 2]
                        }, 0);
                    maskOffset = offset + 10;
                    headerLength += 10;
                }

                // The mask key follows directly after the length field.
                if (hasMask)
                {
                    mask[0] = data[maskOffset];
                    mask[1] = data[maskOffset + 1];
                    mask[2] = data[maskOffset + 2];
                    mask[3] = data[maskOffset + 3];
                }
                // Lengths that are negative or above 100,000,000 end the connection after logging
                // the opcode and up to the first 30 raw bytes.
                if (payloadLength < 0 || payloadLength > 100000000)
                {
                    Log("payloadLength " + payloadLength + " invalid in onData - closing websocket");
                    Log("  opcode was " + (data[offset]&0X0F));
                    string hx = "";
                    int len = length;
                    if (len > 30) len = 30;
                    for (int i = 0; i < len; i++)
                    {
                        hx = hx + data[offset + i] + ", ";
                    }
                    Log("  data=" + hx);
                    Close();
                    return;
                }
                // Only the low 4 bits are kept; the FIN and reserved bits are not looked at.
                opcode = data[offset] & 15;
                switch (opcode)
                {
                    // Data frames: only the header is consumed here; the payload is handled below,
                    // now or on later reads.
                    case 0:
                        payloadRemaining = payloadLength;
                        offset += headerLength;
                        e.Consume(headerLength);
                        break;

                    case 1:
                        payloadRemaining = payloadLength;
                        offset += headerLength;
                        e.Consume(headerLength);
                        break;
                    case 2:
                        payloadRemaining = payloadLength;
                        offset += headerLength;
                        e.Consume(headerLength);
                        break;
                    // A close frame is handled only when complete; opcode is reset so the header
                    // is parsed again once more bytes arrive. The reply echoes the decoded
                    // payload, then the socket is closed.
                    case 8:
                        {
                            if (headerLength + payloadLength > length)
                            {
                                opcode = -1; // wait for more bytes
                                return;
                            }
                            Log("got opcode 8 (close)");
                            hasReceivedCloseFrame = true;
                            byte[] buffer = DecodeBuffer(data, headerLength + offset, payloadLength);
                            if (!hasSentCloseFrame)
                            {
                                hasSentCloseFrame = true;
                                BeginWrite(8, payloadLength);
                                if (payloadLength > 0)
                                {
                                    Write(buffer, 0, payloadLength);
                                }
                            }
                            e.Consume(headerLength + payloadLength);
                            CloseSocket();
                            return;
                        }
                    // A complete ping is answered with a pong carrying the same payload unless
                    // closing has begun.
                    case 9:
                        {
                            // ping
                            if (headerLength + payloadLength > length)
                            {
                                opcode = -1; // wait for more bytes
                                return;
                            }
                            if (!hasReceivedCloseFrame && !hasSentCloseFrame)
                            {
                                BeginWrite(10, payloadLength);
                                Write(DecodeBuffer(data, headerLength + offset, payloadLength));
                            }
                            e.Consume(headerLength + payloadLength);
                            opcode = -1;
                            return;
                        }
                    // A complete pong is recorded for the Ping timeout check.
                    case 10:
                        {
                            // pong
                            if (headerLength + payloadLength > length)
                            {
                                opcode = -1; // wait for more bytes
                                return;
                            }
                            gotPong = true;
                            LastPongTime = DateTime.Now;
                            e.Consume(headerLength + payloadLength);
                            opcode = -1;
                            return;
                        }
                    // An unknown opcode is only logged; its header is not consumed and the payload
                    // switch below has no case for it.
                    default:
                        Log("got opcode " + opcode + " frame");
                        break;
                }
            }
            // Payload phase, reached right after a data header or directly when a later read
            // continues a frame.
            length = e.Buffer.Length;
            if (length == 0) return;
            // data and offset still address the payload, so Consume must have advanced the
            // buffer's Offset in step.
            Assert.AreEqual(e.Buffer.Offset, offset);
            // Bytes beyond the current frame belong to the next one and stay buffered.
            if (length > payloadRemaining)
                length = payloadRemaining;
            // Without partial emission, waits until the whole remaining payload is buffered;
            // opcode stays set, so the next read resumes here without re-parsing the header.
            if (!EmitPartialPackets)
            {
                if (length != payloadRemaining)
                    return;
            }
            byte[] decoded = DecodeBuffer(data, offset, length);
            int consumed = 0;

            switch (opcode)
            {
                // Continuation and text frames: a listener that sets Consumed must take the whole
                // chunk, and with partial emission off the full payload counts as consumed
                // whatever it reports.
                case 0:
                    {
                        WebSocketDataArgs ee = new WebSocketDataArgs();
                        ee.Offset = 0;
                        ee.Length = length;
                        ee.PayloadLength = payloadLength;
                        ee.OpCode = opcode;
                        ee.Data = decoded;
                        Emit("data", ee);
                        if (ee.Consumed != 0 && ee.Consumed != length)
                        {
                            LogListeners();
                            Assert.AreEqual(length, ee.Consumed, "Consumed (text) is wrong");
                        }
                        if (EmitPartialPackets)
                        {
                            consumed = ee.Consumed;
                        }
                        else
                        {
                            consumed = payloadLength;
                        }
                    }
                    break;
                case 1:
                    {
                        WebSocketDataArgs ee = new WebSocketDataArgs();
                        ee.Offset = 0;
                        ee.Length = length;
                        ee.PayloadLength = payloadLength;
                        ee.OpCode = opcode;
                        ee.Data = decoded;
                        Emit("data", ee);
                        if (ee.Consumed != 0 && ee.Consumed != length)
                        {
                            LogListeners();
                            Assert.AreEqual(length, ee.Consumed, "Consumed (text) is wrong");
                        }
                        if (EmitPartialPackets)
                        {
                            consumed = ee.Consumed;
                        }
                        else
                        {
                            consumed = payloadLength;
                        }
                    }
                    break;

                // Binary frames advance only by the listener's Consumed value, so with 0 nothing
                // is consumed and the frame stays current.
                case 2:
                    {
                        WebSocketDataArgs ee = new WebSocketDataArgs();
                        ee.Offset = 0;
                        ee.Length = length;
                        ee.PayloadLength = payloadLength;
                        ee.OpCode = opcode;
                        ee.Data = decoded;
                        Emit("data", ee);
                        consumed = ee.Consumed;
                        if (ee.Consumed != 0 && ee.Consumed != length)
                        {
                            LogListeners();
                            Assert.AreEqual(length, ee.Consumed, "Consumed (binary) is wrong");
                        }
                    }
                    break;
            }

            // Counts down across reads; e.g. a 1000-byte payload emitted in chunks of 600 and 400
            // goes 1000, 400, 0.
            payloadRemaining = payloadRemaining - consumed;


            e.Consume(consumed);

            // A finished frame returns to header parsing; otherwise the mask is realigned for the
            // unread remainder.
            if (payloadRemaining == 0)
                opcode = -1;
            else
                RotateMask(consumed);
        }

        bool gotPong = false;
        /// <summary>
        /// Sends an empty ping and schedules a check; if no pong has arrived since this call when
        /// the timeout fires, the socket is closed.
        /// </summary>
        public void Ping(int timeoutInMilliseconds)
        {
            gotPong = false;
            BeginWrite(9, 0);
            Node.SetTimeout(timeoutInMilliseconds,this.onPongExpected);
        }

        void onPongExpected()
        {
            if (gotPong)
                return;
            Log("onPongExpected - didn't receive pong so closing");
            CloseSocket();
        }

        /// <summary>
        /// Sends an empty pong without waiting for a ping.
        /// </summary>
        public void Pong()
        {
            BeginWrite(10, 0);
        }

        /// <summary>
        /// The caller must then Write exactly payloadLength bytes; with auto-flush the frame is
        /// sent once they are all written.
        /// </summary>
        public void BeginTextFrame(int payloadLength)
        {
            BeginWrite(1, payloadLength);
        }

        public void BeginBinaryFrame(int payloadLength)
        {
            BeginWrite(2, payloadLength);
        }

        /// <summary>
        /// Turning auto-flush on also sends whatever is already queued.
        /// </summary>
        public void SetAutoFlush(bool autoFlush)
        {
            bAutoFlush = autoFlush;
            if (autoFlush)
                Flush();
        }

        bool bAutoFlush = false;
        /// <summary>
        /// Holds headers and payloads of queued frames until Flush; writePayloadLength is the byte
        /// count it must reach before auto-flush sends it.
        /// </summary>
        NodeMemoryStream writeBuffer;

        int writePayloadLength;

        /// <summary>
        /// Builds a frame header: FIN bit plus opcode, a 7-, 16- or 64-bit length, then a fresh
        /// mask key when masking. E.g. 300 bytes gives 126 then 0x01,0x2C, a 4-byte header, or 8
        /// with a mask. An empty frame under auto-flush goes straight to the socket; otherwise the
        /// header is appended to writeBuffer and the expected total grows by header plus payload.
        /// </summary>
        void BeginWrite(byte opcode, int payloadLength)
        {
            outMaskOffset = 0;
            byte[] buffer2 = new byte[14];
            int num;
            if (payloadLength <= 125)
            {
                buffer2[0] = (byte)(128 | opcode);
                buffer2[1] = (byte)payloadLength;
                num = 2;
            }
            else if (payloadLength <= 65535)
            {
                buffer2[0] = (byte)(128 | opcode);
                buffer2[1] = 126;
                buffer2[2] = (byte)((payloadLength >> 8) & 255);
                buffer2[3] = (byte)(payloadLength & 255);
                num = 4;
            }
            else
            {
                buffer2[0] = (byte)(128 | opcode);
                buffer2[1] = 127;
                // The upper four length bytes stay 0 because payloadLength is an int.
                buffer2[2] = 0;
                buffer2[3] = 0;
                buffer2[4] = 0;
                buffer2[5] = 0;
                buffer2[6] = (byte)((payloadLength >> 24) & 255);
                buffer2[7] = (byte)((payloadLength >> 16) & 255);
                buffer2[8] = (byte)((payloadLength >> 8) & 255);
                buffer2[9] = (byte)(payloadLength & 255);
                num = 10;
            }
            if (EnableMask)
            {
                buffer2[1] = (byte)(buffer2[1] | 128);
                generateMask();
                buffer2[num] = writeMask[0];
                buffer2[num + 1] = writeMask[1];
                buffer2[num + 2] = writeMask[2];
                buffer2[num + 3] = writeMask[3];
                num += 4;
            }
            if (payloadLength == 0 && bAutoFlush)
            {
                Socket.Write(buffer2, 0, num);
            }
            else
            {
                if (writeBuffer == null)
                {
                    writePayloadLength = num + payloadLength;
                    writeBuffer = new NodeMemoryStream(writePayloadLength);
                }
                else
                {
                    // Frames queued without a flush extend the expected total of the same buffer.
                    writePayloadLength = (writePayloadLength + num) + payloadLength;
                }
                writeBuffer.Write(buffer2, 0, num);
            }
        }

        void generateMask()
        {
            Node.Random.NextBytes(writeMask);

        }

        /// <summary>
        /// The UTF-8 byte count, not the character count, is the frame length, e.g. "é" needs 2
        /// bytes; the whole string goes out as one text frame.
        /// </summary>
        public void Write(string s)
        {
            int count = System.Text.Encoding.UTF8.GetByteCount(s);
            byte[] buff = new byte[count];
            System.Text.Encoding.UTF8.GetBytes(s,0,s.Length,buff,0);
            BeginTextFrame(count);
            Write(buff);
        }

        /// <summary>
        /// Writes payload only; BeginWrite or a Begin*Frame call must come first.
        /// </summary>
        public void Write(byte[] payload)
        {
            Write(payload, 0, payload.Length);
            return;
        }

        /// <summary>
        /// Copies a payload range, XOR-ing with mask[i % 4] counted from index 0, which is why
        /// RotateMask realigns the mask after partial reads; returns null if the copy fails.
        /// </summary>
        byte[] DecodeBuffer(byte[] data, int offset, int length)
        {
            try
            {
                byte[] buffer = new byte[length];
                if (hasMask)
                {
                    for (int i = 0; i < length; i++)
                    {
                        buffer[i] = (byte)(data[offset + i] ^ mask[i % 4]);
                    }
                }
                else
                {
                    Array.Copy(data, offset, buffer, 0, length);
                }
                return buffer;
            }catch(Exception e)
            {
                return null;
            }
        }
        /// <summary>
        /// Appends payload bytes to the frame started by BeginWrite. With masking, space is
        /// reserved and bytes are XOR-ed straight into the buffer in three passes: finish the mask
        /// cycle left by the previous Write, then whole 4-byte groups, then the tail. Flushes when
        /// the buffer holds the expected total and auto-flush is on.
        /// </summary>
        public void Write(byte[] b, int offset, int length)
        {
            if (length == 0)
                return;
            Assert.IsNotNull(writeBuffer);
            if (EnableMask)
            {
                writeBuffer.Allocate(length);
                byte[] data = writeBuffer.GetData();
                int idx = writeBuffer.WritePos;  // equal to end of allocated and unwritten data
                // length and offset are rebased so idx indexes the destination and b[offset + idx]
                // the matching source; e.g. with WritePos 10 and offset 0, offset becomes -10 and
                // idx 10 reads b[0].
                length += idx; // make length the index of the end
                offset -= idx;
                while (outMaskOffset != 0 && idx < length)
                {
                    data[idx] = (byte)(b[offset + idx] ^ writeMask[outMaskOffset]);
                    outMaskOffset++;
                    if (outMaskOffset == 4) outMaskOffset = 0;
                    idx++;
                }
                // length2 marks where the whole-group loop stops, so the remaining bytes fall to
                // the tail loop.
                int length2 = length - idx;
                length2 = length2 & ~3;
                length2 += writeBuffer.WritePos;
                byte x0 = writeMask[0];
                byte x1 = writeMask[1];
                byte x2 = writeMask[2];
                byte x3 = writeMask[3];
                while (idx < length2)
                {
                    data[idx] = (byte)(b[offset + idx] ^ x0);
                    idx++;
                    data[idx] = (byte)(b[offset + idx] ^ x1);
                    idx++;
                    data[idx] = (byte)(b[offset + idx] ^ x2);
                    idx++;
                    data[idx] = (byte)(b[offset + idx] ^ x3);
                    idx++;
                }

                while (idx < length)
                {
                    data[idx] = (byte)(b[offset + idx] ^ writeMask[outMaskOffset]);
                    outMaskOffset++;
                    if (outMaskOffset == 4) outMaskOffset = 0;
                    idx++;
                }
                writeBuffer.WritePos = idx;
            }
            else
            {
                writeBuffer.Write(b, offset, length);
            }
            if (writeBuffer.WritePos == writePayloadLength && bAutoFlush)
                Flush();
        }

        /// <summary>
        /// Hands the whole queued buffer to the socket and drops it, so the next BeginWrite starts
        /// a new one with a fresh expected total.
        /// </summary>
        public void Flush()
        {
            if (writeBuffer != null)
            {
                Socket.Write(writeBuffer);
                writeBuffer = null;
            }
        }
    }
}
