// Part of the cloud relay stand-in (see Relay.cs): the meeting point of UdpConnection. The relay
// takes UDP packets on 127.0.0.1 at its own port number ([relay] port).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NodeNet;
using PriviTro;

namespace CloudRelay
{
    class UdpModule : Module
    {
        public UdpModule()
        {
            ModuleName = "Udp";
        }

        public override void RegisterCommands()
        {
            AddCommand("udp.init", typeof(CmdUdpInitRelay));
        }
    }

    /// <summary>
    /// udp.init {target}: a device opens a UdpConnection to another device of its user. The relay
    /// answers "1{address,port,token}" with its own UDP address and a token; the device sends the
    /// token there, so the relay sees where its packets come from and hands that to the target
    /// (udp.incoming {source,address,port,token}). The target sends the same token, and the relay
    /// answers the first device "2{address,port,token}" with where the target's packets come
    /// from, then ends the reply.
    /// </summary>
    class CmdUdpInitRelay : RelayCmd
    {
        static UdpClient socket;
        static Dictionary<string, CmdUdpInitRelay> waiting = new Dictionary<string, CmdUdpInitRelay>();

        string token;
        OnlineDevice target;
        IPEndPoint sourceEndPoint;

        protected override void x_Run()
        {
            CmdUdpInitRequest req = Json.TryParse<CmdUdpInitRequest>(Parameters);
            if (req == null || req.target == null)
            {
                DenyInvalid();
                return;
            }
            target = FindTarget(req.target);
            if (target == null || target.User.ToUpper() != Caller.User.ToUpper())
            {
                Error("errNotFound", "Device '" + req.target + "' is not known.");
                return;
            }
            if (target.Connection == null)
            {
                Error("errOffline", "Device '" + req.target + "' is offline.");
                return;
            }
            if (socket == null)
                Listen();

            IsLongRunning = true;
            token = Relay.NewToken();
            waiting[token] = this;
            CmdUdpInitResponse1 res = new CmdUdpInitResponse1();
            res.address = "127.0.0.1";
            res.port = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
            res.token = token;
            Write("1" + Json.Stringify(res) + "\n");
            Flush();
        }

        static void Listen()
        {
            socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, App.Config.GetIntValue("relay", "port", 1900)));
            Thread t = new Thread(delegate ()
            {
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data;
                    try
                    {
                        data = socket.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    string text = Encoding.UTF8.GetString(data);
                    Node.OnEventThread(delegate () { OnToken(text, from); });
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        static void OnToken(string token, IPEndPoint from)
        {
            CmdUdpInitRelay cmd;
            if (!waiting.TryGetValue(token, out cmd))
                return;
            if (cmd.sourceEndPoint == null)
            {
                cmd.sourceEndPoint = from;
                cmd.TellTarget();
            }
            else if (!from.Equals(cmd.sourceEndPoint))
            {
                waiting.Remove(token);
                CmdUdpInitResponse2 res = new CmdUdpInitResponse2();
                res.address = from.Address.ToString();
                res.port = from.Port;
                res.token = token;
                cmd.Write("2" + Json.Stringify(res) + "\n");
                cmd.FinishNoOutput();
            }
        }

        void TellTarget()
        {
            CmdUdpIncomingRequest incoming = new CmdUdpIncomingRequest();
            incoming.source = Caller.User.ToUpper() + "/" + Caller.Name;
            incoming.address = sourceEndPoint.Address.ToString();
            incoming.port = sourceEndPoint.Port;
            incoming.token = token;

            GetChannelRequest req = new GetChannelRequest();
            req.FromDestination = new Destination(target.User, "CLOUD");
            req.ToDestination = new Destination(target.User, target.Name);
            req.HopCount = 1 | 256;
            req.cb = delegate (ConnectionNewChannelArgs e)
            {
                if (e.Channel == null)
                {
                    Fail("errOffline", "Device '" + target.Name + "' can't be reached.");
                    return;
                }
                e.Channel.ExecuteCommand("udp.incoming", incoming).ThenOnEvent(delegate (Promise p)
                {
                    e.Channel.Close();
                    string reply = p.Result as string ?? "";
                    if (!reply.StartsWith("OK"))
                        Fail("errFailed", "Device '" + target.Name + "' refused: " + reply);
                    return null;
                });
            };
            target.Connection.GetChannel(req);
        }

        void Fail(string code, string message)
        {
            if (!waiting.Remove(token))
                return;
            Error(code, message);
        }
    }
}
