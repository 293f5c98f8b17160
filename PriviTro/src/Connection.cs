using System;
using System.Collections.Generic;
using NodeNet;

namespace PriviTro
{
    /// <summary>
    /// The device or cloud at the other end of a connection and the services it offers there.
    /// </summary>
    public class ConnectionRemoteDevice
    {
        public Destination Destination;
        public ServiceList Services = new ServiceList();
    }

    /// <summary>
    /// A connection of this device: incoming (a socket MyHttpServer accepted) or outgoing (to the
    /// cloud relay, or a direct link to another device). It opens channels, answers the other
    /// side's channel opens, and hands each command that arrives on a channel to the module that
    /// has it. Outgoing connections number their channels odd, incoming ones even, so ids chosen
    /// by both ends never meet.
    /// </summary>
    public class Connection : ApiConnection
    {
        public Dictionary<int, ApiChannel> channels = new Dictionary<int, ApiChannel>();
        public ConnectionRemoteDevice RemoteDevice = new ConnectionRemoteDevice();
        public Account LocalAccount;
        public bool IsDirect;
        public bool IsOutgoing;
        public int NetworkID;
        public string Url;
        public string RemoteIP;
        public DateTime ConnectTime;
        int nextChannelID;
        List<GetChannelRequest> getChannelQueue = new List<GetChannelRequest>();

        public Connection(string localDeviceName) : this(localDeviceName, false)
        {
        }

        public Connection(string localDeviceName, bool isOutgoing)
        {
            LocalDeviceName = localDeviceName;
            IsOutgoing = isOutgoing;
            nextChannelID = isOutgoing ? 1 : 2;
        }

        public Socket EndSocket
        {
            get { return ws == null ? null : ws.Socket; }
        }

        public string RemoteDeviceName
        {
            get { return RemoteDevice.Destination == null ? null : RemoteDevice.Destination.ToString(); }
        }

        public override string LocalUserNameUpper
        {
            get { return LocalAccount != null ? LocalAccount.UserNameUpper : App.UpperUserName; }
        }

        protected virtual void FinalLog(string t)
        {
            Log(t);
        }

        public void SetStatus(ConnectionStatus status, int errNo = 0)
        {
            Status = status;
            FinalLog("Status=" + status + " errNo=" + errNo);
            ConnectionConnectArgs e = new ConnectionConnectArgs();
            e.ErrNo = errNo;
            e.Connection = this;
            Emit("connection", e);
            ConnectionManager.OnConnectionChanged(this);
            if (status == ConnectionStatus.Online || status == ConnectionStatus.Connected || IsDisconnected)
                processGetChannelQueue();
        }

        public void ConnectToCloud(string wsUrl, int timeoutInMilliseconds)
        {
            Url = wsUrl;
            WebSocket s = new WebSocket();
            s.IgnoreCertErrors = true;
            s.Listen(this, "connect", delegate (object a)
            {
                WebSocketConnectArgs e = (WebSocketConnectArgs)a;
                s.RemoveListener(this);
                if (e.ErrNo != 0)
                {
                    SetStatus(ConnectionStatus.Disconnected, e.ErrNo);
                    return;
                }
                Attach(s);
                SetStatus(ConnectionStatus.SocketConnected, 0);
            });
            s.Listen(this, "closing", delegate (object a)
            {
                s.RemoveListener(this);
                SetStatus(ConnectionStatus.Disconnected, 111);
            });
            SetStatus(ConnectionStatus.Connecting);
            s.Connect(wsUrl, timeoutInMilliseconds == 0 ? 30000 : timeoutInMilliseconds);
        }

        public void SetIncomingSocket(WebSocket s)
        {
            IsOutgoing = false;
            Attach(s);
            SetStatus(ConnectionStatus.Connected);
        }

        public void SetOutgoingClientSocket(WebSocket s)
        {
            Attach(s);
            SetStatus(ConnectionStatus.Connected);
        }

        void Attach(WebSocket s)
        {
            ws = s;
            // A connection lives until one side closes it; the HTTP server's idle limit is for requests.
            if (s.Socket != null)
                s.Socket.IdleTimeAllowed = 0;
            ConnectTime = DateTime.Now;
            try
            {
                RemoteIP = s.Socket.RemoteEndPoint.Address.ToString();
            }
            catch (Exception)
            {
                RemoteIP = null;
            }
            ws.SetAutoFlush(true);
            ws.Listen(this, "data", onData);
            ws.Listen(this, "closing", onClosing);
            ws.Listen(this, "drain", delegate (object a) { Emit("drain"); });
        }

        public void AddRemoteService(string name, string type = null)
        {
            if (name != null)
                RemoteDevice.Services.AddRemoteService(name, type);
        }

        public void GetChannel(GetChannelRequest req)
        {
            X_GetChannel(req);
        }

        public void GetChannelTo(Destination to, Connection_OnGetChannel cb)
        {
            GetChannelRequest req = new GetChannelRequest();
            req.ToDestination = to;
            req.cb = cb;
            req.HopCount = 1;
            GetChannel(req);
        }

        public void GetControlChannel(Connection_OnGetChannel cb)
        {
            GetChannelTo(new Destination(), cb);
        }

        public void queueGetChannel(GetChannelRequest req)
        {
            getChannelQueue.Add(req);
        }

        /// <summary>
        /// Runs the waiting requests again under the current status. After a redirect the
        /// connection that now serves the device takes them.
        /// </summary>
        public void processGetChannelQueue()
        {
            List<GetChannelRequest> list = getChannelQueue;
            getChannelQueue = new List<GetChannelRequest>();
            foreach (GetChannelRequest req in list)
            {
                if (Status == ConnectionStatus.Redirect)
                    ConnectionManager.GetChannel(req);
                else
                    X_GetChannel(req);
            }
        }

        /// <summary>
        /// A channel to the peer itself (empty destination) opens as soon as the socket is there,
        /// which is how a login gets through; others wait until the connection is up.
        /// </summary>
        protected virtual void X_GetChannel(GetChannelRequest req)
        {
            bool control = req.ToDestination == null || req.ToDestination.IsEmpty;
            if (ws != null && !IsDisconnected && (control || IsConnected))
                OpenChannel(req);
            else if (!IsDisconnected || Status == ConnectionStatus.NotConnected)
                queueGetChannel(req);
            else if (req.cb != null)
                req.Resolve(new ConnectionNewChannelArgs());
        }

        void OpenChannel(GetChannelRequest req)
        {
            if (req.FromDestination == null && req.ToDestination != null && !req.ToDestination.IsEmpty)
                req.FromDestination = new Destination(App.UserName, App.DeviceName);

            // A released channel between the same two ends is used again.
            foreach (ApiChannel free in freeChannels)
            {
                if (free.LocalDestination != null && free.RemoteDestination != null
                    && free.IsBetween(req.FromDestination ?? new Destination(), req.ToDestination ?? new Destination()))
                {
                    freeChannels.Remove(free);
                    ConnectionNewChannelArgs reused = new ConnectionNewChannelArgs();
                    reused.Connection = this;
                    reused.Channel = free;
                    reused.IsNew = false;
                    if (req.cb != null)
                        req.Resolve(reused);
                    return;
                }
            }

            Channel ch = new Channel();
            ch.Connection = this;
            ch.ChannelID = nextChannelID;
            nextChannelID += 2;
            ch.LocalDestination = req.FromDestination ?? new Destination();
            ch.RemoteDestination = req.ToDestination ?? new Destination();
            ch.SetHopCount(req.HopCount);
            ch.ForceCloudRouting = req.ForceCloudRouting;
            ch.NetworkID = req.NetworkID;
            channels[ch.ChannelID] = ch;
            ch.ListenOnce(this, "connect", delegate (object a)
            {
                if (req.cb != null)
                    req.Resolve((ConnectionNewChannelArgs)a);
            });

            OpenChannelPacket pkt = new OpenChannelPacket();
            pkt.HopCount = req.HopCount;
            pkt.ChannelID = ch.ChannelID;
            pkt.DestinationTo = ch.RemoteDestination.ToString();
            pkt.DestinationFrom = ch.LocalDestination.ToString();
            pkt.TheirNetworkID = req.NetworkID;
            WriteTextFrame(pkt.Serialize());
        }

        public override void ReleaseChannel(ApiChannel ch)
        {
            if (!channels.ContainsKey(ch.ChannelID) || ch.Status != ApiChannelStatus.Open)
                return;
            if ((ch.ChannelID & 1) == (IsOutgoing ? 1 : 0))
            {
                if (!freeChannels.Contains(ch))
                    freeChannels.Add(ch);
            }
            else
            {
                // A channel the other side opened goes back to taking its commands.
                ch.Listen(this, "input", onCommandInput);
            }
        }

        public override void RemoveChannel(ApiChannel ch)
        {
            freeChannels.Remove(ch);
            foreach (KeyValuePair<int, ApiChannel> kv in channels)
            {
                if (kv.Value == ch)
                {
                    channels.Remove(kv.Key);
                    break;
                }
            }
            ch.Connection = null;
        }

        ApiChannel FindChannel(ByteBuffer b)
        {
            int id = Base62.ToInt(b, 1, 4);
            ApiChannel ch;
            if (id == 0 || id == int.MaxValue || !channels.TryGetValue(id, out ch))
                return null;
            return ch;
        }

        void onData(object a)
        {
            WebSocketDataArgs e = (WebSocketDataArgs)a;
            ByteBuffer b = new ByteBuffer(e.Data, e.Offset, e.Length);
            e.ConsumeAll();
            BytesIn += b.Length;
            if (b.Length < 5)
                return;

            char kind = (char)b.GetByte(0);
            if (kind == 'N')
            {
                onOpenChannel(b);
                return;
            }
            if (kind == 'n')
            {
                onChannelOpened(b);
                return;
            }

            ApiChannel ch = FindChannel(b);
            if (ch == null)
                return;
            if (ch.ForwardingChannel != null)
            {
                // A relayed channel: the frame goes on unchanged but for the other leg's id.
                if (kind == 'C')
                {
                    Unpair(ch);
                    ch.ClosedByOtherSide();
                }
                else
                    ((Connection)ch.ForwardingChannel.Connection).WriteFrame(e.OpCode == 2, b, ch.ForwardingChannel.ChannelID);
                return;
            }
            ConnectionInputArgs input = new ConnectionInputArgs();
            switch (kind)
            {
                case 'T':
                case 'B':
                    int length = Base62.ToInt(b, 5, 4);
                    if (length == int.MaxValue || 9 + length > b.Length)
                        return;
                    input.Buffer = new ByteBuffer(b, 9, length);
                    input.PayloadType = kind == 'T' ? ConnectionInputArgs.PayloadText : ConnectionInputArgs.PayloadBinary;
                    input.PayloadSize = length;
                    input.PayloadReceived = length;
                    break;
                case 'E':
                    input.IsEOF = true;
                    break;
                case 'e':
                    // The end of a command also ends the payload that came before it.
                    input.IsEOF = true;
                    input.IsEOC = true;
                    break;
                case 'C':
                    freeChannels.Remove(ch);
                    ch.ClosedByOtherSide();
                    return;
                case 'P':
                    if (ch.AutoPong)
                    {
                        Pong(ch);
                        return;
                    }
                    input.IsPing = true;
                    break;
                case 'p':
                    input.IsPong = true;
                    break;
                default:
                    return;
            }
            ch.FireInput(input);
        }

        void WriteFrame(bool binary, ByteBuffer frame, int channelID)
        {
            if (ws == null || ws.Socket == null)
                return;
            byte[] data = frame.GetBytes();
            byte[] id = System.Text.Encoding.ASCII.GetBytes(Base62.ToString(channelID, 4));
            Array.Copy(id, 0, data, 1, 4);
            BytesOut += data.Length;
            if (binary)
                ws.BeginBinaryFrame(data.Length);
            else
                ws.BeginTextFrame(data.Length);
            ws.Write(data);
        }

        /// <summary>
        /// Joins two channels so that each one's frames go out on the other.
        /// </summary>
        public static void Pair(ApiChannel a, ApiChannel b)
        {
            a.ForwardingChannel = b;
            b.ForwardingChannel = a;
        }

        /// <summary>
        /// Parts a relayed channel from its other leg and closes that leg.
        /// </summary>
        static void Unpair(ApiChannel ch)
        {
            ApiChannel other = ch.ForwardingChannel;
            ch.ForwardingChannel = null;
            other.ForwardingChannel = null;
            other.Close();
        }

        void onChannelOpened(ByteBuffer b)
        {
            ChannelOpenedPacket pkt = new ChannelOpenedPacket();
            if (pkt.Deserialize(b) == 0)
                return;
            ApiChannel ch;
            if (!channels.TryGetValue(pkt.ChannelID, out ch) || ch.Status != ApiChannelStatus.Opening)
                return;
            if (pkt.Status != 0)
            {
                ch.ClosedByOtherSide();
                return;
            }
            ch.Status = ApiChannelStatus.Open;
            ch.SetHopCount(pkt.HopCount);
            ConnectionNewChannelArgs e = new ConnectionNewChannelArgs();
            e.Connection = this;
            e.Channel = ch;
            e.NetworkID = pkt.TheirNetworkID;
            ch.Emit("connect", e);
        }

        void onOpenChannel(ByteBuffer b)
        {
            OpenChannelPacket pkt = new OpenChannelPacket();
            if (pkt.Deserialize(b) == 0)
                return;

            ChannelOpenedPacket reply = new ChannelOpenedPacket();
            reply.ChannelID = pkt.ChannelID;
            reply.HopCount = pkt.HopCount;
            reply.TheirNetworkID = pkt.TheirNetworkID;

            Destination to = new Destination(pkt.DestinationTo);
            if (pkt.ChannelID == 0 || channels.ContainsKey(pkt.ChannelID) || (pkt.HopCount & 255) > 5)
                RefuseChannel(pkt);
            else
                X_OpenChannel(pkt, to, new Destination(pkt.DestinationFrom));
        }

        protected virtual void X_OpenChannel(OpenChannelPacket pkt, Destination to, Destination from)
        {
            if (IsForThisDevice(to))
                AcceptChannel(pkt, to, from, true, pkt.HopCount);
            else
                RefuseChannel(pkt);
        }

        protected void RefuseChannel(OpenChannelPacket pkt)
        {
            ChannelOpenedPacket reply = new ChannelOpenedPacket();
            reply.ChannelID = pkt.ChannelID;
            reply.HopCount = pkt.HopCount;
            reply.TheirNetworkID = pkt.TheirNetworkID;
            reply.Status = 1;
            WriteTextFrame(reply.Serialize());
        }

        /// <summary>
        /// Opens the channel the other side asked for; with takeCommands its input goes to the
        /// command reader.
        /// </summary>
        protected Channel AcceptChannel(OpenChannelPacket pkt, Destination to, Destination from, bool takeCommands, int hopCount)
        {
            ChannelOpenedPacket reply = new ChannelOpenedPacket();
            reply.ChannelID = pkt.ChannelID;
            reply.HopCount = hopCount;
            reply.TheirNetworkID = pkt.TheirNetworkID;

            if (to.User == null)
                to.User = LocalUserNameUpper;
            if (to.Service == null)
                to.Service = App.DeviceName;

            Channel ch = new Channel();
            ch.Connection = this;
            ch.ChannelID = pkt.ChannelID;
            ch.Status = ApiChannelStatus.Open;
            ch.SetHopCount(hopCount);
            ch.NetworkID = pkt.TheirNetworkID;
            ch.LocalDestination = to;
            // An empty sender is the peer itself, known by its login (a client may sign in without a device).
            Destination peer = RemoteDevice.Destination ?? new Destination(RemoteUserName, null);
            if (from.IsEmpty)
                from = RemoteUserName == null ? null : new Destination(peer.User, peer.Service);
            ch.RemoteDestination = from;
            channels[ch.ChannelID] = ch;
            if (takeCommands)
                ch.Listen(this, "input", onCommandInput);

            reply.Status = 0;
            WriteTextFrame(reply.Serialize());
            return ch;
        }

        /// <summary>
        /// Channels to this device, to one of its services (DEVICE-TYPE), or to the peer itself.
        /// </summary>
        static bool IsForThisDevice(Destination to)
        {
            if (to.Service == null)
                return true;
            string service = to.Service.ToUpper();
            foreach (string name in new string[] { App.DeviceName, App.EffectiveDeviceName })
            {
                if (name == null)
                    continue;
                string device = name.ToUpper();
                if (service == device || service.StartsWith(device + "-"))
                    return true;
            }
            return App.Client != null && App.Client.OurServices.FindByName(service) != null;
        }

        void onCommandInput(object a)
        {
            ConnectionInputArgs e = (ConnectionInputArgs)a;
            if (!e.IsText)
                return;
            string text = e.Text;
            e.ConsumeAll();
            GCommand command = GCommand.Parse(text);
            if (command == null)
                return;

            Channel ch = (Channel)e.Channel;
            if (command.CommandIs("login"))
                X_Login(ch, command);
            else
                X_RunCommand(ch, command);
        }

        protected virtual void X_RunCommand(Channel ch, GCommand command)
        {
            foreach (Module m in App.Server.Modules)
            {
                if (m.HasCommand(command.Command, ch.LocalAccount))
                {
                    m.QueueCommand(ch, command);
                    return;
                }
            }

            foreach (Module m in App.Server.Modules)
            {
                if (m.GetCmd(command.Command) != null)
                {
                    Reply(ch, "errNotAllowed '" + command.Command + "' requires login.");
                    return;
                }
            }
            Reply(ch, "errNotFound Unknown command '" + command.Command + "'.");
        }

        protected static void Reply(ApiChannel ch, string text)
        {
            ch.Write(text);
            ch.EOF();
        }

        /// <summary>
        /// A peer logs in with the device's own account (user name and password from the
        /// [client] settings) or with a token the cloud issued for a direct link, which the cloud
        /// confirms (tokencheck).
        /// </summary>
        protected virtual void X_Login(Channel ch, GCommand command)
        {
            CmdLoginRequest req = Json.TryParse<CmdLoginRequest>(command.Parameters);
            if (req == null)
            {
                Reply(ch, "errInvalid Invalid parameters.");
                return;
            }

            if (req.Token != null)
            {
                Connection cloud = ConnectionManager.Cloud;
                if (cloud == null || App.LocalAccount == null)
                {
                    Reply(ch, "errOffline The cloud is not connected.");
                    return;
                }
                cloud.GetControlChannel(delegate (ConnectionNewChannelArgs e)
                {
                    if (e.Channel == null)
                    {
                        Reply(ch, "errOffline The cloud is not connected.");
                        return;
                    }
                    e.Channel.ExecuteCommand("tokencheck", new CmdTokenCheckRequest { Token = req.Token }).ThenOnEvent(delegate (Promise p)
                    {
                        e.Channel.Release();
                        string text = p.Result as string;
                        CmdTokenCheckResponse res = text != null && text.StartsWith("OK ") ? Json.TryParse<CmdTokenCheckResponse>(text.Substring(3)) : null;
                        if (res == null || res.User == null)
                            Reply(ch, "errLogin The token was refused.");
                        else
                            Accept(ch, App.LocalAccount, res.User, res.Device);
                        return null;
                    });
                });
                return;
            }

            string user = App.Config.GetValue("client", "user");
            string password = App.Config.GetValue("client", "password");
            if (user == null || password == null || req.UserName == null
                || req.UserName.ToUpper() != user.ToUpper() || req.Password != password)
            {
                Reply(ch, "errLogin Wrong user name or password.");
                return;
            }
            Account account = App.LocalAccount;
            if (account == null)
            {
                account = new Account();
                account.UserName = user;
            }
            Accept(ch, account, user, req.DeviceName);
        }

        protected void Accept(Channel ch, Account account, string user, string device)
        {
            LocalAccount = account;
            RemoteUserName = user;
            if (device != null)
            {
                RemoteDevice.Destination = new Destination(user, device);
                ConnectionManager.AddConnection(user, this);
            }
            if (ch.RemoteDestination == null)
                ch.RemoteDestination = new Destination(user, device);
            CmdLoginResponse res = new CmdLoginResponse();
            res.UserName = user;
            res.DeviceName = App.DeviceName;
            res.IPAddress = RemoteIP;
            Reply(ch, "OK " + Json.Stringify(res));
            SetStatus(ConnectionStatus.Online);
        }

        void onClosing(object a)
        {
            ws.RemoveListener(this);
            ws = null;
            foreach (ApiChannel ch in new List<ApiChannel>(channels.Values))
            {
                freeChannels.Remove(ch);
                if (ch.ForwardingChannel != null)
                    Unpair(ch);
                ch.ClosedByOtherSide();
            }
            channels.Clear();
            SetStatus(IsDirect ? ConnectionStatus.Offline : ConnectionStatus.Disconnected);
        }

        public string Stats()
        {
            return (RemoteDeviceName ?? "?") + " " + Status + (IsDirect ? " direct" : "") + (Url != null ? " " + Url : "")
                + " channels=" + channels.Count + " in=" + BytesIn + " out=" + BytesOut;
        }

        public override void Disconnect()
        {
            if (ws != null)
                ws.Close();
        }

        /// <summary>
        /// Drops the socket and takes the connection off its user's list; the status stays as it
        /// was.
        /// </summary>
        public void Dispose()
        {
            if (ws != null)
            {
                ws.RemoveListener(this);
                ws.Close();
                ws = null;
            }
            if (RemoteDevice.Destination != null)
            {
                UserConnections uc = ConnectionManager.FindUser(RemoteDevice.Destination.User);
                if (uc != null)
                    uc.Remove(this);
            }
        }
    }

    public class CmdTokenCheckRequest
    {
        [Newtonsoft.Json.JsonProperty("token")]
        public string Token;
    }

    public class CmdTokenCheckResponse
    {
        [Newtonsoft.Json.JsonProperty("user")]
        public string User;

        [Newtonsoft.Json.JsonProperty("device")]
        public string Device;
    }
}
