using System.IO;
using Xunit;
using Assert = Xunit.Assert;

public class CloudFilesTests
{
    const string Modify = "says modify:'/cloud/.private/devices.ini'";

    static string AfterLastModify(string log)
    {
        int n = log.LastIndexOf(Modify);
        return n == -1 ? "" : log.Substring(n);
    }

    [Fact]
    public void DevicesIniSavedFromAIsSeenByBAfterTheChangeNotice()
    {
        using (var relay = new RelayProcess())
        using (var b = new DeviceProcess("DeviceB", relay, "[server]\nlog=Y\n"))
        {
            // B signs in and writes its own section into the user's devices.ini first.
            string ini = Path.Combine(relay.Folder, "files", "alice@example.com", ".private", "devices.ini");
            Assert.True(DeviceProcess.Until(() => File.Exists(ini) && File.ReadAllText(ini).Contains("[DeviceB]")));
            using (var a = new DeviceProcess("DeviceA", relay))
            {
                // A loads it with a lock, adds its section and puts it; the relay posts the change.
                Assert.True(DeviceProcess.Until(() => AfterLastModify(b.Log).Contains("[DeviceA]")));
                Assert.Contains("[DeviceB]", File.ReadAllText(ini));
                Assert.Contains("fileLoaded /cloud/.private/devices.ini OK", AfterLastModify(b.Log));
            }
        }
    }
}
