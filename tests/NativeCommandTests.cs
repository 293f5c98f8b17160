using System;
using System.Threading;
using Xunit;
using Assert = Xunit.Assert;

public class NativeCommandTests
{
    const string CloudStats = "native {\"command\":\"getconnectionstats\",\"p1\":\"alice@example.com/CLOUD\"}";

    static string Native(string command)
    {
        return "native {\"command\":\"" + command + "\"}";
    }

    /// <summary>
    /// Runs the command (after a login) until its reply contains text; returns that reply.
    /// </summary>
    internal static string Until(int port, string command, string text)
    {
        string reply = null;
        for (int i = 0; i < 60; i++)
        {
            reply = DeviceClient.Run(port, DeviceClient.AliceLogin, command)[1];
            if (reply.Contains(text))
                return reply;
            Thread.Sleep(300);
        }
        throw new Exception("'" + command + "' never answered with '" + text + "', last: " + reply);
    }

    [Fact]
    public void TheNativeCommandSignsOutConnectsAgainAndGivesTheNewConnectionsStats()
    {
        using (var relay = new RelayProcess())
        using (var a = new DeviceProcess("DeviceA", relay))
        {
            string address = "\"address\":\"ws://127.0.0.1:" + relay.Port + "/mydrive/ws\"";
            string before = Until(a.Port, CloudStats, address);
            var r = DeviceClient.Run(a.Port, DeviceClient.AliceLogin, Native("signout"), Native("nosuch"), Native("openlog"));
            Assert.Equal(new[] { "OK", "errInvalid", "OK" }, r.GetRange(1, 3));
            Until(a.Port, Native("stats"), "Cloud is not connected");
            Thread.Sleep(1000); // tmConnected counts seconds

            Assert.Equal("OK", DeviceClient.Run(a.Port, DeviceClient.AliceLogin, Native("connect"))[1]);
            Until(a.Port, Native("stats"), "/CLOUD Online");
            string after = DeviceClient.Run(a.Port, DeviceClient.AliceLogin, CloudStats)[1];
            Assert.Contains(address, after);
            Assert.NotEqual(before, after);
        }
    }
}
