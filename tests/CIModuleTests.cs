using System;
using System.IO;
using Xunit;
using Assert = Xunit.Assert;

public class CIModuleTests
{
    /// <summary>A device start that is expected to fail; its log stays in Folder.</summary>
    class FailingDevice : StartedProgram
    {
        public readonly string Error;

        public FailingDevice(string serverIni)
        {
            try
            {
                Start("PriviTro.exe", "[server]\nhome=" + Folder + "\nlog=Y\n" + serverIni + "[http]\nport=" + Port + "\n", "/mydrive/ver");
            }
            catch (Exception e)
            {
                Error = e.Message;
            }
        }
    }

    [Fact]
    public void TheCIModuleLoadsByNameAndAnUnknownModuleStopsTheStart()
    {
        using (var device = new DeviceProcess("DeviceA", extraIni: "[server]\nmodules=mydrive.ci,\n"))
            Assert.Contains("\"name\":\"DeviceA\"", device.Get("/mydrive/ver"));
        using (var device = new FailingDevice("modules=MYDRIVE.CI,NOSUCH\n"))
        {
            Assert.StartsWith("PriviTro.exe exited with 1", device.Error);
            Assert.Contains("Module 'NOSUCH' doesn't exist.", File.ReadAllText(Path.Combine(device.Folder, "mydrive", "private", "privitro.log")));
        }
    }
}
