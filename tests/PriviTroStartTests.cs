using System.Collections.Generic;
using NodeNet;
using PriviTro;
using Xunit;
using Assert = Xunit.Assert;

public class PriviTroStartTests
{
    [Fact]
    public void TheDeviceStartsAndAnswersItsVersion()
    {
        using (var device = new DeviceProcess("DeviceA"))
            Assert.Contains("\"name\":\"DeviceA\"", device.Get("/mydrive/ver"));
    }

    [Fact]
    public void CommandsRunOnAChannelAndLoginIsNeededForWho()
    {
        var replies = new List<string>();
        using (var device = new DeviceProcess("DeviceA"))
        {
            Loop.Run(() =>
            {
                var ws = new WebSocket("ws://127.0.0.1:" + device.Port + "/mydrive/ws", 5000);
                ws.ListenOnce(replies, "connect", o =>
                {
                    var con = new Connection("TESTER", true);
                    con.SetOutgoingClientSocket(ws);
                    con.GetControlChannel(e =>
                    {
                        ApiChannel ch = e.Channel;
                        var steps = new Queue<string[]>(new[]
                        {
                            new[] { "man", null },
                            new[] { "who", null },
                            new[] { "login", "{\"username\":\"ALICE@example.com\",\"password\":\"secret\",\"deviceName\":\"Tester\"}" },
                            new[] { "who", null },
                            new[] { "id", null },
                            new[] { "nosuchcommand", null },
                        });
                        PromiseResolvedCallback next = null;
                        next = p =>
                        {
                            if (p != null)
                                replies.Add((string)p.Result);
                            if (steps.Count == 0)
                            {
                                ws.Close();
                                Loop.Done();
                                return null;
                            }
                            string[] s = steps.Dequeue();
                            ch.ExecuteCommand(s[1] == null ? s[0] : s[0] + " " + s[1]).ThenOnEvent(next);
                            return null;
                        };
                        next(null);
                    });
                });
            }, 20000);
        }
        Assert.Contains("  WHO\n", replies[0]);
        Assert.Contains("  LIST\n", replies[0]);
        Assert.StartsWith("errNotAllowed", replies[1]);
        Assert.StartsWith("OK ", replies[2]);
        Assert.Equal("OK {\"device\":\"ALICE@EXAMPLE.COM/DeviceA\",\"asUser\":\"ALICE@EXAMPLE.COM\",\"deviceReal\":\"DeviceA\"}", replies[3]);
        Assert.Equal("OK DeviceA", replies[4]);
        Assert.StartsWith("errNotFound", replies[5]);
    }
}
