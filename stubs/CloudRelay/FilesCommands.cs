// Part of the cloud relay stand-in (see Relay.cs): list and put on the relay. /cloud/... files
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
            GetChannelRequest req = new GetChannelRequest();
            req.FromDestination = RemoteDestination;
            req.ToDestination = new Destination(target.User, target.Name);
            req.HopCount = ((Channel.GetHopCount() & 255) + 1) | 256;
            req.cb = delegate (ConnectionNewChannelArgs e)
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
            };
            target.Connection.GetChannel(req);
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
}
