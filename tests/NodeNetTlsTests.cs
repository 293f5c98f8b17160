using System.Diagnostics;
using System.IO;
using System.Net;
using NodeNet;
using Xunit;
using Assert = Xunit.Assert;

public class NodeNetTlsTests
{
    /// <summary>
    /// A self-signed certificate for CN=localhost, made with openssl in a temporary folder.
    /// </summary>
    static string MakePfx()
    {
        string dir = Loop.TempDir();
        foreach (string args in new[] {
            "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=localhost",
            "pkcs12 -export -out c.pfx -inkey k.pem -in c.pem -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1" })
        {
            var p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true });
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
        return Path.Combine(dir, "c.pfx");
    }

    [Fact]
    public void SslSocketServerAndClientTalkOverLoopback()
    {
        var cert = new SocketCertificate();
        Assert.Equal(0, cert.Load(MakePfx(), "test"));
        string reply = "";
        int connectErr = -1;
        Loop.Run(() =>
        {
            var server = new HttpServer();
            server.AddRoute("GET", "/secret", e => { e.Buffer(); e.Write("tls ok"); e.End(); });
            server.Listen(new SslSocket { ServerName = "localhost", Certificate = cert }, IPAddress.Loopback, 0);
            var client = new SslSocket { ServerName = "localhost", IgnoreCertErrors = true };
            client.Listen(server, "connect", o =>
            {
                connectErr = ((SocketConnectArgs)o).ErrNo;
                client.Write("GET /secret HTTP/1.1\r\nHost: localhost\r\n\r\n");
            });
            client.Listen(server, "data", o =>
            {
                var d = (StreamDataArgs)o;
                reply += d.Buffer.GetUtf8();
                d.ConsumeAll();
                if (reply.EndsWith("tls ok"))
                {
                    client.Close();
                    server.Close();
                    Loop.Done();
                }
            });
            client.Connect(server.Sockets[0].LocalEndPoint.Port, "127.0.0.1", 5000);
        }, 20000);
        Assert.Equal(0, connectErr);
        Assert.StartsWith("HTTP/1.1 200 ", reply);
    }
}
