/*
 * Runs one command on a channel that is reached either through a given Connection or to a given
 * Destination, sending every input to OnData. On EOF, or on the first text input in Line mode, the
 * reply is split at its first space into two strings for OnResult, and the action finishes.
 */
using System;
using NodeNet;

namespace PriviTro
{
    public class DriveCommand : ActionConnection
    {
        public Connection Connection;
        public Destination Destination;
        public ChannelMode Mode;
        public string Command;
        public object Args;
        public Channel_OnInput OnData;
        public DriveCommandOnResult OnResult;

        public DriveCommand()
        {
            Mode = ChannelMode.Line;
        }

        protected override void Start()
        {
            // With neither field set, GetChannel is called with a null Destination.
            if (Connection == null)
            {
                GetChannel(Destination);
            }
            else if (Destination == null)
            {
                GetChannel(Connection);
            }
            else
            {
                Assert.Fail("DriveCommand.Start - specify either Connection OR Destination, but not both");
            }
        }

        protected override void OnGotChannel()
        {
            // If no channel could be obtained, both callbacks receive nulls.
            if (RemoteChannel == null)
            {
                if (OnData != null)
                    OnData(null);
                if (OnResult != null)
                    OnResult(null, null);
            }
            else
            {
                RemoteChannel.Mode = Mode;
                RemoteChannel.OnInput(onData);
                RemoteChannel.Execute(Command, Args);
            }
        }

        private void onData(ConnectionInputArgs e)
        {
            if (OnData != null)
                OnData(e);

            if (e.IsEOF || (Mode == ChannelMode.Line && e.IsText))
            {
                if (OnResult != null)
                {
                    // For example, "OK 42" gives ("OK", "42") and "OK" gives ("OK", null).
                    int i = e.Text.IndexOf(" ");
                    if (i == -1)
                    {
                        OnResult(e.Text, null);
                    }
                    else
                    {
                        OnResult(e.Text.Substring(0, i), e.Text.Substring(i + 1));
                    }
                    // Clearing the callbacks ensures each is called at most once before
                    // OnFinished.
                    OnResult = null;
                }
                OnData = null;
                OnFinished();
            }
        }
    }
}
