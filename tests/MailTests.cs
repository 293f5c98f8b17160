using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using PriviTro;
using Xunit;
using Assert = Xunit.Assert;

public class MailTests
{
    [Fact]
    public void AMailToTheCompanyGoesOutThroughTheSmtpServerOfTheSettings()
    {
        // The SMTP server: Debian's python3-aiosmtpd, keeping what it receives in a Maildir.
        string dir = Loop.TempDir();
        int port = StartedProgram.FreePort();
        var sink = Process.Start(new ProcessStartInfo(File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3",
            "-m aiosmtpd -n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Mailbox " + Path.Combine(dir, "mail"))
            { UseShellExecute = false });
        try
        {
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            var mail = new Email { From = "device@example.com", To = "ops@galvavo.com", Subject = "Disk full", TextBody = "Drive D is full." };
            InProcessApp.Run("[server]\nhome=" + dir + "\nsmtpserver=127.0.0.1:" + port + "\nsmtpuser=device\nsmtppassword=pw\n", () =>
            {
                var mailgun = new Mailgun();
                mailgun.QueueEmail(mail);
                Loop.Run(() =>
                {
                    mailgun.Send();
                    InProcessApp.WaitFor(() => Directory.Exists(Path.Combine(dir, "mail", "new")) && Directory.GetFiles(Path.Combine(dir, "mail", "new")).Length > 0, Loop.Done);
                });
            });
            string received = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "mail", "new"))[0]);
            Assert.Null(mail.Error);
            Assert.Contains("Subject: Disk full", received);
            Assert.Contains("To: ops@galvavo.com", received);
            Assert.Contains("Drive D is full.", received);
        }
        finally
        {
            sink.Kill();
        }
    }

    [Fact]
    public void EveryQueuedMailToAnotherDomainGoesOutThroughTheMailService()
    {
        var posted = new List<string>();
        var first = new Email { From = "device@example.com", To = "ann@example.com", Subject = "Disk full", TextBody = "Drive D is full." };
        var second = new Email { From = "device@example.com", To = "bob@example.com", Subject = "Disk full", TextBody = "Drive E is full." };
        using (var sink = new HttpSink((path, body) => { lock (posted) posted.Add(path + " " + body); return (200, new byte[0]); }))
        {
            InProcessApp.Run("[server]\nhome=" + Loop.TempDir() + "\nmailgunurl=http://127.0.0.1:" + sink.Port + "/v3/messages\n", () =>
            {
                var mailgun = new Mailgun();
                mailgun.QueueEmail(first);
                mailgun.QueueEmail(second);
                Loop.Run(() =>
                {
                    mailgun.Send();
                    InProcessApp.WaitFor(() => first.Sent && second.Sent, Loop.Done);
                });
            });
        }
        Assert.Equal(2, posted.Count);
        Assert.Contains(posted, p => p.StartsWith("/v3/messages ") && p.Contains("Drive D is full."));
        Assert.Contains(posted, p => p.StartsWith("/v3/messages ") && p.Contains("Drive E is full."));
    }
}
