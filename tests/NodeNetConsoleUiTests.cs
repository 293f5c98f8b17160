using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NodeNet;
using Xunit;
using Assert = Xunit.Assert;

public class NodeNetConsoleUiTests
{
    /// <summary>
    /// The console UI draws through System.Console, which has no size without a terminal, so
    /// ConsoleDemo.cs is compiled with mcs and run by `script` in a 60x16 pseudo terminal; keys
    /// are typed into it and the screen text read back.
    /// </summary>
    [Fact]
    public void DesktopDrawsAGridAndEditBoxAndTakesKeys()
    {
        string bin = System.AppDomain.CurrentDomain.BaseDirectory;
        string exe = Path.Combine(Loop.TempDir(), "demo.exe");
        var mcs = Process.Start(new ProcessStartInfo("mcs", "-r:\"" + Path.Combine(bin, "NodeNet.dll") + "\" -out:\"" + exe + "\" \"" + Path.Combine(bin, "ConsoleDemo.cs") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        string log = mcs.StandardOutput.ReadToEnd() + mcs.StandardError.ReadToEnd();
        mcs.WaitForExit();
        Assert.True(mcs.ExitCode == 0, log);

        var psi = new ProcessStartInfo("script", "-qfec \"stty rows 16 cols 60; mono '" + exe + "'\" /dev/null")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        psi.EnvironmentVariables["TERM"] = "xterm";
        psi.EnvironmentVariables["MONO_PATH"] = bin;
        var screen = new StringBuilder();
        using (Process p = Process.Start(psi))
        {
            new Thread(() =>
            {
                int c;
                while ((c = p.StandardOutput.Read()) != -1)
                    lock (screen) screen.Append((char)c);
            }) { IsBackground = true }.Start();
            WaitFor(screen, "two   3:00");
            p.StandardInput.Write("\u001bOB");      // down arrow
            WaitFor(screen, "[row 1, grid]");
            p.StandardInput.Write("\t");
            WaitFor(screen, "[row 1, edit]");
            p.StandardInput.Write("\u001b");        // Esc ends the program
            p.StandardInput.Flush();
            Assert.True(p.WaitForExit(10000), "demo did not exit");
            Assert.Equal(0, p.ExitCode);
        }
        string text = Text(screen);
        Assert.Contains("Songs", text);
        Assert.Contains("Find: abc", text);
    }

    static string Text(StringBuilder screen)
    {
        lock (screen)
            return Regex.Replace(screen.ToString(), "\u001b(\\[[0-9;?]*[A-Za-z]|[=>()][0-9A-Za-z]?)", "");
    }

    static void WaitFor(StringBuilder screen, string s)
    {
        for (int i = 0; i < 200 && !Text(screen).Contains(s); i++)
            Thread.Sleep(50);
        Assert.True(Text(screen).Contains(s), "not shown: " + s + "\n" + Text(screen));
    }
}
