/*
 * Sets or deletes one key in an ini file and tells subscribers when the file changed. The file is
 * found through CmdIniGet.GetFileName, loaded and edited. It is saved only if the edit made it
 * dirty, and then a 'modify' message naming the ini is posted to its room if one exists.
 */
using System;
using System.IO;

using NodeNet;

namespace PriviTro {

public class CmdIniSetResponse
{
}

public class CmdIniSet : MyDriveCmd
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

    protected override void x_Help()
    {
        Write("Sets a value in an ini file.\n");
        Write("\n");
        Write("Request:\n");
        Write("  ini.set {'ini':'filename', 'section':'...', 'key':'...', 'value':'...'}\n");
        Write("Response:\n");
        Write("  errError Error saving '...'.\n");
        Write("    There was an error saving the file.\n");
        Write("  OK {}\n");
        Write("    The value was set.\n");
        Write("\n");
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

        req = Json.TryParse<CmdIniSetRequest>(Parameters);
        if (req == null) {
            Error("errInvalid", "Invalid parameters.");
            return;
        }

        res = new CmdIniSetResponse();

        string file = CmdIniGet.GetFileName(account, req.Ini);

        IniFile ini = new IniFile();
        ini.Load(file);
        // A null value deletes the key; deleting a key that is not there replies errNotFound with
        // the empty response.
        if (req.Value == null) {
            if (!ini.DeleteValue(req.Section, req.Key)) {
                Finish("errNotFound", res);
                return;
            }
        }
        else {
            ini.SetValue(req.Section, req.Key, req.Value);
        }

        if (ini.Dirty) {
            // A failed save is retried once after creating the file's folder, which covers an ini
            // whose directory does not exist yet.
            if (!ini.Save(null)) {
                App.CreateFolder(Path.GetDirectoryName(file));
                if (!ini.Save(null)) {
                    Error("errError", "Error saving '" + req.Ini + "'.");
                    return;
                }
            }
            // Rooms are named by local user, device and ini, e.g. 'U/PC/ini/app.ini'; if no room
            // exists there is nobody to notify.
            Room room = Rooms.FindRoom(LocalUserNameUpper + "/" + Connection.LocalDeviceName + "/ini/" + req.Ini);
            if (room != null)
                room.Post(null, "modify", req.Ini);
        }

        Finish("OK", res);
    }

    private CmdIniSetRequest req;
    private CmdIniSetResponse res;
    private Account account;
}

}
