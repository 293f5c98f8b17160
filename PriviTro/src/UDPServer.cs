/*
 * Listens for UDP datagrams on a background thread. It binds all local addresses on one port, 2000
 * by default, with address reuse allowed, and logs each datagram as ASCII text. Startup logs every
 * address of the host. The loop checks Node.ExitCode after each datagram and stops once it no
 * longer equals int.MinValue.
 */
using NodeNet;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PriviTro
{
    /// <summary>
    /// Listen for udp messages on the network
    /// </summary>
    public class UDPServer
    {
        /// <summary>
        /// Port to listen on. Set before calling Start()
        /// </summary>
        int Port;

        /// <summary>
        /// Start listening
        /// </summary>
        public static void StartInstance(int port=2000)
        {
            // The instance is not kept. It lives on through the background thread.
            UDPServer self = new UDPServer();
            self.Port = port;
            self.Start();
        }

        public void Start()
        {
            // Returns at once. The receive loop blocks on a Node background thread.
            Node.OnBackgroundThread(RunOnBackground);
        }

        void RunOnBackground()
        {
           UdpClient client = new UdpClient();
            try
            {
                // Address reuse has to be set before Bind to take effect. It lets other sockets
                // share the port.
                client.ExclusiveAddressUse = false;
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                /* Print out local ip for client */
                IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ip in host.AddressList)
                {
                    Log(" has " + ip.ToString());
                }
                // Binds to every local interface on Port.
                client.Client.Bind(new IPEndPoint(IPAddress.Any, Port));

                while (true)
                {
                    Log("Waiting for udp");
                    var from = new IPEndPoint(0, 0);
                    // Blocks until a datagram arrives. A shutdown is therefore noticed only after
                    // the next datagram.
                    var buffer = client.Receive(ref from);
                    Log("Received udp from " + from.ToString() + " '" + Encoding.ASCII.GetString(buffer, 0, buffer.Length) + "'");
                    // int.MinValue means the node is still running.
                    if (Node.ExitCode != int.MinValue)
                    {
                        Log("Shutdown");
                        client.Close();
                        break;
                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                // An abort during shutdown is logged only as "Shutdown". At other times the full
                // exception is logged.
                if (Node.ExitCode != int.MinValue)
                {
                    Log("Shutdown");
                }
                else
                {
                    Log(ex.ToString());
                }
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
            finally
            {
                // Closes the client on every exit path.
                client.Close();
            }
        }

        void Log(string t)
        {
            Node.Log("UDP: " + t);
        }
    }
}
