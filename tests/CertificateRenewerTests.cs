using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Assert = Xunit.Assert;

public class CertificateRenewerTests
{
    /// <summary>A self-signed certificate as a pfx with the password "test", made with openssl.</summary>
    static byte[] MakePfx(string cn, int days)
    {
        string dir = Loop.TempDir();
        foreach (string args in new[] {
            "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days " + days + " -subj /CN=" + cn,
            "pkcs12 -export -out c.pfx -inkey k.pem -in c.pem -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1" })
        {
            var p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true });
            p.StandardError.ReadToEnd();
            p.WaitForExit();
        }
        return File.ReadAllBytes(Path.Combine(dir, "c.pfx"));
    }

    static string CertificateServedAt(int port)
    {
        using (var tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000, SendTimeout = 5000 })
        using (var ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true))
        {
            ssl.AuthenticateAsClient("localhost");
            return ssl.RemoteCertificate.Subject;
        }
    }

    [Fact]
    public void HttpsServesTheCertificateThatTheRenewalBrought()
    {
        string pfx = Path.Combine(Loop.TempDir(), "c.pfx");
        File.WriteAllBytes(pfx, MakePfx("first", 2));
        byte[] renewed = MakePfx("renewed", 30);
        int sslPort = StartedProgram.FreePort();
        // A testing device downloads its renewed certificate from [http] ssl.testpfxurl.
        using (var sink = new HttpSink((path, body) => (path == "/t1.pfx" ? 200 : 404, path == "/t1.pfx" ? renewed : new byte[0])))
        using (var device = new DeviceProcess("DeviceA", extraIni: "[server]\ntesting=Y\nlog=Y\n[http]\nssl.port=" + sslPort + "\nssl.pfx=" + pfx
            + "\nssl.pfxpassword=test\nssl.servername=localhost\nssl.testpfxurl=http://127.0.0.1:" + sink.Port + "/t1.pfx\n"))
        {
            string subject = null;
            for (int i = 0; i < 100 && subject != "CN=renewed"; i++)
            {
                Thread.Sleep(100);
                subject = CertificateServedAt(sslPort);
            }
            Assert.Equal("CN=renewed", subject);
            Assert.Contains("Loaded new ssl certificate", File.ReadAllText(Path.Combine(device.Folder, "mydrive", "private", "privitro.log")));
        }
    }
}
