using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using Assert = Xunit.Assert;

/// <summary>
/// A small web server on 127.0.0.1 (beside device B) that answers every GET with one HTML page.
/// </summary>
class PageServer : IDisposable
{
    public readonly int Port = StartedProgram.FreePort();
    readonly HttpListener listener = new HttpListener();

    public PageServer(string html)
    {
        byte[] body = Encoding.UTF8.GetBytes(html);
        listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = listener.GetContext();
                    c.Response.ContentType = "text/html";
                    c.Response.ContentLength64 = body.Length;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }
            catch (Exception)
            {
                // Stopped.
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        listener.Close();
    }
}

public class PortForwardTests
{
    /// <summary>
    /// A galvavo table: the columns, then each row's cells (all strings).
    /// </summary>
    static string Table(string[] columns, params string[][] rows)
    {
        return "{\"columns\":[" + string.Join(",", Array.ConvertAll(columns, c => "{\"id\":\"" + c + "\"}"))
            + "],\"rows\":[" + string.Join(",", Array.ConvertAll(rows, r => "{\"cells\":[\"" + string.Join("\",\"", r) + "\"]}")) + "]}";
    }

    static readonly string[] Available = { "name", "active", "desc", "device", "dest", "access" };
    static readonly string[] Forwarding = { "user", "service", "localport" };

    /// <summary>
    /// A device's section of devices.ini: its forwarded ports, and PhotoSync's key so that the
    /// device does not lock and save the file at start.
    /// </summary>
    static string Section(string device, params string[][] forwards)
    {
        return "[" + device + "]\nportforwarding=" + Table(Forwarding, forwards) + "\nphotosyncfromfolder=/" + device + "/Camera\n";
    }

    /// <summary>
    /// Writes a user's /cloud/.private/devices.ini into the relay's files folder.
    /// </summary>
    static void WriteDevicesIni(RelayProcess relay, string user, string ini)
    {
        string dir = Path.Combine(relay.Folder, "files", user, ".private");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "devices.ini"), ini);
    }

    /// <summary>
    /// GET / on a local port, as curl does; tries again while nothing listens there yet (the rules
    /// load after sign-in). An answer closed without a byte is returned as "".
    /// </summary>
    static string Curl(int port)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                return NodeNetHttpServerTests.Raw(port, "GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            }
            catch (SocketException) when (i < 100)
            {
                Thread.Sleep(200);
            }
            catch (IOException)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Alice's DeviceA forwards a local port to rule "web" of DeviceB, which leads to a page
    /// server beside B; Bob's device forwards a port to the same rule, which gives Bob no access.
    /// </summary>
    static string[] CurlOnA(string bIp, bool withBob)
    {
        using (var page = new PageServer("<p>page beside B</p>"))
        using (var relay = new RelayProcess())
        {
            int portA = StartedProgram.FreePort(), portBob = StartedProgram.FreePort();
            WriteDevicesIni(relay, "alice@example.com", "[portforwarding]\navailable="
                + Table(Available, new[] { "web", "1", "", "DeviceB", "127.0.0.1:" + page.Port, "" }) + "\n"
                + Section("DeviceA", new[] { "alice@example.com", "web", portA.ToString() }) + Section("DeviceB"));
            WriteDevicesIni(relay, "bob@example.com", "[portforwarding]\navailable=" + Table(Available) + "\n"
                + Section("BobDevice", new[] { "alice@example.com", "web", portBob.ToString() }));
            using (var b = new DeviceProcess("DeviceB", relay, ip: bIp))
            using (var a = new DeviceProcess("DeviceA", relay))
            using (var bob = withBob ? new DeviceProcess("BobDevice", relay, user: "bob@example.com", password: "bobpw") : null)
                return new[] { Curl(portA), withBob ? Curl(portBob) : null };
        }
    }

    [Fact]
    public void ALocalPortOnAForwardsToAServerBesideBDirectly()
    {
        Assert.EndsWith("\r\n\r\n<p>page beside B</p>", CurlOnA("127.0.0.1", false)[0]);
    }

    [Fact]
    public void ALocalPortOnAForwardsThroughTheRelayAndAUserWithoutAccessIsRefused()
    {
        string[] r = CurlOnA("", true);
        Assert.StartsWith("HTTP/1.1 200 OK", r[0]);
        Assert.EndsWith("\r\n\r\n<p>page beside B</p>", r[0]);
        Assert.Equal("", r[1]);
    }
}
