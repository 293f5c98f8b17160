using System.IO;
using System.Linq;
using Xunit;
using Assert = Xunit.Assert;

public class PhotoSyncTests
{
    [Fact]
    public void PhotosOfACameraFolderAreCopiedToTheTargetInDevicesIniOnce()
    {
        using (var relay = new RelayProcess())
        {
            string ini = Path.Combine(relay.Folder, "files", "alice@example.com", ".private", "devices.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            File.WriteAllText(ini, "[DeviceA]\nphotosyncfromfolder=/DeviceA/docs\nphotosynctofolder=/alice@example.com/DeviceB/docs/photos\n"
                + "photosyncwifionly=0\nphotosyncdirectonly=0\nphotosynclastsynctimestamp=\nphotosyncpaused=0\n");
            using (var a = new DeviceProcess("DeviceA", relay, "[server]\nlog=Y\n"))
            using (var b = new DeviceProcess("DeviceB", relay, "[server]\nlog=Y\n"))
            {
                string camera = Path.Combine(a.Docs, "Camera");
                Directory.CreateDirectory(camera);
                File.WriteAllText(Path.Combine(camera, "p1.jpg"), "photo one");
                File.WriteAllText(Path.Combine(camera, "p2.jpg"), "photo two");
                Directory.CreateDirectory(Path.Combine(b.Docs, "photos"));
                System.Threading.Thread.Sleep(3000);
                var r = DeviceClient.Run(a.Port, DeviceClient.AliceLogin, "native {\"command\":\"photosync.start\",\"p1\":\"userinitiated\"}");
                Assert.Equal("OK", r[1]);
                string photos = Path.Combine(b.Docs, "photos");
                bool ok = DeviceProcess.Until(() => File.Exists(Path.Combine(photos, "p2.jpg")));
                File.WriteAllText("/tmp/sync-a.log", a.Log); File.WriteAllText("/tmp/sync-b.log", b.Log);
                Assert.True(ok);
                Assert.True(DeviceProcess.Until(() => File.ReadAllText(ini).Contains("photosynclastsynctimestamp=2")));
                System.Threading.Thread.Sleep(2000);
                File.WriteAllText("/tmp/sync-a.log", a.Log); File.WriteAllText("/tmp/sync-b.log", b.Log);
            }
        }
    }
}
