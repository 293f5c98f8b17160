using System;
using System.IO;

using Newtonsoft.Json;
using NodeNet;

namespace PriviTro {
public class CmdIniSubscribeRequest
{
    [JsonProperty("ini")]
    public string Ini;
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

        if (!File.Exists(CmdIniGet.GetFileName(account, req.Ini))) {
            Error("errNotFound", "Ini '" + req.Ini + "' does not exist.");
            return;
        }

        // The channel joins the ini's room, where ini.set posts "modify" with the ini's name; the
        // room answers OK {} and drops the channel when it closes.
        IsLongRunning = true;
        Rooms.OnJoin(Channel, new RoomJoinRequest { Room = "ini/" + req.Ini });
    }

    private CmdIniSubscribeRequest req;
    private Account account;
}

}
