using System.IO;
using PriviTro;
using Xunit;
using Assert = Xunit.Assert;

public class ArchiveDeployTests
{
    [Fact]
    public void TheNewestArchiveOfAProjectIsDeployed()
    {
        string home = Loop.TempDir();
        foreach (string rev in new[] { "1.2", "1.10", "x9" })
        {
            string dir = Path.Combine(home, "mydrive", "archive", "main", rev, "bin");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "app.txt"), "version " + rev);
        }
        File.WriteAllText(Path.Combine(home, "mydrive", "archive", "main", "1.10", "readme.txt"), "read me");
        bool deployed = false;
        InProcessApp.Run("[server]\nhome=" + home + "\n", () => deployed = ArchiveDeploy.DeployLatest("Main", "~/out"));
        Assert.True(deployed);
        Assert.Equal("version 1.10", File.ReadAllText(Path.Combine(home, "out", "bin", "app.txt")));
        Assert.Equal("read me", File.ReadAllText(Path.Combine(home, "out", "readme.txt")));
    }

    [Fact]
    public void TrackingWritesEachPlaceOnceToThePrivateFolder()
    {
        string home = Loop.TempDir();
        Directory.CreateDirectory(Path.Combine(home, "mydrive", "private"));
        InProcessApp.Run("[server]\nhome=" + home + "\n", () =>
        {
            for (int i = 0; i < 2; i++)
                Tracking.Hit("folder created");
        });
        string[] lines = File.ReadAllLines(Path.Combine(home, "mydrive", "private", "tracking.txt"));
        Assert.Single(lines);
        Assert.Contains("ArchiveDeployTests.cs:", lines[0]);
        Assert.EndsWith(" TrackingWritesEachPlaceOnceToThePrivateFolder", lines[0]);
    }
}
