// Part of the cloud relay stand-in (see Relay.cs).
using System;
using Newtonsoft.Json.Linq;
using NodeNet;
using PriviTro;

namespace CloudRelay
{
    /// <summary>
    /// One device's WebSocket to the relay. Channels to "" or USER/CLOUD end here and run the
    /// relay's commands; channels to another device of a user are opened on that device's
    /// connection and the two legs are paired, so frames pass with only their ids rewritten.
    /// </summary>
    class RelayConnection : Connection
    {
        public OnlineDevice Device;

        public RelayConnection() : base("CLOUD")
        {
        }

        public string UserUpper
        {
            get { return Device == null ? null : Device.User.ToUpper(); }
        }

        protected override void X_OpenChannel(OpenChannelPacket pkt, Destination to, Destination from)
        {
            bool toCloud = to.IsEmpty || (to.Service != null && to.Service.ToUpper() == "CLOUD");
            if (Device == null)
            {
                // Before sign-in only the login channel opens.
                if (to.IsEmpty)
                    AcceptChannel(pkt, to, from, true, 1);
                else
                    RefuseChannel(pkt);
                return;
            }

            if (from.IsEmpty)
                from = new Destination(Device.User, Device.Name);
            if (to.User == null)
                to.User = Device.User;
            // A device speaks for its own user; as another identity only to its own user's devices.
            if (from.User != UserUpper && to.User != UserUpper)
            {
                RefuseChannel(pkt);
                return;
            }

            if (toCloud)
            {
                // Commands on a user's cloud act for that user, whoever asks.
                Account account = Relay.GetAccount(to.User);
                if (account == null)
                    RefuseChannel(pkt);
                else
                    AcceptChannel(pkt, to, from, true, 1).LocalAccount = account;
                return;
            }

            OnlineDevice target = Relay.FindDevice(to.User, to.Service);
            int hop = ((pkt.HopCount & 255) + 1) | 256;
            if (target == null || target.Connection == null || (hop & 255) > 5)
            {
                RefuseChannel(pkt);
                return;
            }

            GetChannelRequest req = new GetChannelRequest();
            req.FromDestination = from;
            req.ToDestination = to;
            req.HopCount = hop;
            req.cb = delegate (ConnectionNewChannelArgs e)
            {
                if (e.Channel == null || ws == null)
                {
                    if (e.Channel != null)
                        e.Channel.Close();
                    RefuseChannel(pkt);
                    return;
                }
                Channel mine = AcceptChannel(pkt, to, from, false, e.Channel.GetHopCount());
                Pair(mine, e.Channel);
            };
            target.Connection.GetChannel(req);
        }

        /// <summary>
        /// Sign-in with user name and password, or with the session token of an earlier sign-in.
        /// </summary>
        protected override void X_Login(Channel ch, GCommand command)
        {
            CmdLoginRequest req = Json.TryParse<CmdLoginRequest>(command.Parameters);
            JObject raw = Json.TryParse<JObject>(command.Parameters);
            if (req == null)
            {
                Reply(ch, "errInvalid Invalid parameters.");
                return;
            }
            string device = req.DeviceName ?? (raw == null ? null : (string)raw["machineName"]);
            string user = null;
            if (req.Token != null)
                Relay.SessionTokens.TryGetValue(req.Token, out user);
            else if (req.UserName != null)
            {
                string password;
                if (Relay.Passwords.TryGetValue(req.UserName.ToUpper(), out password) && password == req.Password)
                    user = req.UserName.ToUpper();
            }
            if (user == null)
            {
                Reply(ch, "errLogin Wrong user name, password or token.");
                return;
            }
            if (device == null)
            {
                Reply(ch, "errInvalid No device name.");
                return;
            }

            string name = Relay.UserNames[user];
            OnlineDevice d = Relay.FindDevice(name, device);
            if (d == null || d.Name.ToUpper() != device.ToUpper())
            {
                d = new OnlineDevice();
                d.User = name;
                d.Name = device;
                Relay.GetDevices(name)[device.ToUpper()] = d;
            }
            if (d.Connection != null && d.Connection != this)
                d.Connection.Disconnect();
            d.Connection = this;
            d.Version = req.version;
            Device = d;

            Account account = new Account();
            account.UserName = name;
            LocalAccount = account;
            RemoteUserName = name;
            RemoteDevice.Destination = new Destination(name, device);

            string token = Relay.NewToken();
            Relay.SessionTokens[token] = user;
            CmdLoginResponse res = new CmdLoginResponse();
            res.Token = token;
            res.UserName = name;
            res.DeviceName = device;
            res.IPAddress = RemoteIP;
            Reply(ch, "OK " + Json.Stringify(res));
            SetStatus(ConnectionStatus.Online);
        }

        public void Closed()
        {
            if (Device != null && Device.Connection == this)
                Device.Connection = null;
            CloudFileLock.ReleaseAll(this);
        }
    }
}
