using NodeNet;

namespace PriviTro
{
    /// <summary>
    /// Runs a command on the device that owns its files: the same command line goes to the
    /// destination, and what comes back is passed to the caller until the reply's EOF.
    /// </summary>
    public class RouteRemoteCommand
    {
        Cmd cmd;
        Destination destination;
        ApiChannel remote;

        public RouteRemoteCommand(Cmd cmd, Destination destination)
        {
            this.cmd = cmd;
            this.destination = destination;
            ConnectionManager.GetChannelFromTo(cmd.LocalDestination, destination, onChannel, 1);
        }

        void onChannel(ConnectionNewChannelArgs e)
        {
            if (e.Channel == null)
            {
                cmd.Error("errOffline", "'" + destination + "' is not online.");
                return;
            }
            if (cmd.Channel == null)
            {
                e.Channel.Release();
                return;
            }
            remote = e.Channel;
            remote.SetFullPacketMode();
            remote.OnInput(onRemoteInput);
            cmd.Channel.Listen(this, "close", delegate (object a)
            {
                if (remote != null)
                    remote.Close();
                remote = null;
            });
            remote.Execute(cmd.Name + (cmd.Parameters == null ? "" : " " + cmd.Parameters));
        }

        void onRemoteInput(ConnectionInputArgs e)
        {
            if (e.IsClosed)
            {
                remote = null;
                cmd.Error("errClosed", "'" + destination + "' closed the channel.");
                return;
            }
            if (e.IsEOF)
            {
                remote.Release();
                remote = null;
                if (cmd.Channel != null)
                    cmd.Channel.RemoveListener(this);
                cmd.CommandFinished();
                return;
            }
            if (cmd.Channel != null && (e.IsText || e.IsBinary))
            {
                cmd.Channel.Write(e);
                cmd.Channel.Flush();
            }
            e.ConsumeAll();
        }
    }
}
