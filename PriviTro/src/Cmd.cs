using NodeNet;

namespace PriviTro
{
    /// <summary>
    /// A command running on a channel: "name parameters" came in, and the command writes its
    /// reply ("OK ...", or an error code and message) and ends it with EOF. "name help" writes
    /// the command's help instead. The channel then takes the next command.
    /// </summary>
    public abstract class Cmd
    {
        public string Name;
        public string Parameters;
        public ApiChannel Channel;
        public bool IsLongRunning;
        bool isFinished;

        public ApiConnection Connection
        {
            get { return Channel == null ? null : Channel.Connection; }
        }

        public string LocalUserNameUpper
        {
            get { return Channel == null ? null : Channel.LocalUserNameUpper; }
        }

        public string RemoteUserNameUpper
        {
            get { return Channel == null ? null : Channel.RemoteUserNameUpper; }
        }

        public Destination LocalDestination
        {
            get { return Channel == null ? null : Channel.LocalDestination; }
        }

        public Destination RemoteDestination
        {
            get { return Channel == null ? null : Channel.RemoteDestination; }
        }

        /// <summary>
        /// True when the command came from the cloud relay or a front end rather than a device.
        /// </summary>
        public bool IsFrontendOrCloudConnection
        {
            get
            {
                Destination d = RemoteDestination;
                if (d == null || d.Service == null)
                    return false;
                string s = d.Service.ToUpper();
                return s == "CLOUD" || s == "FRONTEND";
            }
        }

        public virtual bool Init(GCommand command)
        {
            Parameters = command.Parameters;
            return true;
        }

        public void Execute()
        {
            Channel.Listen(this, "close", delegate (object a) { Channel = null; });
            SetActive(true);
            if (Parameters != null && Parameters.ToLower() == "help")
            {
                x_Help();
                FinishNoOutput();
                return;
            }
            x_Run();
        }

        protected virtual void x_Run()
        {
        }

        protected virtual void x_Help()
        {
            Write("No help for '" + Name + "'.\n");
        }

        protected virtual void OnCommandFinished()
        {
        }

        protected virtual void SetActive(bool active)
        {
        }

        public void Log(string t)
        {
            Node.Log(t, Name);
        }

        // A command that has answered writes nothing more: its channel may already carry the next command.
        public void Write(string t)
        {
            if (Channel != null && !isFinished)
                Channel.Write(t);
        }

        public void Write(byte[] b, int offset, int length)
        {
            if (Channel != null && !isFinished)
                Channel.Write(b, offset, length);
        }

        public void Flush()
        {
            if (!Node.IsEventThread())
            {
                Node.OnEventThread(Flush);
                return;
            }
            if (Channel != null && !isFinished)
                Channel.Flush();
        }

        public void EOF()
        {
            if (!Node.IsEventThread())
            {
                Node.OnEventThread(EOF);
                return;
            }
            if (Channel != null && !isFinished)
                Channel.EOF();
        }

        public void Ping()
        {
            if (Channel != null && !isFinished)
                Channel.Ping();
        }

        public void Finish(string result, object response = null)
        {
            if (response == null)
                Write(result);
            else
                Write(result + " " + (response as string ?? Json.Stringify(response)));
            CommandFinished();
        }

        public void FinishNoOutput()
        {
            CommandFinished();
        }

        public void FinishLongRunning()
        {
            CommandFinished();
        }

        /// <summary>
        /// Ends the reply with EOF and gives the channel back to the command reader; a second
        /// call does nothing.
        /// </summary>
        public void CommandFinished()
        {
            // Channels write on the event thread; commands may finish on a background one.
            if (!Node.IsEventThread())
            {
                Node.OnEventThread(CommandFinished);
                return;
            }
            if (isFinished)
                return;
            isFinished = true;
            OnCommandFinished();
            if (Channel != null)
            {
                Channel.RemoveListener(this);
                Channel.OnInput(null);
                Channel.SetBufferedMode();
                Channel.EOF();
            }
            SetActive(false);
        }

        public void Error(string code, string message = null)
        {
            Finish(message == null ? code : code + " " + message);
        }

        public void Deny()
        {
            Error("errNotAllowed", "Access denied.");
        }

        public void DenyInvalid()
        {
            Error("errInvalid", "Invalid parameters.");
        }

        public bool IsMe()
        {
            return LocalUserNameUpper == RemoteUserNameUpper;
        }
    }
}
