/*
 * Opens a single WebSocket to a given URI and reports the outcome through one "connection" event.
 * Connect checks the URI and requires a listener to be registered already; after that, the
 * socket's connect or close callback always ends in EmitConnection. The event args carry only this
 * object. On success a listener can take the socket from the WebSocket property during the event;
 * on any failure that property is already null.
 */
using NodeNet;

namespace PriviTro
{
    public class ConnectingConnectionArgs : GCallbackArgs
    {
        public ConnectingConnection Connection;
    }

    public class ConnectingConnection : EventEmitter
    {
        public string Uri;

        public string PublicKey;

        public int TimeoutInMilliseconds;

        WebSocket ws;

        public ConnectingConnection()
        {
            this.TimeoutInMilliseconds = 30000;
            this.AddSupportedEvents("connection");
        }



        public WebSocket WebSocket
        {
            get { return ws;  }
        }

        public void Connect()
        {
            NodeNet.Assert.IsNotNull(Uri);

            App.AssertIsMydriveWebSocketUrl(Uri);

            NodeNet.Assert.AreEqual(true, HasListenerForEvent("connection"));

            NodeNet.Assert.AreEqual(false, Uri.Contains("localhost"));
        
            NodeNet.Node.Log("ConnectingConnection.Connect to " + Uri, "Connect");

            ws = new WebSocket();

            // Certificate errors are ignored for any URI that lacks the expected cloud host
            // suffix.
            if (Uri.ToLower().Contains(".drivecloud.example") == false)
                ws.IgnoreCertErrors = true;


            ws.Listen(this, "connect", wsConnect);
            ws.Listen(this, "close", wsClose);

            ws.Connect(Uri, TimeoutInMilliseconds);
        }

        private void EmitConnection(string err)
        {
            if (ws != null)
                ws.RemoveListener(this);

            if (err != "OK")
                ws = null;

            Emit("connection", new ConnectingConnectionArgs
            {
                Connection = this
            });

            // Cleared after the event so that this object no longer holds a socket a listener has
            // taken over.
            ws = null;
        }

        private void wsClose(object _a)
        {
            ws.RemoveListener(this);
            ws = null;

            EmitConnection("errClosed");
        }


        private void wsConnect(object a)
        {
            var wa = (WebSocketConnectArgs)a;


            NodeNet.Node.Log("ConnectingConnection.wsConnect " + Uri + " errNo=" + wa.ErrNo.ToString(), "wsConnect");

            // A refused connection is reported as errTimeout; any other nonzero code becomes "err"
            // followed by the code name.
            if (wa.ErrNo == ERRNO.ECONNREFUSED)
            {
                EmitConnection("errTimeout");
                return;
            }

            if (wa.ErrNo != 0)
            {
                EmitConnection("err" + wa.ErrNo.ToString());
                return;
            }

            NodeNet.Node.Log("ConnectingConnection.Connected to " + Uri, "wsConnect");

            EmitConnection("OK");
        }

        /// <summary>
        /// Does nothing once the attempt has finished. Otherwise it removes the listener before
        /// closing, so no close event reaches wsClose.
        /// </summary>
        public void Abort()
        {
            if (ws == null)
                return;

            NodeNet.Node.Log("ConnectingConnection.Abort " + Uri, "Abort");
            ws.RemoveListener(this);
            ws.Close();

            ws = null;


        }


    }

}
