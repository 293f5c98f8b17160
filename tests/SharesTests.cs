using System.IO;
using System.Text;
using Xunit;
using Assert = Xunit.Assert;

public class SharesTests
{
    const string AliceOnRelay = "login {\"username\":\"alice@example.com\",\"password\":\"secret\",\"deviceName\":\"Phone\"}";
    const string BobOnRelay = "login {\"username\":\"bob@example.com\",\"password\":\"bobpw\",\"deviceName\":\"BobPhone\"}";

    [Fact]
    public void AShareSavedForBobIsListedOnlyForBobAndGrantsAccessUnderItsPathOnly()
    {
        using (var relay = new RelayProcess())
        using (var a = new DeviceProcess("DeviceA", relay))
        {
            Directory.CreateDirectory(Path.Combine(a.Docs, "sub"));
            File.WriteAllText(Path.Combine(a.Docs, "sub", "in.txt"), "shared");
            File.WriteAllText(Path.Combine(a.Docs, "out.txt"), "not shared");
            var alice = DeviceClient.RunRawOn(relay.Port, "alice@example.com/CLOUD", AliceOnRelay,
                "share.save {\"shares\":[{\"path\":\"/alice@example.com/DeviceA/docs/sub\",\"user\":\"bob@example.com\",\"permission\":\"r\"}]}",
                "share.list {\"user\":\"carol@example.com\"}");
            // Bob (a device of his at the relay) on alice's DeviceA, which asks the relay for his shares.
            var bob = DeviceClient.RunRawOn(relay.Port, "alice@example.com/DeviceA", BobOnRelay,
                "share.list",
                "list {\"name\":\"/alice@example.com/DeviceA/docs/sub/in.txt\"}",
                "list {\"name\":\"/alice@example.com/DeviceA/docs/out.txt\"}");

            Assert.Equal("OK {}", alice[1].Text);
            Assert.StartsWith("OK {\"shares\":[]", alice[2].Text);
            Assert.StartsWith("OK {\"shares\":[{\"path\":\"/alice@example.com/DeviceA/docs/sub\",\"user\":\"bob@example.com\",\"permission\":\"r\"}]", bob[1].Text);
            Assert.StartsWith("OK file{", bob[2].Text);
            Assert.Equal("shared", Encoding.UTF8.GetString(bob[2].Data));
            Assert.StartsWith("errNotFound", bob[3].Text);
        }
    }
}
