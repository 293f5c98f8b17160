using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Assert = Xunit.Assert;

public class SignInTests
{
    const string ListB = "list {\"name\":\"/alice@example.com/DeviceB/docs\"}";
    const string StatsB = "native {\"command\":\"getconnectionstats\",\"p1\":\"alice@example.com/DeviceB\"}";

    static string[] RunOnAAgainstB(string bIp)
    {
        using (var relay = new RelayProcess())
        using (var a = new DeviceProcess("DeviceA", relay))
        using (var b = new DeviceProcess("DeviceB", relay, ip: bIp))
        {
            File.WriteAllText(Path.Combine(b.Docs, "b.txt"), "file on B");
            // Both have signed in and B has told the relay its link, if it has one.
            Assert.True(DeviceProcess.Until(() =>
            {
                var links = DeviceClient.Run(relay.Port, DeviceClient.AliceLogin, "getservicelink {\"device\":\"DeviceA\"}", "getservicelink {\"device\":\"DeviceB\"}");
                return links[1].Contains("ws://") && links[2].StartsWith("OK") && (bIp == "" || links[2].Contains("ws://"));
            }));
            var replies = DeviceClient.Run(a.Port, DeviceClient.AliceLogin, ListB, StatsB, "list {\"name\":\"/\"}");
            replies.Add(b.Port.ToString());
            return replies.ToArray();
        }
    }

    [Fact]
    public void ACommandFromARunsOnBThroughTheRelayWhenBHasNoLink()
    {
        string[] r = RunOnAAgainstB("");
        Assert.StartsWith("OK {", r[1]);
        Assert.Contains("\"name\":\"b.txt\"", r[1]);
        Assert.Contains("\"address\":null", r[2]);
        Assert.Contains("\"name\":\"DeviceA\"}", r[3]);
        Assert.Contains("\"name\":\"DeviceB\"}", r[3]);
    }

    [Fact]
    public void ACommandFromARunsOnBDirectlyWithTheRelaysToken()
    {
        string[] r = RunOnAAgainstB("127.0.0.1");
        Assert.Contains("\"name\":\"b.txt\"", r[1]);
        Assert.Contains("\"address\":\"ws://127.0.0.1:" + r[4] + "/mydrive/ws\"", r[2]);
    }

    [Fact]
    public void AWrongPasswordIsRefusedWithTheRelaysErrorAndTheDeviceStaysSignedOut()
    {
        using (var relay = new RelayProcess())
        using (var a = new DeviceProcess("DeviceA", relay, "[server]\nlog=Y\n", password: "wrong"))
        {
            Assert.True(DeviceProcess.Until(() => a.Log.Contains("Sign-in refused: ")));
            Assert.Contains("Sign-in refused: errLogin Wrong user name, password or token.", a.Log);
            var r = DeviceClient.Run(a.Port, DeviceClient.AliceLogin.Replace("secret", "wrong"), "list {\"name\":\"/\"}");
            Assert.StartsWith("errOffline", r[1]);
            // A refused password is tried once, not again 5 s later.
            Thread.Sleep(6000);
            Assert.Single(Regex.Matches(a.Log, "Sign-in refused"));
        }
    }

    /// <summary>
    /// A device started while its relay is down signs in once the relay is up, and again after
    /// the relay was down for longer than one retry.
    /// </summary>
    [Fact]
    public void TheDeviceSignsInWheneverItsRelayComesBack()
    {
        using (var relay = new RelayProcess())
        {
            relay.Dispose();
            using (var a = new DeviceProcess("DeviceA", relay))
            {
                System.Func<bool> signedIn = () => DeviceClient.Run(relay.Port, DeviceClient.AliceLogin, "getservicelink {\"device\":\"DeviceA\"}")[1].StartsWith("OK");
                relay.Start();
                Assert.True(DeviceProcess.Until(signedIn));
                relay.Dispose();
                Thread.Sleep(6000);
                relay.Start();
                Assert.True(DeviceProcess.Until(signedIn));
            }
        }
    }

    /// <summary>
    /// With no relay set, the device's own paths, with and without the user, answer a local
    /// client of its user until a sign-out; another user's path is not taken as this device's.
    /// </summary>
    [Fact]
    public void BeforeASignInTheDevicesOwnPathsAnswerItsUser()
    {
        using (var a = new DeviceProcess("DeviceA"))
        {
            var r = DeviceClient.RunRaw(a.Port, DeviceClient.AliceLogin,
                "createfolder {\"name\":\"/DeviceA/docs/f\"}",
                "put {\"name\":\"/alice@example.com/DeviceA/docs/f/p.txt\",\"size\":2}", Encoding.ASCII.GetBytes("hi"),
                "list {\"name\":\"/DeviceA/docs/f\"}",
                "list {\"name\":\"/bob@example.com/DeviceA/docs\"}",
                "native {\"command\":\"signout\"}", "list {\"name\":\"/DeviceA/docs/f\"}");
            Assert.Equal("OK", r[1].Text);
            Assert.Equal("hi", File.ReadAllText(Path.Combine(a.Docs, "f", "p.txt")));
            Assert.Contains("\"name\":\"p.txt\"", r[4].Text);
            Assert.StartsWith("errOffline", r[5].Text);
            // A sign-out leaves the device with no user.
            Assert.StartsWith("errOffline", r[7].Text);
        }
    }
}
