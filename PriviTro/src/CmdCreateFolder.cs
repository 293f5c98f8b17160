/*
 * Creates a folder for a drive path given as a bare name or a JSON request. The name is checked
 * for forbidden characters, length and parent-directory segments, then parsed into a MyDrivePath.
 * Paths on another user or device are forwarded, while local ones go through an asynchronous share
 * permission check. With write access the path is mapped to a local folder and created; read-only
 * or unknown shares get an error naming the share or path.
 */
using System;
using System.IO;

using NodeNet;

namespace PriviTro {

public class CmdCreateFolder : MyDriveCmd
{
    /// <summary>
    /// Any exception escaping _run becomes a generic errError reply, with the stack trace logged
    /// under CRASH.
    /// </summary>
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

    private CmdCreateFolderRequest arg;
    private MyDrivePath p;

    private void _run()
    {
        // A leading '{' selects JSON parsing; anything else is taken as the folder name itself.
        if (Parameters != null && Parameters[0] == '{') {
            arg = Json.TryParse<CmdCreateFolderRequest>(Parameters);
            if (arg == null) {
                DenyInvalid();
                return;
            }
        }
        else {
            arg = new CmdCreateFolderRequest();
            arg.Name = Parameters;
        }

        if (arg.Name.Contains("//") || arg.Name.Contains(@"\")) {
            Error("errInvalid", "Path is invalid.");
            return;
        }

        if (arg.Name.Contains(":") || arg.Name.Contains("*") || arg.Name.Contains("?")) {
            Error("errInvalid", "Path is invalid.");
            return;
        }

        if (arg.Name.Contains("<") || arg.Name.Contains(">") || arg.Name.Contains("|")) {
            Error("errInvalid", "Path is invalid.");
            return;
        }

        if (arg.Name.Length > 240) {
            Error("errInvalid", "Path is too long - 240 max.");
            return;
        }

        // Wrapping the name in slashes lets one test catch '..' anywhere: 'a/..' becomes '/a/../'
        // and is rejected, while 'a..b' becomes '/a..b/' and passes.
        if (("/" + arg.Name + "/").Contains("/../")) {
            Error("errInvalid", "Path is invalid.");
            return;
        }

        p = new MyDrivePath(arg.Name, LocalUserNameUpper);

        if (App.IsLocal(new Destination(p.User, p.Device))) {
            DoLocal();
            return;
        }

        ForwardTo(p.GetDestination());
    }

    private void DoLocal()
    {
        ShareModule.CheckPermission(Channel, p).ThenOnBackground(onCheckPermission);
    }

    /// <summary>
    /// Background continuation of the permission check; it returns null on every path, replying
    /// through Error or CreateFolder_Client.
    /// </summary>
    private object onCheckPermission(Promise rp)
    {
        SharePermission share = (SharePermission)rp.Result;
        if (share.CanWrite) {
            // A null local name means the share has no folder on this device.
            string fsName = p.GetLocalName(LocalAccount);
            if (fsName == null) {
                Error("errNotFound", "Path '" + p.Device + "/" + p.Share + "' does not exist.");
                return null;
            }

            CreateFolder_Client(fsName);
            return null;
        }

        if (share.CanRead) {
            string readDir = arg.Name;
            Node.Log("onCheckPermission " + arg.Name);
            if (share.Share == null) {
                Error("errNotAllowed", "You only have read access to 'public'.");
            }
            else {
                if (share.Share.path != null) {
                    Node.Log("j.Path=" + share.Share.path);
                    // The message names the share path's last non-empty segment: 'u/pc/docs/'
                    // splits into 'u','pc','docs','', so the index steps back from 3 to 2, giving
                    // 'docs'.
                    string[] a = share.Share.path.Split('/');
                    int i = a.GetUpperBound(0);
                    Node.Log("idx=" + i);
                    if (a[i] == "")
                        i--;
                    Node.Log("final idx=" + i);
                    readDir = a[i];
                }
                Error("errNotAllowed", "You only have read access to '" + readDir + "'.");
            }
            return null;
        }

        Error("errNotFound", "Path '" + arg.Name + "' does not exist.");

        return null;
    }

    private void CreateFolder_Client(string path)
    {
        // Directory.CreateDirectory does not fail on an existing folder, so this check is what
        // produces errExists.
        if (Directory.Exists(path)) {
            Node.Log("Folder " + path + " already exists");
            Error("errExists", "Path '" + arg.Name + "' already exists.");
            return;
        }

        Node.Log("  create folder " + path);
        // PathTooLongException and DirectoryNotFoundException derive from IOException, so their
        // catch clauses must stay ahead of the IOException one to compile; any other exception
        // goes to App.ReportException.
        try {
            Directory.CreateDirectory(path);
        }
        catch (UnauthorizedAccessException ex) {
            Error("errPermission", "Access denied.");
            Node.Log("Error in CmdCreateFolder.CreateDirectory: " + ex.ToString());
            return;
        }
        catch (ArgumentException ex) {
            Error("errInvalid", "Name is not valid");
            Node.Log("Error in CmdCreateFolder.CreateDirectory: " + ex.ToString());
            return;
        }
        catch (PathTooLongException ex) {
            Error("errInvalid", "Name is not valid");
            Node.Log("Error in CmdCreateFolder.CreateDirectory: " + ex.ToString());
            return;
        }
        catch (DirectoryNotFoundException ex) {
            Error("errInvalid", "Name is not valid");
            Node.Log("Error in CmdCreateFolder.CreateDirectory: " + ex.ToString());
            return;
        }
        catch (NotSupportedException ex) {
            Error("errInvalid", "Name is not valid");
            Node.Log("Error in CmdCreateFolder.CreateDirectory: " + ex.ToString());
            return;
        }
        catch (IOException ex) {
            Error("errInvalid", "Name is not valid");
            Node.Log("Error in CmdCreateFolder.CreateDirectory: " + ex.ToString());
            return;
        }
        catch (System.Exception ex) {
            App.ReportException(ex);
            Error("errError", "An error occurred.");
            return;
        }

        Finish("OK");
    }
}

}
