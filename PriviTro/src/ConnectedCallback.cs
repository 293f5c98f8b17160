/*
 * Argument classes passed to callbacks for a closed channel, a new channel on a connection, and a
 * connection attempt's result. None has behaviour of its own.
 */
using NodeNet;

namespace PriviTro
{
    public class ChannelClosedArgs : GCallbackArgs
    {
        public ApiChannel Channel;
    }
    public class ConnectionNewChannelArgs : GCallbackArgs
    {
        public ApiConnection Connection;
        public ApiChannel Channel;
        /// <summary>
        /// Nieuw netwerk NetworkID
        /// </summary>
        public bool IsNew = true;
        /// <summary>
        /// Meaningful together with IsNew, which starts out true for every new argument object.
        /// </summary>
        public int NetworkID;
    }

    public class ConnectionConnectArgs : GCallbackArgs
    {
        /// <summary>
        /// Result van new Connection
        /// 0 Success
        /// </summary>
        public int ErrNo;
        public ApiConnection Connection;
    }
}
