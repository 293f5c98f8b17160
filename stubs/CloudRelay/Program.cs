// Part of the cloud relay stand-in (see Relay.cs): its start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using NodeNet;
using PriviTro;

namespace CloudRelay
{
    /// <summary>
    /// CloudRelay.exe --config=relay.ini. [relay] port (on 127.0.0.1), accounts (the file of
    /// "user password" lines), files (where /cloud/ files are kept), help (the /mydrive/help/
    /// articles).
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            string configFile = "relay.ini";
            foreach (string arg in args)
            {
                if (arg.StartsWith("--config="))
                    configFile = arg.Substring("--config=".Length);
            }
            App.Config = new IniFile();
            if (!App.Config.Load(configFile))
            {
                Console.WriteLine("Can't read " + configFile);
                return 1;
            }
            App.Events = new EventEmitter();
            App.Dependencies = new DependencyController();
            App.DeviceName = "CLOUD";
            App.HomeFolder = Path.GetFullPath(App.Config.GetValue("relay", "files", "."));
            Relay.LoadAccounts(App.Config.GetValue("relay", "accounts", "accounts.txt"));

            App._Server = new Server();
            App._Server.Modules = new List<Module>();
            foreach (Module m in new Module[] { new RelayModule(), new RoomsModule(), new FilesModule(), new SharesModule(), new UdpModule(), new DokanModule() })
            {
                App._Server.Modules.Add(m);
                m.Init();
            }

            Node.InitWinForms();
            return Node.Start(delegate (object o)
            {
                HttpServer http = new HttpServer();
                http.AddRoute("GET", "/mydrive/ws", delegate (HttpServerRequestArgs e)
                {
                    RelayConnection con = new RelayConnection();
                    con.Listen(con, "connection", delegate (object a)
                    {
                        if (con.IsDisconnected)
                            con.Closed();
                    });
                    con.SetIncomingSocket(new WebSocket(e));
                });
                RelayHttp.AddRoutes(http);
                int port = App.Config.GetIntValue("relay", "port", 1900);
                http.Listen(IPAddress.Loopback, port);
                Console.WriteLine("Relay listening on 127.0.0.1:" + http.Sockets[0].LocalEndPoint.Port);
            });
        }
    }
}
