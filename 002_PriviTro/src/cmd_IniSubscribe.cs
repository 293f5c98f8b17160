using System;

using NodeNet;

namespace PriviTro {
public class CmdIniSubscribeRequest
{
}

public class CmdIniSubscribeResponse
{
}

public class CmdIniSubscribe : MyDriveCmd
{
    protected override void x_Run()
    {
        try {
            _run();
        }
        catch (Exception ex) {
            Error("errError", "An error occurred.");

            Node.Error("CRASH", ex.ToString());
        }
    }

    private void _run()
    {
        account = ((Connection)Connection).LocalAccount;

        Assert.IsNotNull(account);
        if (account == null) {
            // I don't think this should happen
            Deny();
            return;
        }

        req = Json.TryParse<CmdIniSubscribeRequest>(Parameters);
        if (req == null) {
            Error("errInvalid", "Invalid parameters.");
            return;
        }

        res = new CmdIniSubscribeResponse();

        Finish("OK", res);
    }

    private CmdIniSubscribeRequest req;
    private CmdIniSubscribeResponse res;
    private Account account;
}

}
