/*
 * Desktop implementation of the native services. It registers itself as App.Native and keeps
 * downloaded music under a fixed folder, created once the process has started. It also shows file
 * locations in Explorer and pops up toasts on the UI thread.
 */
using System;
using System.IO;
using NodeNet;

namespace PriviTro
{
    public class NativeApp : BaseNativeApp
    {
        public NativeApp()
        {
            // App.Native is simply overwritten, so the most recently constructed instance is the
            // one in use.
            App.Native = this;
            MusicPath = "~/privitro/musictemp";
            Node.Events.ListenOnce(this, "started", onProcessStarted);
        }

        void onProcessStarted()
        {
            App.CreateFolder(MusicPath);
        }

        public override void GetAsset(string name, string toFile)
        {
            Assert.Fail("NotImplemented");
        }

        /// <summary>
        /// Virtual paths without a local name are ignored. /select plus the quoted full path makes
        /// Explorer open the folder with the file highlighted, and any failure is swallowed.
        /// </summary>
        public override void RevealInNativeFileManager(string mdPath)
        {
            try
            {
                Node.Log("Windows.RevealInNativeFileManager '" + mdPath + "'");

                PriviTroPath p = new PriviTroPath(mdPath);
                string localPath = p.GetLocalName();
                if (localPath == null)
                    return;
                string fullPath = Path.GetFullPath(localPath);
                System.Diagnostics.Process.Start("explorer.exe", string.Format("/select,\"{0}\"", fullPath));
            }
            catch (Exception)
            {
            }
        }

        public override void OpenInNativeFileManager(string mdPath)
        {
            try
            {
                Node.Log("Windows.OpenInNativeFileManager '" + mdPath + "'");

                PriviTroPath p = new PriviTroPath(mdPath);
                string localPath = p.GetLocalName();
                if (localPath == null)
                    return;
                string fullPath = Path.GetFullPath(localPath);
                System.Diagnostics.Process.Start("explorer.exe", fullPath);
            }
            catch (Exception)
            {
            }
        }

        public override void Toast(string msg)
        {
            // Nothing is shown while Node.Form is null; otherwise the toast is built and shown
            // inside OnUIThread.
            if (Node.Form == null)
                return;
            Node.OnUIThread(delegate { 
                var t = new WinToast();
                t.Popup(msg);
            });
        }
    }
}
