/*
 * Pairs an IReady object with a ReadyCallback.
 */
using System.Net.Sockets;

namespace NodeNet
{
    internal class ReadyWaiter
    {
        public IReady obj;
        public ReadyCallback cb;
    }
}
