/*
 * Reused in/out record for Native.node_poll: the output fields are cleared on each call, while
 * SocketIndex persists so the socket scan can resume.
 */
using System;
using System.Net.Sockets;

namespace NodeNet
{
    public class PollArgs : EPOLL_EVENTS
    {
        public Socket Socket;
        public long SocketHandle;
        public int Flags;
        public int BufferLength;
        public byte[] Buffer;
        public WinSocket NewWinSocket;
        public long NewHandle;
        public int ErrNo;
        public int SocketIndex;
    }
}
