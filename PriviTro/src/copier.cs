/*
 * Runs a queue of file operations in order, and each operation may act on this device or on
 * another one. Copy, Delete, CreateFile, CreateFolder and DeleteFolder only append an op; nothing
 * runs until Start walks the queue. Local work happens synchronously. A remote op calls Pause,
 * starts an action or channel exchange and returns, and its completion callback calls Start again,
 * which skips finished ops and resumes with the next one. After the last op the OnComplete
 * callback fires, and the OnError callback can cancel the rest of the queue through
 * CopierError.Abort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using NodeNet;

namespace PriviTro
{
    /// <summary>
    /// A single queued operation; a null Op marks it as done or cancelled. For copy, the Arg fields
    /// hold the source, the destination, 'Y' or 'N' for overwrite, and the modified timestamp.
    /// </summary>
    public class CopierOp
    {
        public string Op; //  copy, delete, createfile, createfolder, deletefolder
        public string Arg1;
        public string Arg2;
        public string Arg3;
        public string Arg4;
    }

    public class CopierError
    {
        public Copier Copier;
        public CopierOp Op;
        public string ErrorCode;
        public string ErrorText;

        /// <summary>
        /// Clearing Op is the signal that ReportError checks after the error handler returns, and
        /// it then cancels every op in the queue.
        /// </summary>
        public void Abort()
        {
            this.Op = null;
        }
    }

    /// <summary>
    /// Copies files between this device and other devices
    /// </summary>
    public class Copier
    {
        /// <summary>
        /// Ops are never removed from the list; finished ones simply have a null Op.
        /// </summary>
        List<CopierOp> queue;
        /// <summary>
        /// True while the queue is not running; it starts as true, so the first Start passes its
        /// assertion.
        /// </summary>
        bool pause;

        GCallbackNoArgs _OnComplete;
        CopierErrorCallback _OnError;
        public Destination AsUser;

        CopierOp currentOp;

        public Copier()
        {
            pause = true;
            queue = new List<CopierOp>();
        }

        public void OnComplete(GCallbackNoArgs cb)
        {
            _OnComplete = cb;
        }

        public void OnError(CopierErrorCallback cb)
        {
            _OnError = cb;
        }

        /// <summary>
        /// With no error handler set, the error is only logged and the queue carries on.
        /// </summary>
        void ReportError(string errCode, string errText)
        {
            Node.Log("Copier.ReportError errCode=" + errCode + ", errText=" + errText);
            if (_OnError == null)
                return;
            var e = new CopierError();
            e.Copier = this;
            e.Op = currentOp;
            e.ErrorCode = errCode;
            e.ErrorText = errText;
            _OnError(e);

            // Abort was called inside the handler, so every op is nulled and Start skips the rest.
            if (e.Op == null)
            {
                // abort
                foreach (var op in queue)
                {
                    op.Op = null;
                }
            }
        }

        void Queue(string op, string arg1, string arg2 = null, string arg3 = null, string arg4 = null)
        {
            var o = new CopierOp();
            o.Op = op;
            o.Arg1 = arg1;
            o.Arg2 = arg2;
            o.Arg3 = arg3;
            o.Arg4 = arg4;

            queue.Add(o);
        }

        /// <summary>
        /// Ops with a null Op are skipped, and an unknown op name fails an assertion.
        /// </summary>
        void ProcessOp(CopierOp op)
        {
            if (op.Op == null)
                return;

            if (op.Op == "copy")
                DoCopy(op.Arg1, op.Arg2, op.Arg3, op.Arg4);
            else if (op.Op == "delete")
                DoDelete(op.Arg1);
            else if (op.Op == "createfile")
                DoCreateFile(op.Arg1);
            else if (op.Op == "createfolder")
                DoCreateFolder(op.Arg1);
            else if (op.Op == "deletefolder")
                DoDeleteFolder(op.Arg1);
            else
                Assert.Fail();
        }

        public void Delete(string file)
        {
            Queue("delete", file, null, null, null);
        }

        void DoDelete(string file)
        {
            Node.Log("Delete " + file);

            var p = new MyDrivePath();
            p.Parse(file);
            // A local delete happens at once; a remote delete pauses the queue and resumes it from
            // the action's completion callback.
            if (p.IsLocal())
            {
                System.IO.File.Delete(p.GetLocalName());
                return;
            }

            Pause();
            var a = new ActionDeleteFile();
            a.AddFile(file);
            a.Go(delegate (Action done) { Start(); });
        }

        /// <summary>
        /// Copies the source to the destination.
        /// </summary>
        public void Copy(string from, string to, bool overwrite, string modified = null)
        {
            // Only forward-slash paths without empty segments are accepted.
            Assert.AreEqual(false, from.Contains("\\"));
            Assert.AreEqual(false, from.Contains("//"));
            Assert.AreEqual(false, to.Contains("\\"));
            Assert.AreEqual(false, to.Contains("//"));

            if (overwrite)
                Queue("copy", from, to, "Y", modified);
            else
            {
                Assert.Fail("Remote copy does not support not overwriting the file");
                Queue("copy", from, to, "N", modified);
            }
        }

        void DoCopy(string from, string to, string overwrite, string modified)
        {
            bool o = true;
            if (overwrite == "N")
                o = false;

            Node.Log("Copy file " + from + " --> " + to);

            MyDrivePath p = new MyDrivePath();

            string localFrom = null;
            // A path that does not start with '/' is a local file name used as given. A path
            // starting with '/' is parsed and mapped to a local name only when it points at this
            // device, and otherwise the local name stays null and that side counts as remote.
            if (!from.StartsWith("/"))
            {
                localFrom = from;
            }
            else
            {
                p.Parse(from);
                if (p.IsLocal())
                    localFrom = p.GetLocalName();
            }

            string localTo = null;
            if (!to.StartsWith("/"))
            {
                localTo = to;
            }
            else
            {
                p.Parse(to);
                if (p.IsLocal())
                    localTo = p.GetLocalName();
            }

            // When both sides are local, the copy is done directly. A missing destination folder
            // is created and the copy is retried once, but only if App.CreateFolder returns true.
            if (localFrom != null && localTo != null)
            {
                try
                {
                    File.Copy(localFrom, localTo, o);
                }
                catch (DirectoryNotFoundException)
                {
                    if (App.CreateFolder(Path.GetDirectoryName(localTo)))
                    {
                        File.Copy(localFrom, localTo, o);
                    }
                }
                return;
            }

            // Only one side is local here: a local source is pushed to the other device with a
            // put, and otherwise the source is fetched from its device.
            if (localFrom != null)
            {
                // write to remote
                CopyToRemote(localFrom, to, modified);
            }
            else
            {
                // read from remote
                CopyFromRemote(from, localTo);
            }
        }

        void CopyFromRemote(string from, string to)
        {
            Pause();
            var a = new ActionCopyFileFromRemote();
            a.From = from;
            a.To = to;
            a.Go(delegate (Action done) { Start(); });
        }
        
        void CopyToRemote(string from, string to, string modified)
        {
            Pause();

            var req = new CmdPutRequest();
            req.name = to;
            req.modified = modified;

            Node.Log("CopyToRemote ");
            Node.Log("RemoteCopy from=" + from);
            Node.Log("RemoteCopy   to=" + to);

            var sf = new MyDrivePath(to);
            Assert.AreEqual(false, sf.IsLocal());
            
            // get a channel to the file server and create a file
            Node.Log("RemoteCopy devi=" + sf.DeviceUpper);
            Assert.AreEqual(App.UpperUserName, AsUser.User);

            // A destination without a user name is addressed as the copier's own user.
            Destination d = new Destination(to);
            if (d.User == null)
                d.User = AsUser.User;

            ConnectionManager.GetChannelFromTo(AsUser, d, delegate (ConnectionNewChannelArgs e)
            {
                Node.Log("RemoteCopy - got channel");

                var ch = e.Channel;

                if (ch == null)
                {
                    Node.Log("RemoteCopy - offline");
                    ReportError("errOffline", "'"+sf.DeviceUpper+"' is not online.");
                    Start();
                    return;
                }

                ch.SetBufferedMode();

                // Holds 0 while waiting for the put's go-ahead, and 1 once the file has been sent
                // and the final reply is awaited.
                int sending = 0;

                ch.OnInput(delegate (ConnectionInputArgs a)
                {
                    if (!a.IsText)
                        return;

                    if (sending == 0)
                    {
                        // The put command answers errNotFound when the caller has neither read nor
                        // write access, so that reply is reported and the queue resumes.
                        if (a.Text.StartsWith("errNotFound "))
                        {
                            ReportError("errNotFound", "Could not write to '" + to + "'");
                            Start();
                            return;
                        }
                        Assert.AreEqual("OK Send data", a.Text);

                        // send the file
                        ch.Write(File.ReadAllBytes(from));
                        ch.Flush();
                        ch.EOF();

                        sending = 1;
                        return;
                    }

                    // The final reply is 'OK ' followed by the file's JSON listing. For any other
                    // reply the first word becomes the error code, so 'errLocked File is
                    // locked...' gives errLocked.
                    if (!a.Text.StartsWith("OK "))
                    {
                        ReportError(a.Text.Split(' ')[0], "Could not write to '" + to + "'");
                        Start();
                        return;
                    }

                    var res = Json.TryParse<JListFile>(a.Text.Substring(3));

                    Start();

                }, 0);

                ch.Execute("put", req);

            }, 1, 0);
        }

        /// <summary>
        /// Needs AsUser, an OnComplete callback and the paused state. It walks the queue from the
        /// start and returns early when an op pauses the queue, and calls OnComplete once no
        /// unfinished op remains.
        /// </summary>
        public void Start()
        {
            Assert.IsNotNull(AsUser);
            Assert.AreEqual(true, pause);
            Node.Log("Start at " + Environment.StackTrace);

            Assert.IsNotNull(_OnComplete);

            pause = false;

            foreach (var op in queue)
            {
                if (op.Op != null)
                {
                    currentOp = op;
                    ProcessOp(op);
                    // The op is marked done even when it has paused the queue, so the Start that
                    // resumes later does not run it again.
                    op.Op = null; // mark it as done
                    if (pause) // if the process op started a new op then pause will be true now
                        return;
                }
            }

            _OnComplete();
        }

        /// <summary>
        /// Asserts that the queue is running, so only one remote op can be in flight at a time.
        /// </summary>
        void Pause()
        {
            Assert.AreEqual(false, pause);
            this.pause = true;
            Node.Log("Paused at " + Environment.StackTrace);
        }

        public void CreateFile(string fileName)
        {
            Assert.IsNotNull(fileName);
            Queue("createfile", fileName, null, null, null);
        }

        void DoCreateFile(string fileName)
        {
            File.WriteAllText(fileName, "");
        }

        public void CreateFolder(string path)
        {
            Assert.IsNotNull(path);
            Node.Log("Copier.CreateFolder path=" + path);
            Queue("createfolder", path, null, null, null);
        }

        void DoCreateFolder(string path)
        {
            Node.Log("DoCreateFolder '" + path + "'");
            // Folder paths must start with '$' or '/'.
            if(!path.StartsWith("$") && !path.StartsWith("/"))
                Assert.Fail("Invalid path in DoCreateFolder: " + path);

            var p = new MyDrivePath();
            p.Parse(path);
            if (p.IsLocal())
            {
                App.CreateFolder(p.GetLocalName());
                return;
            }

            Pause();

            var a = new ActionCreateFolder();
            a.AsUser = this.AsUser;
            a.Path = path;

            a.Go(delegate (Action done) { Start(); });
        }

        public void DeleteFolder(string path)
        {
            Assert.IsNotNull(path);
            Queue("deletefolder", path, null, null, null);
        }

        void DoDeleteFolder(string path)
        {
            var p = new MyDrivePath();
            p.Parse(path);
            if (p.IsLocal())
            {
                // With recursive set to false, only an empty folder is removed.
                System.IO.Directory.Delete(p.GetLocalName(), false);
                return;
            }

            Pause();

            var a = new ActionDeleteFolder();
            a.AsUser = this.AsUser;
            a.Path = path;

            a.Go(delegate (Action done) { Start(); });
        }
    }
}
