/*
 * Runs one photo upload attempt from a local folder to a cloud folder and reports its progress
 * through PhotoSyncModule. SyncAll loads options in the background, applies the pause, network and
 * wifi rules, and lists files newer than the last synced timestamp. It then connects to the cloud
 * on the event thread and starts an ActionCopy, whose callbacks update the shared update info.
 * PhotoSyncModule.cur marks the attempt that owns the shared status, and an attempt that is no
 * longer current drops out at each checkpoint. Progress also advances a timestamp kept in the
 * cloud devices.ini, so later runs skip files already uploaded.
 */
using System;
using System.Linq;

using NodeNet;

using Newtonsoft.Json;
using System.IO;

namespace PriviTro
{
    public class JsonPhotoSyncUpdateRequest
    {
        public int filesRemaining;
        public long bytesRemaining;
        public string syncstate;
        public string currentfile;
        public long fileSize;
        public long fileCopied;

        public string lastUpdate;

        public void SetLastUpdate(string t)
        {
            Node.Log("Set JsonPhotoSyncUpdateRequest.lastUpdate to " + t);
            lastUpdate = t;
        }
    }


    /// <summary>
    /// Loaded through PhotoSyncModule.GetOptions. A null ToFolderMD or PausedByUser ends a sync as
    /// paused, and LastSyncTimestamp is the cut-off: only files with a strictly later timestamp are
    /// uploaded.
    /// </summary>
    public class PhotoSyncOptions
    {
        public string FromFolderMD;
        public string ToFolderMD;
        public bool WifiOnly;
        public bool UploadDirectOnly;

        public string LastSyncTimestamp;
        public bool PausedByUser;

    }

    public class PhotoSync
    {
        /// <summary>
        /// Moves through "active.gettingfilelist", "active.connecting", "active.precopy" and
        /// "active.copy", and ends as "inactive", "paused" or "network".
        /// </summary>
        string state = "inactive";
        /// <summary>
        /// lastState is the state before SyncAll began, and lastTime is the time of this object's
        /// previous Completed. Together they let a connect-triggered attempt that hit network
        /// trouble keep showing the earlier outcome.
        /// </summary>
        string lastState;
        string lastTime;
        ActionCopy copier;
        PhotoSyncOptions opt;

        string FromFolderFS;
        string FromFolderMD;

        CmdCopyRequest req;

        public int FilesRemaining = 0;
        public long BytesRemaining = 0;
        public long CurrentPhotoBytesRemaining = 0;

        string mostRecentTimeStamp;

        /// <summary>
        /// Set only when BeginCopy found the cloud disconnected, so Completed_EventThread closes
        /// just the connection that this attempt opened.
        /// </summary>
        bool autoDisconnect;

        public PhotoSyncTryReason Reason;

        bool optionsStale;

        long id;

        public PhotoSync()
        {
            id = Node.GetObjectID();
        }

        void Log(string t)
        {
            Node.Log("PhotoSync[" + id.ToString() + "]: " + t);
        }

        bool IsCurrent
        {
            get
            {
                if (PhotoSyncModule.cur == this)
                    return true;
                else 
                    return false;

            }
        }

        /// <summary>
        /// The local state always changes, but the module state is set, under syncLock, only while
        /// this attempt is current, so a replaced attempt cannot overwrite the status of the
        /// running one.
        /// </summary>
        void SetState(string state, string result = null)
        {
            Log("PhotoSync.SetState to " + state);
            this.state = state;
            lock (PhotoSyncModule.syncLock)
            {
                if (IsCurrent)
                {
                    Log("  PhotoSyncModule.SetState to " + state);
                    PhotoSyncModule.SetState(state, result);
                }
                else
                    Log("  PhotoSyncModule.cur != this");
            }
        }

        /// <summary>
        /// Clears PhotoSyncModule.cur first, so the attempt's later callbacks see it as no longer
        /// current. It then writes the outcome into the update info and finishes on the event
        /// thread. An attempt that is not current only records its state and stops here.
        /// </summary>
        void Completed(string state, string result = null)
        {
            this.state = state;
            Log("PhotoSync.Completed1 " + state + " " + result + " " + Environment.StackTrace);
            if (!IsCurrent)
                return;

            PhotoSyncModule.cur = null;
            Log("PhotoSync.Completed " + state + " " + result + " " + Environment.StackTrace);

            string currentTime = GetCurrentTime();
            // For a connect-triggered attempt stopped by the network, the previous state and time
            // are reported instead, but only once lastTime is set. Only the local copy changes:
            // this.state keeps "network", which Completed_EventThread later sends as syncstate.
            if (Reason == PhotoSyncTryReason.Connected)
            {
                if (state == "network")
                {
                    if (lastTime != null)
                    {
                        state = lastState;
                        currentTime = lastTime;
                    }
                }
            }

            lastTime = currentTime;

            JsonPhotoSyncUpdateRequest ui = PhotoSyncModule.GetUpdateInfo();
            if (state == "paused")
            {
                Assert.IsNull(result);
                ui.SetLastUpdate(currentTime + " - update paused by user");
            }
            else if (state == "inactive")
            {
                // A null result, as when the source folder has no local name, leaves the previous
                // counts and message in place. A result such as "Updated" resets the counters and
                // shows "time - result".
                if (result != null)
                {
                    ui.filesRemaining = 0;
                    ui.bytesRemaining = 0;
                    ui.currentfile = null;
                    ui.fileSize = 0;
                    ui.fileCopied = 0;
                    ui.SetLastUpdate(currentTime + " - " + result);
                }
            }
            else if (state == "network")
            {
                Assert.IsNull(result);
                ui.SetLastUpdate(currentTime + " - update stopped due to network");
            }
            else
            {
                Assert.Fail("Unhandled PhotoSync.State '" + state + "'");
            }

            PhotoSyncModule.SetState(state, result);
            Node.OnEventThread(Completed_EventThread);
        }


        /// <summary>
        /// Runs on the event thread after each Completed of a current attempt. It drops the
        /// request, disconnects if this attempt opened the cloud connection, publishes the final
        /// state and releases the keep-alive taken in SyncAll.
        /// </summary>
        void Completed_EventThread()
        {
            Log("PhotoSync.Completed_EventThread autoDisconnect=" + autoDisconnect);
            req = null;

            if (autoDisconnect)
            {
                App.Client.Disconnect();
            }

            JsonPhotoSyncUpdateRequest ui = PhotoSyncModule.GetUpdateInfo();
            ui.syncstate = state;
            PhotoSyncModule.SendUpdate();

            Node.KeepAlive("photosync" + id, false);
        }

        /// <summary>
        /// Only refreshes FilesRemaining and BytesRemaining for display, without copying anything.
        /// It also replaces req, and when the source folder has no local name the previous counts
        /// remain.
        /// </summary>
        public Promise CountFiles()
        {
            Promise p = new Promise();
            SetState("active.gettingfilelist");
            Node.Log("PhotoSync.CountFiles 1");
            PhotoSyncModule.GetOptions().ThenOnBackground(delegate (Promise _p) {
                Node.Log("PhotoSync.CountFiles 2");

                opt = (PhotoSyncOptions)_p.Result;
                GetFilesToSync();
                Node.Log("PhotoSync.CountFiles 3");

                SetState("inactive");
                p.Resolve();
                return null;
            });
            return p;
        }

        /// <summary>
        /// The keep-alive is taken before anything can fail and is released by
        /// Completed_EventThread or Abort. lastState is captured before the state becomes active,
        /// and the update is sent so the status shows the file-list step at once.
        /// </summary>
        public void SyncAll()
        {
            Node.KeepAlive("photosync" + id, true);
            Assert.AreEqual(false, PhotoSyncModule.IsInProgress(state));
           
            lastState = state;
            SetState("active.gettingfilelist");
            PhotoSyncModule.SendUpdate();
            Log("PhotoSync.SyncAll begin");

            PhotoSyncModule.GetOptions().ThenOnBackground(delegate(Promise p) {
                Log("PhotoSync.SyncAll got options");
                opt = (PhotoSyncOptions) p.Result;

                if (opt.ToFolderMD == null || opt.PausedByUser)
                {
                    Completed("paused");
                    return null;
                }

                string ct = App.Native.GetConnectionType();
                if (ct == "NONE.DISCONNECTED")
                {
                    Completed("network");
                    return null;
                }

                // A user-initiated run ignores the wifi-only option. Otherwise the connection type
                // must start with "WIFI", so the base default "WIFI" passes and any other type
                // that is not disconnected ends as network.
                if (opt.WifiOnly && (Reason != PhotoSyncTryReason.UserInitiated))
                {
                    if (!ct.StartsWith("WIFI"))
                    {
                        Log("opt.WifiOnly is true, Reason is " + Reason + ", contype is " + ct);
                        //        If we were running before we switched to from WIFI to CELL, we should leave the resultcode as the previous result code.
                        Completed("network");
                        return null;
                    }
                }

                BackgroundSyncAll();
                return null;
            });
        }

        /// <summary>
        /// Runs on a background thread after the options checks. Currency is checked again after
        /// listing: a paused or replaced attempt ends without touching the shared status. A null
        /// request means the source folder had no local name.
        /// </summary>
        void BackgroundSyncAll()
        {
            Assert.AreEqual("active.gettingfilelist", state);

            autoDisconnect = false;

            if (App.Client.CloudStatus == ConnectionStatus.Connected)
            {
                optionsStale = false;
            }
            else
            {
                optionsStale = true;
            }

            req = GetFilesToSync();
            if (PhotoSyncModule.cur != this)
            {
                Completed("inactive");
                return;
            }

            if (req == null)
            {
                Completed("inactive");
                return;
            }

            Node.OnEventThread(SyncEventThread);
        }

        /// <summary>
        /// Static, so listings made by CountFiles and SyncAll on any instance never run at the same
        /// time.
        /// </summary>
        static object getFilesLock = new object();

        /// <summary>
        /// Must run on a background thread. The paths are rebuilt from opt on each call, so
        /// "Camera" is never appended twice. Only top-level files are counted; subfolders are just
        /// logged.
        /// </summary>
        CmdCopyRequest GetFilesToSync()
        {
            Node.AssertIsBackgroundThread();
            lock (getFilesLock)
            {
                req = new CmdCopyRequest();

                FromFolderMD = opt.FromFolderMD;
                Node.Log("FromFolderMD is " + FromFolderMD);

                DirectoryInfo[] folders;
                FileInfo[] files;

                PriviTroPath p = new PriviTroPath(FromFolderMD);
                FromFolderFS = p.GetLocalName();

                if (FromFolderFS == null)
                {
                    return null;
                }
                    
                Node.Log("FromFolderFS is " + FromFolderFS);

                GetFiles(FromFolderFS, out folders, out files);
                // A subfolder named Camera, in any letter case, replaces the source and is listed
                // again; for example, "/u/pc/DCIM" becomes "/u/pc/DCIM/Camera".
                DirectoryInfo cameraFolder = FindFolder(folders,"Camera");
                if (cameraFolder != null)
                {
                    FromFolderFS = cameraFolder.FullName;
                    if (!FromFolderMD.EndsWith("/"))
                        FromFolderMD += "/";
                    FromFolderMD += "Camera";
                    GetFiles(FromFolderFS, out folders, out files);
                }

                if (folders != null)
                {
                    foreach (DirectoryInfo d in folders)
                    {
                        Log("SyncFolder " + d.Name);
                    }
                }

                mostRecentTimeStamp = null;

                FilesRemaining = 0;
                BytesRemaining = 0;
                if (files != null)
                {
                    foreach (FileInfo f in files)
                    {
                        Log("SyncFile " + f.Name);

                        bool hActuallyUpload = true;

                        string ts = Node.GetTimeStamp(f.LastWriteTimeUtc);
                        // String.Compare decides the order. With LastSyncTimestamp T2, files
                        // stamped T1 and T2 are skipped, and only a later T3 is added and becomes
                        // mostRecentTimeStamp. With no timestamp yet, every file is added.
                        if (opt.LastSyncTimestamp != null)
                        {
                            Log(" file.ts=" + ts + ", LastSyncTimestamp=" + opt.LastSyncTimestamp);
                            if (!(String.Compare(ts, opt.LastSyncTimestamp) > 0))
                            {
                                // Update timestamp was earlier than the one we already uploaded
                                hActuallyUpload = false;
                            }
                        }

                        if (hActuallyUpload)
                        {
                            if (mostRecentTimeStamp != null)
                            {
                                if (String.Compare(ts, mostRecentTimeStamp) > 0)
                                    mostRecentTimeStamp = ts;
                            }
                            else
                                mostRecentTimeStamp = ts;
                        }

                        if (hActuallyUpload)
                        {
                            FilesRemaining++;
                            BytesRemaining += f.Length;

                            Log("  adding " + f.Name + "(" + f.Length + "), total=" + FilesRemaining);
                            req.AddFile(f.Name, f.Length, ts);
                        }
                    }
                }

                return req;

            }
        }

        /// <summary>
        /// An empty list finishes as "Nothing to update". Files are copied in order of modification
        /// time, which onCopyProgress relies on when it asserts that the saved timestamp never
        /// moves back.
        /// </summary>
        void SyncEventThread()
        {
            Node.AssertIsEventThread();

            if (req.FileCount == 0)
            {
                Completed("inactive", "Nothing to update");
                return;
            }

            req.SortByTimeModified();

            BeginCopy();
        }

        DirectoryInfo FindFolder(DirectoryInfo[] folders, string folder)
        {
            if (folders == null)
                return null;

            folder = folder.ToUpper();
            foreach(DirectoryInfo d in folders)
            {
                if (d.Name.ToUpper() == folder)
                    return d;
            }
            return null;
        }

        /// <summary>
        /// Both outputs stay null on any failure, which is logged, and callers treat null as
        /// nothing found. If listing files fails after the folders were read, folders keeps its
        /// value.
        /// </summary>
        void GetFiles(string folderFS, out DirectoryInfo[] folders, out FileInfo[] files)
        {
            folders = null;
            files = null;

            try
            {
                DirectoryInfo dir = new DirectoryInfo(folderFS);

                folders = dir.GetDirectories();
                files = dir.GetFiles("*", SearchOption.TopDirectoryOnly);
            }
            catch (UnauthorizedAccessException)
            {
                Log("Path '" + folderFS + "' is not accessible.");
                return;
            }
            catch (DirectoryNotFoundException)
            {
                Log("Path '" + folderFS + "' does not exist.");
                return;
            }
            catch (IOException e)
            {
                Log("IOException: '" + folderFS + "'" + e.ToString());
                return;
            }
            catch (Exception e)
            {
                Log("Exception: '" + folderFS + "'" + e.ToString());
                return;
            }
        }

        /// <summary>
        /// Must run on the event thread. The status is read before connecting, so autoDisconnect is
        /// true only when the cloud was fully disconnected. onConnected then moves back to a
        /// background thread.
        /// </summary>
        void BeginCopy()
        {
            Node.AssertIsEventThread();
            SetState("active.connecting");

            Log("BeginCopy");

            if (App.Client.CloudStatus == ConnectionStatus.Disconnected)
                autoDisconnect = true;

            App.Client.ConnectToCloud(onConnected);
        }

        void onConnected()
        {
            Node.OnBackgroundThread(_onConnectedBackgroundThread);
        }

        void _onConnectedBackgroundThread()
        {
            Log("PhotoSync._onConnectedBackgroundThread App.Client.CloudStatus=" + App.Client.CloudStatus + ", Reason=" + Reason + ", state=" + state);
            // An attempt paused or replaced while connecting returns without calling Completed,
            // since it no longer owns the status.
            if (PhotoSyncModule.cur != this)
                return;

            Assert.AreEqual("active.connecting", state);

            if (App.Client.CloudStatus != ConnectionStatus.Connected)
            {
                Completed("network");
                return;
            }

            // After a successful connect the attempt counts as a new-photo run, so a later network
            // stop is reported as such instead of restoring the earlier state.
            if (Reason == PhotoSyncTryReason.Connected)
            {
                Reason = PhotoSyncTryReason.NewPhoto;
            }

            SetState("active.precopy");

            // The trailing slash is trimmed because token paths add "/" before each name; for
            // example, "/u/pc/DCIM/Camera/" yields "/u/pc/DCIM/Camera/a.jpg".
            req.sourceFolder = FromFolderMD;
            if (req.sourceFolder.EndsWith("/"))
                req.sourceFolder = req.sourceFolder.Substring(0, req.sourceFolder.Length-1);


            req.overwrite = "skipsamesize";
            req.to = opt.ToFolderMD;
            req.op = "copy";
            req.reportProgress = "true";

            copier = new ActionCopy();
            // Direct-only applies to automatic runs; a user-initiated run leaves DirectOnly as
            // ActionCopy sets it.
            if (Reason != PhotoSyncTryReason.UserInitiated)
                copier.DirectOnly = opt.UploadDirectOnly;
            copier.Request = req;

            PriviTroPath p = new PriviTroPath(opt.ToFolderMD);
            string userUpper = p.UserUpper;
            // Applies when the destination's owner, compared in upper case, is not the signed-in
            // user; the token lists every file in the request.
            if (!string.IsNullOrEmpty(userUpper) && userUpper != App.UpperUserName)
            {
                // Request will fail with auth error if we don't do this.
                CopyToken token = new CopyToken();
                token.Op = "copy";
                foreach(CmdCopyFile f in req.files)
                {
                    token.AddFile(req.sourceFolder + "/" + f.name);
                }
                token.AsUser = App.UpperUserName;
                token.ForUser = userUpper;
                req.token = token.Token;
            }

            Log("Start copy");

            // Started on the event thread, where a pause aborts: a run paused since the check
            // above is not started.
            ActionCopy c = copier;
            Node.OnEventThread(delegate () {
                if (IsCurrent)
                    c.Go(onCopyProgress);
            });
        }

        /// <summary>
        /// The copier calls this both for progress and once with a final Result. Calls that arrive
        /// after this attempt stopped being current are ignored.
        /// </summary>
        void onCopyProgress(Action _copier)
        {
            if (copier != _copier)
            {
                Assert.Fail();
            }
            if (!IsCurrent)
                return;

            JsonPhotoSyncUpdateRequest ui = PhotoSyncModule.GetUpdateInfo();

            // On the final result the copier is cleared, so Abort no longer reaches it, and the
            // result becomes the message. OK gives "Updated", errOffline and errRouted name the
            // destination device, and any other code is shown as it is.
            if (copier.Result != null)
            {
                if (copier.Result == "OK")
                    SetLastSyncTimeStamp(mostRecentTimeStamp);
                Log("Photosync result was " + copier.Result + ", TotalBytesToCopy=" + copier.TotalBytesToCopy + ", TotalBytesCopied=" + copier.TotalBytesCopied + ", TotalBytesSkipped=" + copier.TotalBytesSkipped + ", filesRemaining=" + ui.filesRemaining + ", bytesRemaining=" + ui.bytesRemaining);

                string result = copier.Result;
                copier = null;

                if (result == "OK")
                {
                    result = "Updated";
                }
                else if (result == "errOffline")
                {
                    PriviTroPath p = new PriviTroPath(opt.ToFolderMD);
                    result = p.Device + " is offline";
                }
                else if (result == "errRouted")
                {
                    PriviTroPath p = new PriviTroPath(opt.ToFolderMD);
                    result = "No direct connection to " + p.Device + " is available";
                }
                else if (result == "errDisconnected")
                {
                }

                Completed("inactive", result);
                return;
            }

            // Files left are the queue size minus the current index; for example, 10 queued with
            // index 3 gives 7. A negative index means copying has not begun, so the state stays
            // precopy. Bytes left: 1000 total, 400 copied and 100 skipped give 500.
            ui.filesRemaining = copier.CopyQueue.Count;
            if (copier.CurrentIndex >= 0)
            {
                SetState("active.copy");
                ui.filesRemaining -= copier.CurrentIndex;
            }
            ui.bytesRemaining = copier.TotalBytesToCopy - copier.TotalBytesCopied - copier.TotalBytesSkipped;

            Log("Photosync update , TotalBytesToCopy=" + copier.TotalBytesToCopy + ", TotalBytesCopied=" + copier.TotalBytesCopied + ", TotalBytesSkipped=" + copier.TotalBytesSkipped + ", filesRemaining=" + ui.filesRemaining + ", bytesRemaining=" + ui.bytesRemaining);

            ui.syncstate = state;


            ActionCopyItem ci = copier.CurrentItem;
            ActionCopyItem li = copier.PreviousItem;
            if (li != null)
            {
                // ActionCopy now records the TIME LastUpdated with every file copy
                // we can use that to save up to where there are no files left in the folder newer than it.

                // Find upload record in req  
                string lastName = li.Name;
                // The copier's item name may carry a folder prefix, so only the part after the
                // last slash is matched against the request; for example, "Camera/a.jpg" finds
                // "a.jpg".
                int sl = lastName.LastIndexOf("/");
                if (sl != -1)
                    lastName = lastName.Substring(sl + 1);
                CmdCopyFile lf = req.FindFileByName(lastName);

                if (lf != null)
                {
                    // Advancing the saved timestamp to the last finished file lets an interrupted
                    // run resume after it instead of uploading it again.
                    if (opt.LastSyncTimestamp != lf.modified)
                    {
                        if (String.Compare(lf.modified, opt.LastSyncTimestamp) < 0)
                            Assert.Fail("opt.LastSyncTimestamp=" + opt.LastSyncTimestamp + " but f.modified=" + lf.modified);
                        Log("Update LastSyncTimestamp from " + opt.LastSyncTimestamp + " to " + lf.modified);
                        opt.LastSyncTimestamp = lf.modified;
                        SetLastSyncTimeStamp(opt.LastSyncTimestamp);
                    }
                }
            }

            if (ci != null)
            {
                CurrentPhotoBytesRemaining = ci.Size - ci.BytesCopied;
                ui.fileSize = ci.Size;
                ui.fileCopied = ci.BytesCopied;
                ui.currentfile = ci.Name;
            }
            else
            {
                CurrentPhotoBytesRemaining = 0;
            }

            FilesRemaining = ui.filesRemaining;
            BytesRemaining = ui.bytesRemaining;
            PhotoSyncModule.SendUpdate();
        }

        string lastts;

        /// <summary>
        /// Only the first call locks the file; later ones while it is locked and saved only update
        /// lastts, which that round writes.
        /// </summary>
        void SetLastSyncTimeStamp(string ts)
        {
            string wasts = lastts;
            lastts = ts;

            if (wasts != null)
                return;

            // Stored under this device's section as photosynclastsynctimestamp. lastts stays
            // non-null from the first call until that round's save finishes. Example: calls with
            // T1 and T2 while locking, then T3 during the save, write T2 and then start a new
            // round for T3.
            CloudIniFile file = CloudIniFiles.Get("/cloud/.private/devices.ini", null, null);
            file.Lock().Then(delegate (Promise p) {
                if (file.Locked)
                {
                    // The newest time asked for while the lock was awaited is the one written; a
                    // newer one asked for during the save is written by another round after it.
                    string saving = lastts;
                    file.Ini.SetValue(App.DeviceName, "photosynclastsynctimestamp", saving);
                    file.Save().Then(delegate (Promise p2) {
                        string next = lastts;
                        lastts = null;
                        if (next != saving)
                            Node.NextTick(delegate () { SetLastSyncTimeStamp(next); });
                        return null;
                    });
                }
                return null;
            });
        }

        /// <summary>
        /// Local time as day, short month name, hour and two-digit minute; for example, hour 9 and
        /// minute 5 give "9:05".
        /// </summary>
        string GetCurrentTime()
        {
            DateTime t = DateTime.Now;
            return "" + t.Day + " " + App.ShortMonthName(t.Month) + " " + t.Hour + ":" + t.Minute.ToString("D2");
        }

        public void Abort()
        {
            if (copier != null)
                copier.Abort();
            // An aborted attempt is no longer current, so its Completed never reaches
            // Completed_EventThread: the keep-alive taken in SyncAll is released here.
            Node.KeepAlive("photosync" + id, false);
        }

    }
}
