/*
 * Keeps two folder trees, Alpha and Prime, in step in both directions, where each tree is a folder
 * on this device or on a remote device. Process loads the remembered state for this Alpha/Prime
 * pair from a JSON cache file, then lists both sides into that same SyncFolder tree, filling the
 * Alpha and Prime halves of each node. When both listings have reported, SyncAlphaToPrime walks
 * the tree and queues folder creates and deletes, file copies, conflict copies and deletes on a
 * Copier. Hash comparisons raise a pause counter, and the copier starts only when that counter
 * drops back to zero. When the copier completes, the tree is written back to the cache and the
 * OnComplete callback runs.
 */
using Newtonsoft.Json;
using NodeNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PriviTro
{
    public class Sync
    {
        /// <summary>
        /// Null until a run reaches ProcessAfterGetFolder; rebuilt there when a root is missing,
        /// otherwise in Resume just before the copier starts, and then filled from copier errors.
        /// </summary>
        public List<SyncError> Errors;
        private Account                 localAccount;
        /// <summary>
        /// Holds one cache file per Alpha/Prime pair, named by a hash of both paths.
        /// </summary>
        private string                  cacheFolder;
        private SyncOptions             opt;
        /// <summary>
        /// Created anew in each Process call after the cache is loaded; operations are only queued
        /// on it during the walk and run once Resume calls Start.
        /// </summary>
        private Copier                  copier;
        /// <summary>
        /// Invoked with no null check, so it must be set through OnComplete before Process runs.
        /// </summary>
        private GCallbackNoArgs         _OnComplete;
        /// <summary>
        /// Set from the device of each remote path passed to GetFolder, so when both sides are
        /// remote the Prime device, listed second, is kept; it stays null when both are local.
        /// </summary>
        private string                  remoteMachineName;
        /// <summary>
        /// The tree that onCopyComplete writes back to the cache.
        /// </summary>
        private SyncFolder              rootFolder;
        /// <summary>
        /// Last non-OK result of a remote listing, used to tell an offline device from a missing
        /// folder.
        /// </summary>
        private string                  listResult;

        public Sync()
        {
            cacheFolder =  App.ResolveFileName("{app.private}/cache");
        }

        public void OnComplete( GCallbackNoArgs cb )
        {
            _OnComplete = cb;
        }

        /// <summary>
        /// Fields are assigned before LoadFolder because it uses opt to name the cache file, and
        /// localAccount is needed to resolve local paths during listing.
        /// </summary>
        public void Process(SyncOptions opt, Account localAccount)
        {
            Node.Log("Sync cacheFolder is " + cacheFolder, "Process");
            this.localAccount = localAccount;
            this.opt = opt;
            LoadFolder(new SyncOnGetFolder((SyncFolder folder) =>
            {
                copier = new Copier();
                copier.AsUser = new Destination(localAccount.UserName, App.DeviceName);
                // TryParse or a failed read can leave no tree; an empty one makes every entry look
                // new.
                if( folder == null) folder = new SyncFolder();
                // Counts the listings still outstanding. A local side calls back at once and a
                // remote side calls back later, so whichever callback brings n to 0 starts the
                // walk. For example, a local Alpha takes n from 2 to 1 inside the first call, and
                // the remote Prime reply later takes it to 0.
                int n = 2;
                GetFolder(opt.alphaFolder, folder, new SyncOnGetFolder( (SyncFolder f) => { if(--n == 0) ProcessAfterGetFolder(folder); }), false);
                GetFolder(opt.primeFolder, folder, new SyncOnGetFolder( (SyncFolder f) => { if(--n == 0) ProcessAfterGetFolder(folder); }), true);
            }));
        }

        /// <summary>
        /// Any failure to read or parse the cache file, such as no file yet for this pair, yields
        /// an empty tree, and the callback is invoked synchronously with the result.
        /// </summary>
        void LoadFolder(SyncOnGetFolder cb)
        {
            string hashString = Node.HashFileName(opt.alphaFolder + "--" + opt.primeFolder);
            SyncFolder folder = null;
            try {
                folder = Json.TryParse<SyncFolder>(File.ReadAllText(Path.Combine(cacheFolder, hashString), Encoding.UTF8));
                // Parent links are restored across the whole tree; SyncAlphaToPrime asserts that
                // Parent is set on folders that are new on Alpha.
                SetFolderParents(folder);
            } catch (Exception ) {
                folder = new SyncFolder();
            }

            cb(folder);
        }

        /// <summary>
        /// Depth-first: each child gets its parent, and then its own children are handled.
        /// </summary>
        void SetFolderParents(SyncFolder f)
        {
            foreach (SyncFolder f2 in f.Folders) {
                f2.Parent = f;
                SetFolderParents(f2);
            }
        }

        /// <summary>
        /// A local path is read synchronously and the callback runs before GetFolder returns. A
        /// remote path is listed recursively by an ActionGetFolder request, and the callback runs
        /// from that action's completion.
        /// </summary>
        void GetFolder(string path, SyncFolder folder, SyncOnGetFolder cb, bool isPrime)
        {
            var mp = new MyDrivePath(path);
            if (mp.IsLocal()) {
                GetLocalFolder(path, mp.GetLocalName(localAccount), folder, isPrime);
                cb(folder);
            } else {
                remoteMachineName = mp.DeviceUpper;
                if (isPrime) {
                    // For a remote side the root path is recorded before the request, so it is set
                    // even when the listing fails; the side's Exists flag is then decided by
                    // ListFolderResult.
                    folder.PrimePath = path;
                } else {
                    folder.AlphaPath = path;
                }

                var action = new ActionGetFolder();
                action.Folder = path;
                action.Recursive = true;
                action.Go((Action a) => {
                    // A failed listing leaves action.Root as whatever the action holds. If that is
                    // null, ListFolderResult marks the side as missing and ProcessAfterGetFolder
                    // reports this stored result.
                    if (a.Result != "OK") listResult = a.Result;
                    ListFolderResult(folder, action.Root, isPrime);
                    cb(folder);
                });
            }
        }

        /// <summary>
        /// Merges a remote listing into the tree by walking it recursively. Entries are looked up
        /// by name, so Alpha and Prime data for the same name fill the two halves of one node. Only
        /// the Current size and timestamp are set here; the Previous values come from the cache.
        /// </summary>
        void ListFolderResult(SyncFolder sf, JListFolder jf, bool isPrime)
        {
            Node.Log("ListFolderResult: " + Json.Stringify(jf), "ListFolderResult");
            if (jf == null) {
                // A null listing node means the folder is absent on this side.
                if (isPrime) sf.PrimeExists = false; else sf.AlphaExists = false;
            } else {
                if (isPrime) sf.PrimeExists = true; else sf.AlphaExists = true;

                sf.Name = jf.name;

                if (jf.folders != null) {
                    foreach (var f in jf.folders)
                    {
                        ListFolderResult(sf.GetFolder(f.name), f, isPrime);
                    }
                }

                if (jf.items != null) {
                    foreach (var f in jf.items)
                    {
                        var f2 = sf.GetFileByName(f.name);
                        var isp = isPrime ? f2.Prime : f2.Alpha;
                        isp.CurrentSize = f.size;
                        isp.CurrentLastModified = f.modified;

                        // Files with " (conflict" in the name are conflict copies. They are
                        // flagged so that SyncFiles skips them and DeleteConflicts can find them.
                        if (f.name.Contains(" (conflict")) f2.DontPersist = true;
                    }
                }
            }
        }

        /// <summary>
        /// Fills one side of the tree from the local file system and recurses into subfolders.
        /// Drive paths are built with "/" and local paths with Path.Combine. A folder that cannot
        /// be read returns before it is marked as existing, so that side counts as absent for it.
        /// </summary>
        void GetLocalFolder(string drivePath, string localPath, SyncFolder folder, bool isPrime)
        {
            DirectoryInfo[] arrFolders = null;
            FileInfo[] arrFiles = null;
            var di = new DirectoryInfo(localPath);
            try
            {
                arrFolders = di.GetDirectories();
                // Only this level is read; deeper levels come from the recursive calls below.
                arrFiles = di.GetFiles("*", System.IO.SearchOption.TopDirectoryOnly);
            }
            catch (UnauthorizedAccessException )
            {
                // Folders the account may not read are skipped without logging.
                return;
            }
            catch (DirectoryNotFoundException )
            {
                Node.Log("Could not find folder '" + localPath + "'", "GetLocalFolder");
                return;
            }
            catch (IOException e)
            {
                Node.Log("IOException: '" + localPath + "'" + e.ToString(), "GetLocalFolder");
                return;
            }
            catch (Exception e)
            {
                Node.Log(e.ToString(), "GetLocalFolder");
                return;
            }

            if (!isPrime) {
                folder.AlphaPath = drivePath;
                folder.AlphaExists = true;
            } else {
                folder.PrimePath = drivePath;
                folder.PrimeExists = true;
            }

            // The local folder's last path segment becomes the node name.
            folder.Name = Path.GetFileName(localPath);

            if (arrFolders != null)
            {
                Array.Sort(arrFolders, new DirectoryInfoComparer());
                for (int i = 0; i <= arrFolders.GetUpperBound(0); i++)
                {
                    var subFolder = folder.GetFolder(arrFolders[i].Name);

                    GetLocalFolder(drivePath + "/" + arrFolders[i].Name, Path.Combine(localPath, arrFolders[i].Name), subFolder, isPrime);
                }
            }

            Node.Log("GetLocalFolder path=" + localPath, "GetLocalFolder");
            if (arrFiles != null)
            {
                Array.Sort(arrFiles, new FileInfoComparer());
                for (int i = 0; i <= arrFiles.GetUpperBound(0); i++)
                {
                    Node.Log("GetLocalFolder path=" + localPath + ", file=" + arrFiles[i].Name, "GetLocalFolder");
                    var f = folder.GetFileByName(arrFiles[i].Name);

                    var isp = isPrime ? f.Prime : f.Alpha;
                    isp.CurrentSize = arrFiles[i].Length;
                    // A non-null CurrentLastModified is what marks the file as present on this
                    // side (see SyncFileInfo.DoesExist).
                    isp.CurrentLastModified = Node.GetTimeStamp(arrFiles[i].LastWriteTime);

                    if (arrFiles[i].Name.Contains(" (conflict")) f.DontPersist = true;
                }
            }
        }

        /// <summary>
        /// Reached only from onCopyComplete, so the state is saved after the copier finishes; a run
        /// stopped by a missing root saves nothing. The cache folder is created when absent, and
        /// the pair's file is overwritten.
        /// </summary>
        void SaveFolder(SyncFolder folder)
        {
            string hashString = Node.HashFileName(opt.alphaFolder + "--" + opt.primeFolder);
            folder.Clean();
            App.CreateFolder(cacheFolder);
            File.WriteAllText(Path.Combine(cacheFolder, hashString), Json.Stringify(folder), Encoding.UTF8);
        }

        void ProcessAfterGetFolder(SyncFolder folder)
        {
            rootFolder = folder;
            // A missing root folder (or one on a device that is offline) is reported and nothing
            // is copied or deleted, since all its files would otherwise look deleted.
            if (!folder.AlphaExists || !folder.PrimeExists)
            {
                // When only Alpha exists, the Prime path is reported; otherwise, including when
                // both are missing, the Alpha path is reported.
                string missing = folder.AlphaExists ? opt.primeFolder : opt.alphaFolder;
                Errors = new List<SyncError>();
                // listResult is set only by remote listings, so a missing local folder is always
                // reported as errNotFound.
                if (listResult == "errOffline") AddError("errOffline", "'" + missing + "' is not online.");
                else AddError("errNotFound", "Folder '" + missing + "' does not exist.");
                _OnComplete();
                return;
            }
            // This single pause is held for the walk itself, so comparisons that finish during the
            // walk cannot start the copier early. For example, two comparisons started take paused
            // from 1 to 3; when both finish it is back to 1, and the Resume below takes it to 0
            // and starts the copier.
            paused = 1;

            SyncAlphaToPrime(new SyncState(folder));
            Resume();
        }

        /// <summary>
        /// Number of outstanding holds on starting the copier: one for the tree walk plus one for
        /// each running hash comparison.
        /// </summary>
        int paused = 0;
        void Pause()
        {
            paused++;
        }

        void Resume()
        {
            // Only the call that releases the last hold goes on to start the copier.
            if (--paused > 0) return;

            Assert.AreEqual(0, paused);

            Errors = new List<SyncError>();
            // Handlers are registered before Start so no error or completion is missed.
            copier.OnError(new CopierErrorCallback(onCopyError));
            copier.OnComplete(new GCallbackNoArgs(onCopyComplete));
            copier.Start();
        }

        void AddError(string code, string text)
        {
            SyncError e = new SyncError();
            e.Code = code;
            e.Text = text;
            Errors.Add(e);
        }

        void onCopyError(CopierError e)
        {
            AddError(e.ErrorCode, e.ErrorText);
        }

        /// <summary>
        /// The tree, including baselines updated during the walk, is saved before the caller is
        /// told the run is complete.
        /// </summary>
        void onCopyComplete()
        {
            SaveFolder(rootFolder);
            _OnComplete();
        }


        string LocalMachineName
        {
            get {
                return App.DeviceName;
            }
        }

        string RemoteMachineName
        {
            get {
                // Falls back to this device's name when no side is remote; it is used in conflict
                // copy names.
                return remoteMachineName ?? LocalMachineName;
            }
        }

        /// <summary>
        /// Removes earlier conflict copies of this file before new ones are made: in the Alpha
        /// folder those named after the remote machine, in the Prime folder those named after this
        /// machine.
        /// </summary>
        void DeleteRemoteConflicts(SyncFolder folder, SyncFile file)
        {
            DeleteConflicts(folder, folder.AlphaPath, file, RemoteMachineName);
            DeleteConflicts(folder, folder.PrimePath, file, LocalMachineName);
        }
        void DeleteConflicts(SyncFolder folder, string path, SyncFile file, string machineName)
        {
            if (folder.Files == null) return;

            string name_of_file = Path.GetFileNameWithoutExtension(file.Name);
            string ext = Path.GetExtension(file.Name);
            // For file "report.txt" on machine "LAPTOP", the names matched are "report (conflict -
            // deleted on laptop).txt", "report (conflict - modified on laptop, deleted
            // locally).txt" and "report (conflict - modified on laptop).txt".
            string s1 = name_of_file + " (conflict - deleted on " + machineName.ToLower() + ")" + ext;
            string s2 = name_of_file + " (conflict - modified on " + machineName.ToLower() + ", deleted locally)" + ext;
            string s3 = name_of_file + " (conflict - modified on " + machineName.ToLower() + ")" + ext;

            foreach (var f in folder.Files)
            {
                // Only entries flagged as conflict copies are checked; the deletes are queued on
                // the copier, not run now.
                if (f.DontPersist) {
                    if (f.Name == s1)      copier.Delete(MyDrivePath.Combine(path, s1));
                    else if (f.Name == s2) copier.Delete(MyDrivePath.Combine(path, s2));
                    else if (f.Name == s3) copier.Delete(MyDrivePath.Combine(path, s3));
                }
            }
        }

        /// <summary>
        /// Maps the Alpha folder's drive path to a local file-system path for the given file name.
        /// </summary>
        string CombineLocal(SyncFolder folder, string file)
        {
            var amp = new MyDrivePath(folder.AlphaPath);
            return Path.Combine(amp.GetLocalName(localAccount), file);
        }

        /// <summary>
        /// Copies under the same name unless a conflict text is given, passing Alpha's current
        /// timestamp to the copier; CopyToAlpha mirrors this in the other direction.
        /// </summary>
        void CopyToPrime(SyncFolder folder, SyncFile file, string conflict = null)
        {
            Copy(folder.AlphaPath, file.Name, folder.PrimePath, conflict, file.Alpha.CurrentLastModified);
        }

        void CopyToAlpha(SyncFolder folder, SyncFile file, string conflict = null)
        {
            Copy(folder.PrimePath, file.Name, folder.AlphaPath, conflict, file.Prime.CurrentLastModified);
        }

        /// <summary>
        /// The target name is chosen by conflict: null keeps the file name, "" adds " (conflict)",
        /// and any other text adds " (conflict - text)". For example, "a.doc" with "modified on
        /// laptop" becomes "a (conflict - modified on laptop).doc".
        /// </summary>
        void Copy(string fromFolder, string file, string toFolder, string conflict, string modified)
        {
            // modified comes from the source side's current timestamp, so the source must
            // currently exist.
            Assert.IsNotNull(modified);
            var fromPath = MyDrivePath.Combine(fromFolder, file);
            string toPath;
            string name_of_file = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file);

            if (conflict != null)
            {
                if( conflict == "") conflict = " (conflict)"; else conflict = " (conflict - " + conflict + ")";

                toPath = MyDrivePath.Combine(toFolder, name_of_file + conflict + ext);
            } else {
                toPath = MyDrivePath.Combine(toFolder, file);
            }
            copier.Copy(fromPath, toPath, true, modified);
        }


        /// <summary>
        /// Walks the tree depth-first in a single pass that handles both directions as allowed by
        /// opt. It creates new folders first, then recurses into each subfolder, then applies
        /// folder deletions, and finally syncs this folder's files.
        /// </summary>
        void SyncAlphaToPrime(SyncState state)
        {
            string timestamps = "SyncAlphaToPrime\r\nlocal=" + Json.Stringify(state.Folder);
            Node.Log(timestamps, "SyncAlphaToPrime");
            Assert.IsNotNull(state.Folder);
            var folder = state.Folder;

            if (folder.Folders != null)
            {
                foreach (var subFolder in folder.Folders)
                {
                    bool skip = false;
                    // The folder exists on Prime now but did not before; this branch is checked
                    // first, so a folder new on both sides is handled here.
                    if (!subFolder.PrimeExisted && subFolder.PrimeExists)
                    {
                        Node.Log("new folder '" + subFolder.Name + "' created on Prime", "SyncAlphaToPrime");
                        Tracking.Hit("new folder created on Prime - create on Alpha");
                        if (opt.copyNewPrimeToAlpha){
                            copier.CreateFolder(subFolder.AlphaPath);
                        } else {
                            // When the new folder is not to be copied and Alpha lacks it, its
                            // contents are not synced either.
                            skip = !subFolder.AlphaExists;
                        }
                    }
                    else if (!subFolder.AlphaExisted && subFolder.AlphaExists)
                    {
                        Node.Log("new folder '" + subFolder.Name + "' created on Alpha", "SyncAlphaToPrime");
                        // The folder is new on Alpha and still absent on Prime; without
                        // copyNewAlphaToPrime, its contents are not synced.
                        if (!subFolder.PrimeExists)
                        {
                            if (opt.copyNewAlphaToPrime) {
                                Tracking.Hit("new folder created on Alpha - create on Prime");
                                Assert.IsNotNull(subFolder.Parent);
                                copier.CreateFolder(subFolder.PrimePath);
                                // The creation is only queued, so Prime is marked present in the
                                // tree right away; the deletion check below and the saved state
                                // then treat it as existing.
                                subFolder.PrimeExists = true;
                            } else {
                                skip = true;
                            }
                        }
                    }

                    // Children are synced before this folder's deletion check.
                    if (!skip) {
                        SyncAlphaToPrime(new SyncState(subFolder));
                    }

                    // A folder deleted on Prime is removed from Alpha only when the Alpha folder
                    // has no subfolders and no files; otherwise it stays.
                    if (subFolder.PrimeExisted && !subFolder.PrimeExists)
                    {
                        if (opt.copyDeletePrimeToAlpha)
                        {
                            if (subFolder.AlphaExists)
                            {
                                Node.Log("folder '" + subFolder.Name + "' was deleted on Prime", "SyncAlphaToPrime");
                                Tracking.Hit("folder was deleted on Prime");
                                if (subFolder.AlphaFolderCount == 0 && subFolder.AlphaFileCount == 0)
                                {
                                    Tracking.Hit("remove Alpha folder");
                                    copier.DeleteFolder(subFolder.AlphaPath);
                                    subFolder.AlphaExists = false;
                                } else {
                                    Tracking.Hit("Alpha folder is not empty - can't delete (AlphaFolderCount=" + subFolder.AlphaFolderCount + ", AlphaFileCount=" + subFolder.AlphaFileCount + ")");
                                }
                            }
                        }
                    }
                    else if (subFolder.AlphaExisted && !subFolder.AlphaExists)
                    {
                        // Same rule the other way: a folder deleted on Alpha is removed from Prime
                        // only when Prime's copy is empty, and nothing is done when Prime lacks it
                        // too.
                        if (opt.copyDeleteAlphaToPrime)
                        {
                            if (!subFolder.PrimeExists) {
                            } else {
                                if (subFolder.PrimeFolderCount == 0 && subFolder.PrimeFileCount == 0)
                                {
                                    Tracking.Hit("remove Prime folder");
                                    copier.DeleteFolder(subFolder.PrimePath);
                                    subFolder.PrimeExists = false;
                                } else {
                                    Tracking.Hit("Prime folder is not empty - can't delete");
                                }
                            }
                        }
                    }
                }
            }

            // The files are handled after all subfolders.
            SyncFiles(folder);
        }

        /// <summary>
        /// Reports "same", "different" or a failed action's result through cb. Differing sizes give
        /// "different" at once without hashing. Otherwise both sides are hashed by two separate
        /// actions, and the second successful result compares the two hashes.
        /// </summary>
        void CompareFile(SyncFolder folder, SyncFile file, CompareFileCallback cb)
        {
            // first do a simple comparison of the size
            if( file.Alpha.CurrentSize != file.Prime.CurrentSize)
            {
                cb("different");
            }
            else
            {
                Node.Log("CompareFile " + file.Name + " at " + Environment.StackTrace, "CompareFile");
                string hash1 = null;
                string hash2 = null;
                bool failed = false;
                var ahf = new ActionHashFile();
                ahf.AsUser = localAccount;
                ahf.File = folder.AlphaPath + "/" + file.Name;
                ahf.Go((Action a) => {
                    Node.Log("1Hashing " + ((ActionHashFile)a).File + " returned " + a.Result, "CompareFile");
                    // On failure both hashes are cleared, so the other callback never compares;
                    // the failed flag makes only the first failure reach cb.
                    if (a.Result != "OK") { hash1 = hash2 = null; if (!failed) { failed = true; cb(a.Result); } return; }
                    hash1 = ((ActionHashFile)a).Message;
                    // Only the second hash to arrive calls cb.
                    if (hash2 != null) {
                        if (hash1 == hash2) cb("same"); else cb("different");
                    }
                });
                ahf = new ActionHashFile();
                ahf.AsUser = localAccount;
                ahf.File = folder.PrimePath + "/" + file.Name;
                ahf.Go((Action a) => {
                    Node.Log("2Hashing " + ((ActionHashFile)a).File + " returned " + a.Result, "CompareFile");
                    if (a.Result != "OK") { hash1 = hash2 = null; if (!failed) { failed = true; cb(a.Result); } return; }
                    hash2 = ((ActionHashFile)a).Message;
                    if (hash1 != null) {
                        if (hash1 == hash2) cb("same"); else cb("different");
                    }
                });
            }
        }

        /// <summary>
        /// Compares a file found on both sides with no remembered state; equal contents become the
        /// baseline, different ones get conflict copies.
        /// </summary>
        void CompareNewOnBoth(SyncFolder folder, SyncFile file)
        {
            // This hold is released in the callback for every result, errors included, so the
            // copier waits for the comparison.
            Pause();
            CompareFile(folder, file, (string result) => {
                // Same content: Alpha's current values become the previous and current values on
                // both sides, so neither side looks changed next run.
                if (result == "same")
                {
                    file.Alpha.SetPreviousFrom(file.Alpha);
                    file.Prime.SetCurrentFrom(file.Alpha);
                    file.Prime.SetPreviousFrom(file.Alpha);
                } else if (result == "different")
                {
                    // Different content: each side gets a conflict copy of the other side's
                    // version, named after the machine it came from, and both originals stay in
                    // place.
                    DeleteRemoteConflicts(folder, file);
                    CopyToAlpha(folder, file, "modified on " + RemoteMachineName.ToLower());
                    CopyToPrime(folder, file, "modified on " + LocalMachineName.ToLower());
                }
                Resume();
            });
        }

        /// <summary>
        /// Decides each file's action from four flags: whether it existed on each side at the last
        /// run (Previous timestamp set) and whether it exists now (Current timestamp set). When
        /// Alpha exists now, the Prime flags choose the case; otherwise Alpha deleted and
        /// Prime-only files are handled.
        /// </summary>
        void SyncFiles(SyncFolder folder)
        {
            foreach (var file in folder.Files)
            {
                // Conflict copies and entries already marked deleted take no part in syncing.
                if (file.DontPersist) continue;

                if (file.Alpha.DoesExist)
                {
                    if (file.Prime.DidNotExist && file.Prime.DoesNotExist)
                    {
                        // wasn't on Prime and still isn't
                        if (opt.copyNewAlphaToPrime)
                        {
                            Tracking.Hit("wasn't on Prime and still isn't");
                            Node.Log(file.Name + " wasn't on Prime and still isn't", "SyncFiles");
                            // The baseline is set before the copy is queued, so the saved state
                            // assumes the copy succeeds.
                            file.Alpha.SetPreviousFrom(file.Alpha);
                            file.Prime.SetCurrentFrom(file.Alpha);
                            file.Prime.SetPreviousFrom(file.Alpha);
                            CopyToPrime(folder, file);
                        }
                    }
                    else if (file.Prime.DidExist && file.Prime.DoesNotExist)
                    {
                        DeleteRemoteConflicts(folder, file);

                        // was on Prime but no longer is
                        if (file.Alpha.HasChanged != 0)
                        {
                            if (opt.copyModifiedAlphaToPrime)
                            {
                                if (opt.copyDeletePrimeToAlpha)
                                {
                                    Tracking.Hit("was on Prime but no longer is");

                                    DeleteRemoteConflicts(folder, file);

                                    Node.Log("folder.AlphaPath=" + folder.AlphaPath, "SyncFiles");
                                    Node.Log("f.Name=" + file.Name, "SyncFiles");
                                    var amp = new MyDrivePath(folder.AlphaPath);
                                    string path = Path.Combine(amp.GetLocalName(localAccount), Path.GetFileNameWithoutExtension(file.Name) + " (conflict - deleted on " + RemoteMachineName.ToLower() + ")" + Path.GetExtension(file.Name));
                                    copier.CreateFile(path);
                                    CopyToPrime(folder, file, "modified on " + LocalMachineName.ToLower() + ", deleted locally");
                                }
                                else if(opt.copyNewAlphaToPrime)
                                {
                                    CopyToPrime(folder, file);
                                    file.Prime.SetCurrentFrom(file.Alpha);
                                    file.Prime.SetPreviousFrom(file.Alpha);
                                }
                            }
                        }
                        else
                        {
                            // Alpha is unchanged, so the Prime deletion is carried over to Alpha
                            // when allowed; otherwise the file is restored on Prime when
                            // copyNewAlphaToPrime is set.
                            if (opt.copyDeletePrimeToAlpha)
                            {
                                Tracking.Hit("deleted on Prime - delete the Alpha copy since it hasn't changed");
                                DeleteRemoteConflicts(folder, file);
                                file.Delete();
                                // The current timestamp is cleared so the tree shows Alpha as
                                // absent before the delete is queued.
                                file.Alpha.DoesNotExist = true;
                                copier.Delete(MyDrivePath.Combine(folder.AlphaPath, file.Name));
                            }
                            else if (opt.copyNewAlphaToPrime)
                            {
                                CopyToPrime(folder, file);
                                file.Prime.SetCurrentFrom(file.Alpha);
                                file.Prime.SetPreviousFrom(file.Alpha);
                            }
                        }
                    }
                    else if (file.Prime.DidNotExist && file.Prime.DoesExist)
                    {
                        // wasn't on Prime but now is
                        if (file.Alpha.HasChanged != 0)
                        {
                            Tracking.Hit("wasn't on Prime but now is");
                            CompareNewOnBoth(folder, file);
                        } else {
                            // hasn't changed
                            Tracking.Hit("wasn't on Prime but now is");
                            CompareNewOnBoth(folder, file);
                        }
                    }
                    else if (file.Prime.DidExist && file.Prime.DoesExist)
                    {
                        // is on Prime
                        // hasn't been deleted here

                        if (file.Alpha.HasChanged != 0)
                        {
                            // modified here

                            if (opt.copyModifiedAlphaToPrime)
                            {
                                // Prime is unchanged since the last run, so Alpha's version simply
                                // replaces it.
                                if (file.Prime.HasChanged == 0)
                                {
                                    // It's on the Prime but unchanged - copy our version over
                                    Tracking.Hit("It's on the Prime but unchanged - copy our version over");
                                    CopyToPrime(folder, file);
                                    file.Alpha.SetPreviousFrom(file.Alpha);
                                    file.Prime.SetCurrentFrom(file.Alpha);
                                    file.Prime.SetPreviousFrom(file.Alpha);

                                }
                                else
                                {
                                    // Both sides changed: this hold is released on every result.
                                    // An error result changes nothing, so the baselines stay as
                                    // they were.
                                    Pause();
                                    // It's on the Prime and has changed.
                                    CompareFile(folder, file, (string result) => {
                                        if (result == "same")
                                        {
                                            Tracking.Hit("Prime file content is the same as the Alpha version");
                                            // Updte the modified time and the updated
                                            file.Alpha.SetPreviousFrom(file.Alpha);
                                            file.Prime.SetCurrentFrom(file.Alpha);
                                            file.Prime.SetPreviousFrom(file.Alpha);
                                            Resume();
                                        } else if (result == "different")
                                        {
                                            // It's on the Prime and has changed.
                                            Tracking.Hit("Prime file changed");
                                            DeleteRemoteConflicts(folder, file);
                                            CopyToAlpha(folder, file, "modified on " + RemoteMachineName.ToLower());
                                            CopyToPrime(folder, file, "modified on " + LocalMachineName.ToLower());
                                            Resume();
                                        } else {
                                            Resume();
                                        }
                                    });
                                }
                            }
                        }
                        else
                        {
                            // it hasn't been modified

                            if (opt.copyModifiedPrimeToAlpha)
                            {
                                // Only Prime changed, so it is copied to Alpha, and Prime's
                                // current values become the baseline on both sides.
                                if (file.Prime.HasChanged != 0)
                                {
                                    Node.Log("Alpha has not changed", "SyncFiles");
                                    CopyToAlpha(folder, file);
                                    file.Prime.SetPreviousFrom(file.Prime);
                                    file.Alpha.SetCurrentFrom(file.Prime);
                                    file.Alpha.SetPreviousFrom(file.Prime);
                                }
                            }
                            else
                            {
                                // wasn't modified
                                if (file.Prime.HasChanged != 0)
                                {
                                    if( opt.copyModifiedAlphaToPrime)
                                    {
                                        CopyToPrime(folder, file);

                                        file.Prime.SetCurrentFrom(file.Alpha);
                                        file.Prime.SetPreviousFrom(file.Alpha);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Each Did/DidNot and Does/DoesNot pair is complementary, so the four
                        // branches above cover every case.
                        Assert.Fail();
                    }
                }
                else
                {
                    // Alpha had the file at the last run and no longer does.
                    if (file.Alpha.IsDeleted && opt.copyDeleteAlphaToPrime)
                    {
                        Node.Log("file '" + file.Name + "' has been deleted'", "SyncFiles");

                        // Chosen action: 0 when the entry was simply dropped, 1 to delete the
                        // Prime copy, 2 to keep it.
                        int action = 0; // 0=unknown, 1=delete, 2=abort

                        if (file.Prime.DoesNotExist)
                        {
                            Tracking.Hit();
                            file.Delete();
                        } else {
                            Tracking.Hit("deleted on Alpha - it still exists on Prime");

                            // A file that is new on Prime is kept even though Alpha deleted its
                            // copy.
                            if (file.Prime.DidNotExist)
                            {
                                action = 2;
                                Tracking.Hit();
                            }
                            else if (file.Prime.HasChanged != 0 && opt.copyModifiedPrimeToAlpha)
                            {
                                action = 2;
                                Tracking.Hit("collision - file has been changed on Prime");
                                DeleteRemoteConflicts(folder, file);
                                Copy(folder.PrimePath, file.Name, folder.AlphaPath, "modified on " + RemoteMachineName.ToLower() + ", deleted on Alpha", file.Prime.CurrentLastModified);
                            } else {
                                // Also reached when Prime changed but copyModifiedPrimeToAlpha is
                                // off.
                                action = 1;
                                Tracking.Hit("file exists on Prime but is unchanged - delete it");
                                file.Delete();
                            }
                        }

                        if (action == 1)
                        {
                            Tracking.Hit();
                            var path = MyDrivePath.Combine(folder.PrimePath, file.Name);
                            Node.Log("Deleting Prime " + path, "SyncFiles");
                            // Prime is marked absent in the tree before the delete is queued.
                            file.Prime.DoesNotExist = true;
                            copier.Delete(path);
                        } else if (action == 2)
                        {
                            Tracking.Hit();
                            // can't delete because the prime copy has been modified
                        }
                    }
                    else if (file.Prime.DoesExist)
                    {
                        // file only exists on Prime
                        if (opt.copyNewPrimeToAlpha) {
                            Node.Log("new file on Prime", "SyncFiles");
                            CopyToAlpha(folder, file);
                            file.Prime.SetPreviousFrom(file.Prime);
                            file.Alpha.SetCurrentFrom(file.Prime);
                            file.Alpha.SetPreviousFrom(file.Prime);
                        }
                    }
                    else
                    {
                        Node.Log("f.Name=" + file.Name, "SyncFiles");
                        Node.Log("f.Alpha.DidExist=" + file.Alpha.DidExist, "SyncFiles");
                        Node.Log("f.Alpha.DoesExist=" + file.Alpha.DoesExist, "SyncFiles");
                        Node.Log("f.Prime.DidExist=" + file.Prime.DidExist, "SyncFiles");
                        Node.Log("f.Prime.DoesExist=" + file.Prime.DoesExist, "SyncFiles");
                        // Neither side has the file now, and the entry is asserted never to have
                        // existed on either side.
                        Assert.AreEqual(false, file.Alpha.DidExist);
                        Assert.AreEqual(false, file.Alpha.DoesExist);
                        Assert.AreEqual(false, file.Prime.DidExist);
                        Assert.AreEqual(false, file.Prime.DoesExist);
                    }
                }
            }
        }

        /// <summary>
        /// A null parent gives null instead of calling FindFolder on it.
        /// </summary>
        SyncFolder FindFolder(SyncFolder parent, string name)
        {
            if (parent == null) return null;
            return parent.FindFolder(name);
        }
    }
}
