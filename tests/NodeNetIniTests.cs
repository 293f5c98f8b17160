using System.IO;
using NodeNet;
using Xunit;
using Assert = Xunit.Assert;

public class NodeNetIniTests
{
    [Fact]
    public void IniFileLoadsChangesSavesAndReloads()
    {
        string file = Path.Combine(Loop.TempDir(), "app.ini");
        File.WriteAllText(file, "# settings\n[http]\nport = 8080 # local only\nurl=\"/mydrive\"\n[server]\ntesting=yes\nhome=127.0.0.1:9000\n");
        var ini = new IniFile();
        Assert.True(ini.Load(file));
        Assert.Equal(8080, ini.GetIntValue("http", "port"));
        Assert.Equal("/mydrive", ini.GetValue("HTTP", "url"));
        Assert.True(ini.GetBoolValue("server", "testing"));
        Assert.Equal(9000, ini.GetAddress("server", "home").Port);
        Assert.Equal(7, ini.GetIntValue("http", "missing", 7));

        ini.SetIntValue("http", "port", 8443);
        ini.SetValue("new", "key", "value");
        Assert.True(ini.Dirty);
        Assert.True(ini.Save());

        var again = new IniFile();
        Assert.True(again.Load(file));
        Assert.Equal(8443, again.GetIntValue("http", "port"));
        Assert.Equal("value", again.GetValue("new", "key"));
        Assert.Contains("port=8443 # local only", File.ReadAllText(file));
        Assert.StartsWith("# settings", File.ReadAllText(file));

        System.Environment.SetEnvironmentVariable("nodenet_ini_dir", Path.GetDirectoryName(file));
        var byName = new IniFile();
        Assert.True(byName.Load("%nodenet_ini_dir%/app.ini"));
        byName.SetValue("new", "key", "again");
        Assert.True(byName.Save());
        Assert.Contains("key=again", File.ReadAllText(file));
    }
}
