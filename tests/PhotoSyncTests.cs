using System.Collections.Generic;
using System.IO;
using System.Linq;
using NodeNet;
using PriviTro;
using Xunit;
using Assert = Xunit.Assert;

public class PhotoSyncTests
{
    /// <summary>
    /// As the device's own UI: joins its room DEVICEA-CLIENT, runs the native commands on another
    /// channel and collects the photo.update posts until one contains the text; sends a pause
    /// once one contains pauseWhen.
    /// </summary>
    static List<string> Updates(int port, string until, string pauseWhen, params string[] commands)
    {
        var updates = new List<string>();
        Loop.Run(() =>
        {
            DeviceClient.Connect(port, "TESTER", (ws, con) =>
            {
                con.GetControlChannel(e => e.Channel.ExecuteCommand(DeviceClient.AliceLogin).ThenOnEvent(p =>
                {
                    e.Channel.SetBufferedMode();
                    e.Channel.OnInput(input =>
                    {
                        if (!input.IsText)
                            return;
                        RoomPost post = input.Text.StartsWith("OK") ? null : Json.TryParse<RoomPost>(input.Text);
                        if (post == null)
                            con.GetControlChannel(c => commands.Aggregate(new Promise().Resolve(),
                                (done, command) => done.ThenOnEvent(x => c.Channel.ExecuteCommand(command))));
                        else if (post.Name == "photo.update")
                            updates.Add(post.Content);
                        if (post != null && pauseWhen != null && post.Content.Contains(pauseWhen))
                        {
                            pauseWhen = null;
                            con.GetControlChannel(c => c.Channel.ExecuteCommand(Pause));
                        }
                        if (post != null && post.Content.Contains(until))
                        {
                            ws.Close();
                            Loop.Done();
                        }
                    });
                    e.Channel.Execute("room.join DeviceA-CLIENT");
                    return null;
                }));
            });
        }, 60000);
        return updates;
    }

    const string Start = "native {\"command\":\"photosync.start\",\"p1\":\"userinitiated\"}";
    const string Pause = "native {\"command\":\"photosync.pause\"}";

    [Fact]
    public void PhotosOfTheCameraFolderGoToTheTargetInDevicesIniOnceAndPauseStopsIt()
    {
        using (var relay = new RelayProcess())
        {
            string ini = Path.Combine(relay.Folder, "files", "alice@example.com", ".private", "devices.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            File.WriteAllText(ini, "[DeviceA]\nphotosyncfromfolder=/DeviceA/docs\nphotosynctofolder=/alice@example.com/DeviceB/docs/photos\n"
                + "photosyncwifionly=0\nphotosyncdirectonly=0\nphotosynclastsynctimestamp=\nphotosyncpaused=0\n");
            using (var a = new DeviceProcess("DeviceA", relay))
            using (var b = new DeviceProcess("DeviceB", relay))
            {
                // B, signed in, adds its own photo sync keys (sign-in starts photo sync there).
                Assert.True(DeviceProcess.Until(() => File.ReadAllText(ini).Contains("[DeviceB]\nphotosyncfromfolder=/DeviceB/Camera")));
                string camera = Path.Combine(a.Docs, "Camera");
                string photos = Path.Combine(b.Docs, "photos");
                Directory.CreateDirectory(camera);
                File.WriteAllText(Path.Combine(camera, "p1.jpg"), "photo one");
                File.WriteAllText(Path.Combine(camera, "p2.jpg"), "photo two");
                File.SetLastWriteTimeUtc(Path.Combine(camera, "p1.jpg"), new System.DateTime(2024, 5, 1, 10, 0, 0));
                // The target folder is made by the copy.
                var first = Updates(a.Port, " - Updated", null, Start);
                Assert.Contains(first, u => u.Contains("\"syncstate\":\"active.copy\""));
                Assert.Equal("photo one", File.ReadAllText(Path.Combine(photos, "p1.jpg")));
                Assert.Equal("photo two", File.ReadAllText(Path.Combine(photos, "p2.jpg")));
                string newest = Node.GetTimeStamp(File.GetLastWriteTimeUtc(Path.Combine(camera, "p2.jpg")));
                Assert.True(DeviceProcess.Until(() => File.ReadAllText(ini).Contains("photosynclastsynctimestamp=" + newest + "\n")));

                File.Delete(Path.Combine(photos, "p1.jpg"));
                Updates(a.Port, " - Nothing to update", null, Start);
                Assert.False(File.Exists(Path.Combine(photos, "p1.jpg")));

                // A pause in the middle of the file, right after the start (while B still ends the
                // first copy) and before the copy is sent: no file arrives after it, both devices
                // go on, and the next start copies the file.
                byte[] big = Enumerable.Range(0, 60000000).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(Path.Combine(camera, "p3.jpg"), big);
                string p3 = Path.Combine(photos, "p3.jpg");
                foreach (string when in new[] { "active.copy", null, "active.precopy" })
                {
                    Updates(a.Port, "\"syncstate\":\"paused\"", when, when == null ? new[] { Start, Pause } : new[] { Start });
                    System.Threading.Thread.Sleep(3000);
                    Assert.False(File.Exists(p3), "a file after a pause at " + when);
                    Assert.Contains("DeviceB", b.Get("/mydrive/ver"));
                    Assert.Contains("DeviceA", a.Get("/mydrive/ver"));
                }
                Updates(a.Port, " - Updated", null, Start);
                Assert.Equal(big, File.ReadAllBytes(p3));
            }
        }
    }

    [Fact]
    public void PhotosGoToTheUsersCloudFilesByDefault()
    {
        using (var relay = new RelayProcess())
        {
            string camera = Loop.TempDir();
            using (var a = new DeviceProcess("DeviceA", relay, "Camera=" + camera + "\n"))
            {
                // A, signed in, writes its own defaults: from /DeviceA/Camera to /cloud/photo.
                string ini = Path.Combine(relay.Folder, "files", "alice@example.com", ".private", "devices.ini");
                Assert.True(DeviceProcess.Until(() => File.Exists(ini) && File.ReadAllText(ini).Contains("photosynctofolder=/cloud/photo")));
                byte[] photo = Enumerable.Range(0, 300000).Select(i => (byte)(i * 3)).ToArray();
                File.WriteAllBytes(Path.Combine(camera, "p1.jpg"), photo);

                Updates(a.Port, " - Updated", null, Start);
                Assert.Equal(photo, File.ReadAllBytes(Path.Combine(relay.Folder, "files", "alice@example.com", "photo", "p1.jpg")));
                Updates(a.Port, " - Nothing to update", null, Start);
            }
        }
    }
}
