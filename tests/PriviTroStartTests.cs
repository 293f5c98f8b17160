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
        using (var device = new DeviceProcess("DeviceA"))
        {
            var replies = DeviceClient.Run(device.Port, "man", "who", DeviceClient.AliceLogin, "who", "id", "nosuchcommand");
            Assert.Contains("  WHO\n", replies[0]);
            Assert.Contains("  LIST\n", replies[0]);
            Assert.StartsWith("errNotAllowed", replies[1]);
            Assert.StartsWith("OK ", replies[2]);
            Assert.Equal("OK {\"device\":\"ALICE@EXAMPLE.COM/DeviceA\",\"asUser\":\"ALICE@EXAMPLE.COM\",\"deviceReal\":\"DeviceA\"}", replies[3]);
            Assert.Equal("OK DeviceA", replies[4]);
            Assert.StartsWith("errNotFound", replies[5]);
        }
    }
}
