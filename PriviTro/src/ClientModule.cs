using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using NodeNet;

namespace PriviTro
{
    /// <summary>
    /// This device as a client of the cloud relay: it signs in with the [client] settings
    /// (cloud = the relay's WebSocket url, http/https = its web address, user, password,
    /// device), reports the addresses where other devices reach it directly (service.up), and
    /// keeps the connection up. It also holds the device's shares ([Folders]) and services.
    /// </summary>
    public class ClientModule : Module
    {
        public static ClientModule Instance;

        public Folders Folders = new Folders();
        public ServiceList OurServices = new ServiceList();
        public List<ServiceAddress> IPs;
        public UdpClientServer UdpServer;
        public Connection Cloud;
        public bool IsLoggedIn;
        /// <summary>Set by a sign-out: the device has no user until it signs in again.</summary>
        public bool SignedOut;
        public string CloudHttpUrl;
        public string CloudHttpsUrl;
        bool disconnectedByUser;
        List<string> preventDisconnect = new List<string>();
        List<GCallbackNoArgs> onConnected = new List<GCallbackNoArgs>();

        public ClientModule()
        {
            ModuleName = "MyDrive.Client";
            Instance = this;
            AddSupportedEvents("loginfailed");
        }

        public override void RegisterCommands()
        {
            if (App.DeviceName == null)
                App.DeviceName = App.Config.GetValue("client", "device", Environment.MachineName);
            CloudHttpUrl = App.Config.GetValue("client", "http");
            CloudHttpsUrl = App.Config.GetValue("client", "https");
            Folders.Load(App.Config);

            // The HTTP port is the configured one; once the server listens, this device's
            // addresses are known and it can sign in.
            App.Dependencies.CreateModule("client", onHttpUp).Requires("http");
            App.Dependencies.Resolve("client.port");
        }

        void onHttpUp()
        {
            IPs = GetAddresses(App.Server.http.Port);
            UdpServer = new UdpClientServer();
            UdpServer.Start();
            Connect();
        }

        /// <summary>
        /// The [client] ip setting (comma separated), or else this machine's IPv4 addresses.
        /// </summary>
        static List<ServiceAddress> GetAddresses(int port)
        {
            List<string> ips = new List<string>();
            string setting = App.Config.GetValue("client", "ip");
            if (setting != null)
                ips.AddRange(setting.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            else
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                            ips.Add(a.Address.ToString());
                    }
                }
            }
            List<ServiceAddress> list = new List<ServiceAddress>();
            foreach (string ip in ips)
            {
                foreach (string protocol in new string[] { "http", "ws" })
                {
                    ServiceAddress a = new ServiceAddress();
                    a.Protocol = protocol;
                    a.IPAddress = ip.Trim();
                    a.Port = port;
                    list.Add(a);
                }
            }
            return list;
        }

        public bool UserIsValid
        {
            get { return App.UserName != null && App.LocalAccount != null; }
        }

        /// <summary>
        /// Connected once signed in to the cloud, else the cloud connection's own state.
        /// </summary>
        public ConnectionStatus CloudStatus
        {
            get
            {
                if (Cloud == null)
                    return ConnectionStatus.Disconnected;
                if (Cloud.Status == ConnectionStatus.Online)
                    return ConnectionStatus.Connected;
                return Cloud.Status;
            }
        }

        public void Connect()
        {
            disconnectedByUser = false;
            string url = App.Config.GetValue("client", "cloud");
            if (url == null || App.Config.GetValue("client", "user") == null)
            {
                App.Log("No cloud or user in [client]: not signing in");
                callConnected();
                return;
            }
            if (Cloud != null)
                return;

            Cloud = new Connection(App.DeviceName, true);
            Cloud.RemoteDevice.Destination = new Destination(App.Config.GetValue("client", "user"), "CLOUD");
            Cloud.Listen(this, "connection", onCloudConnection);
            ConnectionManager.SetCloudConnection(Cloud);
            Cloud.ConnectToCloud(url, 30000);
        }

        void onCloudConnection(object a)
        {
            Connection con = (Connection)((ConnectionConnectArgs)a).Connection;
            if (con != Cloud)
                return;
            if (con.Status == ConnectionStatus.SocketConnected)
            {
                con.SetStatus(ConnectionStatus.LoggingIn);
                con.GetControlChannel(login);
            }
            else if (con.IsDisconnected)
            {
                IsLoggedIn = false;
                con.RemoveListener(this);
                Cloud = null;
                ConnectionManager.SetCloudConnection(null);
                callConnected();
                if (!disconnectedByUser)
                    Node.SetTimeout(5000, delegate () { if (Cloud == null && !disconnectedByUser) Connect(); });
            }
        }

        void login(ConnectionNewChannelArgs e)
        {
            if (e.Channel == null)
                return;
            ApiChannel ch = e.Channel;
            CmdLoginRequest req = new CmdLoginRequest();
            req.UserName = App.Config.GetValue("client", "user");
            req.Password = App.Config.GetValue("client", "password");
            req.DeviceName = App.DeviceName;
            req.client = "PriviTro";
            req.version = Globals.BuildDate;
            ch.ExecuteCommand("login", req).ThenOnEvent(delegate (Promise p)
            {
                string text = p.Result as string ?? "";
                ch.Close();
                if (!text.StartsWith("OK"))
                {
                    App.Log("Sign-in refused: " + text);
                    LoginFailedArgs f = new LoginFailedArgs();
                    int n = text.IndexOf(' ');
                    f.Status = n == -1 ? text : text.Substring(0, n);
                    f.Message = n == -1 ? "" : text.Substring(n + 1);
                    disconnectedByUser = true;
                    Emit("loginfailed", f);
                    Cloud.Disconnect();
                    return null;
                }
                CmdLoginResponse res = Json.TryParse<CmdLoginResponse>(text.Substring(2).Trim()) ?? new CmdLoginResponse();
                OnLoggedIn(res.UserName ?? req.UserName, res.DeviceName ?? App.DeviceName);
                return null;
            });
        }

        void OnLoggedIn(string user, string device)
        {
            bool changed = App.UserName != null && App.UserName.ToUpper() != user.ToUpper();
            string signedIn = App.UpperUserName + "/" + App.DeviceName;
            App.UserName = user;
            App.DeviceName = device;
            if (App.LocalAccount == null || changed)
            {
                App.LocalAccount = new Account();
                App.LocalAccount.UserName = user;
            }
            Cloud.LocalAccount = App.LocalAccount;
            Cloud.RemoteUserName = user;
            Cloud.RemoteDevice.Destination = new Destination(user, "CLOUD");
            ConnectionManager.AddConnection(user, Cloud);
            IsLoggedIn = true;
            Cloud.SetStatus(ConnectionStatus.Online);
            ConnectionManager.CloudConnected();
            ReportServices();
            if (signedIn != App.UpperUserName + "/" + App.DeviceName)
                App.Events.Emit("UserOrPasswordChanged");
            App.Events.Emit("login.completed");
            callConnected();
        }

        /// <summary>
        /// Tells the cloud where other devices reach this one directly.
        /// </summary>
        void ReportServices()
        {
            CmdServiceUpRequest_Internal req = new CmdServiceUpRequest_Internal();
            req.Name = App.DeviceName;
            req.Type = "DEVICE";
            req.Addresses = IPs;
            Cloud.GetControlChannel(delegate (ConnectionNewChannelArgs e)
            {
                if (e.Channel == null)
                    return;
                e.Channel.ExecuteCommand("service.up", req).ThenOnEvent(delegate (Promise p)
                {
                    e.Channel.Release();
                    return null;
                });
            });
        }

        void callConnected()
        {
            List<GCallbackNoArgs> list = onConnected;
            onConnected = new List<GCallbackNoArgs>();
            foreach (GCallbackNoArgs cb in list)
                cb();
        }

        /// <summary>
        /// Calls cb once signed in, or once the attempt to sign in has ended.
        /// </summary>
        public void ConnectToCloud(GCallbackNoArgs cb)
        {
            if (IsLoggedIn)
            {
                cb();
                return;
            }
            onConnected.Add(cb);
            if (Cloud == null)
                Connect();
        }

        public void PreventDisconnect(string tag)
        {
            preventDisconnect.Add(tag);
        }

        public void AllowDisconnect(string tag)
        {
            preventDisconnect.Remove(tag);
        }

        /// <summary>
        /// Drops the cloud connection unless someone is still using it (PreventDisconnect).
        /// </summary>
        public void Disconnect()
        {
            if (preventDisconnect.Count > 0 || Cloud == null)
                return;
            disconnectedByUser = true;
            Cloud.Disconnect();
        }

        public void DisconnectByUser()
        {
            disconnectedByUser = true;
            if (Cloud != null)
                Cloud.Disconnect();
        }

        public void SignOut()
        {
            DisconnectByUser();
            SignedOut = true;
            App.UserName = null;
            App.LocalAccount = null;
            App.Events.Emit("UserOrPasswordChanged");
        }

        public void SendUdp(string address, int port, string data)
        {
            UdpServer.Send(address, port, Encoding.UTF8.GetBytes(data));
        }

        public void OpenLog()
        {
            App.Native.Execute(App.ResolveFileName("{app.private}/privitro.log"));
        }

        /// <summary>
        /// The file manager's web files come from the cloud's /mydrive/ folder into WebRoot.
        /// </summary>
        public void DownloadFileman(bool force)
        {
            foreach (string file in new string[] { "browser.html", "mobile.html" })
            {
                string to = System.IO.Path.Combine(App.WebRoot, file);
                if (!force && System.IO.File.Exists(to))
                    continue;
                if (CloudHttpUrl == null)
                    return;
                App.CreateFolder(App.WebRoot);
                HttpGet.Download(CloudHttpUrl.TrimEnd('/') + "/mydrive/" + file, to);
            }
        }
    }
}
