/*
 * Returns an ini file's lines to the caller, leaving them out when the caller's etag still
 * matches. The etag is a timestamp of the file's last write time, so a write changes it.
 * GetFileName is also used by ini.set and ini.subscribe to map ini names to files.
 */
using System;
using System.IO;

using NodeNet;

namespace PriviTro {

public class CmdIniGet : MyDriveCmd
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
        Write("Requests the contents of an ini file.\n");
        Write("\n");
        Write("Request:\n");
        Write("  ini.get {'ini':'filename'}\n");
        Write("  ini.get {'ini':'filename', 'etag':'...'}\n");
        Write("Response:\n");
        Write("  errNotFound\n");
        Write("    The specified ini file does not exist.\n");
        Write("  OK {'etag':'...'}\n");
        Write("    The ini exists and has the same etag as the one specified in the request.\n");
        Write("  OK {'etag':'...', 'lines':['',''....]}\n");
        Write("    The ini exists and has a different etag than the one specified in the request.\n");
        Write("\n");
    }
    /// <summary>
    /// Resolves the ini name relative to '~/' through App.ResolveFileName.
    /// </summary>
    public static string GetFileName(Account account, string ini)
    {
        return App.ResolveFileName("~/" + ini);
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

        req = Json.TryParse<CmdIniGetRequest>(Parameters);
        if (req == null) {
            Error("errInvalid", "Invalid parameters.");
            return;
        }

        string file = GetFileName(account, req.Ini);

        res = new CmdIniGetResponse();

        // Any failure reading the timestamp or the lines, such as a missing file, is reported as
        // errNotFound.
        try {
            res.ETag = Node.GetTimeStamp(File.GetLastWriteTimeUtc(file));
            // Lines are sent only when the etags differ, so a client sending a matching etag gets
            // back just the etag.
            if (res.ETag != req.ETag)
                res.Lines = File.ReadAllLines(file);
        }
        catch (Exception) {
            Error("errNotFound", "Ini '" + req.Ini + "' does not exist.");
            return;
        }

        Finish("OK", res);
    }

    private CmdIniGetRequest req;
    private CmdIniGetResponse res;
    private Account account;
}

}
