/*
 * Runs a one-shot asynchronous operation. A subclass overrides Start, which Go runs on the event
 * thread and GoAsync defers to the next tick, and the subclass later calls Finish or Error to
 * record a result code and message. Finishing schedules the stored completion callback on the next
 * tick, so the callback never runs inside Finish itself. ActionConnection adds the work of
 * obtaining an ApiChannel, either to a destination or over an existing connection. It reports the
 * channel through OnGotChannel and releases it at finish when it opened the channel itself.
 */
using Newtonsoft.Json;
using System;
namespace PriviTro
{
    

    public class Action
    {
        public string Result;
        public string Message;

        ActionCompleted _cb;
        bool isFinished;

        public object UserData;

        public void Go(ActionCompleted cb = null)
        {
            _cb = cb;

            NodeNet.Node.OnEventThread(() => Start());
        }

        public void GoAsync(ActionCompleted cb = null)
        {
            _cb = cb;

            NodeNet.Node.NextTick(() => Start());
        }

        protected virtual void Start()
        {

        }


        protected void Finish()
        {
            OnFinished();
        }

        public void Error(string id, string message)
        {
            Finish(id, message);
        }

        /// <summary>
        /// When no message is given, a result that contains a space is split at the first space:
        /// Finish("errOffline device gone") gives Result "errOffline" and Message "device gone".
        /// </summary>
        protected void Finish(string result, string message = null)
        {
            if (message == null)
            {
                int s = result.IndexOf(" ");
                if (s != -1)
                {
                    message = result.Substring(s + 1);
                    result = result.Substring(0, s);
                }
            }

            Result = result;

            Message = message;

            OnFinished();
        }

        /// <summary>
        /// Invokes the callback immediately instead of on the next tick; any exception the callback
        /// throws is reported through EmitError and does not propagate.
        /// </summary>
        protected void CallCallbackNow()
        {
            try
            {
                if (_cb != null)
                    _cb(this);
            }
            catch (Exception e)
            {
                NodeNet.Node.EmitError("UnhandledException", "Action:CallCallbackNow\r\n" + e.ToString());
            }

        }

        protected virtual void OnFinished()
        {
            // This assertion enforces a single completion for each Action.
            NodeNet.Assert.AreEqual(false, isFinished, "OnFinished already called");
            isFinished = true;

            if (_cb != null)
                NodeNet.Node.NextTick(onNextTick);
        }

        
        void onNextTick()
        {
            if (_cb != null) {
                // _cb is cleared before the call, so this path invokes it at most once.
                ActionCompleted cb = _cb;
                _cb = null;
                cb.Invoke(this);
            }    
        }


    }


    public class ActionConnection : Action
    {
        public ApiChannel RemoteChannel;
        public Destination AsUser;
        /// <summary>
        /// True only when this object requested the channel itself. OnFinished releases the channel
        /// only in that case, which leaves a channel supplied through RemoteChannel to whoever
        /// provided it.
        /// </summary>
        bool channelOwner;
        string _destination;
        public bool DirectOnly;
        public bool IsDirect;
        
        string v(string t)
        {
            if (t == null)
                return "<null>";
            return t;
        }

        public ActionConnection()
        {

        }

        protected void GetChannel(Destination destination)
        {
            _destination = destination.ToString();
       

            NodeNet.Node.OnEventThread(() =>
            {
                if (RemoteChannel != null)
                {
                    channelOwner = false;
                    this.myOnGotChannel();
                }
                else
                {
                    
                    // must be logged-in for this callback.

                    NodeNet.Assert.IsNotNull(destination);

                    if (destination != null)
                    {
                        // AsUser is filled in only for the local user or an unspecified user. For
                        // other users it stays null, and ConnectionManager.GetChannel then uses
                        // the local user and device as the source.
                        if (AsUser == null)
                        {
                            if (destination.User == App.UpperUserName || destination.User == null) {
                                AsUser = new Destination(App.UpperUserName, App.DeviceName);
                            }
                        }

                    }
                    
                    channelOwner = true;
                    ConnectionManager.GetChannelFromTo(AsUser, destination, this.gotChannel);
                }
            });

        }


        protected void GetChannel(Connection con)
        {
            if (RemoteChannel != null)
            {
                channelOwner = false;
                this.myOnGotChannel();
            }
            else
            {

                NodeNet.Assert.IsNull(AsUser);

                if (AsUser == null)
                {
                    AsUser = new Destination(App.UpperUserName, App.DeviceName);
                }

               
                channelOwner = true;
                con.GetControlChannel(this.gotChannel);
            }
        }

        private void gotChannel(ConnectionNewChannelArgs e)
        {
            ApiChannel ch = e.Channel;

            // Finish runs before OnGotChannel, so a subclass sees RemoteChannel still null and the
            // action already finished.
            if (ch == null)
            {
                this.Finish("errOffline", "'" + _destination + "' is not online.");
                this.myOnGotChannel();
                return;
            }

            // A channel relayed through the cloud is rejected unless the remote end is itself the
            // CLOUD service. The rejected channel was never stored in RemoteChannel, so it is
            // released here rather than in OnFinished.
            if (DirectOnly)
            {
                Channel mych = (Channel) ch;

                if (ch.RoutedThroughCloud && mych.RemoteDestination.Service != "CLOUD")
                {
                    ch.Release();
                    this.Finish("errRouted");
                    this.myOnGotChannel();
                    return;
                }
            }
            
            this.RemoteChannel = ch;
            this.myOnGotChannel();
        }


        private void myOnGotChannel()
        {
            if (RemoteChannel != null)
            {
                if (RemoteChannel.RoutedThroughCloud == false)
                    this.IsDirect = true;
            }

            this.OnGotChannel();
        }


        protected virtual void OnGotChannel()
        {

        }


        protected override void OnFinished()
        {
            if (channelOwner)
            {
                if (RemoteChannel != null)
                {
                    this.RemoteChannel.Release();
                    this.RemoteChannel = null;
                }
            }

            base.OnFinished();
        }
    }
}
