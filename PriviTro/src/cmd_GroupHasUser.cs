/*
 * Answers whether a user belongs to a group by running ActionGroupHasUser with the request's group
 * and user and returning its result string.
 */
using System;

using NodeNet;

using Newtonsoft.Json;

namespace PriviTro {
public class CmdGroupHasUserRequest
{
    [JsonProperty("group")]
    public string Group;
    [JsonProperty("user")]
    public string User;
}

public class CmdGroupHasUserResponse
{
    [JsonProperty("result")]
    public string Result;
}

public class CmdGroupHasUser : MyDriveCmd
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
        var args = Json.TryParse<CmdGroupHasUserRequest>(Parameters);
        if (args == null) {
            // Unparseable JSON gets a bare errInvalid code with no message.
            Error("errInvalid");
            return;
        }

        var a = new ActionGroupHasUser();
        a.Group = args.Group;
        a.User = args.User;
        // Finish is called from the action's completion callback, passing its Result through
        // unchanged as 'result'.
        a.Go(a1 => {
            var res = new CmdGroupHasUserResponse();
            res.Result = a1.Result;
            Finish("OK", res);
        });
    }
}

}
