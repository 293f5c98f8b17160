/*
 * Implements the Dokan file-system callbacks for a drive whose contents live behind PriviTro API
 * channels, answering most metadata and listing calls from the shared FileInfoCache and sending
 * changes as JSON commands. Each public callback brackets its work with NotIdle/Idle, and usually
 * with LockFileHandle/UnlockFileHandle, then calls a private underscore method that holds the
 * logic. Remote calls share one pattern: get a channel, register an OnInput reply handler, Execute
 * the command, block on a Waiter until the handler releases it, then give the channel back. Cache
 * entries move through New, Getting, Fresh, Stale, Refreshing and Invalid; readers use the current
 * data, refresh it in the background, fetch it and wait, or block while another thread fetches. A
 * one-second timer clears the process-name list and, once no callback has run for a second, evicts
 * old cache entries. The #define here keeps every call to the [Conditional("EnableLogging")]
 * methods in this file compiled in.
 */
#define EnableLogging

using DokanNet;
using NodeNet;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using FileAccess = DokanNet.FileAccess;
using PriviTro;

namespace DokanNetMirror
{
    /// <summary>
    /// Dokan callback implementation; its caches, counters and handle list are static, so they are
    /// shared by every instance and every Dokan thread.
    /// </summary>
    public class Mirror : DokanNet.IDokanOperations
    {
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        public static bool TrackReads = false;
        public static bool EnableQuickReadOpen = true;
        /// <summary>
        /// Shared metadata cache, keyed by the path returned from App.FixFileName; it is replaced
        /// each time a Mirror is constructed.
        /// </summary>
        public static FileInfoCache Cache = null;
        /// <summary>
        /// Shared cache of file contents used by ReadFile and WriteFile; MoveFile and SetEndOfFile
        /// drop or trim its entries when the remote file changes.
        /// </summary>
        public static ReadCache ReadCache = null;
        /// <summary>
        /// Access bits that involve file contents rather than metadata only.
        /// </summary>
        private const FileAccess DataAccess = FileAccess.ReadData | FileAccess.WriteData | FileAccess.AppendData | FileAccess.Execute | FileAccess.GenericExecute | FileAccess.GenericWrite | FileAccess.GenericRead;
        /// <summary>
        /// Access bits that can change or remove a file; _CreateFile tests this same set inline to
        /// decide whether an open is read-only.
        /// </summary>
        public const FileAccess DataWriteAccess = FileAccess.WriteData | FileAccess.AppendData | FileAccess.Delete | FileAccess.GenericWrite;
        /// <summary>
        /// Guards nNotIdle, IdleAtTick and the swap of the processes list.
        /// </summary>
        private static object idleLock;
        /// <summary>
        /// Process ids already mapped to lower-case names; the idle timer replaces it with a new
        /// empty list whenever it holds anything.
        /// </summary>
        private static List<ProcessInfo> processes = null;
        /// <summary>
        /// Number of callbacks now in progress; NotIdle raises it and Idle lowers it, so every
        /// NotIdle needs exactly one matching Idle on every exit path.
        /// </summary>
        private static int nNotIdle = 0;
        /// <summary>
        /// Tick at which nNotIdle last fell to zero; the idle sweep waits one second past it before
        /// clearing old cache entries.
        /// </summary>
        public static long IdleAtTick = 0;
        /// <summary>
        /// Lock object shared by the open-handle list and the EnterFunc/ExitFunc tracking.
        /// </summary>
        private static object funcer = null;
        /// <summary>
        /// Depth of logged functions now running; GetRunningCount reports it.
        /// </summary>
        private static int inFunc = 0;
        /// <summary>
        /// Net count of opens minus cleanups recorded through AddHandle.
        /// </summary>
        public static int OpenHandles = 0;

        /// <summary>
        /// Sends a command on a channel, but first logs the channel ids, the command and a stack
        /// trace and asserts if the channel is no longer open, so a send on a dead channel shows
        /// where it came from.
        /// </summary>
        public static void Execute(PriviTro.ApiChannel ch, string cmd, object args = null)
        {
            if (!ch.IsOpen)
            {
                App.AlwaysLog("Execute on channel " + ch.uniq + "/" + ch.ChannelID + ", IsOpen=" + ch.IsOpen + ": " + cmd);
                App.AlwaysLog(Environment.StackTrace);
                Assert.AreEqual(true, ch.IsOpen);
            }

            ch.Execute(cmd, args);
        }

        /// <summary>
        /// One MiB; not used by the code shown in this class.
        /// </summary>
        public static int WriteBufferSize = 1 * 1024 * 1024;
        /// <summary>
        /// Number of FileContext objects now attached to an IDokanFileInfo; raised where
        /// _CreateFile sets info.Context and lowered in CloseFile or when an open ends in
        /// ObjectNameNotFound.
        /// </summary>
        private static int nFileContext = 0;
        /// <summary>
        /// Comma-separated stack of function names written by EnterFunc and removed by ExitFunc,
        /// shown in every Log(info, ...) line.
        /// </summary>
        private static string inFuncs = "";

        /// <summary>
        /// Creates the shared caches and locks, replacing any from an earlier instance, and starts
        /// the one-second idle timer that OnIdleTimeout keeps re-arming.
        /// </summary>
        public Mirror()
        {
            idleLock = new object();
            Cache = new FileInfoCache();
            ReadCache = new ReadCache();
            
            funcer = new object();
            processes = new List<ProcessInfo>();
            
            App.Log("Mirror ctor");
            
            
            Node.SetTimeout(1000, OnIdleTimeout);
        }

        /// <summary>
        /// Upper-cased file names of open handles, one entry per open; duplicates are allowed and
        /// removal takes the first match.
        /// </summary>
        public static List<string> handles = new List<string>();

        /// <summary>
        /// Finds the cached name for the calling process id and, on a miss, looks it up with
        /// Process.GetProcessById and stores it in lower case. The list reference is copied first,
        /// so the lock and the search stay on the same list even if the idle timer swaps in a new
        /// one meanwhile.
        /// </summary>
        private static string GetProcessName(IDokanFileInfo info)
        {
            List<ProcessInfo> procs = processes;
            int pid = info.ProcessId;
            lock (procs)
            {
                for (int n=0; n < procs.Count; n++)
                {
                    ProcessInfo proc = procs[n];
                    if (proc.ProcessId == pid)
                        return proc.Name;
                }
                ProcessInfo procInfo = new ProcessInfo();
                procInfo.ProcessId = pid;
                Process p = Process.GetProcessById(info.ProcessId);
                procInfo.Name = p.ProcessName.ToLower();
                procs.Add(procInfo);
                return procInfo.Name;
            }
        }

        /// <summary>
        /// Timer callback; moves the idle work to a background thread.
        /// </summary>
        private void OnIdleTimeout()
        {
            Node.OnBackgroundThread(OnIdleTimeoutOnBackgroundThread);
        }
        /// <summary>
        /// Writes a stack trace and a dump of the metadata cache to the log, flushes it, then ends
        /// the process through Node.Terminate.
        /// </summary>
        private static void DumpAndCrash()
        {
            App.Log("Dumping at " + Environment.StackTrace);
            Cache.Dump();
            App.FlushLog();
            Node.Terminate();
        }
        /// <summary>
        /// Runs once a second. While any callback is active it only re-arms the timer. Otherwise it
        /// takes idleLock, empties the process-name list and re-arms, then calls Cache.ClearOld
        /// only if the count is still zero and at least 1000 ms have passed since it last reached
        /// zero. For example, with IdleAtTick at t and the check at t + 600 ms, the sum is still
        /// above TickCount, so nothing is cleared until a later pass.
        /// </summary>
        private void OnIdleTimeoutOnBackgroundThread()
        {
            if (nNotIdle != 0)
            {
                Node.SetTimeout(1000, OnIdleTimeout);
                return;
            }
            lock (idleLock)
            {
                if (processes.Count > 0)
                    processes = new List<ProcessInfo>();
                Node.SetTimeout(1000, OnIdleTimeout);
                // Rechecked under the lock because a callback may have started after the unlocked
                // check above.
                if (nNotIdle != 0)
                    return;
                if (IdleAtTick + Node.MsToTicks(1000) > Node.TickCount)
                    return;
                Cache.ClearOld();
            }
        }

        /// <summary>
        /// Used inside reply handlers and folder refreshes, which must run while some callback
        /// holds the busy count. If the count is zero it logs, asserts and then dumps the cache and
        /// terminates.
        /// </summary>
        public static void AssertNotIdle()
        {
            if (nNotIdle == 0)
            {
                Log("AssertNotIdle - shouldn't have been idle but we are");
                Assert.AreNotEqual(0, nNotIdle);
                DumpAndCrash();
            }
        }

        /// <summary>
        /// Ends one busy period; when the last one ends it stamps IdleAtTick, which starts the
        /// one-second wait before the sweep may evict.
        /// </summary>
        public static void Idle()
        {
            lock (idleLock)
            {
                nNotIdle--;
                if (nNotIdle == 0)
                    IdleAtTick = Node.TickCount;
            }
        }

        public static void NotIdle()
        {
            lock (idleLock)
            {
                nNotIdle++;
            }
        }

        /// <summary>
        /// Locks the handle's FileContext for the length of a callback; does nothing when Context
        /// is not a FileContext, as with opens that succeed without creating one.
        /// </summary>
        private void LockFileHandle(IDokanFileInfo info)
        {
            FileContext fc = info.Context as FileContext;
            if (fc != null)
                fc.Lock();
        }

        private void UnlockFileHandle(IDokanFileInfo info)
        {
            FileContext fc = info.Context as FileContext;
            if (fc != null)
                fc.Unlock();
        }

        /// <summary>
        /// Records an open (n = 1) or a cleanup (n = -1) under funcer. The name is upper-cased, so
        /// a handle opened as "a.txt" matches a cleanup of "A.TXT". A cleanup with no matching name
        /// logs the whole list and fails an assertion; OpenHandles is still changed by n in that
        /// case.
        /// </summary>
        private void AddHandle(int n, string fileName)
        {
            lock (funcer)
            {
                OpenHandles += n;
                fileName = fileName.ToUpper();
                if (n == 1)
                {
                    handles.Add(fileName);
                }
                else if (n == -1)
                {
                    int nn = handles.IndexOf(fileName);
                    if (nn == -1)
                    {
                        Log("  cannot find file handle for " + fileName);
                        foreach (string h in handles)
                        {
                            Log("  > " + h);
                        }
                        Assert.Fail();
                    }
                    else
                    {
                        handles.RemoveAt(nn);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the open-handle count, every recorded name and the FileContext count to the log.
        /// </summary>
        public void LogHandles()
        {
            Log("Current OpenHandles(" + OpenHandles + "):");
            foreach (string h in handles)
            {
                Log("  > " + h);
            }
            Log("nFileContext=" + nFileContext);
        }

        /// <summary>
        /// Pushes a function name onto inFuncs; ExitFunc must later be called with the same name.
        /// </summary>
        [Conditional("EnableLogging")]
        public static void EnterFunc(string func)
        {
            lock (funcer)
            {
                inFunc++;
                inFuncs += "," + func;
            }
        }

        [Conditional("EnableLogging")]
        public static void ExitFunc(string func, string result = null)
        {
            lock (funcer)
            {
                inFunc--;
                int n = inFuncs.IndexOf("," + func);
                inFuncs = inFuncs.Substring(0, n) + inFuncs.Substring(n + func.Length + 1);
            }
            if (result != null)
                Log("<< " + func + " " + result);
            else
                Log("<< " + func);
        }

        /// <summary>
        /// Returns how many logged functions are running right now.
        /// </summary>
        public static int GetRunningCount()
        {
            lock (funcer)
            {
                return inFunc;
            }
        }

        /// <summary>
        /// Every callback routes caught exceptions here; it only logs them, and the caller chooses
        /// the status code to return.
        /// </summary>
        private void UnhandledException(Exception ex)
        {
            Log("UnhandledException:" + ex.ToString());
        }

        /// <summary>
        /// Adds context prefixes to a log line. With fc.ID 7 on channel uniq 3 and no tracked
        /// function, "BEGIN:ReadFile" becomes "[inFunc=0-][ch:3] [id=7] BEGIN:ReadFile". Any text
        /// containing "BEGIN:" also counts one request in App.Requests.
        /// </summary>
        [Conditional("EnableLogging")]
        public static void Log(IDokanFileInfo info, string t)
        {
            if (t.Contains("BEGIN:"))
                App.Requests++;
            if (info != null)
            {
                FileContext fc = info.Context as FileContext;
                if (fc != null)
                {
                    t = "[id=" + fc.ID + "] " + t;
                    if (fc._ch != null)
                    {
                        t = "[ch:" + fc._ch.uniq + "] " + t;
                    }
                }
                else
                {
                    t = "[fc=null] " + t;
                }
            }
            else
            {
                t = "[info=null] " + t;
            }


            t = "[inFunc=" + inFunc + "-" + inFuncs + "]" + t;
            Log(t);
        }

        [Conditional("EnableLogging")]
        public static void Log(string t)
        {
            App.Log("MIRROR: " + t);
        }

        /// <summary>
        /// This overload is empty, so calls to it log nothing.
        /// </summary>
        [Conditional("EnableLogging")]
        private void Trace(string method, string fileName, IDokanFileInfo info, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, NtStatus result)
        {
        }

        /// <summary>
        /// Logs the method, file name and result only; the extra parameters are not written.
        /// </summary>
        [Conditional("EnableLogging")]
        protected void Trace(string method, string fileName, IDokanFileInfo info, NtStatus result, params object[] parameters)
        {
          App.Log("TRACE: " + method + "('" + fileName + "') -> " + result);
        }

        /// <summary>
        /// Wraps _CreateFile with the busy count and timing stats: elapsed ticks go to
        /// nCreateFileOK or nCreateFileFailed depending on the result, and a zero-duration entry
        /// per access mask value counts how often each mask is requested.
        /// </summary>
        public NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
        {
            long startTick = Node.TickCount;
            NotIdle();
            NtStatus r = _CreateFile(fileName, access, share, mode, options, attributes, info);

            if (r == NtStatus.Success)
                App.AddStat("nCreateFileOK", Node.TickCount - startTick);
            else
                App.AddStat("nCreateFileFailed", Node.TickCount - startTick);
            FileContext fc = info.Context as FileContext;
            if (fc != null)
            {
                Log("CreateFile " + fileName + " returning " + r + " with fc=" + fc.ID);
            }
            
            App.AddStat("CreateFile", Node.TickCount - startTick);
            App.AddStat("CreateFileFor_" + access, 0);
            Idle();
            return r;
        }

        /// <summary>
        /// Counts CreateNew directory requests answered from a fresh cache entry without contacting
        /// the remote side.
        /// </summary>
        int nCreateAvoid = 0;
        /// <summary>
        /// Opens or creates a path. Cheap cases are answered from the cache without a remote open;
        /// otherwise a FileContext is built and BlockingOpen decides the result. Each return that
        /// reports success records the raw fileName with AddHandle, which _Cleanup later removes
        /// under that same raw name.
        /// </summary>
        private NtStatus _CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
        {
            FileContext fc = null;
            try
            {
                EnterFunc("CreateFile");
                Log("BEGIN:CreateFile " + fileName + ", access=[" + access + "], share=[" + share + "], mode=[" + mode + "], options=[" + options + "], attributes=[" + attributes + "], info.IsDirectory=" + info.IsDirectory + ", ProcessId=" + info.ProcessId + "(" + GetProcessName(info) + ")");

                // The fixed name is used for cache lookups and path parsing; the raw name is kept
                // for AddHandle and the FileContext.
                string fixedFileName = App.FixFileName(fileName);

                // Opens of \Device or anything below it succeed as directories with no
                // FileContext.
                if (mode == FileMode.Open && (fixedFileName == "\\Device" || fixedFileName.StartsWith("\\Device\\")))
                {
                    App.Log(" \\Device - return Success");
                    info.IsDirectory = true;
                    ExitFunc("CreateFile");
                    AddHandle(1, fileName);
                    return NtStatus.Success;
                }

                FileCacheEntry cache = null;
                    Log("  look in cache for " + fixedFileName);
                    cache = Cache.FindFile(fixedFileName);
                    if (cache == null)
                        Log("  cache=null");
                if (cache != null)
                {
                    Log("  found in cache " + cache.Debug());
                    // A CreateNew of a directory the cache already knows as freshly existing
                    // succeeds at once, so the remote create is skipped.
                    if (mode == FileMode.CreateNew && info.IsDirectory)
                    {
                        if (cache.Status == CacheStatus.Fresh)
                        {
                            if (cache.CacheResult == NtStatus.Success)
                            {
                                nCreateAvoid++;
                                ExitFunc("CreateFile");
                                AddHandle(1, fileName);
                                return NtStatus.Success;
                            }
                        }
                    }

                    cache.OpenForRead();
                    // Another thread is already fetching this entry, so the read lock is dropped
                    // before waiting for the data.
                    if (cache.Status == CacheStatus.Getting)
                    {
                        cache.Close();
                        cache.WaitForData();
                    }

                    if (cache.HasData)
                    {
                        Log("  valid in cache");
                        // A plain open of a path the cache recorded as failed returns that
                        // failure; a cached FileDeleted left by DeleteFile, DeleteDirectory or
                        // MoveFile is reported as ObjectNameNotFound.
                        if (mode == FileMode.Open)
                        {
                            if (cache.CacheResult != NtStatus.Success)
                            {
                                cache.Close();
                                ExitFunc("CreateFile", "1.Result=" + cache.CacheResult);
                                if (cache.CacheResult == NtStatus.FileDeleted)
                                    return NtStatus.ObjectNameNotFound;
                                return cache.CacheResult;
                            }
                        }
                        // The shortcuts below apply only to plain opens that do not ask for
                        // Delete; any other open goes on to a remote open.
                        if (mode == FileMode.Open && (access & FileAccess.Delete) != FileAccess.Delete)
                        {
                            if (cache.IsDirectory)
                            {
                                Log("  IsDirectory in cache");
                                info.IsDirectory = true;
                                ExitFunc("CreateFile");
                                AddHandle(1, fileName);
                                cache.Close();
                                return NtStatus.Success;
                            }
                            if (info.IsDirectory)
                            {
                                Log("  Tried to open a file as a directory");
                                ExitFunc("CreateFile");
                                cache.Close();
                                return NtStatus.NotADirectory;
                            }
                            // Removes the ReadAttributes, ReadPermissions and Synchronize bits
                            // from the requested access. For example ReadAttributes|Synchronize
                            // leaves 0, so the open is attribute-only and gets a FileContext with
                            // no remote open; ReadData|ReadAttributes leaves ReadData and falls
                            // through.
                            long nAttribsOnly = (long)access;
                            long mask = (long)(FileAccess.ReadAttributes | FileAccess.ReadPermissions | FileAccess.Synchronize);
                            nAttribsOnly = nAttribsOnly - (nAttribsOnly & mask);
                            if (nAttribsOnly == 0)
                            {
                                fc = new FileContext(info);
                                fc.FileName = fileName;
                                fc.Cache = cache;
                                // The context keeps its own reference to the cache entry, separate
                                // from the read lock closed just below.
                                cache.AddRef();
                                fc.Access = access;
                                fc.Share = share;
                                fc.Mode = mode;
                                fc.Options = options;
                                fc.Attributes = attributes;
                                info.Context = fc;
                                nFileContext++;

                                info.IsDirectory = false;
                                App.Log("Attribs only - return Success");
                                AddHandle(1, fileName);
                                ExitFunc("CreateFile");
                                cache.Close();
                                return NtStatus.Success;
                            }
                            // A .zip opened without write, append, delete or generic-write access
                            // gets a FileContext at once and no remote open here.
                            if (fileName.ToUpper().EndsWith(".ZIP"))
                            {
                                if ((access & (FileAccess.WriteData | FileAccess.AppendData | FileAccess.Delete | FileAccess.GenericWrite)) == 0)
                                {
                                    Log("Delay opening a zip file");
                                    AddHandle(1, fileName);
                                    fc = new FileContext(info);
                                    fc.Access = access;
                                    fc.Share = share;
                                    fc.Mode = mode;
                                    fc.Options = options;
                                    fc.Attributes = attributes;
                                    fc.FileName = fileName;
                                    fc.Cache = cache;
                                    info.Context = fc;
                                    nFileContext++;
                                    cache.AddRef();
                                    cache.Close();
                                    ExitFunc("CreateFile");
                                    return NtStatus.Success;
                                }
                            }
                            
                        }
                    }
                }
                Log("it's either not in the cache, or we're writing to it or deleting it");
                // The entry is kept referenced for the remote open below, and its read lock is
                // released.
                if (cache != null)
                {
                    Log("cache != null");
                    cache.AddRef();
                    cache.Close();
                }

                Log("Check for '\\user@company.com'");
                // Parses the fixed path with forward slashes to see whether it names a user root,
                // a device or a share.
                PriviTro.PriviTroPath path = new PriviTro.PriviTroPath(fixedFileName.Replace("\\", "/"));
                if (path.User != null)
                {
                    Log("p.User=" + path.User);
                    // A path naming a user but no device is that user's root and is reported as a
                    // directory with no FileContext.
                    if (path.Device == null)
                    {
                        Log("p.Device=null, it is '\\user@company.com'");
                        AddHandle(1, fileName);
                        info.IsDirectory = true;
                        if (cache != null)
                            cache.Release();
                        ExitFunc("CreateFile");
                        return NtStatus.Success;
                    }
                }

                // A device-level path not in the cache is checked against the listing of the root
                // folder, which may fetch it; a device missing from that listing is
                // ObjectNameNotFound.
                if (cache == null && path.Device != null && path.Share == null)
                {
                    App.Log("Check device '" + path.Device + "' exists");
                    FileCacheEntry devices = GetCacheFolderWithResults("\\", info);
                    App.Log("CreateFile after GetCacheFolderWithResults");

                    cache = devices.FindFile(path.Device);
                    if (cache == null)
                    {
                        devices.Close();
                        ExitFunc("CreateFile");
                        return NtStatus.ObjectNameNotFound;
                    }
                    devices.Close();
                    cache.AddRef();
                }
                // Still nothing cached: get an entry from the cache, which starts out as not found
                // until the remote open says otherwise.
                if (cache == null)
                {
                    App.Log("571 " + fixedFileName);
                    cache = Cache.GetFile(fixedFileName);
                    if (cache == null)
                    {
                        App.Log("575");
                        ExitFunc("CreateFile");
                        return NtStatus.ObjectNameNotFound;
                    }
                    cache.CacheResult = NtStatus.ObjectNameNotFound;
                    cache.AddRef();
                    // For read-only opens of folder.gif, folder.jpg or desktop.ini, a parent whose
                    // Special string does not list that name makes the file count as absent: the
                    // entry is stored as fresh with the not-found result and no remote open
                    // happens.
                    if ((access & (FileAccess.WriteData | FileAccess.AppendData | FileAccess.Delete | FileAccess.GenericWrite)) == 0)
                    {
                        string name = fileName.Substring(fileName.LastIndexOf("\\") + 1).ToLower();
                        if (name == "folder.gif" || name == "folder.jpg" || name == "desktop.ini")
                        {
                            if (cache.Parent != null)
                            {
                                string special = cache.Parent.Special;
                                if (special == null || !special.Contains(name))
                                {
                                    cache.OpenForWrite();
                                    cache.SetFresh();
                                    cache.Close();
                                    cache.Release();
                                    ExitFunc("CreateFile");
                                    return NtStatus.ObjectNameNotFound;
                                }
                            }
                            
                        }
                    }

                
                }
                App.Log("cache.Status=" + cache.Status);
                // A brand-new entry is marked Getting so other threads wait for this open; for
                // CreateNew its type is set from info.IsDirectory before the remote side answers.
                if (cache.Status == CacheStatus.New)
                {
                    cache.OpenForWrite();
                    cache.Status = CacheStatus.Getting;
                    if (mode == FileMode.CreateNew)
                    {
                        if (info.IsDirectory)
                            cache.Type = FileCacheEntryType.Directory;
                        else
                            cache.Type = FileCacheEntryType.File;
                    }
                    cache.Close();
                    App.Log("Created " + cache.Debug());
                }
                else
                {
                    if (mode == FileMode.CreateNew)
                    {
                        cache.OpenForWrite();
                        if (info.IsDirectory)
                            cache.Type = FileCacheEntryType.Directory;
                        else
                            cache.Type = FileCacheEntryType.File;
                        cache.Close();
                    }
                }
                {
                    fc = new FileContext(info);
                    fc.Access = access;
                    fc.Share = share;
                    fc.Mode = mode;
                    fc.Options = options;
                    fc.Attributes = attributes;
                    fc.FileName = fileName;
                    fc.Cache = cache;


                    info.Context = fc;
                    nFileContext++;

                    // Starts as InternalError so the test below always passes and BlockingOpen is
                    // always called.
                    NtStatus result = NtStatus.InternalError;
                    if (result == NtStatus.InternalError)
                        result = fc.BlockingOpen(0, 0);
                    // On success or ObjectNameCollision the parent folder is marked as existing
                    // and the entry's type follows what the open found.
                    if (result == 0 || result == NtStatus.ObjectNameCollision)
                    {
                        Cache.SetFolderExists(fixedFileName.Substring(0, fixedFileName.LastIndexOf("\\")));
                        if (fc.IsDirectory)
                            cache.Type = FileCacheEntryType.Directory;
                        else
                            cache.Type = FileCacheEntryType.File;
                    }
                    info.IsDirectory = fc.IsDirectory;
                    // A failed lookup leaves no context attached, so CloseFile will not count it;
                    // any other result keeps the context and records a handle, even when it is an
                    // error.
                    if (result == NtStatus.ObjectNameNotFound)
                    {
                        info.Context = null;
                        nFileContext--;
                    }
                    else
                    {
                        AddHandle(1, fileName);
                    }
                    App.Log("CreateFile " + fileName + " returning " + result);
                    ExitFunc("CreateFile");
                    return result;
                }
                    
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Wraps _Cleanup with the busy count and a call counter.
        /// </summary>
        public void Cleanup(string fileName, IDokanFileInfo info)
        {
            App.AddStat("nCleanUp", 0);
            NotIdle();
            _Cleanup(fileName, info);
            Idle();
        }

        /// <summary>
        /// Handles the Dokan cleanup callback: removes the handle record under the raw name, then
        /// lets the FileContext finish its work, passing DeletePending so it can act on a pending
        /// delete. A null context just returns.
        /// </summary>
        private void _Cleanup(string fileName, IDokanFileInfo info)
        {
            try
            {
                EnterFunc("CleanUp");
                // Cleanup may block on the remote side, so it must not run on the Node event
                // thread.
                Node.AssertIsNotEventThread();
                Log(info, "BEGIN:Cleanup " + fileName + ", DeletePending=" + info.DeletePending);


                AddHandle(-1, fileName);

                fileName = App.FixFileName(fileName);
                FileContext fc = info.Context as FileContext;
                if (fc == null)
                {
                    Log(info, "Cleanup - fc=null");
                    ExitFunc("CleanUp");
                    return;
                }
                fc.CleanUp(fileName, info.DeletePending);

                ExitFunc("CleanUp");
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
            }

        }


        /// <summary>
        /// Wraps _CloseFile with the busy count and a call counter.
        /// </summary>
        public void CloseFile(string fileName, IDokanFileInfo info)
        {
            App.AddStat("nCloseFile", 0);
            NotIdle();
            _CloseFile(fileName, info);
            Idle();
        }

        /// <summary>
        /// Detaches and closes the FileContext. Cleanup must already have moved it to Closed, or it
        /// must be memory-mapped; any other state fails an assertion and leaves the context
        /// attached.
        /// </summary>
        private void _CloseFile(string fileName, IDokanFileInfo info)
        {
            try
            {
                EnterFunc("CloseFile");
                Node.AssertIsNotEventThread();
                Log(info, "BEGIN:CloseFile " + fileName);

                fileName = App.FixFileName(fileName);

                FileContext fc = info.Context as FileContext;
                if (fc != null)
                {
                    if (fc.State != FileContextState.MemoryMapped && fc.State != FileContextState.Closed)
                    {
                        Assert.Fail("CloseFile - State is " + fc.State + " but should be MemoryMapped or Closed");
                        return;
                    }

                    nFileContext--;
                    fc.Close(fileName);
                    info.Context = null;
                }
                ExitFunc("CloseFile");
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
            }
        }

        /// <summary>
        /// Holds the FileContext lock and the busy count around the read, logs the offset, byte
        /// count and status, and records the elapsed ticks.
        /// </summary>
        public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
        {
            NotIdle();
            long startTick = Node.TickCount;
            LockFileHandle(info);

            App.AddStat("nReadFile", 0);
            NtStatus r = _ReadFile(fileName, buffer, out bytesRead, offset, info);
            App.Log("ReadFile " + fileName + " offset=" + offset + ", bytesRead=" + bytesRead + ", result=" + r);
            UnlockFileHandle(info);
            App.AddStat("ReadFile", Node.TickCount - startTick);

            Idle();
            return r;
        }

        /// <summary>
        /// Reads through the per-file read cache. The first read on a memory-mapped context counts
        /// one nMemoryMapped stat, using nReads as a flag. The read cache object is referenced only
        /// for the length of DoRead.
        /// </summary>
        private NtStatus _ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
        {
            bytesRead = 0;
            try
            {
                Log(info, "BEGIN:ReadFile buffer=" + buffer.Length + ", offset=" + offset + ", ProcessId=" + info.ProcessId);

                NtStatus r;

                ReadCacheFile f = null;
                FileContext fc = info.Context as FileContext;
                Assert.IsNotNull(fc);
                {
                    if (fc.State == FileContextState.MemoryMapped)
                    {
                        if (fc.nReads == 0)
                        {
                            fc.nReads = 1;
                            App.AddStat("nMemoryMapped", 0);
                        }
                    }

                    f = fc.EnsureHasReadCache();
                    f.AddRef();
                    r = f.DoRead(fc, buffer, out bytesRead, offset, info, this);
                    f.Release();
                    return r;
                }

                
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Fired five seconds after a write is buffered; hands the flush to a background thread.
        /// </summary>
        private void OnWriteFileTimeout(object fc)
        {
            Node.OnBackgroundThread(WriteFileTimeoutOnBackgroundThread, fc);
        }

        /// <summary>
        /// Flushes buffered writes under the FileContext lock, so the flush does not interleave
        /// with a WriteFile on the same handle.
        /// </summary>
        private void WriteFileTimeoutOnBackgroundThread(object _fc)
        {
            FileContext fc = _fc as FileContext;
            fc.Lock();
            fc.BlockingFlushWrites();
            fc.Unlock();
        }

        /// <summary>
        /// Keeps the busy count balanced on both paths, since _WriteFile can throw.
        /// </summary>
        public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
        {
            NotIdle();
            bytesWritten = 0;
            try
            {
                NtStatus r = _WriteFile(fileName, buffer, out bytesWritten, offset, info);
                Idle();
                return r;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                Idle();
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Writes through the per-file write buffer. WriteFile takes no handle lock in its wrapper,
        /// so the FileContext is locked here after the remote open. Every exit from the loop
        /// unlocks the context and, if a channel was taken, the channel too.
        /// </summary>
        private NtStatus _WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
        {
            bytesWritten = 0;
            EnterFunc("WriteFile");
            Log(info, "BEGIN:WriteFile " + fileName + ", length=" + buffer.Length + ", offset=" + offset);

            FileContext fc = info.Context as FileContext;
            Assert.IsNotNull(fc);
            if (fc != null)
            {
                // A negative offset means append: it is replaced by the cached file length.
                if (offset < 0)
                {
                    offset = fc.Cache.Length;
                }
                long end = offset + buffer.Length;

                NtStatus r = fc.BlockingOpen(0, 0);
                if (r != NtStatus.Success)
                {
                    return NtStatus.InternalError;
                }

                Assert.IsNotNull(fc.Cache);
                Log(info, "fc.Cache = " + fc.Cache.Debug());
                Assert.AreEqual(true, fc.Cache.HasData);
                // Grows the cached length to cover the write; for example offset 100 with 50 bytes
                // raises it to at least 150.
                fc.Cache.SetMaxLength(end);

                fc.Lock();
            }

            if (offset < 0)
                Assert.Fail("offset is " + offset);

            ReadCacheFile f = fc.EnsureHasReadCache();
            PriviTro.ApiChannel ch = null;

            while (true)
            {
                // An earlier buffered write failed; that error is returned now and the buffer is
                // dropped.
                if (f.BufferedWriteResult != NtStatus.Success)
                {
                    f.ReleaseWriteBuffer();
                    bytesWritten = 0;
                    ExitFunc("WriteFile");
                    if (ch != null)
                        fc.UnlockChannel();
                    fc.Unlock();
                    return f.BufferedWriteResult;
                }
                // The BufferWrite result picks the path: 0 or 1 means the data was buffered, 2
                // means the current buffer must be sent before trying again, 3 means this data is
                // written straight through.
                int result = f.BufferWrite(offset, buffer, buffer.Length);
                if (result == 0 || result == 1)
                {
                    // Result 0 resets the stored write status and arms the five-second flush
                    // timer.
                    if (result == 0)
                    {
                        f.BufferedWriteResult = NtStatus.Success;
                        Node.SetTimeout(5000, OnWriteFileTimeout, fc);
                    }
                    bytesWritten = buffer.Length;
                    ExitFunc("WriteFile");
                    if (ch != null)
                        fc.UnlockChannel();
                    fc.Unlock();
                    return NtStatus.Success;
                }
                else if (result == 2)
                {
                    // The channel is taken once and kept over any retries of the loop.
                    if (ch == null)
                    {
                        ch = fc.LockChannel();
                        if (ch == null)
                        {
                            fc.Unlock();
                            ExitFunc("WriteFile");
                            return NtStatus.InternalError;
                        }
                    }
                    // Sends the current buffer and marks it flushed, then loops so the new data
                    // can be buffered.
                    f.BlockingReallyWriteFile(ch, f.WriteBuffer.Offset, f.WriteBuffer.Data, f.WriteBuffer.Length);
                    f.WriteFlushed();
                }
                else if (result == 3)
                {
                    if (ch == null)
                    {
                        ch = fc.LockChannel();
                        if (ch == null)
                        {
                            fc.Unlock();
                            ExitFunc("WriteFile");
                            return NtStatus.InternalError;
                        }
                    }
                    // Writes this data directly and invalidates the same range in the read cache
                    // so later reads do not return old bytes.
                    bytesWritten = f.BlockingReallyWriteFile(ch, offset, buffer, buffer.Length);
                    f.Invalidate(offset, buffer.Length);
                    ExitFunc("WriteFile");
                    fc.UnlockChannel();
                    fc.Unlock();
                    return f.BufferedWriteResult;
                }
            }
        }

        /// <summary>
        /// Reports success without sending anything; buffered data goes out through the five-second
        /// timer or the other flush paths.
        /// </summary>
        public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
        {
            try
            {
                Log("BEGIN:FlushFileBuffers");
                fileName = App.FixFileName(fileName);
                
                return NtStatus.Success;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// For paths under one fixed prefix whose name does not contain "lock", swaps that prefix
        /// for a local drive path; returns null for every other path.
        /// </summary>
        private string GetLocalFileName(string fileName)
        {
            if (fileName.StartsWith("\\CLIENT1\\c\\hg\\local\\hg\\") && !fileName.Contains("lock"))
            {
                return fileName.Replace("\\CLIENT1\\c", "c:");
            }
            return null;
        }

        /// <summary>
        /// Holds the handle lock and busy count; on an exception it returns an empty
        /// FileInformation with InternalError.
        /// </summary>
        public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
        {
            NotIdle();
            LockFileHandle(info);
            try
            {
                NtStatus r = _GetFileInformation(fileName, out fileInfo, info);
                UnlockFileHandle(info);
                Idle();
                return r;
            }
            catch (Exception ex)
            {
                fileInfo = new FileInformation();
                UnlockFileHandle(info);
                UnhandledException(ex);
                Idle();
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Refreshes one cache entry's metadata from the remote side. It claims the entry (New or
        /// Invalid become Getting, Stale becomes Refreshing) and returns early if the entry is
        /// locked or already being fetched. The write lock is dropped during the remote call, with
        /// a reference held. The result is discarded if the entry became locked or was updated
        /// after this fetch began, unless it is a directory; otherwise the metadata, result and
        /// update tick are stored and the entry marked fresh.
        /// </summary>
        private void FileGet(FileCacheEntry file, string fileName, IDokanFileInfo info)
        {
            try
            {
                file.OpenForWrite();
                if (file.Locked)
                {
                    file.Close();
                    return;
                }
                CacheStatus oldStatus = file.Status;
                if (file.Status == CacheStatus.New || file.Status == CacheStatus.Invalid)
                {
                    file.Status = CacheStatus.Getting;
                }
                else if (file.Status == CacheStatus.Stale)
                {
                    file.Status = CacheStatus.Refreshing;
                }
                else
                {
                    file.Close();
                    return;
                }
                file.Close();
                file.AddRef();
                Waiter w = App.GetWaiter("FileGet.network");
                long now = Node.TickCount;
                Log("Refreshing file " + file.Debug());
                GetFileInformationProcess process = new GetFileInformationProcess();
                process.Execute(fileName, info);
                file.OpenForWrite();
                if ((file.Locked || file.TickLastUpdated > now) && !file.IsDirectory)
                {
                    App.Log("Not updating " + file.Debug());
                    App.Log("Reason: file.Locked=" + file.Locked + ", file.TickLastUpdated=" + file.TickLastUpdated + ", tc=" + now);
                    if (file.Status == CacheStatus.Getting || file.Status == CacheStatus.Refreshing)
                    {
                        // Puts back the claimed status so that a later caller can fetch again.
                        file.Status = oldStatus;
                    }
                }
                else
                {
                    if (process.Result != NtStatus.ObjectNameNotFound)
                    {
                        FileInformation fileInfo = process.FileInfo;
                        if ((fileInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            file.Type = FileCacheEntryType.Directory;
                        }
                        else
                        {
                            file.Type = FileCacheEntryType.File;
                        }

                        file.Attributes = fileInfo.Attributes;
                        // The cache keeps the creation time as a file time, so it is converted
                        // here and converted back when read.
                        file.CreationTime = DokanOperationProxy.ToFileTime(fileInfo.CreationTime);
                        file.LastAccessTime = fileInfo.LastAccessTime;
                        file.LastWriteTime = fileInfo.LastWriteTime;
                        file.Length = fileInfo.Length;
                    }
                    file.CacheResult = process.Result;
                    file.TickLastUpdated = now;
                    file.SetFresh();
                }

                file.Close();

                file.Release();

            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Builds file information from the local disk: a path that is not an existing file is read
        /// as a directory, whose length is reported as 0.
        /// </summary>
        private NtStatus Mirror_GetFileInformation(string localFileName, string fileName, out FileInformation fileInfo, IDokanFileInfo info)
        {
            FileSystemInfo finfo = new FileInfo(localFileName);
            if (!finfo.Exists)
                finfo = new DirectoryInfo(localFileName);
            long bytes = 0;
            FileInfo finfo2 = finfo as FileInfo;
            if (finfo2 != null)
                bytes = finfo2.Length;

            fileInfo = new FileInformation
            {
                FileName = fileName,
                Attributes = finfo.Attributes,
                CreationTime = finfo.CreationTime,
                LastAccessTime = finfo.LastAccessTime,
                LastWriteTime = finfo.LastWriteTime,
                Length = bytes,
            };
            App.Log("GetFileInformation: fileName=" + fileInfo.FileName + ", Attributes=" + fileInfo.Attributes + ", CreationTime=" + fileInfo.CreationTime + ", LastAccessTime=" + fileInfo.LastAccessTime + ", LastWriteTime=" + fileInfo.LastWriteTime + ", Length=" + fileInfo.Length);
            return NtStatus.Success;
        }

        /// <summary>
        /// Answers from the handle's cache entry or, with no context, from the cache entry for the
        /// fixed path. The entry's status chooses the path: locked entries and fresh or refreshing
        /// ones are used as they are, stale ones are returned now and refreshed in the background,
        /// new or invalid ones are fetched before answering, and entries another thread is fetching
        /// are waited on.
        /// </summary>
        private NtStatus _GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
        {
            fileInfo = new FileInformation();
            NtStatus returnValue;
            try
            {
                EnterFunc("_GetFileInformation");
                FileContext fc = info.Context as FileContext;
                if (fc == null)
                {
                    Log(info, "BEGIN:GetFileInformation <" + fileName + "> (Context=null)");
                }
                else
                {
                    Log(info, "BEGIN:GetFileInformation <" + fileName + ">");
                }
                FileCacheEntry cache = null;

                if (fc != null)
                {
                    cache = fc.Cache;
                }

                if (cache == null)
                {
                    string fixedFileName = App.FixFileName(fileName);
                    cache = Cache.GetFile(fixedFileName);
                }
                cache.OpenForRead();
                if (cache.Locked)
                {
                    App.Log("file is locked");
                }
                else if (cache.Status == CacheStatus.Stale)
                {
                    App.Log("file is stale - refresh on background");

                    // The stale data is returned now; this refresh only affects later calls.
                    Node.OnBackgroundThread(()=>
                    {
                        FileGet(cache, fileName, info);
                    });
                }
                else if (cache.Status == CacheStatus.Fresh || cache.Status == CacheStatus.Refreshing)
                {
                    App.Log("file is fresh or refreshing - use the current info");
                }
                else if (cache.Status == CacheStatus.New || cache.Status == CacheStatus.Invalid)
                {
                    App.Log("file is new or invalid - call FileGet and wait");
                    cache.Close();
                    FileGet(cache, fileName, info);
                    cache.OpenForRead();
                }
                else
                {
                    cache.Close();
                    App.Log("getting on another thread - block");
                    cache.WaitForStatusChange();
                    App.Log("getting on another thread - unblocked");
                    cache.OpenForRead();
                }
                NtStatus r2 = cache.CacheResult;
                // A deleted entry reads as not found; any other failure result is returned as
                // cached, with an empty FileInformation.
                if (cache.CacheResult == NtStatus.FileDeleted)
                {
                    r2 = NtStatus.ObjectNameNotFound;
                }
                else if (cache.CacheResult == NtStatus.Success)
                {
                    Log(info, "--cached " + cache.Debug());
                    fileInfo.FileName = cache.FullName;
                    fileInfo.Attributes = cache.Attributes;
                    fileInfo.CreationTime = DokanOperationProxy.FromFileTime(cache.CreationTime);
                    fileInfo.LastAccessTime = cache.LastAccessTime;
                    fileInfo.LastWriteTime = cache.LastWriteTime;
                    fileInfo.Length = cache.Length;

                }

                cache.Close();

                ExitFunc("_GetFileInformation");
                Trace("GetFileInformation", fileName, info, r2);
                returnValue = r2;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                returnValue = NtStatus.InternalError;
            }
            return returnValue;
        }

        /// <summary>
        /// Lists a folder from the cache with the pattern "*". Idle is called on both paths, since
        /// it is not in a finally.
        /// </summary>
        public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
        {
            files = null;
            try
            {
                NotIdle();
                Log(info, "BEGIN:FindFiles " + fileName);

                fileName = App.FixFileName(fileName);

                files = FindFilesHelper(fileName, "*", info);
                Idle();
                Trace("FindFiles", fileName, info, NtStatus.Success);

                return NtStatus.Success;
            }
            catch (Exception ex)
            {
                Idle();
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Same as FindFiles but passes the caller's pattern, which DokanIsNameInExpression matches
        /// case-insensitively.
        /// </summary>
        public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
        {
            files = null;
            try
            {
                NotIdle();
                Log(info, "BEGIN:FindFilesWithPattern " + fileName + " : " + searchPattern);

                fileName = App.FixFileName(fileName);

                files = FindFilesHelper(fileName, searchPattern, info);
                Idle();
                Trace("FindFilesWithPattern", fileName, info, NtStatus.Success);

                return NtStatus.Success;
            }
            catch (Exception ex)
            {
                Idle();
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Holds the handle lock and busy count around _SetFileAttributes.
        /// </summary>
        public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
        {
            NotIdle();
            LockFileHandle(info);
            NtStatus r = _SetFileAttributes(fileName, attributes, info);
            UnlockFileHandle(info);
            Idle();
            return r;
        }

        /// <summary>
        /// Returns the handle's channel when there is a FileContext; otherwise asks App for a
        /// channel for the path and blocks until the callback supplies it, which can be null. Pair
        /// it with UnlockChannel, passing the same context.
        /// </summary>
        private PriviTro.ApiChannel LockChannel(FileContext fc, string fileName)
        {
            if (fc != null)
                return fc.LockChannel();
            Waiter w = App.GetWaiter("mirror.lockchannel");
            PriviTro.ApiChannel ch = null;
            App.GetChannel(App.FixFileName(fileName), r => {
                ch = r.Channel;
                w.Release();
            });
            w.Wait();
            return ch;
        }
        /// <summary>
        /// Gives a channel back the same way it was taken: through the FileContext, or to App when
        /// there was none.
        /// </summary>
        private void UnlockChannel(FileContext fc, PriviTro.ApiChannel ch)
        {
            if (fc != null)
            {
                fc.UnlockChannel();
                return;
            }
            App.ReleaseChannel(ch);
        }

        /// <summary>
        /// Sends dokan.setattr and waits for the reply. Attributes equal to 0 are treated as
        /// nothing to change and succeed at once. With a FileContext the file is opened on the
        /// remote side first.
        /// </summary>
        private NtStatus _SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
        {
            try
            {
                FileContext fc = info.Context as FileContext;
                if (fc == null)
                {
                    Log(info, "BEGIN:SetFileAttributes <" + fileName + "> " + attributes + " (Context=null)");
                }
                else
                {
                    Log(info, "BEGIN:SetFileAttributes <" + fileName + "> " + attributes);
                }

                if (attributes == 0)
                    return NtStatus.Success;

                fileName = App.FixFileName(fileName);
                if (fc != null)
                {
                    NtStatus open = fc.BlockingOpen(0,0);
                    if (open != NtStatus.Success)
                    {
                        return NtStatus.InternalError;
                    }
                }
                PriviTro.ApiChannel ch = LockChannel(fc, fileName);
                if (ch == null)
                {
                    return NtStatus.InternalError;
                }

                NtStatus result = NtStatus.InternalError;
                // The entry is referenced so it stays alive until the reply handler has updated it
                // and released it.
                FileCacheEntry cache = Cache.FindFile(fileName);
                if (cache != null)
                    cache.AddRef();
                Waiter w = App.GetWaiter("dokan.setattr");
                // The handler is registered before the command is sent so it is in place for the
                // reply. Only text starting with "OK " sets the result, from the parsed JSON after
                // those three characters; any other reply leaves InternalError.
                ch.OnInput(ia =>
                {
                    AssertNotIdle();
                    if (ia.IsText)
                    {
                        Log(info, ia.Text);
                        if (ia.Text.StartsWith("OK "))
                        {
                            var r = Json.TryParse<PriviTro.CmdDokanSetAttrResponse>(ia.Text.Substring(3));
                            if (r != null && cache != null)
                            {
                                cache.Attributes = (FileAttributes)r.Attributes;
                                cache.TickLastUpdated = Node.TickCount;
                            }
                            result = r == null ? NtStatus.InternalError : r.Result;
                        }
                    }
                    else
                    {
                        Assert.Fail("SetFileAttributes got an unexpected payloadType of " + ia.PayloadType);
                    }
                    if (cache != null) cache.Release();
                    w.Release();
                }, 0);

                PriviTro.CmdDokanSetAttrRequest args = new PriviTro.CmdDokanSetAttrRequest();
                args.FileName = fileName;
                args.Attributes = (int)attributes;
                Execute(ch, "dokan.setattr", args);

                w.Wait();
                UnlockChannel(fc, ch);
                return result;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Requires a given time to carry a Local or Utc kind, so its conversion to a timestamp is
        /// not ambiguous; null is accepted.
        /// </summary>
        private void ValidateDateTime(DateTime? dt)
        {
            if (!dt.HasValue)
                return;
            DateTime d = dt.Value;
            Assert.AreNotEqual(DateTimeKind.Unspecified, d.Kind);
        }

        /// <summary>
        /// Holds the handle lock and busy count around _SetFileTime.
        /// </summary>
        public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info)
        {
            NotIdle();
            LockFileHandle(info);
            NtStatus r = _SetFileTime(fileName, creationTime, lastAccessTime, lastWriteTime, info);
            UnlockFileHandle(info);
            Idle();
            return r;
        }

        /// <summary>
        /// Sends dokan.setfiletime with only the times that were supplied; if all three are null it
        /// succeeds without a remote call.
        /// </summary>
        private NtStatus _SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info)
        {
            try
            {
                Log(info, "BEGIN:SetFileTime");

                if (creationTime == null && lastAccessTime == null && lastWriteTime == null)
                    return NtStatus.Success;


                FileContext fc = info.Context as FileContext;

                fileName = App.FixFileName(fileName);

                if (fc != null)
                {
                    NtStatus open = fc.BlockingOpen(0, 0);
                    if (open != NtStatus.Success)
                    {
                        return NtStatus.InternalError;
                    }
                }
                PriviTro.ApiChannel ch = LockChannel(fc, fileName);
                if (ch == null)
                {
                    return NtStatus.InternalError;
                }

                NtStatus result = NtStatus.InternalError;
                Waiter w = App.GetWaiter("dokan.setfiletime");
                ch.OnInput(ia =>
                {
                    AssertNotIdle();
                    if (ia.IsText)
                    {
                        Log(info, ia.Text);
                        if (ia.Text.StartsWith("OK "))
                        {
                            PriviTro.CmdDokanSetFileTimeResponse r = Json.TryParse<PriviTro.CmdDokanSetFileTimeResponse>(ia.Text.Substring(3));
                            result = r == null ? NtStatus.InternalError : r.Result;
                        }
                        // Any text reply, successful or not, writes the supplied times into the
                        // cache entry.
                        FileCacheEntry cache = Cache.GetFile(fileName);
                        if (cache != null)
                        {
                            cache.OpenForWrite();
                            if (creationTime.HasValue) cache.CreationTime = DokanOperationProxy.ToFileTime(creationTime);
                            if (lastAccessTime.HasValue) cache.LastAccessTime = lastAccessTime;
                            if (lastWriteTime.HasValue) cache.LastWriteTime = lastWriteTime;
                            cache.Close();
                        }
                    }
                    else
                    {
                        Assert.Fail("SetFileTime got an unexpected payloadType of " + ia.PayloadType);
                    }
                    w.Release();
                }, 0);

                PriviTro.CmdDokanSetFileTimeRequest args = new PriviTro.CmdDokanSetFileTimeRequest();
                args.FileName = fileName;
                // The checks run before the times are converted, so a time without a kind fails
                // here instead of being sent.
                ValidateDateTime(creationTime);
                ValidateDateTime(lastAccessTime);
                ValidateDateTime(lastWriteTime);
                if (creationTime.HasValue) args.CreationTime = Node.GetTimeStamp(creationTime.Value);
                if (lastAccessTime.HasValue) args.LastAccessTime = Node.GetTimeStamp(lastAccessTime.Value);
                if (lastWriteTime.HasValue) args.LastWriteTime = Node.GetTimeStamp(lastWriteTime.Value);
                Execute(ch, "dokan.setfiletime", args);

                w.Wait();
                UnlockChannel(fc, ch);
                return result;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Holds the handle lock and busy count around _DeleteFile.
        /// </summary>
        public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
        {
            NotIdle();
            LockFileHandle(info);
            NtStatus r = _DeleteFile(fileName, info);
            UnlockFileHandle(info);
            Idle();
            return r;
        }

        /// <summary>
        /// Deletes a file on the remote side. The request uses the FixFileNameMD form of the path,
        /// while the cache is updated under the FixFileName form. After a successful reply the
        /// entry becomes a fresh file entry marked FileDeleted, so later opens and lookups report
        /// it as not found without asking the remote side.
        /// </summary>
        private NtStatus _DeleteFile(string fileName, IDokanFileInfo info)
        {
            try
            {
                Log(info, "BEGIN:DeleteFile " + fileName);

                FileContext fc = info.Context as FileContext;
                string distpath = App.FixFileNameMD(fileName);
                fileName = App.FixFileName(fileName);
                if (fc == null)
                    Log(info, "DeleteFile - fc is null");
                NtStatus open = fc.BlockingOpen(0, 0);
                if (open != NtStatus.Success)
                {
                    return NtStatus.InternalError;
                }

                PriviTro.ApiChannel ch = fc.LockChannel();
                if (ch == null)
                    Log(info, "DeleteFile - ch is null");
                if (ch == null)
                {
                    return NtStatus.InternalError;
                }

                NtStatus result = NtStatus.InternalError;
                Log("DeleteFile 2");
                Waiter w = App.GetWaiter("dokan.delfile");
                PriviTro.CmdDokanDelFileResponse res = null;
                ch.OnInput(ia =>
                {
                    AssertNotIdle();
                    Log("DeleteFile 3");
                    Log("DeleteFile PayloadType=" + ia.PayloadType + ", PayloadSize=" + ia.PayloadSize + ", PayloadReceived=" + ia.PayloadReceived);
                    if (!ia.IsText)
                    {
                        App.LogHigh("Expected IsText payload but was " + ia.PayloadType);
                        result = NtStatus.InternalError;
                        w.Release();
                    }
                    else
                    {
                        Log("DeleteFile:[" + ia.Text + "]");
                        // The first three characters of the reply are skipped before parsing; a
                        // reply that does not parse leaves res null and the result InternalError.
                        res = Json.TryParse<PriviTro.CmdDokanDelFileResponse>(ia.Text.Substring(3));
                        w.Release();
                    }
                }, 0);

                PriviTro.CmdDokanDelFileRequest args = new PriviTro.CmdDokanDelFileRequest();
                args.FileName = distpath;
                Execute(ch, "dokan.delfile", args);
                Log("DeleteFile 4");

                w.Wait();
                fc.UnlockChannel();

                if (res != null)
                {
                    result = res.Result;
                    if (result == NtStatus.Success)
                    {
                        FileCacheEntry cache = Cache.GetFile(fileName);
                        if (cache == null)
                        {
                            App.Log("Cache.GetFile failed for " + fileName);
                            Cache.Dump();
                        }
                        cache.OpenForWrite();
                        cache.Type = FileCacheEntryType.File;
                        cache.CacheResult = NtStatus.FileDeleted;
                        cache.SetFresh();
                        cache.Close();
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Holds the handle lock and busy count around _DeleteDirectory.
        /// </summary>
        public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
        {
            NotIdle();
            LockFileHandle(info);
            NtStatus r = _DeleteDirectory(fileName, info);
            UnlockFileHandle(info);
            Idle();
            return r;
        }

        /// <summary>
        /// Deletes a directory on the remote side, the same way as _DeleteFile but with
        /// dokan.deldir. On success the entry is marked as a fresh deleted directory, and the
        /// folder lookup must return that same entry.
        /// </summary>
        private NtStatus _DeleteDirectory(string fileName, IDokanFileInfo info)
        {
            try
            {
                Log(info, "BEGIN:DeleteDirectory " + fileName);
                FileContext fc = info.Context as FileContext;

                string distpath = App.FixFileNameMD(fileName);
                fileName = App.FixFileName(fileName);
                NtStatus open = fc.BlockingOpen(0, 0);
                if (open != NtStatus.Success)
                {
                    return NtStatus.InternalError;
                }

                if (fc == null)
                    Log(info, "DeleteDirectory - fc is null");
                PriviTro.ApiChannel ch = fc.LockChannel();
                if (ch == null)
                    Log(info, "DeleteDirectory - ch is null");
                if (ch == null)
                {
                    return NtStatus.InternalError;
                }

                NtStatus result = NtStatus.InternalError;

                Log("DeleteDirectory 2");
                Waiter w = App.GetWaiter("dokan.deldir");
                PriviTro.CmdDokanDelDirResponse res = null;
                // Records whether the reply handler already gave the channel back.
                bool channelUnlocked = false;
                
                ch.OnInput(ia =>
                {
                    AssertNotIdle();
                    Log("DeleteDirectory 3");

                    Log("DeleteDirectory PayloadType=" + ia.PayloadType + ", PayloadSize=" + ia.PayloadSize + ", PayloadReceived=" + ia.PayloadReceived);
                    if (!ia.IsText)
                    {
                        App.LogHigh("Expected IsText payload but was " + ia.PayloadType);
                        result = NtStatus.InternalError;
                        w.Release();
                    }
                    else
                    {
                        Log("DeleteDirectory:[" + ia.Text + "]");
                        // The channel is released here, and after the wait only when this did not run.
                        res = Json.TryParse<PriviTro.CmdDokanDelDirResponse>(ia.Text.Substring(3));
                        fc.UnlockChannel();
                        channelUnlocked = true;
                        w.Release();
                    }
                }, 0);

                PriviTro.CmdDokanDelDirRequest args = new PriviTro.CmdDokanDelDirRequest();
                args.FileName = distpath;
                Execute(ch, "dokan.deldir", args);
                Log("DeleteDirectory 4");

                w.Wait();
                if (!channelUnlocked)
                    fc.UnlockChannel();
                if (res != null)
                {
                    result = res.Result;
                    if (result == NtStatus.Success)
                    {
                        FileCacheEntry cache2 = Cache.GetFile(fileName);
                        cache2.OpenForWrite();
                        cache2.Type = FileCacheEntryType.Directory;
                        cache2.CacheResult = NtStatus.FileDeleted;
                        cache2.SetFresh();
                        cache2.Close();
                        FileCacheEntry cache3 = Cache.GetFolder(fileName);
                        Assert.AreEqual(cache3, cache2);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }

        }

        /// <summary>
        /// Holds the handle lock and busy count around _MoveFile.
        /// </summary>
        public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
        {
            
            NotIdle();
            LockFileHandle(info);
            NtStatus r = _MoveFile(oldName, newName, replace, info);
            UnlockFileHandle(info);
            Idle();
            return r;
        }

        /// <summary>
        /// Renames on the remote side using the FixFileNameMD forms of both names. The channel is
        /// taken by old name and given back in the reply handler. On success the cache is
        /// rewritten: read caches for both raw names are dropped, the old entry is marked deleted,
        /// and the new entry takes the old metadata as a fresh, existing entry. The handle record
        /// moves from the old raw name to the new one, so a later cleanup under the new name finds
        /// it.
        /// </summary>
        private NtStatus _MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
        {
            try
            {
                EnterFunc("MoveFile");
                Log(info, "BEGIN:MoveFile " + oldName + " to " + newName + ", IsDirectory=" + info.IsDirectory + ", replace=" + replace);
                string oldfn = oldName;
                string nefn = newName;
                oldName = App.FixFileNameMD(oldName);
                newName = App.FixFileNameMD(newName);


                Node.AssertIsNotEventThread();

                Waiter w = App.GetWaiter("dokan.movefile");
                NtStatus result = NtStatus.InternalError;
                PriviTro.CmdDokanMoveFileResponse res = null;
                App.GetChannel(oldName, r =>
                {
                    AssertNotIdle();
                    Log("MoveFile: got channel");
                    // No channel for the old path means the source does not exist.
                    if (r.Channel == null)
                    {
                        Log("MoveFile: got channel - null");
                        result = NtStatus.ObjectNameNotFound;
                        w.Release();
                    }
                    else
                    {
                        r.Channel.OnInput(ia =>
                        {
                            AssertNotIdle();
                            if (ia.IsText)
                            {
                                Log("MoveFile Text ia.Length=" + ia.Length);
                                if (ia.Text.StartsWith("OK "))
                                {
                                    res = Json.TryParse<PriviTro.CmdDokanMoveFileResponse>(ia.Text.Substring(3));
                                    result = res == null ? NtStatus.InternalError : res.Result;
                                    // A failed result also clears the parsed response.
                                    if (result != NtStatus.Success)
                                    {
                                        res = null;
                                    }
                                }
                            }
                            else
                            {
                                Log("MoveFile PayloadType=" + ia.PayloadType + ", PayloadSize=" + ia.PayloadSize + ", PayloadReceived=" + ia.PayloadReceived);
                            }
                            App.ReleaseChannel(r.Channel);

                            w.Release();
                        }, 0);

                        PriviTro.CmdDokanMoveFileRequest movfile = new PriviTro.CmdDokanMoveFileRequest();
                        movfile.OldFileName = oldName;
                        movfile.NewFileName = newName;
                        movfile.Replace = replace;
                        movfile.IsDirectory = info.IsDirectory;
                        Execute(r.Channel, "dokan.movefile", movfile);
                    }
                });
                App.Log("MoveFile wait");
                w.Wait();
                App.Log("MoveFile waited, result=" + result);

                if (result == NtStatus.Success)
                {
                    {
                        FileContext fc = info.Context as FileContext;
                        FileCacheEntry og = Cache.GetFile(App.FixFileName(oldfn));
                        ReadCache.Remove(nefn);
                        ReadCache.Remove(oldfn);
                        if (og == null)
                            Mirror.DumpAndCrash();
                        if (fc != null)
                        {
                            Assert.AreEqual(fc.Cache, og);
                            // A context opened for writing lets go of its lock and reference on
                            // the old entry, which is now marked deleted.
                            if (fc.OpenForWrite)
                            {
                                fc.Cache.Unlock();
                                fc.Cache.Release();
                                fc.Cache = null;
                            }
                        }
                        og.OpenForWrite();
                        if (info.IsDirectory)
                            og.Type = FileCacheEntryType.Directory;
                        else
                            og.Type = FileCacheEntryType.File;
                        og.CacheResult = NtStatus.FileDeleted;
                        og.SetFresh();
                        og.Close();
                        App.Log("renamed: " + og.Debug());
                        FileCacheEntry cache = Cache.GetFile(App.FixFileName(nefn));
                        if (cache == null)
                            Mirror.DumpAndCrash();
                        cache.OpenForWrite();
                        if (info.IsDirectory)
                            cache.Type = FileCacheEntryType.Directory;
                        else
                            cache.Type = FileCacheEntryType.File;
                        cache.Attributes = og.Attributes;
                        cache.CreationTime = og.CreationTime;
                        cache.LastAccessTime = og.LastAccessTime;
                        cache.LastWriteTime = og.LastWriteTime;
                        cache.Length = og.Length;
                        cache.CacheResult = NtStatus.Success;
                        cache.Exists = true;
                        cache.SetFresh();
                        cache.Close();
                        App.Log("to: " + cache.Debug());
                        AddHandle(-1, oldfn);
                        AddHandle(1, nefn);
                    }
                }

                ExitFunc("MoveFile");
                return result;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Holds the handle lock and busy count around _SetEndOfFile.
        /// </summary>
        public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info)
        {
            NotIdle();
            LockFileHandle(info);
            NtStatus r = _SetEndOfFile(fileName, length, info);
            UnlockFileHandle(info);
            Idle();
            return r;
        }

        /// <summary>
        /// Sets the file length on the remote side over the handle's channel; a handle with no
        /// FileContext gets InternalError. On success the handler stores the new length in the
        /// metadata cache and invalidates the read cache from the new length onward, so no bytes
        /// past it are served.
        /// </summary>
        private NtStatus _SetEndOfFile(string fileName, long length, IDokanFileInfo info)
        {
            NtStatus result;
            Waiter w;
            PriviTro.ApiChannel ch;
            EnterFunc("SetEndOfFile");
            Node.AssertIsNotEventThread();
            App.Log("SetEndOfFile " + fileName + " = " + length);
            FileContext fc = info.Context as FileContext;
            if (fc == null)
            {
                Log(info, "SetEndOfFile - fc=null");
                ExitFunc("SetEndOfFile");
                return NtStatus.InternalError;
            }

            NtStatus open = fc.BlockingOpen(0, 0);
            if (open != NtStatus.Success)
            {
                return NtStatus.InternalError;
            }

            ch = fc.LockChannel();
            if (ch == null)
            {
                ExitFunc("SetEndOfFile");
                return NtStatus.InternalError;
            }

            result = NtStatus.InternalError;
            w = App.GetWaiter("dokan.setfilelength");
            ch.OnInput(ia =>
            {
                AssertNotIdle();
                if (ia.IsText)
                {
                    Log("SetEndOfFile Text ia.Length=" + ia.Length + ", bytes=" + length);
                    if (ia.Text.StartsWith("OK "))
                    {
                        PriviTro.CmdDokanSetFileLengthResponse r = Json.TryParse<PriviTro.CmdDokanSetFileLengthResponse>(ia.Text.Substring(3));
                        result = r == null ? NtStatus.InternalError : r.Result;
                        if (result == NtStatus.Success)
                        {
                            FileCacheEntry cache = null;
                            cache = Cache.FindFile(App.FixFileName(fileName));
                            if (cache != null)
                            {
                                cache.Length = length;
                            }
                            ReadCacheFile f = ReadCache.Find(fileName);
                            if (f != null)
                            {
                                f.Invalidate(length, long.MaxValue);
                            }
                        }
                    }
                }
                else
                {
                    Log("SetEndOfFile PayloadType=" + ia.PayloadType + ", PayloadSize=" + ia.PayloadSize + ", PayloadReceived=" + ia.PayloadReceived);
                }
                w.Release();
            }, 0);

            // The command is sent from the Node event thread, while this thread blocks on the
            // waiter.
            Node.OnEventThread(()=>
            {
                App.Log("dokan.setfilelength " + length);
                PriviTro.CmdDokanSetFileLengthRequest args = new PriviTro.CmdDokanSetFileLengthRequest();
                args.Length = length;
                Execute(ch, "dokan.setfilelength", args);
            });

            w.Wait();

            fc.UnlockChannel();
            ExitFunc("SetEndOfFile");
            return result;
        }

        /// <summary>
        /// Handled exactly like SetEndOfFile, so the allocation size becomes the file length.
        /// </summary>
        public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info)
        {
            return SetEndOfFile(fileName, length, info);
        }

        /// <summary>
        /// Byte-range locks are refused with NotImplemented; UnlockFile below does the same.
        /// </summary>
        public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info)
        {
            try
            {
                Log("BEGIN:LockFile");
                fileName = App.FixFileName(fileName);

                return NtStatus.NotImplemented;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info)
        {
            try
            {
                Log("BEGIN:UnlockFile");
                fileName = App.FixFileName(fileName);

                return NtStatus.NotImplemented;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Reports 1024^4 bytes (1 TiB) free to the caller and in total free space; the total size
        /// stays 0.
        /// </summary>
        public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, IDokanFileInfo info)
        {
            freeBytesAvailable = 0;
            totalNumberOfBytes = 0;
            totalNumberOfFreeBytes = 0;
            try
            {
                Log(":::::::::::::::::::::::::::::BEGIN:GetDiskFreeSpace:::::::::::::::::::::::::::::");
                freeBytesAvailable = 1024L*1024*1024*1024;
                totalNumberOfFreeBytes = freeBytesAvailable;
                return NtStatus.Success;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Fixed volume data: labels, a 256-character component limit, and case-sensitive search
        /// with case-preserved Unicode names.
        /// </summary>
        public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
        {
            volumeLabel = null;
            features = FileSystemFeatures.None;
            fileSystemName = null;
            maximumComponentLength = 0;
            try
            {
                Log("BEGIN:GetVolumeInformation");
                volumeLabel = "MyDrive";
                fileSystemName = "MYDRIVE";
                maximumComponentLength = 256;
                features = FileSystemFeatures.CaseSensitiveSearch | FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk;
                Trace("GetVolumeInformation", null, info, NtStatus.Success, "out " + volumeLabel, "out " + features, "out " + fileSystemName);
                return NtStatus.Success;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }

        }

        /// <summary>
        /// No security descriptor is returned; NotImplemented is reported.
        /// </summary>
        public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info)
        {
            security = null;
            try
            {
                Log("BEGIN:GetFileSecurity " + fileName);
                security = null;
                return NtStatus.NotImplemented;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Accepts any security change and reports success without storing it.
        /// </summary>
        public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info)
        {
            try
            {
                Log("BEGIN:SetFileSecurity");

                fileName = App.FixFileName(fileName);

                return NtStatus.Success;
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                return NtStatus.InternalError;
            }
        }

        /// <summary>
        /// Records in App that the drive is mounted; Unmounted clears the flag.
        /// </summary>
        public NtStatus Mounted(string mountPoint, IDokanFileInfo info)
        {
            App.Mounted = true;
            Log("BEGIN:Mounted");
            Trace("Mounted", null, info, NtStatus.Success);
            return NtStatus.Success;
        }

        public NtStatus Unmounted(IDokanFileInfo info)
        {
            App.Mounted = false;
            Log("BEGIN:Unmounted");
            Trace("Unmounted", null, info, NtStatus.Success);
            return NtStatus.Success;
        }

        /// <summary>
        /// Alternate data streams are not offered; both overloads return NotImplemented with an
        /// empty result.
        /// </summary>
        public NtStatus FindStreams(string fileName, IntPtr enumContext, out string streamName, out long streamSize, IDokanFileInfo info)
        {
            Log("BEGIN:FindStreams");
            fileName = App.FixFileName(fileName);

            streamName = string.Empty;
            streamSize = 0;
            Trace("FindStreams", fileName, info, NtStatus.NotImplemented, enumContext, "out " + streamName, "out " + streamSize);
            return NtStatus.NotImplemented;
        }

        public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
        {
            Log("BEGIN:FindStreams");
            fileName = App.FixFileName(fileName);

            streams = new FileInformation[0];
            Trace("FindStreams", fileName, info, NtStatus.NotImplemented);
            return NtStatus.NotImplemented;
        }


        /// <summary>
        /// Length of a FileInfo, or 0 for anything else such as a DirectoryInfo.
        /// </summary>
        private long FileInfoLength(object f)
        {
            FileInfo fi = f as FileInfo;
            if (fi == null)
                return 0;
            return fi.Length;
        }

        /// <summary>
        /// True when the calling process's cached lower-case name is "explorer".
        /// </summary>
        public static bool IsExplorer(IDokanFileInfo info)
        {
            if(GetProcessName(info).ToLower() == "explorer")
                return true;
            return false;
        }
        /// <summary>
        /// Times the listing and records the elapsed ticks as a stat.
        /// </summary>
        private IList<FileInformation> FindFilesHelper(string fileName, string searchPattern, IDokanFileInfo info)
        {
            long startTime = Node.TickCount;
            IList<FileInformation> result = _FindFilesHelper(fileName, searchPattern, info);
            App.AddStat("FindFilesHelper", Node.TickCount - startTime);

            return result;
        }

        /// <summary>
        /// Fetches a folder's listing from the remote side. It claims the folder's FilesStatus the
        /// same way FileGet claims Status, and returns early if another thread is already fetching.
        /// The list reply is applied only if the folder's update tick still matches the one read at
        /// the start; if it changed, the request is sent again with the new tick. The folder is
        /// then marked fresh and StatusChanged wakes threads waiting on it. The caller must hold
        /// the busy count, since the body and handlers assert it.
        /// </summary>
        private void FolderGet(FileCacheEntry folder, IDokanFileInfo info)
        {
            PriviTro.ApiChannel ch;
            AssertNotIdle();
            folder.OpenForWrite();
            if (folder.FilesStatus == CacheStatus.New || folder.FilesStatus == CacheStatus.Invalid)
            {
                folder.FilesStatus = CacheStatus.Getting;
            }
            else if (folder.FilesStatus == CacheStatus.Stale)
            {
                folder.FilesStatus = CacheStatus.Refreshing;
            }
            else
            {
                folder.Close();
                return;
            }
            folder.Close();
            folder.AddRef();
            Waiter w = App.GetWaiter("FolderGet");
            long ftick = folder.TickLastUpdated;
            long tc = 0;
            Log("Refreshing folder " + folder.Debug());
            PriviTro.CmdListResult r = null;
            string cmd = "list";
            string path = "";
            App.GetChannel(path, e =>
            {
                AssertNotIdle();
                ch = e.Channel;
                if (ch == null)
                {
                    w.Release();
                    return;
                }
                PriviTro.CmdListRequest req = new PriviTro.CmdListRequest();
                // The remote side expects forward slashes; content=false asks for the listing
                // only.
                req.name = folder.FullName.Replace("\\", "/");
                req.content = false;
                if (info != null)
                {
                    // Explorer's first fetch of a folder adds the "special" option to the request.
                    if (IsExplorer(info))
                    {
                        if (folder.FilesStatus == CacheStatus.Getting)
                        {
                            req.AddOption("special", "true");
                        }
                    }
                }
                tc = Node.TickCount;
                App.Log("tc=" + tc);
                ch.OnInput(ia =>
                {
                    // inc records how far the handler got, so an exception log shows the step that
                    // failed.
                    string inc = "1";
                    string txt = null;
                    try
                    {
                        AssertNotIdle();
                        inc = "2";
                        AssertNotIdle();
                        inc = "3";
                        if (ia.IsClosed)
                        {
                            inc = "4";
                            App.ReleaseChannel(ch);
                            w.Release();
                            return;
                        }
                        inc = "5";
                        txt = ia.Text;
                        // An "OK file" reply means the path is a file, so the folder entry is
                        // retyped and nothing is listed.
                        if (ia.Text.StartsWith("OK file"))
                        {
                            inc = "6";
                            folder.Type = FileCacheEntryType.File;
                            App.ReleaseChannel(ch);
                            w.Release();
                            return;
                        }
                        inc = "7";
                        if (!ia.Text.StartsWith("OK "))
                        {
                            App.ReleaseChannel(ch);
                            w.Release();
                            return;
                        }
                        inc = "8";
                        // A changed tick means the folder was updated while this request was in
                        // flight, so this reply is ignored and a new list request is sent; the
                        // waiter is not released until a matching reply arrives.
                        if (folder.TickLastUpdated == ftick)
                        {
                            inc = "9";
                            r = Json.TryParse<PriviTro.CmdListResult>(ia.Text.Substring(3));
                            inc = "10";
                        } else
                        {
                            inc = "11";
                            Log("Try again ftick=" + ftick + ", folder.TickLastUpdated=" + folder.TickLastUpdated + ", fileName=" + folder.FullName);
                            inc = "12";
                            Log(folder.Debug());
                            inc = "13";
                            ftick = folder.TickLastUpdated;
                            inc = "14";
                            Execute(ch, "list", req);
                            inc = "15";
                            return;
                        }
                        inc = "16";
                        App.ReleaseChannel(ch);
                        inc = "17";
                        w.Release();
                        inc = "18";
                    }catch(Exception ex)
                    {
                        Log(inc + " Exception in FolderGet: " + ex.ToString());
                        if (txt != null)
                            Log(txt);
                        Assert.Fail();
                    }
                }, 0);
                if(cmd == "getdropzones")
                    Execute(ch, cmd);
                else
                    Execute(ch, "list", req);
            });
            // reached records progress after the wait, for the exception log.
            string reached = "1";
            try
            {
                reached = "2";
                w.Wait();
                reached = "3";
                folder.OpenForWrite();
                reached = "4";
                // With no parsed result (closed channel, error or file reply) the folder is still
                // marked fresh, keeping its earlier contents.
                if (r != null)
                {
                    reached = "5";
                    folder.ProcessListResult(r, tc);
                    reached = "6";
                }
                Log("Refreshed folder " + folder.Debug());
                folder.TickLastUpdated = Node.TickCount;
                folder.FilesTick = Node.TickCount;
                folder.FilesStatus = CacheStatus.Fresh;
                reached = "7";
                folder.StatusChanged();
                reached = "8";
                folder.Close();
                reached = "9";
                folder.Release();
                reached = "10";
            }
            catch(Exception ex)
            {
                Log(reached + " Exception in FolderGet2: " + ex.ToString());
                Assert.Fail();
            }
        }

        /// <summary>
        /// Returns the cached folder opened for reading, after whatever fetch or wait its
        /// FilesStatus calls for; the caller must Close it. Returns null only if the cache has no
        /// entry for the name. A stale listing is returned as it is while a background refresh
        /// runs.
        /// </summary>
        private FileCacheEntry GetCacheFolderWithResults(string folderName, IDokanFileInfo info)
        {
            FileCacheEntry folder = Cache.GetFolder(folderName);

            if (folder == null)
                return null;

            folder.OpenForRead();

            if (folder.FilesStatus == CacheStatus.Stale)
            {
                App.Log("folder [" + folderName + "] is stale - refresh on background");

                {

                    // The background task holds its own busy count because FolderGet asserts one,
                    // and it keeps the idle sweep from evicting entries during the refresh.
                    Node.OnBackgroundThread(() =>
                    {
                        NotIdle();
                        App.Log("GetCacheFolderWithResults 1");
                        FolderGet(folder, info);
                        App.Log("GetCacheFolderWithResults 2");
                        Idle();
                    });
                }
            }
            else if (folder.FilesStatus == CacheStatus.Fresh || folder.FilesStatus == CacheStatus.Refreshing)
            {
                App.Log("folder [" + folderName + "] is " + folder.FilesStatus + " - use the current info");
            }
            else if (folder.FilesStatus == CacheStatus.New || folder.FilesStatus == CacheStatus.Invalid)
            {
                App.Log("folder [" + folderName + "] is " + folder.FilesStatus + " - call FolderGet and wait");
                folder.Close();
                App.Log("GetCacheFolderWithResults 3");
                FolderGet(folder, info);
                App.Log("GetCacheFolderWithResults 4");
                folder.OpenForRead();
            }
            else
            {
                folder.Close();
                App.Log("getting on another thread - block");
                folder.WaitForStatusChange();
                App.Log("getting on another thread - unblocked");
                folder.OpenForRead();
            }
            return folder;
        }

        /// <summary>
        /// Builds the directory listing from the cached folder: only children with a Success result
        /// that exist and match the pattern are returned. A folder that is not a directory or whose
        /// lookup failed gives an empty list. The folder read lock is released before returning.
        /// </summary>
        private IList<FileInformation> _FindFilesHelper(string folderName, string searchPattern, IDokanFileInfo info)
        {
            Log(info, "FindFilesHelper folder=" + folderName + ", pattern=" + searchPattern);

            folderName = App.FixFileName(folderName);

            FileCacheEntry folder = GetCacheFolderWithResults(folderName, info);

            Log(info, "Got folder " + folder.Debug());
            List<FileInformation> files = new List<FileInformation>();
            if (folder.IsDirectory)
            {
                if (folder.CacheResult == NtStatus.Success)
                {
                    List<FileCacheEntry> cache = folder.Files;
                    foreach (FileCacheEntry c in cache)
                    {
                        App.Log("  " + c.ID + " " + c.Name + ", Type=" + c.Type + ", Attributes=" + c.Attributes + ", " + c.CacheResult + ", Exists=" + c.Exists);
                        if (c.CacheResult == NtStatus.Success && c.Exists) {
                            if (DokanHelper.DokanIsNameInExpression(searchPattern, c.Name, true))
                            {
                                App.Log("    added to results");
                                FileInformation fi;
                                fi = new FileInformation
                                {
                                    FileName = c.Name,
                                    Attributes = c.Attributes,
                                    CreationTime = DokanOperationProxy.FromFileTime(c.CreationTime),
                                    LastAccessTime = c.LastAccessTime,
                                    LastWriteTime = c.LastWriteTime,
                                    Length = c.Length,
                                };
                                files.Add(fi);
                            }
                        }
                    }
                }
            }
            Log(info, "Closing " + folder.Debug());
            folder.Close();
            return files;
        }

        /// <summary>
        /// Lists a local directory straight from disk, matching names case-insensitively and giving
        /// directories length 0.
        /// </summary>
        private IList<FileInformation> Mirror_FindFilesHelper(string fileName, string searchPattern)
        {
            IList<FileInformation> files = (
                from finfo in new DirectoryInfo(fileName).EnumerateFileSystemInfos()
                where DokanHelper.DokanIsNameInExpression(searchPattern, finfo.Name, true)
                select new FileInformation
                {
                    Attributes = finfo.Attributes,
                    CreationTime = finfo.CreationTime,
                    LastAccessTime = finfo.LastAccessTime,
                    LastWriteTime = finfo.LastWriteTime,
                    Length = FileInfoLength(finfo),
                    FileName = finfo.Name
                }).ToArray();

            return files;
        }
    }
}
