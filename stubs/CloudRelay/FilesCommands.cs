// Part of the cloud relay stand-in (see Relay.cs): list, put and copy on the relay. /cloud/... files
// of each user are kept in the [relay] files folder (files/<user>/...), with a lock for
// read-modify-write, and a put is announced in the user's MYDRIVE.FILECHANGES room. A list of
// / or /USER shows the user's devices; a list of /USER/DEVICE/... goes on to that device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NodeNet;
using PriviTro;

namespace CloudRelay
{
    class FilesModule : Module
    {
        public FilesModule()
        {
            ModuleName = "Relay.Files";
        }

        public override void RegisterCommands()
        {
            AddCommand("list", typeof(CmdRelayList));
            AddCommand("put", typeof(CmdRelayPut));
            AddCommand("copy", typeof(CmdRelayCopy));
        }
    }

    /// <summary>
    /// A path as the relay reads it: [/USER]/DEVICE/REST. The user defaults to the one whose
    /// cloud the channel goes to; the device "cloud" is that user's files kept here.
    /// </summary>
    class RelayPath
    {
        public string User;
        public string Device;
        public string Rest;

        /// <summary>
        /// Null for a name that climbs out of its folder ("..").
        /// </summary>
        public static RelayPath Parse(string name, string defaultUser)
        {
            List<string> parts = new List<string>((name ?? "").Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries));
            if (parts.Contains(".."))
                return null;
            RelayPath p = new RelayPath();
            p.User = defaultUser;
            if (parts.Count > 0 && parts[0].Contains("@"))
            {
                p.User = parts[0];
                parts.RemoveAt(0);
            }
            if (parts.Count > 0)
            {
                p.Device = parts[0];
                parts.RemoveAt(0);
            }
            p.Rest = string.Join("/", parts);
            return p;
        }

        public bool IsCloud
        {
            get { return Device != null && Device.ToUpper() == "CLOUD"; }
        }

        public string LocalFileName
        {
            get { return Path.Combine(App.HomeFolder, User.ToLower(), Rest); }
        }
    }

    /// <summary>
    /// The lock on one /cloud/ file. Its holder (a device connection) may take it again; others
    /// wait and get it in turn. It is let go by a put of the holder, after ExpiryMS, or when the
    /// holder's connection closes.
    /// </summary>
    class CloudFileLock
    {
        const int ExpiryMS = 10000;
        static Dictionary<string, CloudFileLock> locks = new Dictionary<string, CloudFileLock>();

        string key;
        RelayConnection holder;
        long timer;
        List<KeyValuePair<RelayConnection, GCallbackNoArgs>> waiting = new List<KeyValuePair<RelayConnection, GCallbackNoArgs>>();

        public static void Lock(string key, RelayConnection con, GCallbackNoArgs granted)
        {
            CloudFileLock l;
            if (!locks.TryGetValue(key, out l))
            {
                l = new CloudFileLock();
                l.key = key;
                locks[key] = l;
            }
            if (l.holder == null || l.holder == con)
                l.Grant(con, granted);
            else
                l.waiting.Add(new KeyValuePair<RelayConnection, GCallbackNoArgs>(con, granted));
        }

        public static RelayConnection HolderOf(string key)
        {
            CloudFileLock l;
            return locks.TryGetValue(key, out l) ? l.holder : null;
        }

        public static void Unlock(string key, RelayConnection con)
        {
            CloudFileLock l;
            if (locks.TryGetValue(key, out l) && l.holder == con)
                l.Release();
        }

        public static void ReleaseAll(RelayConnection con)
        {
            foreach (CloudFileLock l in new List<CloudFileLock>(locks.Values))
            {
                l.waiting.RemoveAll(w => w.Key == con);
                if (l.holder == con)
                    l.Release();
            }
        }

        void Grant(RelayConnection con, GCallbackNoArgs granted)
        {
            holder = con;
            if (timer != 0)
                Node.ClearTimeout(timer);
            timer = Node.SetTimeout(ExpiryMS, delegate ()
            {
                timer = 0;
                Release();
            });
            granted();
        }

        void Release()
        {
            if (timer != 0)
                Node.ClearTimeout(timer);
            timer = 0;
            holder = null;
            if (waiting.Count == 0)
            {
                locks.Remove(key);
                return;
            }
            KeyValuePair<RelayConnection, GCallbackNoArgs> next = waiting[0];
            waiting.RemoveAt(0);
            Grant(next.Key, next.Value);
        }
    }

    abstract class RelayFileCmd : RelayCmd
    {
        protected RelayConnection Con
        {
            get { return (RelayConnection)Channel.Connection; }
        }

        /// <summary>
        /// Tells the devices of the owner in its file-changes room that a file changed.
        /// </summary>
        protected static void PostModify(string owner, string name)
        {
            Room room = Rooms.FindRoom(owner + "/CLOUD/MYDRIVE.FILECHANGES");
            if (room != null && room.State == RoomState.Connected)
                room.Post(null, "modify", name);
        }

        /// <summary>
        /// A channel to a device of a user, as from the one who asked.
        /// </summary>
        protected void GetChannelTo(OnlineDevice target, Connection_OnGetChannel cb)
        {
            GetChannelRequest req = new GetChannelRequest();
            req.FromDestination = RemoteDestination;
            req.ToDestination = new Destination(target.User, target.Name);
            req.HopCount = ((Channel.GetHopCount() & 255) + 1) | 256;
            req.cb = cb;
            target.Connection.GetChannel(req);
        }
    }

    /// <summary>
    /// list {name, content, textMode, lock}: a /cloud/ file ("OK file{...}\n" and its content; a
    /// missing file is empty) or folder; the user's devices for / or /USER; anything on a device
    /// is listed by that device.
    /// </summary>
    class CmdRelayList : RelayFileCmd
    {
        CmdListRequest arg;
        ApiChannel remote;

        protected override void x_Run()
        {
            if (Parameters != null && Parameters.StartsWith("{"))
                arg = Json.TryParse<CmdListRequest>(Parameters);
            else
            {
                arg = new CmdListRequest();
                arg.name = Parameters;
            }
            RelayPath p = arg == null ? null : RelayPath.Parse(arg.name, LocalUserNameUpper);
            if (p == null)
            {
                DenyInvalid();
                return;
            }
            if (p.Device == null)
                ListDevices(p);
            else if (p.IsCloud)
                ListCloud(p);
            else
                Forward(p);
        }

        void ListDevices(RelayPath p)
        {
            if (p.User.ToUpper() != RemoteUserNameUpper)
            {
                Deny();
                return;
            }
            CmdListResult r = new CmdListResult();
            r.name = arg.name ?? "/";
            foreach (OnlineDevice d in Relay.GetDevices(p.User).Values)
                r.AddDevice(d.Name).ClientVersion = d.Version;
            r.AddDevice("cloud");
            Finish("OK", r.ToJson(arg));
        }

        void ListCloud(RelayPath p)
        {
            if (p.User.ToUpper() != RemoteUserNameUpper)
            {
                Deny();
                return;
            }
            string file = p.LocalFileName;
            if (p.Rest == "" || Directory.Exists(file))
            {
                ListFolder(file);
                return;
            }
            if (arg.Lock != "lock")
            {
                SendFile(file);
                return;
            }
            RelayConnection con = Con;
            CloudFileLock.Lock(file, con, delegate ()
            {
                // A waiter that went away in the meantime passes the lock on.
                if (Channel == null)
                    CloudFileLock.Unlock(file, con);
                else
                    SendFile(file);
            });
        }

        void ListFolder(string folder)
        {
            CmdListResult r = new CmdListResult();
            r.name = arg.name;
            r.folders = new List<JListFolder>();
            r.items = new List<JListFile>();
            if (Directory.Exists(folder))
            {
                foreach (DirectoryInfo d in new DirectoryInfo(folder).GetDirectories())
                    r.AddFolder(d.Name);
                foreach (FileInfo f in new DirectoryInfo(folder).GetFiles())
                {
                    JListFile item = new JListFile();
                    item.name = f.Name;
                    item.size = f.Length;
                    item.modified = Node.GetTimeStamp(f.LastWriteTimeUtc);
                    r.items.Add(item);
                }
            }
            Finish("OK", r.ToJson(arg));
        }

        void SendFile(string file)
        {
            byte[] data = new byte[0];
            CmdListFileResponse res = new CmdListFileResponse();
            try
            {
                if (File.Exists(file))
                {
                    data = File.ReadAllBytes(file);
                    res.ModifiedUtc = Node.GetTimeStamp(File.GetLastWriteTimeUtc(file));
                    res.eTag = res.ModifiedUtc + "," + data.Length;
                }
            }
            catch (IOException)
            {
                Error("errOpenFailed", "Error opening file");
                return;
            }
            res.Size = data.Length;
            if (!arg.content)
            {
                Write("OK file" + Helper.ToJson(res));
                CommandFinished();
                return;
            }
            Write("OK file" + Helper.ToJson(res) + "\n");
            if (arg.textMode)
                Write(Encoding.UTF8.GetString(data));
            else
            {
                Flush();
                Write(data, 0, data.Length);
            }
            CommandFinished();
        }

        /// <summary>
        /// The same list goes to the device, as from the one who asked; its reply comes back.
        /// </summary>
        void Forward(RelayPath p)
        {
            OnlineDevice target = Relay.FindDevice(p.User, p.Device);
            if (target == null)
            {
                Error("errNotFound", "Path '" + arg.name + "' does not exist.");
                return;
            }
            if (target.Connection == null)
            {
                Error("errOffline", "'" + p.Device + "' is not online.");
                return;
            }
            GetChannelTo(target, delegate (ConnectionNewChannelArgs e)
            {
                if (e.Channel == null)
                {
                    Error("errOffline", "'" + p.Device + "' is not online.");
                    return;
                }
                if (Channel == null)
                {
                    e.Channel.Close();
                    return;
                }
                remote = e.Channel;
                remote.SetFullPacketMode();
                remote.OnInput(onRemoteInput);
                Channel.Listen(this, "close", delegate (object a)
                {
                    if (remote != null)
                        remote.Close();
                    remote = null;
                });
                remote.Execute("list " + Parameters);
            });
        }

        void onRemoteInput(ConnectionInputArgs e)
        {
            if (e.IsClosed)
            {
                remote = null;
                Error("errClosed", "The device closed the channel.");
                return;
            }
            if (e.IsEOF)
            {
                remote.Close();
                remote = null;
                CommandFinished();
                return;
            }
            if (Channel != null && (e.IsText || e.IsBinary))
            {
                Channel.Write(e);
                Channel.Flush();
            }
            e.ConsumeAll();
        }
    }

    /// <summary>
    /// put {name,...} of a /cloud/ file: "OK Send data", then the content up to EOF is written,
    /// the caller's lock let go, "OK {name,size,modified}" sent and the change posted.
    /// errLocked while another device holds the lock.
    /// </summary>
    class CmdRelayPut : RelayFileCmd
    {
        CmdPutRequest req;
        string file;

        protected override void x_Run()
        {
            req = Json.TryParse<CmdPutRequest>(Parameters);
            RelayPath p = req == null ? null : RelayPath.Parse(req.name, LocalUserNameUpper);
            if (p == null || !p.IsCloud || p.Rest == "")
            {
                DenyInvalid();
                return;
            }
            if (p.User.ToUpper() != RemoteUserNameUpper)
            {
                Deny();
                return;
            }
            file = p.LocalFileName;
            RelayConnection holder = CloudFileLock.HolderOf(file);
            if (holder != null && holder != Con)
            {
                Error("errLocked", "File is locked");
                return;
            }
            Write("OK Send data");
            Channel.EOF();
            Channel.OnInput(onData);
        }

        void onData(ConnectionInputArgs e)
        {
            if (e.IsClosed)
                return;
            byte[] data = e.Buffer == null ? new byte[0] : e.Buffer.GetBytes(0, e.Buffer.Length);
            e.ConsumeAll();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, data);
            }
            catch (IOException)
            {
                Error("errError", "An error occurred writing the file.");
                return;
            }
            CloudFileLock.Unlock(file, Con);
            JListFile res = new JListFile();
            res.name = Path.GetFileName(file);
            res.size = data.Length;
            res.modified = Node.GetTimeStamp(File.GetLastWriteTimeUtc(file));
            Finish("OK", res);
            PostModify(LocalUserNameUpper, req.name);
        }
    }
    /// <summary>
    /// copy {sourceFolder, files, to, overwrite, token, reportProgress} into a /cloud/ folder, run
    /// as a device runs it (CmdCopy): each name is listed on its device (a folder with all it
    /// holds), then each file is read there with list and stored here. The caller gets CmdCopy's
    /// lines: "+ADD" for each file, "+" progress (size -2: skipped), "- " for a file that failed,
    /// then "OK". A file that is there already is replaced with "replace", with "replaceold"
    /// unless it is newer, and with "skipsamesize" when the sizes differ; otherwise it is
    /// skipped. "cancel" from the caller stops the copy and drops the file being written.
    /// </summary>
    class CmdRelayCopy : RelayFileCmd
    {
        CmdCopyRequest arg;
        ApiChannel remote;
        List<CmdCopyItem> toList = new List<CmdCopyItem>();
        List<CmdCopyItem> queue = new List<CmdCopyItem>();
        int index = -1;
        FileStream file;
        long received;
        long nextProgress;
        bool reportProgress;

        protected override void x_Run()
        {
            arg = Json.TryParse<CmdCopyRequest>(Parameters);
            RelayPath to = arg == null || arg.to == null || arg.files == null || arg.files.Count == 0 ? null : RelayPath.Parse(arg.to, LocalUserNameUpper);
            if (to == null || !to.IsCloud)
            {
                DenyInvalid();
                return;
            }
            if (to.User.ToUpper() != RemoteUserNameUpper)
            {
                Deny();
                return;
            }
            reportProgress = arg.reportProgress == "true";
            string folder = string.IsNullOrEmpty(arg.sourceFolder) ? "" : arg.sourceFolder.TrimEnd('/') + "/";
            foreach (CmdCopyFile f in arg.files)
            {
                // A single file keeps its last segment; a file of a source folder its path there.
                string name = f.name == null ? null : folder == "" ? f.name.Substring(f.name.LastIndexOf('/') + 1) : f.name;
                if (name == null || name == "" || name.Contains("\\") || name.Contains(":") || RelayPath.Parse(name, "") == null)
                {
                    DenyInvalid();
                    return;
                }
                CmdCopyItem item = new CmdCopyItem();
                item.MdFrom = new PriviTroPath(folder + f.name, LocalUserNameUpper).GetFullPath();
                item.FsTo = Path.Combine(to.LocalFileName, name);
                toList.Add(item);
            }
            RelayPath source = RelayPath.Parse(toList[0].MdFrom, LocalUserNameUpper);
            OnlineDevice target = source == null ? null : Relay.FindDevice(source.User, source.Device);
            if (target == null || target.Connection == null)
            {
                Error("errOffline", "'" + (source == null ? arg.sourceFolder : source.Device) + "' is not online.");
                return;
            }
            Channel.OnInput(onCallerInput);
            Channel.Listen(this, "close", delegate (object a) { Cancel(); });
            GetChannelTo(target, delegate (ConnectionNewChannelArgs e)
            {
                if (e.Channel == null || Channel == null)
                {
                    if (e.Channel != null)
                        e.Channel.Close();
                    Error("errOffline", "'" + source.Device + "' is not online.");
                    return;
                }
                remote = e.Channel;
                remote.SetLineMode();
                remote.OnInput(onInfo);
                ListNext();
            });
        }

        void onCallerInput(ConnectionInputArgs e)
        {
            if (e.IsText && e.Text == "cancel")
            {
                e.ConsumeAll();
                Cancel();
                Finish("errAbort");
            }
        }

        void Cancel()
        {
            if (remote != null)
                remote.Close();
            remote = null;
            CloseFile(false);
        }

        /// <summary>
        /// Asks the device what the next name is: a file (its size) or a folder (its items).
        /// </summary>
        void ListNext()
        {
            if (toList.Count == 0)
            {
                StartCopy();
                return;
            }
            CmdListRequest r = new CmdListRequest();
            r.name = toList[0].MdFrom;
            r.content = false;
            r.token = arg.token;
            remote.Execute("list", r);
        }

        void onInfo(ConnectionInputArgs e)
        {
            // The next name is asked for once this reply has ended.
            if (e.IsEOF)
                ListNext();
            if (!e.IsText)
                return;
            CmdCopyItem item = toList[0];
            toList.RemoveAt(0);
            if (e.Text.StartsWith("OK file"))
            {
                CmdListFileResponse r = Json.TryParse<CmdListFileResponse>(e.Text.Substring(7));
                item.Size = r.Size;
                item.ModifiedUtc = r.ModifiedUtc;
                queue.Add(item);
            }
            else if (e.Text.StartsWith("OK {"))
            {
                CmdListResult r = Json.TryParse<CmdListResult>(e.Text.Substring(3));
                foreach (JListFile f in r.items ?? new List<JListFile>())
                {
                    CmdCopyItem q = new CmdCopyItem();
                    q.MdFrom = item.MdFrom + "/" + f.name;
                    q.FsTo = Path.Combine(item.FsTo, f.name);
                    q.Size = f.size;
                    q.ModifiedUtc = f.modified;
                    queue.Add(q);
                }
                foreach (JListFolder f in r.folders ?? new List<JListFolder>())
                {
                    CmdCopyItem q = new CmdCopyItem();
                    q.MdFrom = item.MdFrom + "/" + f.name;
                    q.FsTo = Path.Combine(item.FsTo, f.name);
                    toList.Add(q);
                }
            }
            else
            {
                Cancel();
                Finish(e.Text);
            }
        }

        void StartCopy()
        {
            foreach (CmdCopyItem item in queue)
            {
                if (reportProgress)
                    Write("+ADD " + Helper.ToJson(new CmdCopyProgress { name = item.MdFrom, size = item.Size }) + "\n");
            }
            Flush();
            remote.OnInput(onFile);
            CopyNext();
        }

        void CopyNext()
        {
            if (++index >= queue.Count)
            {
                remote.Release();
                remote = null;
                Finish("OK");
                return;
            }
            CmdCopyItem item = queue[index];
            FileInfo fi = new FileInfo(item.FsTo);
            bool replace = !fi.Exists || arg.overwrite == "replace"
                || (arg.overwrite == "skipsamesize" && fi.Length != item.Size)
                || (arg.overwrite == "replaceold" && string.Compare(item.ModifiedUtc, Node.GetTimeStamp(fi.LastWriteTimeUtc)) >= 0);
            if (!replace)
            {
                Write("+ " + Helper.ToJson(new CmdCopyProgress { name = item.MdFrom, size = -2 }) + "\n");
                Flush();
                CopyNext();
                return;
            }
            CmdListRequest r = new CmdListRequest();
            r.name = item.MdFrom;
            r.token = arg.token;
            remote.SetLineMode();
            remote.Execute("list", r);
        }

        /// <summary>
        /// The reply to a list of the current file: "OK file{...}", its bytes, then EOF.
        /// </summary>
        void onFile(ConnectionInputArgs e)
        {
            CmdCopyItem item = queue[index];
            if (e.IsText && file == null)
            {
                if (!e.Text.StartsWith("OK file"))
                {
                    Write("- " + Helper.ToJson(new CmdCopyError { name = item.MdFrom, error = e.Text.Split(' ')[0] }) + "\n");
                    Flush();
                    return;
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.FsTo));
                    file = new FileStream(item.FsTo, FileMode.Create, FileAccess.Write);
                }
                catch (IOException)
                {
                    Cancel();
                    Error("errError", "An error occurred writing the file.");
                    return;
                }
                received = 0;
                remote.SetPacketMode();
            }
            else if (e.IsBinary && file != null)
            {
                byte[] data = e.Buffer.GetBytes();
                file.Write(data, 0, data.Length);
                received += data.Length;
                if (reportProgress && Node.TickCount >= nextProgress)
                {
                    nextProgress = Node.TickCount + Node.MsToTicks(1000);
                    Write("+ " + Helper.ToJson(new CmdCopyProgress { name = item.MdFrom, size = received }) + "\n");
                    Flush();
                }
            }
            else if (e.IsEOF)
            {
                CloseFile(true);
                CopyNext();
            }
            e.ConsumeAll();
        }

        /// <summary>
        /// Closes the file being written: kept when it is whole, dropped otherwise.
        /// </summary>
        void CloseFile(bool whole)
        {
            if (file == null)
                return;
            file.Close();
            file = null;
            if (!whole)
                File.Delete(queue[index].FsTo);
        }
    }
}
