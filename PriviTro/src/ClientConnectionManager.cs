/*
 * Implements IConnectionManager by forwarding channel requests to the static ConnectionManager.
 */
namespace PriviTro
{
    public class ClientConnectionManager : IConnectionManager
    {
        

        public void GetChannelTo(Destination destination, Connection_OnGetChannel cb)
        {
            ConnectionManager.GetChannelTo(destination, cb);
        }
    }
}
