using NodeNet;

namespace PriviTro {
public class CmdID : MyDriveCmd
{
    protected override void x_Run()
    {
        // the test suite should use CmdWho already to test the host device
        if (App.Server.IsTesting)
            Assert.Fail("CmdID called - use CmdWho instead");

        // The reply is plain text, "OK " followed by the device name, not JSON.
        Finish("OK " + App.DeviceName);
    }
}

}
