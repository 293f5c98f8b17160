/*
 * Keeps the process-wide registry of connections grouped by upper-cased user name, plus at most
 * one cloud connection whose events are re-emitted as "cloudconnection". Channel requests come in
 * through the GetChannelFromTo and GetChannelTo overloads, which build a GetChannelRequest for
 * GetChannel. GetChannel runs on the event thread, fills in missing user and device names, then
 * tries a direct connection to the target service and falls back to routing through the cloud.
 * Commands go out as DriveCommand objects whose replies start with OK followed by JSON, and
 * connection state is pushed to the client as connectioninfo notifications.
 */
using System;
using System.Collections.Generic;
using NodeNet;

namespace PriviTro
{
    /// <summary>
    /// One entry of a connectioninfo notification: the target user and device, the status, whether
    /// the path is direct, and its URL.
    /// </summary>
    public class JsonConnectionInfo
    {
        public string destination;
        public ConnectionStatus status;
        public bool isDirect;
        public string address;
    }

    public static class ConnectionManager
    {
        // List of UserConnections where we have at least one mydrive connected to the user id.

        public static List<UserConnections> Connections;

        // List of cloud servers (also Backend.Clouds).

        public static CloudServerList CloudServers;

        // Connection to our cloud server or null if we don't have one.

        private static Connection _Cloud;

        /// <summary>
        /// This private emitter publishes "cloudconnection" and also serves as the owner key for
        /// listeners placed on the cloud connection, so those listeners can be removed by owner.
        /// </summary>
        static EventEmitter emitter;


        static ConnectionManager()
        {
            Connections = new List<UserConnections>();
            CloudServers = new CloudServerList();

            emitter = new EventEmitter();
            emitter.AddSupportedEvents("cloudconnection");
        }

        public static EventEmitterListener Listen(object owner, string eventName, GCallback callback, object user = null)
        {
            return emitter.Listen(owner, eventName, callback, user);
        }

        public static int RemoveListener(object owner, string eventName)
        {
            return emitter.RemoveListener(owner, eventName);
        }

        public static int RemoveListener(object owner)
        {
            return emitter.RemoveListener(owner);
        }


        /// <summary>
        /// Replaces the current cloud connection. The keep-alive for a new cloud is taken before
        /// the old cloud's keep-alive is released. The old cloud's listener is removed before the
        /// swap, so its later events no longer reach onCloudConnection. Passing null simply drops
        /// the current cloud.
        /// </summary>
        public static void SetCloudConnection(Connection cloud)
        {
          


            if (cloud != null)
                Node.KeepAlive("ConnectionManager", true);

            if (_Cloud != null)
                Node.KeepAlive("ConnectionManager", false);

            if (_Cloud != null)
            {
                _Cloud.RemoveListener(emitter);

            }

            if (cloud == null)
                Node.Log("SetCloudConnection(null)", "SetCloudConnection");
            else
                Node.Log("SetCloudConnection(cloud " + cloud.ObjectID.ToString() + ")", "SetCloudConnection");

            _Cloud = cloud;

            if (_Cloud != null)
            {
                NodeNet.Assert.IsNull(cloud as DirectConnection);

                _Cloud.Listen(emitter, "connection", onCloudConnection);
            }


        }


        /// <summary>
        /// A Disconnected cloud stays as Cloud but stops forwarding events. A Closed cloud must be
        /// the current one and is dropped, after which Cloud and CloudStatus report none. Both
        /// cases, and every other status, are re-emitted to ConnectionManager listeners.
        /// </summary>
        static void onCloudConnection(object _e)
        {
            var e = (ConnectionConnectArgs)_e;


            if (e.Connection.Status == ConnectionStatus.Disconnected)
            {
                e.Connection.RemoveListener(emitter);

            }
            else if (e.Connection.Status == ConnectionStatus.Closed)
            {
               

                NodeNet.Assert.AreEqual(e.Connection, _Cloud);
                _Cloud.RemoveListener(emitter);
              
                _Cloud = null;

            }

            emitter.Emit("cloudconnection", e);

        }


        // This returns the cloud connection (or null).

        public static Connection Cloud
        {
            get {
                return _Cloud;
            }
        }


        public static ConnectionStatus CloudStatus
        {
            get
            {
                // With no cloud the status reads Disconnected, so callers need no null check.
                if (_Cloud == null)
                    return ConnectionStatus.Disconnected;

                return _Cloud.Status;
            }
        }

        public static void CloudConnected()
        {
            // called when the cloud has been connected to its server.


            lock (Connections)
            {
                // Runs under the Connections lock, so the list cannot change while each user
                // prunes its stale connections.
                foreach (var uc in Connections)
                {
                    uc.ClearStaleConnections();
                }
            }

        }

        public static UserConnections FindUser(string user)
        {
            // finds a user in our list with connections or null.

            if (user == null)
                return null;

            // Names are compared upper-cased. GetUser stores them the same way, so lookups ignore
            // case.
            user = user.ToUpper();

            lock (Connections)
            {
                foreach (var uc in Connections)
                {
                    if (uc.UserName == user)
                        return uc;
                }
            }

            return null;
        }


        public static UserConnections GetUser(string user)
        {
            // Finds user and if none exists, creates one.

            if (user == null)
                return null;


            var uc = FindUser(user);
            if (uc != null)
                return uc;


            // add a user.

            uc = new UserConnections();
            uc.UserName = user.ToUpper();

            // add one.
            lock (Connections)
            {
                Connections.Add(uc);
            }

            return uc;
        }


        public static void AddConnection(string user, Connection con)
        {
            // A null user is accepted only for a FRONTEND connection; this is asserted, and the
            // connection is then not registered.
            if (user == null) {
                NodeNet.Assert.AreEqual("FRONTEND", con.RemoteDevice.Destination.Service);
                return;
            }

            Node.Log("ConnectionManager.Add(" + App.V(user) + ")", "AddConnection");

            lock (Connections)
            {
                // GetUser takes the same lock again; C# monitors are re-entrant, so the nested
                // lock does not block.
                var uc = GetUser(user);

                uc.AddConnection(con);
            }

        }

        public static void GetCloudForUser(string userName, CloudModule_GetCloudForUser cb)
        {
            // A null name is only logged with a stack trace, and the request is still sent.
            if (userName == null)
            {
                Node.Log("GetCloudForUser - userName is null", "GetCloudForUser");


                    Node.Log(Environment.StackTrace, "GetCloudForUser");


            }    


            // if we are a cloud server, tell librarian.

            GetUserRequest req = new GetUserRequest();
            req.UserName = userName;

            DriveCommand cmd = new DriveCommand();

            // When a cloud connection exists, the request goes to /CLOUD/ after a failed
            // assertion; otherwise it is sent to the frontend.
            if (Cloud != null)
            {
                NodeNet.Assert.Fail("When do we get here? What should destination be?");

                cmd.Destination = new Destination("/CLOUD/");

            }
            else
            {
                cmd.Destination = new Destination("/FRONTEND/");
            }

            

            cmd.Command = "getuser";
            cmd.Args = req;
            cmd.OnData = (e) =>
            {
                if (e == null) { cb(null); return; }
                if (e.Text == null) { cb(null); return; }

                // Replies have the form "OK " followed by JSON, so Substring(3) skips the status
                // and the space. Any other reply, or one that does not parse, gives the callback
                // null.
                if (e.Text.StartsWith("OK") == false)
                {
                    cb(null);

                    return;
                }

                GetUserResponse resp = Json.TryParse<GetUserResponse>(e.Text.Substring(3));
                // The reply's WebSocketUrl is mapped to a known CloudServer entry, and that lookup
                // decides what the callback receives.
                if (resp == null)
                    cb(null);
                else
                    cb(CloudServers.GetServerByWebSocketUrl(resp.WebSocketUrl));


            };

            cmd.Go();



        }


        // This calls a cloud backend to get a list of services bound to user.

        private static void GetServices(string user, GetServicesCallback cb)
        {
            // Without a cloud connection there is no one to ask, so the callback gets null at
            // once.
            if (Cloud == null)
            { 
                cb(null);
                return;
            }


            DriveCommand cmd = new DriveCommand();

            // Sent to the CLOUD service under the given user; the parsed devices list, or null if
            // parsing fails, goes to the callback.
            cmd.Destination = new Destination(user, "CLOUD");
            cmd.Command = "services";
            cmd.OnData = (e) =>
            {
                if (e.Text.StartsWith("OK") == false)
                {
                    cb(null);
                    return;
                }

                CmdServicesResult resp = Json.TryParse<CmdServicesResult>(e.Text.Substring(3));

                cb(resp);


            };

            cmd.Go();

        }


        /// <summary>
        /// Parses the destination, defaults its user to the local user, and finds that user's
        /// connection to the named service. The socket's connect attempt is aborted only while that
        /// connection is still connecting. If there is no user entry, no connection, or a finished
        /// attempt, nothing changes.
        /// </summary>
        public static void TryNextConnection(string destination)
        {
            if (string.IsNullOrEmpty(destination))
                return;

            Destination d = new Destination(destination);

            if (d.User == null)
                d.User = App.UserName;


            UserConnections userConnections = ConnectionManager.FindUser(d.User);

            if (userConnections == null) {
                return;
            }


            Connection connection = userConnections.FindConnectionToService(d.Service);

            if (connection == null) {
                return;
            }



            if (connection.IsConnecting == false) { 
               
                return;
            }

            connection.EndSocket.AbortConnect();
        }


        /// <summary>
        /// Sends connectioninfo.reset, then one connectioninfo for each registered connection, then
        /// a final entry for this device itself, marked connected and direct with no address. The
        /// client can therefore rebuild its list from scratch.
        /// </summary>
        public static void NotifyConnectionInfo()
        {
            App.LogToFile("NotifyConnectionInfo 1");
           
            App.TryNotifyClient("connectioninfo.reset", null);


            App.LogToFile("NotifyConnectionInfo 2");

            foreach (UserConnections uc in Connections)
            {
                foreach (Connection con in uc.Connections)
                {
                    NotifyConnectionInfo(con);
                }
            }


            App.LogToFile("NotifyConnectionInfo 3");


            // localhost connection....

            JsonConnectionInfo msg;

            msg = new JsonConnectionInfo();
            msg.destination = App.UpperUserName + "/" + App.DeviceNameUpper;
            msg.status = ConnectionStatus.Connected;
            msg.isDirect = true;
            msg.address = null;

            App.LogToFile("NotifyConnectionInfo 4");
            App.TryNotifyClient("connectioninfo", msg);
            App.LogToFile("NotifyConnectionInfo 5");


        }


        public static void NotifyConnectionInfo(Connection con)
        {
            // Unused connections and connections without a remote destination are not reported.
            if (con.Status == ConnectionStatus.Unused)
                return;

            if (con.RemoteDevice.Destination == null)
                return;

            JsonConnectionInfo msg = new JsonConnectionInfo();

            msg.destination = con.RemoteDevice.Destination.ToUpperString();

            msg.status = con.Status;

            // While a connection is still connecting, its path is reported as not direct, whatever
            // IsDirect currently holds.
            if (con.Status == ConnectionStatus.Connecting)
                msg.isDirect = false;
            else
                msg.isDirect = con.IsDirect;

            msg.address = con.Url;
            
            App.TryNotifyClient("connectioninfo", msg);

        }

        public static void OnConnectionChanged(Connection con)
        {
            NotifyConnectionInfo(con);
            // The download queue pauses and resumes with the cloud connection (CloudStatus).
            Destination d = con.RemoteDevice.Destination;
            // Only connections whose remote service is CLOUD raise connection.changed.
            if (App.Events != null && d != null && d.Service == "CLOUD")
                App.Events.Emit("connection.changed");
        }

    
        
        public static void GetChannelFromTo(string fromDestination, string toDestination, Connection_OnGetChannel cb, int hopCount = 1)
        {
            GetChannelFromTo(new Destination(fromDestination), new Destination(toDestination), cb, hopCount);
        }

        /// <summary>
        /// Every overload ends here or in GetChannel with a request object; a null fromDestination
        /// is filled in later by GetChannel.
        /// </summary>
        public static void GetChannelFromTo(Destination fromDestination, Destination toDestination,
            Connection_OnGetChannel cb, int hopCount = 1, int networkID = 0)
        {
            GetChannelRequest req = new GetChannelRequest();

            req.FromDestination = fromDestination;
            req.ToDestination = toDestination;
            req.cb = cb;
            
            req.HopCount = hopCount;
            req.NetworkID = networkID;

            GetChannel(req);
        }

        public static void GetChannelTo(MyDrivePath toPath, Connection_OnGetChannel cb, int hopCount = 1)
        {
            GetChannelFromTo(null, new Destination(toPath.User, toPath.Device), cb, hopCount, 0);
        }

        public static void GetChannelTo(Destination toDestination, Connection_OnGetChannel cb, int hopCount = 1)
        {
            GetChannelFromTo(null, toDestination, cb, hopCount, 0);
        }


        /// <summary>
        /// Unlike the other overloads, this one leaves FromDestination null and NetworkID zero, so
        /// GetChannel's defaults apply.
        /// </summary>
        public static void GetChannelTo(string toDestination, Connection_OnGetChannel cb, int hopCount = 1)
        {
            GetChannelRequest req = new GetChannelRequest();
         
            req.ToDestination = new Destination(toDestination);
            req.cb = cb;
        
            req.HopCount = hopCount;

            GetChannel(req);
        }


        public static void GetChannel(GetChannelRequest req)
        {
            // Requests must arrive with NetworkID 0; GetChannel itself may later copy a connecting
            // DirectConnection's NetworkID into the request.
            NodeNet.Assert.AreEqual(0, req.NetworkID);

            // Calls from other threads are re-posted to the event thread, so all connection
            // lookups below happen on that thread.
            if (!Node.IsEventThread())
            {
                Node.OnEventThread(() => GetChannel(req));
                return;
            }

            Node.AssertIsEventThread();




            // Without a logged-in user, the request resolves immediately with new empty args
            // instead of a channel.
            if (App.UserName == null)
            {
                req.Resolve(new ConnectionNewChannelArgs());
                return;
            }

            NodeNet.Assert.AreNotEqual(0, req.HopCount);

            if (req.FromDestination == null)
                req.FromDestination = new Destination(App.UserName, App.DeviceName);

            NodeNet.Assert.IsNotNull(req.ToDestination, "toDestination is null in GetChannel");

            Node.Log("ConnectionManager.GetChannel:", "GetChannel");
            Node.Log("  fromDestination=" + req.FromDestination.ToString(), "GetChannel");
            Node.Log("  toDestination=" + req.ToDestination.ToString(), "GetChannel");

            if (req.ToDestination.Service == null)
            {
                // we are asking for a connection to the user (not a service).

                req.Resolve(new ConnectionNewChannelArgs());
                return;
            }


            // Missing user and service parts on either end default to the local user name and
            // device name.
            if (req.FromDestination.User == null)
            {
                req.FromDestination.User = App.UserName;
            }

            if (req.FromDestination.Service == null)
                req.FromDestination.Service = App.DeviceName;

            NodeNet.Assert.IsNotNull(req.FromDestination.User);
            NodeNet.Assert.IsNotNull(req.FromDestination.Service);

            if (req.ToDestination.User == null)
            {
                req.ToDestination.User = App.UserName;
            }


            // A "<CLOUD>" marker in the service name, or the global ForceCloud setting, skips the
            // direct path. For example, service "<CLOUD>NAS" becomes "NAS" and is routed through
            // the cloud. Without a cloud connection this fails immediately.
            if (req.ToDestination.Service.Contains("<CLOUD>") || App.ForceCloud)
            {
                Node.Log("We want to force a cloud connection", "GetChannel");

                if (Cloud == null) {
                    req.Resolve(new ConnectionNewChannelArgs()); return;
                }

               

                req.ToDestination.Service = req.ToDestination.Service.Replace("<CLOUD>", "");
                req.ForceCloudRouting = true;
            }
      

            if (req.ForceCloudRouting == false)
            {
               
                // GetUser creates the user's entry if needed, so the first request to a user also
                // registers that user.
                UserConnections uc = GetUser(req.ToDestination.User);
                Connection conn = uc.FindConnectionToService(req.ToDestination.Service);


                DirectConnection dc = conn as DirectConnection;

                if (dc != null)
                {
                    Node.Log("  FindConnectionToService returned a DirectConnection to " + dc.RemoteDevice.Destination.ToString()
                        + " with DirectStatus=" + dc.Status.ToString() + ", SocketHandle=" + dc.SocketHandle.ToString()
                        + ", dc.NetworkID=" + dc.NetworkID.ToString(), "GetChannel");

                    // An Offline direct connection is discarded and rebuilt below when retries are
                    // allowed; otherwise the request fails at once.
                    if (dc.Status == ConnectionStatus.Offline)
                    {
                        if (dc.AllowConnectionRetry())
                        {
                            uc.Remove(dc);
                            conn = null;
                            dc = null;
                        }
                        else
                        {
                            req.Resolve(new ConnectionNewChannelArgs());
                            return;
                        }
                    }
                    else if (dc.Status == ConnectionStatus.Connecting)
                    {
                        string n = App.Native.GetNetworkName();
                        if (n != dc.NetworkName)
                        {
                            // Bug workaround:  We were supposed to get UDP status when the network changed, but we didn't
                            // really get it (except one time on iMac that I saw).  So what we will do here
                            // is check if cached GetNetworkName matches the one stored in DirectConnection.  If its
                            // not there, we tear down the DC and try again.

                            Node.Log("network changed so try to connect again", "GetChannel");

                            uc.Remove(dc);
                            conn = null;
                            dc = null;
                        }
                        else 
                        {
                            // The current attempt continues, so the request takes its NetworkID
                            // and is then queued on that connection below.
                            req.NetworkID = dc.NetworkID;
                        }
                    }
                    else if (dc.Status == ConnectionStatus.NotPossible)
                    {
                        // No direct path to the device: the request goes through the cloud below.
                    }
                    else
                    {
                        // Any remaining status passes the request straight to the existing direct
                        // connection.
                        dc.GetChannel(req);
                        return;
                    }
                }


                // Reached when there was no connection at all or the old direct one was discarded
                // above. The network name is saved so a later Connecting check can detect a
                // network change, and the connection is registered before it is asked for the
                // channel.
                if (conn == null && dc == null)
                {
                    dc = new DirectConnection(App.DeviceName);

                    Node.Log("GetConnection adding new connection (conid=" + dc.ObjectID.ToString() + ") to service=" + req.ToDestination.ToString(), "GetChannel");

                    dc.NetworkName = App.Native.GetNetworkName();

                    dc.LocalAccount = App.LocalAccount;

                    dc.RemoteDevice.Destination =
                        new Destination(req.ToDestination.User, req.ToDestination.Service);

                    uc.AddConnection(dc);
                    dc.GetChannel(req);

                    return;
                }

                // Covers a non-direct connection and a direct one left Connecting or NotPossible.
                // A connected one serves the request, a connecting one queues it, and anything
                // else drops through to the cloud.
                if (conn != null)
                {
                    if (conn.IsConnected == true)
                    {
                        conn.GetChannel(req);
                        return;
                    }

                    if (conn.IsConnecting)
                    {
                        conn.queueGetChannel(req);
                        return;
                    }
                }
            } // force cloud routing...

            // As a last resort the request is relayed through the cloud connection, or it fails
            // with empty args when there is none.
            if (Cloud == null)
            {
                req.Resolve(new ConnectionNewChannelArgs());
                return;
            }



            Cloud.GetChannel(req);

        }


        /// <summary>
        /// Logs every known user and its connections, then returns this user's list, creating an
        /// empty entry for an unknown user.
        /// </summary>
        public static List<Connection> GetConnectionsForUser(string user)
        {


            Node.Log("ConnectionManager.GetConnectionsForUser('" + user + "'):", "GetConnectionsForUser");

            foreach (var ou in ConnectionManager.Connections)
            {
                Node.Log("  " + ou.UserName, "GetConnectionsForUser");
                foreach (var oc in ou.Connections)
                {
                    Node.Log("    " + oc.RemoteDeviceName, "GetConnectionsForUser");
                }
            }

            return GetUser(user).Connections;
        }



        public static void Stats()
        {
        }

        /// <summary>
        /// Sends one command and resolves the promise with the text of the first reply. The reply
        /// handler is registered before Execute so it is in place when the answer arrives, and the
        /// channel is released on that reply. With no channel, the promise resolves with no value.
        /// </summary>
        public static NodeNet.Promise SendCommand(Destination remoteDestination, string command, object args)
        {
            NodeNet.Promise p = new NodeNet.Promise();


            ConnectionManager.GetChannelTo(remoteDestination, (che) =>
            {
                ApiChannel ch = che.Channel;

                if (ch == null)
                    p.Resolve();
                else
                {
                    ch.OnNextInput((e) =>
                    {
                        ch.Release();
                        p.ResolveString(e.Text);
                    });

                    ch.Execute(command, args);
                }
            });

            return p;
        }




    }
}
