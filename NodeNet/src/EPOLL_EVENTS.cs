using System.Net.Sockets;

namespace NodeNet
{
    /// <summary>
    /// Bit flags that can be set together in one Flags word, so test them with &amp;. The values
    /// match the Linux epoll constants of the same names.
    /// </summary>
    public class EPOLL_EVENTS
    {
        public const int EPOLLIN = 1;		/* There is data to read.  */
        public const int EPOLLPRI = 2;		/* There is urgent data to read.  */
        public const int EPOLLOUT = 4;		/* Writing now will not block.  */
        public const int EPOLLRDNORM = 0x040;	/* Normal data may be read.  */
        public const int EPOLLRDBAND = 0x080;	/* Priority data may be read.  */
        public const int EPOLLWRNORM = 0x100;	/* Writing now will not block.  */
        public const int EPOLLWRBAND = 0x200;	/* Priority data may be written.  */
        public const int EPOLLMSG = 0x400;	/* Message available.  */
        public const int EPOLLERR = 0x008;	/* Error condition.  */
        public const int EPOLLHUP = 0x010;	/* Hung up.  */
        /// <summary>
        /// Peer has shut down its writing side.
        /// </summary>
        public const int EPOLLRDHUP = 0x2000;
    }
}
