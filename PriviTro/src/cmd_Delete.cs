/*
 * Deletes a list of MyDrive paths, either forwarding the whole request to the device that owns the
 * first path or handling it locally. Locally, DoLocal and onCheckPermission call each other
 * through checkIndex to check write permission for one file at a time, and any file that fails
 * stops the command. Each path is then mapped to a local filesystem name and queued, and
 * GetNextFile deletes the queue one entry at a time on a background thread. Each result comes back
 * through onDelete, which can write one progress line per item, and the command finishes with "OK"
 * or the first failure.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NodeNet;

namespace PriviTro {

/// <summary>
/// Pairs the filesystem name that is deleted with the caller's MyDrive path, which progress lines
/// report.
/// </summary>
public class CmdDeleteItem
{
    public string fsName;
    public string mdName;
}
public class CmdDelete : MyDriveCmd
{
    /// <summary>
    /// Any exception from _run becomes a generic errError reply, and the full exception is logged
    /// as CRASH.
    /// </summary>
    protected override void x_Run()
    {
        timer = Node.BeginTiming("CmdDelete");

        p = new CmdDeleteProgress();

        try {
            _run();
        }
        catch (Exception ex) {
            Error("errError", "An error occurred.");
            Node.Error("CRASH", ex.ToString());
        }
    }
    protected override void OnCommandFinished()
    {
        timer.End();
    }
    private void _run()
    {
        arg = Json.TryParse<CmdDeleteRequest>(this.Parameters);
        if (arg == null) {
            Error("errInvalid", "Invalid parameters.");
            return;
        }

        if (arg.ReportProgress == "true")
            reportProgress = true;
        else
            reportProgress = false;

        // GetUpperBound(0) is -1 for an empty array, so an empty Files list is rejected before
        // Files[0] is read.
        if (arg.Files.GetUpperBound(0) == -1) {
            Error("errInvalid", "No files specified.");
            return;
        }

        Node.Log("CmdDelete.Run");
        // Only the first path picks the destination, and the whole request goes to that user's
        // device.
        MyDrivePath p = new MyDrivePath(arg.Files[0]);
        if (App.IsLocal(new Destination(p.User, p.Device))) {
            DoLocal();
            return;
        }

        Node.Log("CmdDelete.ForwardTo " + p.UserDevice);
        ForwardTo(p.GetDestination());
    }
    private CmdDeleteRequest arg;

    private NodeNet.ProcessTimer timer;
    private bool reportProgress;

    private void DoLocal()
    {
        Node.Log("CmdDelete.DoLocal");

        // this should never happen - error check
        if (Channel.RemoteUserNameUpper == "")
        {
            Error("errInvalid", "RemoteUserName is blank on Connection " + Connection.ObjectID);
            Assert.Fail();
            return;
        }

        if (RemoteUserNameUpper == null) {
            Deny();
            return;
        }

        // checkIndex starts at 0 and is advanced in onCheckPermission, which calls back here for
        // the next file.
        var p = new MyDrivePath(arg.Files[checkIndex]);
        if (arg.Token != null) {
            var t = CopyToken.Find(arg.Token);
            // The token's user is used for the check only if the token exists, its Op is "move"
            // and it lists this exact path; otherwise the file gets no permission, which replies
            // errNotFound.
            if (t != null && t.Op == "move" && t.HasFile(arg.Files[checkIndex])) {
                var channel = (Channel)Channel;
                ShareModule.CheckPermission(channel, channel.LocalAccount, t.AsUser, p).ThenOnBackground(onCheckPermission);
                return;
            }
            Node.Log("token does not have file '" + arg.Files[checkIndex] + "'. It has:");
            if (t != null) {
                foreach (var n in t.files) {
                    Node.Log("  " + n);
                }
            }
            onCheckPermission(null, FilePermission.None);
        }
        else
            ShareModule.CheckPermission(Channel, p).ThenOnBackground(onCheckPermission);
    }
    private List<CmdDeleteItem> queue;
    private int index;
    private int checkIndex;

    /// <summary>
    /// Unpacks the promise's SharePermission so that the share-module check and the token check end
    /// in the same handler.
    /// </summary>
    private object onCheckPermission(Promise p)
    {
        SharePermission sp = (SharePermission)p.Result;
        onCheckPermission(sp.Share, sp.Access);
        return null;
    }
    private void onCheckPermission(Share share, FilePermission access)
    {
        if (access.CanWrite) {
            // continue
        }
        else if (access.CanRead) {
            Error("errNotAllowed", "You only have read access to '" + arg.Files[checkIndex] + "'.");
            return;
        }
        else {
            Error("errNotFound", "Path '" + arg.Files[checkIndex] + "' does not exist.");
            return;
        }

        // With three files, checks run for indexes 0, 1 and 2; after the third, checkIndex becomes
        // 3 and the code goes on to build the queue.
        if (++checkIndex < arg.Files.Length) {
            DoLocal();
            return;
        }

        // check if the local account has access to it, then convert it to a filesystem name
        queue = new List<CmdDeleteItem>();
        var mp = new MyDrivePath();
        foreach (var f in arg.Files)
        {
            var tmp = new CmdDeleteItem();

            mp.Parse(f);
            // A path with no local name stops the command before any deletion starts.
            var fa = mp.GetLocalName(LocalAccount);
            if (fa == null) {
                Error("errNotFound", "Path '" + mp.DeviceUpper + "/" + mp.Share + "' does not exist.");
                return;
            }

            tmp.fsName = fa;
            tmp.mdName = f;

            queue.Add(tmp);
        }

        // GetNextFile increments before reading, so -1 makes the first deletion use queue[0].
        index = -1;
        GetNextFile();
    }

    private void GetNextFile()
    {
        while (true) {
            // Deletion runs only on a background thread; from any other thread the work is
            // rescheduled and this call returns.
            if (!Node.IsBackgroundThread()) {
                Node.OnBackgroundThread(GetNextFile);
                break;
            }

            index++;
            if (index >= queue.Count) {
                // Without progress lines the first failure is the answer.
                Finish(failed ?? "OK");
                break;
            }

            q = queue[index];

            // looping is reset before each delete. If the handler runs at once, it sets 1 and the
            // while loop moves to the next item without recursion; otherwise the loop sets 2 and
            // exits, and the later handler sees 2 and calls GetNextFile itself.
            looping = 0;
            MyDriveModule.DeleteFileOrFolder(q.fsName, LocalAccount, RemoteUserNameUpper).ThenOnEvent(onDelete);
            if (looping == 0) {
                looping = 2;
                break;
            }
        }
    }

    private void ItemDeleted()
    {
        ReportProgress(q, "OK");
        if (looping == 2)
            GetNextFile();
        else
            looping = 1;
    }
    private void ItemFailed(string err)
    {
        ReportProgress(q, err);
        // Only the first failure is kept, and only when progress is off; with progress on, each
        // error already has its own line and the command finishes with "OK".
        if (!reportProgress && failed == null)
            failed = err;
        if (looping == 2)
            GetNextFile();
        else
            looping = 1;
    }
    private void ItemFailed_InUseBy(string inUseBy)
    {
        // These fields ride along with the errInUse progress line, because ReportProgress
        // serializes this same object.
        p.FileName = q.fsName;
        p.LockedBy = inUseBy;
        ItemFailed("errInUse");
    }

    private object onDelete(Promise p)
    {
        string result = (string)p.Result;
        string extra = p.GetStringValue("extra", "");

        Node.Log("onDelete result=" + App.V(result) + ", extra=" + App.V(extra));

        if (result == "OK") {
            ItemDeleted();
        }
        else if (result == "errNotFound") {
            ItemFailed("errNotFound File does not exist.");
        }
        else if (result == "errInUse") {
            ItemFailed_InUseBy(extra);
        }
        else if (result == "err") {
            if (extra != null)
                result = result + " " + extra;
            ItemFailed(result);
        }
        else {
            Assert.Fail("Unhandled result '" + result + "'");
        }

        return null;
    }

    private CmdDeleteProgress p;
    private CmdDeleteItem q;

    private void ReportProgress(CmdDeleteItem q, string status)
    {
        if (reportProgress) {
            p.name = q.mdName;
            p.status = status;

            // The "+"-prefixed JSON line is written and flushed on the event thread. A fresh
            // object is then made so that the next item does not carry FileName or LockedBy.
            Node.OnEventThread(ReportProgressOnEventThread, "+" + Helper.ToJson(p) + "\n");
            p = new CmdDeleteProgress();
        }
    }
    private void ReportProgressOnEventThread(object _t)
    {
        string t = (string)_t;
        Write(t);
        Flush();
    }

    private int looping;
    private string failed;
}

}
