using System.IO;
using NodeNet;
using Xunit;
using Assert = Xunit.Assert;

public class FolderSyncTests
{
    const string DA = "/DeviceA/docs";
    const string DB = "/DeviceB/docs";

    /// <summary>
    /// A sync as the device keeps it in {app.private}/sync, copying new, modified and deleted
    /// files both ways and renaming on conflicts.
    /// </summary>
    static void KeepSync(DeviceProcess device, string name, string alpha, string prime)
    {
        string folder = Path.Combine(device.Folder, "mydrive", "private", "sync");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "sync." + Node.HashFileName(name)), "{\"name\":\"" + name + "\",\"alphaFolder\":\"" + alpha
            + "\",\"copyNewAlphaToPrime\":true,\"copyModifiedAlphaToPrime\":true,\"copyDeleteAlphaToPrime\":true,\"primeFolder\":\"" + prime
            + "\",\"copyNewPrimeToAlpha\":true,\"copyModifiedPrimeToAlpha\":true,\"copyDeletePrimeToAlpha\":true,\"conflictResolution\":\"rename\"}");
    }

    /// <summary>Signs the device out and in again; its syncs run after each sign-in.</summary>
    static void SignInAgain(DeviceProcess device)
    {
        Assert.Equal("OK", DeviceClient.Run(device.Port, DeviceClient.AliceLogin, "native {\"command\":\"signout\"}", "native {\"command\":\"connect\"}")[2]);
    }

    static string Read(params string[] parts)
    {
        string f = Path.Combine(parts);
        return File.Exists(f) ? File.ReadAllText(f) : null;
    }

    [Fact]
    public void AFolderOnAAndOneOnBGetEachOthersFilesAndConflictCopiesThatSyncResolveSettles()
    {
        using (var relay = new RelayProcess())
        using (var a = new DeviceProcess("DeviceA", relay, "[server]\nlog=Y\n"))
        using (var b = new DeviceProcess("DeviceB", relay))
        {
            string fa = Path.Combine(a.Docs, "fs");
            string fb = Path.Combine(b.Docs, "fs");
            Directory.CreateDirectory(Path.Combine(fa, "sub"));
            Directory.CreateDirectory(fb);
            File.WriteAllText(Path.Combine(fa, "a.txt"), "from A");
            File.WriteAllText(Path.Combine(fa, "sub", "d.txt"), "deep on A");
            File.WriteAllText(Path.Combine(fb, "b.txt"), "from B");
            File.WriteAllText(Path.Combine(fa, "c.txt"), "on both");
            File.WriteAllText(Path.Combine(fb, "c.txt"), "on both");
            KeepSync(a, "ab", DA + "/fs", DB + "/fs");
            KeepSync(a, "gone", DA + "/fs", DB + "/nothere");

            SignInAgain(a);
            Assert.True(DeviceProcess.Until(() => a.Log.Contains("Folder sync 'ab': ok")));
            Assert.Equal("from A", Read(fb, "a.txt"));
            Assert.Equal("deep on A", Read(fb, "sub", "d.txt"));
            Assert.Equal("from B", Read(fa, "b.txt"));
            Assert.Empty(Directory.GetFiles(fa, "c (conflict*"));
            Assert.True(DeviceProcess.Until(() => a.Log.Contains("Folder sync 'gone': errNotFound Folder '" + DB + "/nothere' does not exist.")));
            Assert.False(Directory.Exists(Path.Combine(b.Docs, "nothere")));
            Assert.Equal("from A", Read(fa, "a.txt"));

            File.WriteAllText(Path.Combine(fa, "a.txt"), "edited on A");
            File.WriteAllText(Path.Combine(fb, "a.txt"), "edited on B, longer");
            SignInAgain(a);
            Assert.True(DeviceProcess.Until(() => Read(fa, "a (conflict - modified on deviceb).txt") != null && Read(fb, "a (conflict - modified on devicea).txt") != null));
            Assert.Equal("edited on B, longer", Read(fa, "a (conflict - modified on deviceb).txt"));
            Assert.Equal("edited on A", Read(fb, "a (conflict - modified on devicea).txt"));

            var r = DeviceClient.Run(a.Port, DeviceClient.AliceLogin, "sync.resolve {\"target\":\"" + DA + "/fs/a (conflict - modified on deviceb).txt\",\"remoteFolder\":\"" + DB + "/fs\",\"winner\":\"ours\"}");
            Assert.Equal("OK {}", r[1]);
            Assert.Equal("edited on A", Read(fb, "a.txt"));
            Assert.Null(Read(fa, "a (conflict - modified on deviceb).txt"));
            Assert.Null(Read(fb, "a (conflict - modified on devicea).txt"));
        }
    }
}
