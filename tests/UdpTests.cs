using System.IO;
using System.Net.Sockets;
using System.Text;
using NodeNet;
using PriviTro;
using Xunit;
using Assert = Xunit.Assert;

public class UdpTests
{
    /// <summary>
    /// DeviceB runs as a program; this process is DeviceA, signed in to the relay with the
    /// program's own ClientModule, and opens a UdpConnection to DeviceB.
    /// </summary>
    [Fact]
    public void AUdpConnectionOpensBetweenTwoDevicesAfterUdpInit()
    {
        var states = new StringBuilder();
        using (var relay = new RelayProcess())
        using (var b = new DeviceProcess("DeviceB", relay, "[server]\nlog=Y\n"))
        {
            string log = Path.Combine(b.Folder, "mydrive", "private", "privitro.log");
            InProcessApp.Run("[server]\nhome=" + Loop.TempDir() + "\n[client]\ndevice=DeviceA\nuser=alice@example.com\npassword=secret\ncloud=ws://127.0.0.1:" + relay.Port + "/mydrive/ws\n", () =>
            {
                var client = new ClientModule();
                try
                {
                    App.DeviceName = "DeviceA";
                    client.UdpServer = new UdpClientServer();
                    Loop.Run(() =>
                    {
                        client.UdpServer.Start();
                        App.Events.ListenOnce(client, "login.completed", () =>
                        {
                            var con = new UdpConnection();
                            con.OnConnect = e =>
                            {
                                lock (states)
                                    states.Append(e.Connection.State + " ");
                                if (e.Connection.State == UdpConnectionState.Open)
                                    Node.OnEventThread(() =>
                                    {
                                        con.Write("hello from A");
                                        InProcessApp.WaitFor(() => File.ReadAllText(log).Contains("hello from A"), () => { client.DisconnectByUser(); Loop.Done(); });
                                    });
                            };
                            con.Connect("alice@example.com/DeviceB");
                        });
                        client.Connect();
                    }, 30000);
                }
                finally
                {
                    ConnectionManager.SetCloudConnection(null);
                    ClientModule.Instance = null;
                    App.UserName = null;
                    App.DeviceName = null;
                    App.LocalAccount = null;
                }
            });
            Assert.Equal("Opening Open ", states.ToString());
            string bLog = File.ReadAllText(log);
            Assert.Contains("UdpConnection with ALICE@EXAMPLE.COM/DeviceA is Open", bLog);
            Assert.Contains("UdpConnection from ALICE@EXAMPLE.COM/DeviceA: hello from A", bLog);
        }
    }

    [Fact]
    public void TheUdpServerLogsWhatArrives()
    {
        int port = StartedProgram.FreePort();
        var lines = new StringBuilder();
        Loop.Run(() =>
        {
            Node.Events.Listen(lines, "log", (object e) => { lock (lines) lines.AppendLine(((LogArgs)e).Text); });
            UDPServer.StartInstance(port);
            InProcessApp.WaitFor(() =>
            {
                using (var u = new UdpClient())
                    u.Send(Encoding.ASCII.GetBytes("ping"), 4, "127.0.0.1", port);
                lock (lines)
                    return lines.ToString().Contains(" 'ping'");
            }, Loop.Done);
        });
        Node.Events.RemoveListener(lines);
        Assert.Contains("UDP: Received udp from 127.0.0.1:", lines.ToString());
    }
}
