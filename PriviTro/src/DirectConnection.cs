/*
 * Connects to a remote device on behalf of the application controller by asking the cloud for the
 * device's service links, then opening websocket attempts to each link and logging in over the
 * first one that succeeds. X_GetChannel chooses what to do from the status captured when the call
 * arrived: NotConnected starts the connect sequence, in-progress states queue the request,
 * NotPossible hands it to ConnectionManager, and Online opens the channel on this connection. The
 * cloud callbacks pass shared state between them through the cloud channel, the login token, the
 * list of pending attempts and the wakeup counter. A 60-second connecting timer bounds the whole
 * attempt and is stopped when the attempt ends some other way.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using NodeNet;

namespace PriviTro
{
    /** When an application is run in controlled mode, DirectConnection is used as a connection to the application controller.
	*/
    public class DirectConnection : Connection
    {
        /// <summary>
        /// Collects FinalLog lines only while the connection is not Online, and is cleared again
        /// when a reconnect is seen in onConnectionStatusChanged.
        /// </summary>
        public string log;

        public string NetworkName;
        /// <summary>
        /// Stamped when an attempt ends Offline, either in Finish_Offline or by the connecting
        /// timer, and read by AllowConnectionRetry.
        /// </summary>
        public long LastTickCount;
        /// <summary>
        /// Cloud control channel used for getservicelink and wakeup; set in onGotCloudChannel and
        /// nulled on timeout, close or Finish_Offline.
        /// </summary>
        private ApiChannel ch;
        /// <summary>
        /// Token from the getservicelink response, sent later in the login command.
        /// </summary>
        private string token;
        /// <summary>
        /// Websocket attempts still pending. It is null before any attempt, after the last one
        /// fails and once one of them has won.
        /// </summary>
        private List<ConnectingConnection> connecting;
        /// <summary>
        /// Counts getservicelink "errNotFound" replies since BeginConnect; 0 means no wakeup has
        /// been sent yet.
        /// </summary>
        private int nWakeUp;
        /// <summary>
        /// 0 means no connecting timer is running; StartConnectingTimer asserts this before it
        /// starts one.
        /// </summary>
        private long timerID = 0;

        /// <summary>
        /// Subscribes to its own "connection" event, so status changes reach
        /// onConnectionStatusChanged, which starts the login once the socket is connected.
        /// </summary>
        public DirectConnection(string localDeviceName) : base(localDeviceName, true)
        {
            Assert.AreEqual(true, IsOutgoing);
            log = "";

			IsDirect = true;

			Listen(this, "connection", onConnectionStatusChanged);
        }

        protected override void FinalLog(string t)
        {
            base.FinalLog(t);

            // log is just used for troubleshooting connection failures
            if (Status != ConnectionStatus.Online)
                log += t + "\r\n";
        }

        /** another application gave us a new channel...
		*/
        protected override void X_GetChannel(GetChannelRequest req)
        {
            // Captures Status now, so that a request queued during Connecting and replayed later
            // is still handled under the status it arrived with.
            X_GetChannel(req, Status);
        }

        /** Our Status can be changed after X_GetChannel is received and queued internally.
		 * The queued tasks will be effected by the new Status.
		 * So we pass in the status as a parameter at the time X_GetChannel is called,
		 * so X_GetChannel knows the status at the time it was called.
		 * 
		 * This will only be a concern when we are in connecting status (connecting to cloud)
		 * because in other cases X_GetChannel will not queue the task.
		 */
        private void X_GetChannel(GetChannelRequest req, ConnectionStatus effectiveStatus)
        {
            // Only a request re-issued from the cloud listener below has no callback, and it
            // always arrives with NotConnected.
            if (req.cb == null)
                Assert.AreEqual(ConnectionStatus.NotConnected, effectiveStatus);
            Assert.AreNotEqual(0, req.HopCount);
            Assert.IsNotNull(req.ToDestination);

            // A missing sender defaults to this user and device.
            if (req.FromDestination == null)
            {
                req.FromDestination = new Destination(App.UserName, App.DeviceName);
            }

            string sDestination = null;
            if (req.ToDestination != null)
            {
                sDestination = req.ToDestination.ToString();
            }
            else
            {
                sDestination = RemoteDeviceName;
            }

            Log("DirectConnection.X_GetChannel sDestination='" + sDestination
                + "', Connection.Destination='" + RemoteDeviceName
                + "', fromDestination=" + req.FromDestination.ToString()
                + ", hopCount=" + req.HopCount.ToString() 
                + ", Status=" + Status.ToString() + ", effectiveStatus=" + effectiveStatus.ToString());

            if (req.ToDestination.User != App.UpperUserName)
            {
                // ToDevice should always be the upper user
                Assert.AreEqual(App.UpperUserName, req.FromDestination.User);
            }

            // Records the requested service on the remote device; OnConnectionRedirect later
            // copies these services to the connection it redirects to.
            AddRemoteService(req.ToDestination.Service);

            // NotConnected starts the connect sequence. Without a cloud connection nothing can be
            // looked up, so the request resolves at once with NotPossible.
            if (effectiveStatus == ConnectionStatus.NotConnected)
            {
                if (ConnectionManager.Cloud == null)
                {
                    Log("Cloud = null, so NotPossible");
                    NetworkID = 0;
                    SetStatus(ConnectionStatus.NotPossible);
                    req.Resolve(new ConnectionNewChannelArgs());
                }
                else
                {
                    // Status becomes Connecting before the request is queued, so calls that arrive
                    // in the meantime take the queueing branch.
                    SetStatus(ConnectionStatus.Connecting);

                    StartConnectingTimer();

                    // The original request waits in the queue; a re-issued request has no callback
                    // and is not queued a second time.
                    if (req.cb != null)
                        queueGetChannel(req);

                    string s = "ConnectionManager.Cloud.Status=" + ConnectionManager.Cloud.Status.ToString();
                    if (ConnectionManager.Cloud.EndSocket != null)
                    {
                        s += ", EndSocket.Handle=" + ConnectionManager.Cloud.EndSocket.Handle.ToString();
                        s += ", EndSocket.Status=" + ConnectionManager.Cloud.EndSocket.Status.ToString();
                    }
                    else
                    {
                        s += ", EndSocket=null";
                    }
                    Log(s);

                    // Three cloud states: Online fetches a control channel now, CloudFailover
                    // gives up, and anything else waits for the cloud's "cloudconnection" event.
                    if (ConnectionManager.CloudStatus == ConnectionStatus.Online)
                    {
                        Log("Cloud.IsConnected, get a cloud channel...");
                        BeginConnect();
                    }
                    else if (ConnectionManager.CloudStatus == ConnectionStatus.CloudFailover)
                    {
                        Log("Cloud.IsDisconnected, so NotPossible");
                        NetworkID = 0;

                        StopConnectingTimer();

                        SetStatus(ConnectionStatus.NotPossible);
                    }
                    else
                    {
                        Log("The cloud must be connecting");

                        // While waiting, any non-Online cloud event is ignored. Once the cloud is
                        // Online, a callback-less copy of the request reruns the NotConnected
                        // path.
                        ConnectionManager.Listen(this, "cloudconnection", delegate(object _e)
                        {
                            ConnectionConnectArgs e = (ConnectionConnectArgs)_e;
                            Log("The cloud emitted 'connection'. Status is now " + ConnectionManager.Cloud.Status.ToString());
                            if (e.Connection.Status == ConnectionStatus.Online)
                            {
                                // The timer is stopped first because the rerun calls
                                // StartConnectingTimer again, which asserts that timerID is 0.
                                StopConnectingTimer();

                                // Removes this object's listener on ConnectionManager so the rerun
                                // happens only once.
                                ConnectionManager.RemoveListener(this);

                                GetChannelRequest temp = new GetChannelRequest();
                                temp.FromDestination = req.FromDestination;
                                temp.ToDestination = req.ToDestination;
                                temp.HopCount = req.HopCount;

                                X_GetChannel(temp, ConnectionStatus.NotConnected);
                            }
                        }
						);
                    }
                }
            }
            else if (Status == ConnectionStatus.Connecting || Status == ConnectionStatus.Connected || Status == ConnectionStatus.LoggingIn)
            {
                queueGetChannel(req);
            }
            else if (Status == ConnectionStatus.NotPossible)
            {
                // NotPossible hands the request to ConnectionManager to be served by another
                // route.
                ConnectionManager.GetChannel(req);
            }
            else if (Status == ConnectionStatus.Online)
            {
                base.X_GetChannel(req);
            }
            else if (Status == ConnectionStatus.CloudFailover)
            {
                // CloudFailover and Offline resolve with an args object in which this code sets no
                // channel.
                req.Resolve(new ConnectionNewChannelArgs());
            }
            else if (Status == ConnectionStatus.Offline)
            {
                req.Resolve(new ConnectionNewChannelArgs());
            }
            else
            {
                Assert.Fail("DirectConnection.Status = " + Status.ToString());
            }
        }

        /** Gets a new connection that can be used to send new service links.
		*/
        private void BeginConnect()
        {
            // Each new connect sequence starts with a fresh wakeup count.
            nWakeUp = 0;

            ConnectionManager.Cloud.GetControlChannel(onGotCloudChannel);
        }

        private void onGotCloudChannel(ConnectionNewChannelArgs e)
        {
            Log("... got a cloud channel - send getservicelink");

            // A null channel means the cloud could not give a control channel, so the attempt ends
            // as NotPossible.
            if (e.Channel == null)
            {
                Log("Cloud.IsDisconnected, so NotPossible");
                OnConnectionNotPossible();
                return;
            }

            ch = e.Channel;

            GetServiceLinks();
        }

        /** we're connected to the cloud so we should have valid credentials.
		 * Request available service links (addresses) from the cloud
		 * and try to connect directly.
		 * This is the first step before attemping an authenticated login.
		 */
        private void GetServiceLinks()
        {
            // The reply handler is registered before the command is sent. If there is no reply
            // within 30 s, onServiceLinks is called with IsTimeout.
            ch.OnInput(onServiceLinks, 30 * 1000); // 30 second timeout

            CmdGetServiceLinkRequest req = new CmdGetServiceLinkRequest();
            req.Destination = RemoteDeviceName;
            ch.Execute("getservicelink", req);
        }

        private void onServiceLinks(ConnectionInputArgs e)
        {
            if (e.IsTimeout)
            {
                Log("Timeout on getservicelink");
                ch.Close();
                ch = null;
                Finish_Offline();
            }
            else if (e.IsClosed)
            {
                Finish_Offline();
                ch = null;
            }
            else
            {
                Log("onServiceLinks " + e.Text);
                // Trace: the first "errNotFound" sets nWakeUp to 1 and sends a wakeup. Each later
                // one increments it and retries after 1 s while it is below 15, so the 15th
                // request's "errNotFound" falls through to the non-OK branch and ends Offline.
                if (e.Text.StartsWith("errNotFound"))
                {
                    if (nWakeUp == 0)
                    {
                        nWakeUp = 1;
                        WakeTarget();
                        return;
                    }
                    else
                    {
                        nWakeUp++;

                        if (nWakeUp < 15)
                        {
                            RetryOnWakeUp();
                            return;
                        }
                    }
                }

                if (!e.Text.StartsWith("OK"))
                {
                    Finish_Offline();
                }
                else
                {
                    // Success replies are "OK " followed by JSON, so the first three characters
                    // are skipped.
                    CmdGetServiceLinkResponse resp = Json.TryParse<CmdGetServiceLinkResponse>(e.Text.Substring(3, e.Text.Length - 3));

                    Log("DirectConnection::onServiceLinks - setting DeviceID from " + RemoteDevice.Destination.ToString() + " to " + resp.DeviceID);
                    Destination dest = new Destination(resp.DeviceID);
                    // If the cloud reports a different device, an existing connection to that
                    // device is looked for and reused.
                    if (!dest.IsSameAs(RemoteDevice.Destination))
                    {
                        UserConnections user = ConnectionManager.GetUser(dest.User);
                        Connection c = user.FindConnectionToDevice(dest.Service);
                        if (c != null)
                        {
                            Node.Log("We already have a connection to " + resp.DeviceID + " so use that instead", "onServiceLinks");
                            // An existing Offline connection is discarded so this attempt can go
                            // on, unless it is a DirectConnection that failed within the last 5 s.
                            // In that case it is kept and this connection redirects to it.
                            if (c.Status == ConnectionStatus.Offline)
                            {
                                DirectConnection d = c as DirectConnection;
                                if (d != null)
                                {
                                    if (d.AllowConnectionRetry())
                                    {
                                        d.RemoveListener(d);
                                        d.Dispose();
                                        d = null;
                                    }
                                }

                                if (d == null)
                                {
                                    Node.Log(" but it was offline so we'll try again", "onServiceLinks");
                                    // The discarded connection must have no channels and, once
                                    // disconnected, no listeners before it is removed from the
                                    // user's list.
                                    Assert.AreEqual(0, c.channels.Count);
                                    c.Disconnect();
                                    c.LogListeners();
                                    Assert.AreEqual(false, c.HasListeners);
                                    user.Connections.Remove(c);
                                    c = null;
                                }
                            }
                        }

                        if (c != null)
                        {
                            // just redirect the connection...
                            OnConnectionRedirect(c);
                            return;
                        }
                    }

                    // The device reported by the cloud and its token are what the login will use.
                    RemoteDevice.Destination = dest;
                    token = resp.Token;

                    if (resp.Links != null)
                    {
                        if (resp.Links.Count != 0)
                        {
                            connecting = new List<ConnectingConnection>();
                            for (int i = 0; i < resp.Links.Count; i++)
                            {
                                string url = resp.Links[i].Url;

                                if (url.StartsWith("ws://") || url.StartsWith("wss://"))
                                {
                                    ConnectingConnection c = new ConnectingConnection();
                                    c.Uri = url;
                                    c.Listen(this, "connection", onConnectingConnection);
                                    c.Connect();
                                    connecting.Add(c);
                                }
                            }

                            // note that errors while connecting are protected
                            // see onConnectingConnection method

                            if (connecting.Count > 0)
                                return;
                        }
                    }

                    // No links, or no websocket links, means the device cannot be reached
                    // directly.
                    OnConnectionUnreachable();
                }
            }
        }

        /// <summary>
        /// A null WebSocket means that attempt failed. When the last pending attempt fails, the
        /// device is unreachable; the first success wins. A failure reported after a winner exists
        /// finds connecting null and is ignored.
        /// </summary>
        private void onConnectingConnection(object a)
        {
            ConnectingConnectionArgs e = (ConnectingConnectionArgs)a;

            if (e.Connection.WebSocket == null)
            {
                if (connecting == null)
                    return;

                connecting.Remove(e.Connection);
                if (connecting.Count != 0)
                    return;

                connecting = null;

                OnConnectionUnreachable();
            }
            else
            {
                List<ConnectingConnection> alist = connecting;

                // The list is cleared and each loser is unsubscribed before being aborted, so
                // their abort events cannot act on this connection.
                connecting = null;

                alist.Remove(e.Connection);
                foreach (ConnectingConnection c in alist)
                {
                    c.RemoveListener(this);
                    c.Abort();
                }

                // Takes over the winning socket; once this connection reports Connected,
                // onConnectionStatusChanged starts the login.
                Url = e.Connection.Uri;
                SetOutgoingClientSocket(e.Connection.WebSocket);
            }
        }

        /// <summary>
        /// Ends the attempt as Offline. It releases the cloud channel if it is still held and
        /// stamps LastTickCount for AllowConnectionRetry.
        /// </summary>
        private void Finish_Offline()
        {
            Log("Direct connection to " + RemoteDeviceName + " is not possible (offline).");
            if (ch != null)
            {
                ch.Release();
                ch = null;
            }

            LastTickCount = Node.TickCount;

            StopConnectingTimer();

            SetStatus(ConnectionStatus.Offline);
        }

        /** Sends a wakeup request to the cloud,
		 * which will then send a cloud httplink,
		 * which will then cause the target to send a link.
		 */
        private void WakeTarget()
        {
            // Same pattern as GetServiceLinks: the handler is registered first, with a 30 s
            // timeout.
            ch.OnInput(onWakeUp, 30 * 1000); // 30 second timeout

            CmdWakeUpRequest req = new CmdWakeUpRequest();
            req.device = RemoteDeviceName;
            ch.Execute("wakeup", req);
        }

        private void onWakeUp(ConnectionInputArgs e)
        {
            if (e.IsTimeout)
            {
                Log("Timeout on wakeup");
                ch.Close();
                ch = null;
                Finish_Offline();
            }
            else if (e.IsClosed)
            {
                Finish_Offline();
                ch = null;
            }
            else
            {
                Log("onWakeUp " + e.Text);
                if (!e.Text.StartsWith("OK"))
                {
                    Finish_Offline();
                }
                else
                    RetryOnWakeUp();
            }
        }

        private void RetryOnWakeUp()
        {
            // Waits 1 s before asking for service links again, giving the woken target time to
            // register a link.
            Node.SetTimeout(1000, GetServiceLinks); // 1 second
        }

        /// <summary>
        /// Ends the attempt as NotPossible, so later X_GetChannel calls are passed to
        /// ConnectionManager.
        /// </summary>
        public void OnConnectionNotPossible()
        {
            NetworkID = 0;

            StopConnectingTimer();

            SetStatus(ConnectionStatus.NotPossible);
        }

        private void OnConnectionUnreachable()
        {
            Log("Direct connection to " + RemoteDeviceName + " is not possible. Use cloud instead.");
            OnConnectionNotPossible();
        }

        /// <summary>
        /// Hands this attempt over to an existing connection. The remote services are copied to it,
        /// and the Redirect status is emitted while listeners are still attached; the code then
        /// asserts none remain. Only after Dispose are the queued requests processed.
        /// </summary>
        public void OnConnectionRedirect(Connection dest)
        {
            foreach (Service serv in RemoteDevice.Services)
            {
                Assert.AreEqual(false, serv.IsApi);
                dest.AddRemoteService(serv.UpperName, serv.Type);
            }

            RemoveListener(this);

            StopConnectingTimer();

            SetStatus(ConnectionStatus.Redirect);

            if (HasListeners)
            {
                LogListeners();
                Assert.Fail("All listeners for DirectConnection should have been removed after redirect event.");
            }

            Dispose();

            processGetChannelQueue();
        }

        /// <summary>
        /// True only when more than 5000 ms have passed since LastTickCount. For example, an
        /// attempt that ended 3 s ago returns false and one that ended 6 s ago returns true.
        /// </summary>
        public bool AllowConnectionRetry()
        {
            long now = Node.TickCount;
            if (Node.TicksToMs(now - LastTickCount) > 5 * 1000) // 5 second
                return true;
            return false;
        }

        private void onConnectionStatusChanged(object e)
        {
            Log("DirectConnection.onConnectionStatusChanged " + RemoteDeviceName + " " + Status.ToString());

            // Connected moves to LoggingIn before login, so new channel requests are queued until
            // login settles.
            if (Status == ConnectionStatus.Connected)
            {
                SetStatus(ConnectionStatus.LoggingIn);
                Log(RemoteDeviceName + " directly connected to " + Url);
                login();
            }
            else if (IsConnected)
            {
                log = "";

                // reconnected presumably ...
                if (RemoteDeviceName == null)
                {
                    Log("Cloud reconnected");
                }
                else
                    Log(RemoteDeviceName + " reconnected");
            }
        }

        /// <summary>
        /// Opens the login channel through base.X_GetChannel directly, because this class's own
        /// dispatch would queue the request while the status is LoggingIn. The destination is empty
        /// and the hop count is 1.
        /// </summary>
        private void login()
        {
            GetChannelRequest req = new GetChannelRequest();
            req.ToDestination = new Destination();
            req.FromDestination = new Destination(App.UserName, App.DeviceName);
            req.cb = delegate(ConnectionNewChannelArgs e)
            {
                e.Channel.OnInput(onLogin);
                CmdLoginRequest nreq = new CmdLoginRequest();
                nreq.Token = token;
                nreq.DeviceName = App.DeviceName;
                e.Channel.Execute("login", nreq);
            };
            req.HopCount = 1;
            req.NetworkID = 0;

            base.X_GetChannel(req);
        }

        /// <summary>
        /// A closed channel means the device is unreachable. Otherwise the single reply is read and
        /// the channel closed, and only a reply starting with "OK" makes the connection Online.
        /// </summary>
        private void onLogin(ConnectionInputArgs _e)
        {
			ConnectionInputArgs e = _e;

			if (e.IsClosed)
			{
                OnConnectionUnreachable();
                return;
			}

			e.Channel.Close();

			if (!e.Text.StartsWith("OK"))
			{
                OnConnectionUnreachable();
			}
			else
			{
				StopConnectingTimer();

				SetStatus(ConnectionStatus.Online);
			}
        }

        /// <summary>
        /// When the 60 s run out, the attempt ends Offline. The timer also removes any pending
        /// cloud listener and stamps LastTickCount so AllowConnectionRetry can measure from it.
        /// </summary>
        private void StartConnectingTimer()
        {
			Assert.AreEqual(0, timerID);
			timerID = Node.SetTimeout(60*1000, delegate
            {
                Log("Connection timeout");

                timerID = 0;

                ConnectionManager.RemoveListener(this);

                Log("Direct connection to " + RemoteDeviceName + " is not possible (cloud is offline).");
                LastTickCount = Node.TickCount;

                SetStatus(ConnectionStatus.Offline);
			}
			); // 60 second timeout
        }

        /// <summary>
        /// Safe to call whether or not a timer is running; it always leaves timerID at 0.
        /// </summary>
        private void StopConnectingTimer()
        {
            if (timerID != 0)
				Node.ClearTimeout(timerID);
			timerID = 0;
		}
    }
}
