/*
 * Argument types passed with socket events, each carrying the Socket involved. Connect and error
 * arguments also carry ErrNo, and the error type derives from ErrorArgs instead of GCallbackArgs.
 */
namespace NodeNet
{
    public class SocketConnectArgs : GCallbackArgs
    {
        public int ErrNo;
        public Socket Socket;
    }

    public class SocketCloseArgs : GCallbackArgs
    {
        public Socket Socket;
    }

    public class SocketDestroyArgs : GCallbackArgs
    {
        public Socket Socket;
    }

    public class SocketDrainArgs : GCallbackArgs
    {
        public Socket Socket;
    }

    public class SocketErrorArgs : ErrorArgs
    {
        public Socket Socket;
        public int ErrNo;
    }

    public class SocketIdleArgs : GCallbackArgs
    {
        public Socket Socket;
    }
}
