/*
 * Platform base for native services: subclasses supply asset fetching and may override the
 * connection type, toasts, file-manager actions and sending. This class itself fills path
 * templates, reports deleted local files to the client and starts other programs. Construction
 * subscribes to login completion, after which photo sync is initialised and the folder syncs are
 * refreshed from the cloud. CmdNativeCommand reaches these members through App.Native.
 */
using PriviTro;
using NodeNet;
using System;

namespace PriviTro
{
    public abstract class BaseNativeApp
    {
        public string MusicPath;

        public abstract void GetAsset(string name, string toFile);

        /// <summary>
        /// Each instance registers its own listener, so PhotoSyncModule.Init and the folder refresh
        /// run once per constructed object on every completed login.
        /// </summary>
        public BaseNativeApp()
        {
            App.Events.Listen(this, "!login.completed", onLogin);
        }

        void onLogin()
        {
            PhotoSyncModule.Init();
            // So are the folder syncs kept on this device, once their list is up to date.
            FolderSync.RefreshSyncsFromCloud(FolderSync.ExecuteRunningSyncs);
        }

        /// <summary>
        /// The default always reports WIFI, so PhotoSync's wifi-only check never stops an attempt
        /// on a platform that does not override this.
        /// </summary>
        public virtual string GetConnectionType()
        {
            return "WIFI";
        }

        public virtual void Toast(string msg)
        {
        }

        /// <summary>
        /// Placeholders are substituted one after another. The file's user, device, share and path
        /// are lowercased, and a null User falls back to the signed-in user name. Example: with
        /// User null, App.UserName "U1" and Path "A/B.jpg", "{fileuser}/{filepath}" becomes
        /// "u1/a/b.jpg". A null Device, Share or Path makes ToLower throw, and the catch then
        /// returns null.
        /// </summary>
        public string ResolvePath(string template, PriviTroPath file)
        {
            try
            {
                template = template.Replace("{MusicPath}", MusicPath);
                template = template.Replace("{device}", App.DeviceName);
                if (file.User == null)
                {
                    template = template.Replace("{fileuser}", App.UserName.ToLower());
                }
                else
                {
                    template = template.Replace("{fileuser}", file.User.ToLower());
                }

                template = template.Replace("{filedevice}", file.Device.ToLower());
                template = template.Replace("{fileshare}", file.Share.ToLower());
                template = template.Replace("{filepath}", file.Path.ToLower());

                return template;
            }
            catch (Exception)
            { 
                return null;
            }
        }

        public virtual void RevealInNativeFileManager(string mdPath)
        {
            Node.Log("Base.RevealInNativeFileManager '" + mdPath + "'");
        }

        public virtual void OpenInNativeFileManager(string mdPath)
        {
            Node.Log("Base.OpenInNativeFileManager '" + mdPath + "'");
        }

        public void OnFileDeleted(string localFileName)
        {
            HostFileDeleted hfd = new HostFileDeleted();
            hfd.name = localFileName;
            App.TryNotifyClient(">host.filedeleted", hfd);
        }

        public virtual void Execute(string fileName)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo();
                p.FileName = fileName;
                Node.Log("Executing : " + fileName);
                System.Diagnostics.Process.Start(p);
            }
            catch (Exception e)
            {
                Node.Log("Execute: " + e.ToString());
            }
        }

        public virtual void Send(string fileName)
        {
        }

        public virtual string GetNetworkName()
        {
            return null;
        }
    }
}
