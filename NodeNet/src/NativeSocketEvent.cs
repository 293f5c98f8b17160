/*
 * Queued socket event that node_poll copies into PollArgs; NewWinSocket and NewHandle carry an
 * accepted connection.
 */
using System;
using System.Net.Sockets;

namespace NodeNet
{
    public class NativeSocketEvent
    {
        public WinSocket WinSocket;
        public long Handle;
        public int Flags;
        public int ErrNo;
        public WinSocket NewWinSocket;

        public long NewHandle;
    }
}
