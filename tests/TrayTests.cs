using System;
using System.Diagnostics;
using System.Threading;
using Xunit;
using Assert = Xunit.Assert;

/// <summary>
/// The tray on the X display that the tests run under (xvfb-run), with Debian's trayer as the
/// tray host: a right click on the icon opens the menu and an item is clicked, with xdotool.
/// </summary>
public class TrayTests
{
    const string Stats = "native {\"command\":\"stats\"}";
    const int MenuItems = 10; // PriviTroTray's menu; Connect is item 1, Disconnect item 2, Exit item 9

    static string Xdotool(string args)
    {
        var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    static int Shell(string text, string name)
    {
        foreach (string line in text.Split('\n'))
        {
            if (line.StartsWith(name + "="))
                return int.Parse(line.Substring(name.Length + 1));
        }
        throw new Exception(name + " not in " + text);
    }

    static void ClickMenuItem(int item)
    {
        string menu = "";
        for (int i = 0; i < 50 && menu == ""; i++)
        {
            string panel = Xdotool("search --onlyvisible --name ^panel$ getwindowgeometry --shell");
            Xdotool("mousemove " + (Shell(panel, "X") + Shell(panel, "WIDTH") / 2) + " " + (Shell(panel, "Y") + Shell(panel, "HEIGHT") / 2) + " click 3");
            Thread.Sleep(500);
            menu = Xdotool("search --onlyvisible --name \"Menu PopUp\" getwindowgeometry --shell");
        }
        int itemHeight = (Shell(menu, "HEIGHT") - 6) / MenuItems;
        Xdotool("mousemove " + (Shell(menu, "X") + 30) + " " + (Shell(menu, "Y") + 3 + itemHeight * item + itemHeight / 2));
        Thread.Sleep(300);
        Xdotool("click 1");
    }

    [Fact]
    public void TheTrayMenuDisconnectsConnectsAndExits()
    {
        var trayer = Process.Start(new ProcessStartInfo("trayer", "--edge top --align left --widthtype request --height 24") { UseShellExecute = false });
        try
        {
            using (var relay = new RelayProcess())
            using (var a = new DeviceProcess("DeviceA", relay))
            {
                NativeCommandTests.Until(a.Port, Stats, "/CLOUD Online");
                ClickMenuItem(2);
                NativeCommandTests.Until(a.Port, Stats, "Cloud is not connected");
                ClickMenuItem(1);
                NativeCommandTests.Until(a.Port, Stats, "/CLOUD Online");
                ClickMenuItem(9);
                Assert.Equal(0, a.WaitForExit());
            }
        }
        finally
        {
            trayer.Kill();
        }
    }
}
