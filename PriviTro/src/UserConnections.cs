using System.Collections.Generic;

namespace PriviTro
{
    /// <summary>
    /// The connections to the devices (and the cloud) of one user.
    /// </summary>
    public class UserConnections
    {
        public string UserName;
        public List<Connection> Connections = new List<Connection>();

        public void AddConnection(Connection con)
        {
            lock (Connections)
            {
                if (!Connections.Contains(con))
                    Connections.Add(con);
            }
        }

        public void Remove(Connection con)
        {
            lock (Connections)
            {
                Connections.Remove(con);
            }
        }

        /// <summary>
        /// Drops the connections that failed or ended, so the next request tries afresh.
        /// </summary>
        public void ClearStaleConnections()
        {
            lock (Connections)
            {
                foreach (Connection c in Connections.ToArray())
                {
                    if (c.Status == ConnectionStatus.Offline || c.Status == ConnectionStatus.NotPossible || c.Status == ConnectionStatus.Disconnected)
                    {
                        Connections.Remove(c);
                        c.Dispose();
                    }
                }
            }
        }

        public Connection FindConnectionToDevice(string device)
        {
            if (device == null)
                return null;
            lock (Connections)
            {
                foreach (Connection c in Connections)
                {
                    Destination d = c.RemoteDevice.Destination;
                    if (d != null && d.Service != null && d.Service.ToUpper() == device.ToUpper())
                        return c;
                }
            }
            return null;
        }

        /// <summary>
        /// A service is served by the connection to its device (DEVICE-TYPE belongs to DEVICE) or
        /// by one that announced it.
        /// </summary>
        public Connection FindConnectionToService(string service)
        {
            if (service == null)
                return null;
            Connection c = FindConnectionToDevice(service);
            if (c != null)
                return c;
            lock (Connections)
            {
                foreach (Connection con in Connections)
                {
                    Destination d = con.RemoteDevice.Destination;
                    if (d != null && d.Service != null && service.ToUpper().StartsWith(d.Service.ToUpper() + "-"))
                        return con;
                    if (con.RemoteDevice.Services.FindByName(service) != null)
                        return con;
                }
            }
            return null;
        }
    }
}
