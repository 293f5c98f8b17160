using System.IO;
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
        }
    }
}
