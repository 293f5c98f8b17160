using System.IO;
using System.Threading;
using Xunit;
using Assert = Xunit.Assert;

public class UpdateTests
{
    [Fact]
    public void RunCopiesTheTreeStripsZipAndRestarts()
    {
        string root = Loop.TempDir(), from = Path.Combine(root, "from"), to = Path.Combine(root, "to");
        Directory.CreateDirectory(Path.Combine(from, "sub", "deep"));
        Directory.CreateDirectory(to);
        File.WriteAllText(Path.Combine(from, "app.exe.zip"), "new");
        File.WriteAllText(Path.Combine(from, "sub", "deep", "lib.dll.ZIP"), "deep");
        File.WriteAllText(Path.Combine(to, "app.exe"), "old");
        string restart = Path.Combine(from, "start.sh");
        File.WriteAllText(restart, "#!/bin/sh\necho started > \"$(dirname \"$0\")/started.txt\"\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + restart + "\"").WaitForExit();

        var app = new Update.App();
        Assert.Equal(1, app.Run(new[] { from }));
        Assert.Equal(0, app.Run(new[] { from, to, "-r=start.sh" }));

        Assert.Equal("new", File.ReadAllText(Path.Combine(to, "app.exe")));
        Assert.Equal("deep", File.ReadAllText(Path.Combine(to, "sub", "deep", "lib.dll")));
        string started = Path.Combine(to, "started.txt");
        for (int i = 0; i < 100 && !File.Exists(started); i++)
            Thread.Sleep(50);
        Assert.True(File.Exists(started), "TO/start.sh was not started");
    }
}
