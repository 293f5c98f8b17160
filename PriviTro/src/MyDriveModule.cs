using System;
using System.IO;
using NodeNet;

namespace PriviTro
{
    /// <summary>
    /// The device's file commands and where the user's shares ([Folders] settings) lie on disk.
    /// </summary>
    public class MyDriveModule : Module
    {
        public static MyDriveModule Instance;

        public MyDriveModule()
        {
            ModuleName = "MyDrive.Main";
            Instance = this;
        }

        public override void RegisterCommands()
        {
            AddCommand("list", typeof(CmdList));
            AddCommand("put", typeof(CmdPut));
            AddCommand("copy", typeof(CmdCopy));
            AddCommand("delete", typeof(CmdDelete));
            AddCommand("rename", typeof(CmdRename));
            AddCommand("createfolder", typeof(CmdCreateFolder));
            AddCommand("getlink", typeof(CmdGetLink));
            AddCommand("getpubliclink", typeof(CmdGetPublicLink));
            AddCommand("ini.get", typeof(CmdIniGet));
            AddCommand("ini.set", typeof(CmdIniSet));
            AddCommand("ini.subscribe", typeof(CmdIniSubscribe));
            AddCommand("who", typeof(CmdWho));
            AddCommand("id", typeof(CmdID));
            AddCommand("grouphasuser", typeof(CmdGroupHasUser));
            AddCommand("sync.resolve", typeof(CmdSyncResolve));
            AddCommand("convert", typeof(CmdConvert));
            AddCommand("proxy", typeof(CmdProxy));
            AddCommand("native", typeof(CmdNativeCommand));
            AddCommand("qrlogin", typeof(CmdQRLogin));
        }

        /// <summary>
        /// The routes MyHttpServer leaves to the modules: /u/USER/DEVICE/... (a user's file, by
        /// token or public link), {url}/help/NAME (help articles fetched from the cloud) and
        /// {url}/page/NAME (pages and templates of the [http] pages folder).
        /// </summary>
        public override bool OnRequest(HttpServerRequestArgs e)
        {
            string path = e.Request.Url.Path ?? "";
            string url = App.Config.GetValue("http", "url", "/mydrive").ToLower();
            RouteHandler route;
            if (path.ToLower().StartsWith("/u/"))
                route = new RouteUserFile();
            else if (path.ToLower().StartsWith(url + "/help/"))
                route = new RouteHelpArticle();
            else if (path.ToLower().StartsWith(url + "/page/"))
                route = new RoutePage();
            else
                return false;
            route.Process(e);
            return route.Handled;
        }

        /// <summary>
        /// The folder of a share, with a trailing separator, or null when there is no such share.
        /// </summary>
        public string GetUserFolderPathFS(string share)
        {
            Folder folder = App.Client.Folders.FindByName(share);
            if (folder == null || folder.Path == null)
                return null;
            string path = folder.Path;
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                path += Path.DirectorySeparatorChar;
            return path;
        }

        public string GetUserFolderPathFS(Account account, string share)
        {
            return GetUserFolderPathFS(share);
        }

        public static string ResolvePath(string path)
        {
            return Path.GetFullPath(path);
        }

        public static Promise DeleteFile(string fileName, Account account, string remoteUserNameUpper)
        {
            return DeleteFileOrFolder(fileName, account, remoteUserNameUpper);
        }

        /// <summary>
        /// Resolves with "OK", "errNotFound", "errInUse" (extra: who holds the lock) or "err"
        /// (extra: the reason); the result is also the string value "result".
        /// </summary>
        public static Promise DeleteFileOrFolder(string fileName, Account account, string remoteUserNameUpper)
        {
            Promise p = new Promise();
            string result = "OK";
            FileLock fl = account == null ? null : account.Locks.Find(fileName);
            if (fl != null && fl.Channel != null && fl.Channel.RemoteUserNameUpper != remoteUserNameUpper)
            {
                result = "errInUse";
                p.SetStringValue("extra", fl.Channel.RemoteUserNameUpper);
            }
            else
            {
                try
                {
                    if (Directory.Exists(fileName))
                        Directory.Delete(fileName, true);
                    else if (File.Exists(fileName))
                        File.Delete(fileName);
                    else
                        result = "errNotFound";
                }
                catch (Exception e)
                {
                    result = "err";
                    p.SetStringValue("extra", e.Message);
                }
            }
            p.SetStringValue("result", result);
            p.ResolveString(result);
            return p;
        }
    }
}
