/*
 * Handles the put command, which receives file content over the client channel and either writes
 * it to a file on this device or relays it to the device that owns the path. _run validates the
 * name and then chooses DoLocal or DoRemote by the path's destination. The local branch checks
 * share permission and any existing lock, opens a ChunkyFile and replies "OK Send data". It then
 * writes each incoming packet until EOF and answers with the file's name, size and timestamp. The
 * remote branch forwards the same parameters to the owning device and passes replies and data
 * packets between the two channels, while CloseFile closes the writer and then releases the lock.
 */
using System;
using System.Text;
using System.IO;
using NodeNet;
using System.Security.AccessControl;

namespace PriviTro
{
    public class CmdPut : MyDriveCmd
    {
        CmdPutRequest arg;
        /// <summary>
        /// Running total of bytes written in the local branch; this is the figure echoed in '+ n'
        /// acknowledgements.
        /// </summary>
        long bytesReceived;
        long bytesRemaining;
        ApiChannel chServer;
        /// <summary>
        /// Open writer for the local file; it is set to null as soon as a close begins, so later
        /// input events see the file as already closed.
        /// </summary>
        ChunkyFile fw;
        MyDrivePath p;
        string localFileName;
        bool sendAck;
        /// <summary>
        /// Lock that this connection already holds on the target file, or null; it is released by
        /// CloseFile or after a failed open.
        /// </summary>
        FileLock fl;
        /// <summary>
        /// Captured in _run so that the later callbacks release the lock against the same account.
        /// </summary>
        Account localAccount;
        string localUserNameUpper;

        override protected void x_Help()
        {
            Write("Writes to a file.\n");
            Write("\n");
            Write("Request:\n");
            Write("  put {\n");
            Write("    'name':'...',\n");
            Write("    'size':{int},\n");
            Write("    'modified':yyyymmddhhmmssmm,    - universal time (not local time), or null,\n");
            Write("    'ack':true|false                - if true then we will send a text packet for each file packet we receive\n");
            Write("    }\n");
            Write("\n");
            Write("'name' is the full path and name of the file. It also can be for another user / device.\n");
            Write("\n");
            Write("Put will fail with errLocked if the file is locked by another user.\n");
            Write("If the file is locked by the current user then it will be unlocked automatically after the put completes.\n");
            Write("\n");
            Write("Response:\n");
            Write("  OK Send data\n");
            Write("You then send all the file content followed by an EOF.\n");
            Write("\n");
            Write("If ack=true then you'll receive a line after each packet is received:\n");
            Write("  + {bytesReceived}\n");
            Write("\n");
        }

        /// <summary>
        /// Any exception thrown by the command becomes a generic errError reply to the client, and
        /// the full exception is logged under CRASH.
        /// </summary>
        override protected void x_Run()
        {
            try
            {
                _run();
            }
            catch (Exception e)
            {
                Error("errError", "An error occurred.");
                Node.Error("CRASH", e.ToString());
            }
        }

        void _run()
        {
            arg = Json.TryParse<CmdPutRequest>(this.Parameters);
            if (arg == null)
            {
                Error("errInvalid", "Invalid parameters."); return;
            }

            sendAck = arg.ack;

            if (arg.name == null)
            {
                Error("errInvalid", "Invalid parameters."); return;
            }

            // Backslashes and empty path segments ('//') are refused before the name is parsed as
            // a drive path.
            if (arg.name.Contains("\\"))
            {
                Error("errInvalid", "'Name' cannot contain \\"); return;
            }

            if (arg.name.Contains("//"))
            {
                Error("errInvalid", "'Name' cannot contain //"); return;
            }

            // The path is resolved with the local user's upper-case name; a name without a file
            // part leaves PathAndFile null.
            p = new MyDrivePath(arg.name, LocalUserNameUpper);
            if (p.PathAndFile == null)
            {
                Error("errInvalid", "File name not specified."); return;
            }

            localAccount = LocalAccount;
            localUserNameUpper = LocalUserNameUpper;

            // The destination decides the branch: a path on this device is written here, and any
            // other path is relayed to its device.
            if (App.IsLocal(p.GetDestination()))
                DoLocal();
            else
                DoRemote();
        }

        void DoLocal()
        {
            // GetLocalName gives null for a path it cannot map to a file on this device.
            this.localFileName = p.GetLocalName(this.LocalAccount);
            if (this.localFileName == null)
            {
                Error("errInvalid", "Path is invalid."); return;
            }

            // This is the same path, built with the local user name, that the file is written to,
            // so the permission check is on the actual target.
            ShareModule.CheckPermission(this.Channel, p)
                .ThenOnBackground(onCheckPermission);
        }

        /// <summary>
        /// Runs as a background continuation of the permission lookup. Write access continues the
        /// put, read-only access gets errNotAllowed, and no access at all is answered with
        /// errNotFound.
        /// </summary>
        object onCheckPermission(Promise p)
        {
            var perm = (SharePermission)p.Result;
            if (perm.CanWrite)
            {
                _DoLocal();
            }
            else
            {
                if (perm.CanRead)
                    Error("errNotAllowed", "You only have read access to '" + arg.name + "'.");
                else
                    Error("errNotFound", "Path '" + arg.name + "' does not exist.");
            }

            return null;
        }

        void _DoLocal()
        {
            var driveModule = MyDriveModule.Instance;

            bytesReceived = 0;
            bytesRemaining = arg.size;

            // A lock held through this same connection lets the put proceed, and that lock is
            // released once the write ends; a lock from any other connection refuses the put.
            fl = this.LocalAccount.Locks.Find(this.localFileName);
            if (fl != null)
            {
                if (fl.Channel.Connection != this.Connection)
                {
                    Error("errLocked", "File is locked by another user/connection");
                    return;
                }
            }

            Node.Log("getting file " + arg.size + " bytes and writing to " + this.localFileName);

            // The parent folder is created first, so the file can be created even when the folders
            // in its path are new.
            var dir = System.IO.Path.GetDirectoryName(this.localFileName);
            App.CreateFolder(dir);

            fw = ChunkyFile.Create(this.LocalAccount, this.localFileName);
            // FileShare.Read lets other readers open the file while it is being written.
            fw.CreateForUpdate(FileShare.Read)
                .ThenOnEvent(onFileWriterOpened);
        }

        object onFileWriterOpened(Promise p)
        {

            // If the client channel went away while the file was opening, the file is closed and
            // the command ends without a reply.
            if (this.Channel == null)
            {
                CloseFile();
                this.CommandFinished();
                return null;
            }

            var r = (string)p.Result;
            // Any open result other than "OK" drops the writer, releases the lock and reports
            // errError.
            if (r != "OK")
            {
                fw = null;
                localAccount.Locks.Unlock(fl);
                Error("errError", "An error occurred opening the file.");
                return null;
            }

            okSendData();
            return null;
        }

        void okSendData()
        {
            // The go-ahead and its EOF are sent before packet mode starts, so every later packet
            // from the client on this channel is file data.
            Write("OK Send data");
            EOF();

            this.Channel.SetPacketMode();
            this.Channel.OnInput(local_onInput);
        }

        void local_onInput(object a)
        {
            var inp = (ConnectionInputArgs)a;
            // A close before EOF aborts the write with errClosed; when fw is already null a close
            // is under way and nothing more is done.
            if (inp.IsClosed)
            {
                if (fw != null)
                {
                    Log("Channel closed - abort write");
                    CloseFile();
                    Finish("errClosed");
                }
            }
            else if (inp.IsEOF)
            {
                // file closed
                Log("EOF received - file closed");

                if (fw == null)
                {
                    Log("  error - file is already closed - ignoring invalid eof packet");
                    return;
                }

                // The writer is detached before its asynchronous close. A channel close arriving
                // meanwhile is then not treated as an abort, and CloseFile in the callback only
                // has to release the lock.
                var f = fw;
                fw = null;

                f.Close().ThenOnEvent(delegate (Promise pClosed)
                {
                    var jfile = new JListFile();
                    // The client's timestamp is converted to local time and applied only after the
                    // close completes; the reply is then built from the file as it now is on disk.
                    if (arg.modified != null)
                        File.SetLastWriteTime(this.localFileName, Node.TimeStampToLocalDateTime(arg.modified));
                    FileInfo info = new FileInfo(this.localFileName);
                    jfile.name = info.Name;
                    jfile.size = info.Length;
                    jfile.modified = Node.GetTimeStamp(info.LastWriteTime);

                    CloseFile();
                    Finish("OK", jfile);
                    return null;
                });
                return;
            }

            // Binary and text packets are handled alike, and their raw bytes are written
            // unchanged.
            if (inp.IsBinary)
            {
                Log("CmdPut writing " + inp.Buffer.Length + " bytes to " + fw.FileName);
                var data = inp.Buffer.GetBytes(0, inp.Buffer.Length);
                fw.Write(data);

                Log(" Received " + inp.Buffer.Length + ", PayloadSize=" + inp.PayloadSize + ", PayloadReceived=" + inp.PayloadReceived + ", " + inp.PayloadRemaining + " remaining");

                this.bytesReceived += inp.Buffer.Length;

                if (sendAck)
                {
                    // An acknowledgement goes out only on the last buffer of a payload. For
                    // example, a 10000-byte first payload read as 4096, 4096 and 1808 bytes
                    // produces a single '+ 10000' line after the third buffer.
                    if (inp.PayloadReceived == inp.PayloadSize)
                    {
                        Write("+ " + bytesReceived + "\n");
                        Flush();
                    }
                }

                bytesRemaining -= inp.Buffer.Length;
                inp.ConsumeAll();
                return;
            }
            else if (inp.IsText)
            {
                Log("CmdPut writing " + inp.Buffer.Length + " bytes to " + fw.FileName);
                var data = inp.Buffer.GetBytes(0, inp.Buffer.Length);
                fw.Write(data);

                Log(" Received " + inp.Buffer.Length + ", PayloadSize=" + inp.PayloadSize + ", PayloadReceived=" + inp.PayloadReceived + ", " + inp.PayloadRemaining + " remaining");

                this.bytesReceived += inp.Buffer.Length;

                if (sendAck)
                {
                    if (inp.PayloadReceived == inp.PayloadSize)
                    {
                        Write("+ " + bytesReceived + "\n");
                        Flush();
                    }
                }

                bytesRemaining -= inp.Buffer.Length;
                inp.ConsumeAll();
                return;
            }

            // Other payload types are only logged and are left unconsumed.
            Node.Log("PayloadType " + inp.PayloadType + " not handled in CmdPut.local_onInput");
        }

        void DoRemote()
        {
            Assert.IsNotNull(this.Connection);

            // Relaying needs a remote user name; without one the command is denied.
            if (this.RemoteUserNameUpper == null)
            {
                Deny();
                return;
            }

            bytesRemaining = arg.size;

            // A null channel in the callback means the target device could not be reached, and
            // that is reported as errOffline.
            GetChannel(p.UserDevice, delegate (ConnectionNewChannelArgs e)
            {
                if (e.Channel == null)
                {
                    Error("errOffline", "'" + p.UserDevice + "' is not online.");
                    return;
                }

                this.chServer = e.Channel;

                // The handler for the target's first reply is attached before the put is sent to
                // it.
                chServer.OnNextInput(
                    delegate (ConnectionInputArgs _a)
                    {
                        remote_initPutResponse(_a);
                    });

                // The original parameter text is forwarded unchanged, so the target runs its own
                // local put on the same name.
                chServer.Execute("put " + this.Parameters);
            });

            Node.Log("Receiving file " + bytesRemaining + "b");
        }

        /// <summary>
        /// The target's first reply drives the relay. 'OK ' arms a handler for its final reply,
        /// switches the client to packet mode and passes the OK on. Any other reply is passed to
        /// the client unchanged, the target channel is closed and the command ends.
        /// </summary>
        void remote_initPutResponse(ConnectionInputArgs e)
        {
            string response = e.Text;
            e.ConsumeAll();

            if (response.StartsWith("OK "))
            {
                chServer.OnNextInput(
                    delegate (ConnectionInputArgs _a)
                    {
                        remote_endPutResponse(_a);
                    });

                this.Channel.SetPacketMode();
                this.Channel.OnInput(
                    delegate (ConnectionInputArgs _a)
                    {
                        remote_receiveDataFromClient(_a);
                    });

                Write(response);
                EOF();
            }
            else
            {
                Node.Log("sending back error: [" + response + "]");
                Write(response);
                e.Channel.Close();
                CommandFinished();
            }
        }

        void remote_receiveDataFromClient(ConnectionInputArgs e)
        {
            // A close from the client before EOF ends the relay and closes the server channel.
            if (e.IsClosed)
            {
                chServer.Close();
                CommandFinished();
                return;
            }

            if (e.IsEOF)
            {
                chServer.EOF();
                // After EOF the client handler is removed, and the command ends only when the
                // target's final reply reaches remote_endPutResponse.
                this.Channel.OnInput(null);
                return;
            }

            Node.Log("  Received chunk " + e.Length + "b");
            bytesRemaining -= e.Length;
            Node.Log("  bytesRemaining = " + bytesRemaining + "b");
            // Each chunk is written and flushed to the target as soon as it arrives.
            chServer.Write(e.Data, e.Offset, e.Length);
            chServer.Flush();
            e.ConsumeAll();
        }

        /// <summary>
        /// The target's final reply, normally the file listing, is passed to the client, then the
        /// target channel is closed.
        /// </summary>
        void remote_endPutResponse(ConnectionInputArgs e)
        {
            Node.Log("  File received, sending: " + e.Text);

            Write(e.Text);
            e.ConsumeAll();
            chServer.Close();
            CommandFinished();
        }

        /// <summary>
        /// Closes the writer if one is open and calls itself again once that close completes. On
        /// the second pass fw is null, so the lock is released only after the file has been closed.
        /// </summary>
        void CloseFile()
        {
            var w = this.fw;
            this.fw = null;
            if (w != null)
            {
                w.Close().ThenOnEvent(delegate (Promise pClosed)
                {
                    CloseFile();
                    return null;
                });
                return;
            }

            localAccount.Locks.Unlock(fl);
        }
    }
}
