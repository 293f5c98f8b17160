/*
 * Provides a process-wide static runtime built around one event loop: callbacks and timers are
 * queued on the event NodeThread, each registered ProcessWorker is pumped once per loop pass, and
 * background callbacks go to the .NET thread pool while shared counters tell the loop whether work
 * is still outstanding. One of InitConsole, InitWinForms or InitWpf must set NodeSystem before the
 * loop starts, either blocking through Start or on a BackgroundWorker through StartBackground. The
 * loop ends when ExitCode leaves its Int32.MinValue sentinel or when nothing remains to pump. A
 * watcher thread samples the event thread's tick stamp, logs diagnostics and kills the process
 * after a stall of one to two minutes. Logging goes through LogHandler or the "log" event, with
 * console and per-thread log file fallback, beside helpers for time text, timestamps, hashing,
 * parsing and paths.
 */
using System.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;

namespace NodeNet
{
    public static class Node
    {
        ////////////////////////////////////
        // Threads
        //
        // Every Node API object runs in a context. A "context" is a NodeThread and a NodeEnv.
        // The NodeEnv stores various state about something running in the NodeThread.
        //
        //   All environments run on NodeThread called the "Event" thread by default.
        //


        [ThreadStatic]
        private static NodeEnv CurrentEnv = null;
        // This is the environment for the current thread
        // All background threads have their own environment.
        [ThreadStatic]
        public static NodeThread CurrentThread; // This is the object which represents the current thread.


        /// <summary>
        /// Shared random generator, created in the static constructor.
        /// </summary>
        public static Random Random;



        /// <summary>
        /// Counter behind GetObjectID and the timer IDs of SetUITimeout; the first value handed out
        /// is 1, so 0 never names an object.
        /// </summary>
        private static Int64 nextObjectID = 1;

        /// <summary>
        /// Int32.MinValue means "still running"; the loop and the watcher both poll for any other
        /// value as the signal to stop.
        /// </summary>
        public static int ExitCode;
        /// <summary>
        /// Text describing what the loop is doing now; GetOnStalled appends it to the stall report,
        /// so a hang can be traced to the worker or phase that was set last.
        /// </summary>
        public static string CurrentCallback = null;
        /// <summary>
        /// When set, every log, warning, error and debug record goes to this delegate instead of
        /// being emitted as the "log" event.
        /// </summary>
        public static LogCallback LogHandler = null;

        /// <summary>
        /// ProcessWorkers pumped once per pass of __RunEventLoop; finished ones are removed at the
        /// start of each pass.
        /// </summary>
        private static List<ProcessWorker> Workers;
        public static List<ProcessTimer> ProcessTimers;
        /// <summary>
        /// Created only by InitConsole; __RunEventLoop begins it only when it is not null.
        /// </summary>
        public static ConsoleWorker StdIn;
        public static EventEmitter Events;
        public static SocketSleeper Sockets;


        /// <summary>
        /// Set by PrintStats.
        /// </summary>
        public static bool _PrintStats = false;
        /// <summary>
        /// Background jobs queued or still running; the loop stays alive while this is above
        /// minBackgroundProcesses, so a queued job keeps Node from exiting.
        /// </summary>
        public static int QueuedBackgroundProcesses = 0;
        /// <summary>
        /// Background jobs whose callback is executing right now; lower than or equal to
        /// QueuedBackgroundProcesses.
        /// </summary>
        public static int RunningBackgroundProcesses = 0;
        public static bool IsDebug = false;
        /// <summary>
        /// Volatile because StartBackground and RunWithoutUI read it on other threads than the
        /// event loop that clears it.
        /// </summary>
        public static volatile bool IsRunning = false;
        /// <summary>
        /// Turns on per-pass loop logging, worker resume logging and DebugCallback output.
        /// </summary>
        public static bool DebugAlive = false;
        /// <summary>
        /// Read once when the loop starts; false means no watcher thread and no stall detection.
        /// </summary>
        public static bool EnableWatcher = true;

        public static int MaxCallbackMS = 1000;
        /// <summary>
        /// Longest a single ProcessWorker.Pump may run before errSlowProcessWorker is raised; 0
        /// turns the check off.
        /// </summary>
        public static int MaxProcessWorkerMS = 1000;

        /// <summary>
        /// Stays None until an Init method runs; __RunEventLoop refuses to start while it is None.
        /// </summary>
        public static NodeSystem NodeSystem = NodeSystem.None;

        /// <summary>
        /// Fixed at 50 slots; GetTimingMarker fills them lazily, so valid indexes are 0 to 49.
        /// </summary>
        public static TimingMarker[] TimingMarker = new TimingMarker[50];

        public static NodeThread EventThread = null;
        /// <summary>
        /// Used by IsUIThread and IsBackgroundThread to decide thread affinity in a WinForms host.
        /// </summary>
        public static System.Windows.Forms.Form Form = null;
        public static System.Windows.Window Window { get { return (System.Windows.Window)window; } set { window = value; } }
        // The WPF window is held as an object, so Node loads where PresentationFramework is absent.
        // Code that also runs there tests HasWindow and reaches the window only through the two
        // helpers below: a method that names the Window type cannot be compiled without WPF.
        static object window;
        /// <summary>
        /// True once a WPF window has been assigned, without loading the Window type.
        /// </summary>
        internal static bool HasWindow { get { return window != null; } }
        internal static bool WindowCheckAccess() { return Window.Dispatcher.CheckAccess(); }
        internal static void WindowBeginInvoke(Delegate d, params object[] args) { Window.Dispatcher.BeginInvoke(d, args); }


        /// <summary>
        /// Runs the self-tests before anything else, so a failing assertion stops type
        /// initialization and every later use of Node fails with a TypeInitializationException.
        /// CurrentEnv is thread-static, so the env created here belongs only to the thread that
        /// first touched Node; other threads get theirs lazily through Env.
        /// </summary>
        static Node()
        {
            // Must exist before any NodeThread, including the event thread created below.
            NodeThread.AllThreads = new List<NodeThread>();
            Node.Test();
            Random = new Random();
            CurrentEnv = new NodeEnv();
            // Puts ExitCode in the "not exited" state before any loop runs.
            ExitCode = Int32.MinValue;
            EventThread = new NodeThread("event");

            ProcessTimers = new List<ProcessTimer>();
            Workers = new List<ProcessWorker>();
            Events = new EventEmitter();
            // Names the events this emitter accepts; the loop, Exit, KeepAlive and EndTiming emit
            // these.
            Events.AddSupportedEvents("started|terminate|error|log|timercompleted|shutdown|restart");
            Sockets = new SocketSleeper();


        }
        // Return the name of the current thread.
        public static string CurrentThreadName
        {
            // Prefers the NodeThread name, then the managed thread name, and falls back to the
            // managed thread ID as text, so the result is never null.
            get
            {
                if (CurrentThread != null)
                    return CurrentThread.Name;
                else if (System.Threading.Thread.CurrentThread.Name != null)
                    return System.Threading.Thread.CurrentThread.Name;
                else
                    return System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
            }
        }
        /// <summary>
        /// Must run before Start or StartBackground in a console host; the ConsoleWorker made here
        /// is begun by the loop.
        /// </summary>
        public static void InitConsole()
        {
            Node.NodeSystem = NodeSystem.Console;
            StdIn = new ConsoleWorker();
        }
        /// <summary>
        /// Registry of keep-alive IDs as one string; "|" means empty and each ID adds "id|", so
        /// holding "a" and "b" gives "|a|b|".
        /// </summary>
        public static string KeepAlives = "|";
        private static Object objKeepAlives = new object();
        /// <summary>
        /// Volatile flag set by the watcher while its loop runs; _RunEventLoop spins on it before
        /// reporting termination.
        /// </summary>
        private static volatile bool watcherRunning = false;


        public static void InitWinForms()
        {
            Node.NodeSystem = NodeSystem.WinForms;
        }
        public static void InitWpf()
        {
            Node.NodeSystem = NodeSystem.Wpf;
        }
        /// <summary>
        /// Returns true unconditionally.
        /// </summary>
        public static bool IsWindows
        {
            get
            {
                return true;
            }
        }


        /// <summary>
        /// Self-test run from the static constructor; the NiceTime cases pin the exact output
        /// format, so changing NiceTime means changing these lines too.
        /// </summary>
        public static void Test()
        {
            try
            {

                // Drive letters are Windows path rules.
                if (System.IO.Path.DirectorySeparatorChar == '\\')
                {
                // Shows that Path.Combine leaves "c:folder" as a drive-relative path, which is
                // what CombinePath works around.
                Assert.AreEqual("c:folder", System.IO.Path.Combine("c:", "folder"));
                Assert.AreEqual("c:\\folder", CombinePath("c:", "folder"));
                }
                Assert.AreEqual("100ms", NiceTime(100));
                Assert.AreEqual("1.200s", NiceTime(1200));
                Assert.AreEqual("1:01.200s", NiceTime(61200));
                Assert.AreEqual("2:01:01.200s", NiceTime(7261200));
                Assert.AreEqual("1d 01:00:01.200s", NiceTime(90001200));
                StringExtension.Test();
                NodeMemoryStream.Test();
            }
            catch (Exception e)
            {
                // Writes the failure to testerror.text in the working directory before rethrowing,
                // because the exception surfaces inside type initialization.
                System.IO.File.WriteAllText("testerror.text", e.ToString());
                throw e;
            }
        }
        /// <summary>
        /// Per-thread environment, created on first use on each thread because CurrentEnv is
        /// thread-static; the creation is logged with its object and thread IDs.
        /// </summary>
        public static NodeEnv Env
        {
            get
            {
                if (Node.CurrentEnv == null)
                {
                    Node.CurrentEnv = new NodeEnv();
                    Node.Log("Created new NodeEnv " + Node.CurrentEnv.ObjectID + "/" + Node.CurrentEnv.ThreadID);
                }
                return Node.CurrentEnv;
            }
        }

        public static void AddCrumb(string crumb)
        {
            Node.Env.AddCrumb(crumb);
        }
        public static string GetCrumbs()
        {
            return Node.Env.GetCrumbs();
        }


        /// <summary>
        /// Returns the current counter value and then advances it.
        /// </summary>
        public static Int64 GetObjectID()
        {
            Int64 id = nextObjectID;
            nextObjectID++;
            return id;
        }

        public static void AddWorker(ProcessWorker w)
        {
            Workers.Add(w);
        }
        public static void RemoveWorker(ProcessWorker w)
        {
            Workers.Remove(w);
        }

        /// <summary>
        /// Linear scan over all NodeThreads returning the first whose Name matches exactly, or null
        /// when none does.
        /// </summary>
        public static NodeThread FindThread(string name)
        {
            for (int i = 0; i < NodeThread.AllThreads.Count; i++)
            {
                NodeThread nt = NodeThread.AllThreads[i];

                if (nt.Name == name)
                    return nt;
            }
            return null;
        }

        /// <summary>
        /// The overloads without a thread name always queue onto the event thread.
        /// </summary>
        public static void NextTick(GCallbackNoArgs cb)
        {
            EventThread.NextTick(cb);
        }
        public static void NextTick(GCallback cb, object param = null)
        {
            EventThread.NextTick(cb, param);
        }
        /// <summary>
        /// An unknown name is logged and fails an assertion before the lookup is repeated for the
        /// queueing call.
        /// </summary>
        public static void NextTick(string threadName, GCallbackNoArgs cb)
        {
            NodeThread Thread = FindThread(threadName);
            if (Thread == null)
            {
                Node.Log("Thread '" + threadName + "' does not exist");
                Assert.Fail("Thread '" + threadName + "' does not exist");
            }
            FindThread(threadName).NextTick(cb);
        }
        /// <summary>
        /// Unlike the overload above, an unknown name reaches NextTick on a null result directly.
        /// </summary>
        public static void NextTick(string threadName, GCallback cb, object param = null)
        {
            FindThread(threadName).NextTick(cb, param);
        }



        /// <summary>
        /// DateTime ticks of local time, in 100 ns units, not the millisecond Environment.TickCount
        /// the watcher compares.
        /// </summary>
        public static Int64 TickCount
        {
            get
            {
                return System.DateTime.Now.Ticks;
            }
        }

        /// <summary>
        /// Creates the marker on first request and names it "Marker n"; an index outside 0 to 49
        /// throws from the array access.
        /// </summary>
        public static TimingMarker GetTimingMarker(int index)
        {
            if (Node.TimingMarker[index] == null)
            {
                Node.TimingMarker[index] = new TimingMarker();
                Node.TimingMarker[index].Name = "Marker " + index;
            }
            return Node.TimingMarker[index];
        }

        public static void SetTimingMarker(int index)
        {
            GetTimingMarker(index).Set();
        }

        // Timer API 
        public static Int64 SetTimeout(int ms, GCallbackNoArgs cb)
        {
            return EventThread.SetTimeout(ms, cb);
        }
        public static Int64 SetTimeout(int ms, GCallback cb, object param = null)
        {
            return EventThread.SetTimeout(ms, cb, param);
        }
        public static Int64 SetInterval(int ms, GCallbackNoArgs cb)
        {
            return EventThread.SetInterval(ms, cb);
        }
        public static Int64 SetInterval(int ms, GCallback cb, object param = null)
        {
            return EventThread.SetInterval(ms, cb, param);
        }
        public static void ClearTimeout(Int64 id)
        {
            EventThread.ClearTimeout(id);
        }

        /// <summary>
        /// Under WinForms, asks the message loop to exit first, then kills the process whatever the
        /// host type.
        /// </summary>
        public static void Terminate()
        {
            Log("Terminate");
            if (Node.NodeSystem == NodeSystem.WinForms)
                System.Windows.Forms.Application.Exit();
            KillApp();
        }

        /// <summary>
        /// Process.Kill ends the process immediately, so the log line must come first and code
        /// after the call is not reached.
        /// </summary>
        private static void KillApp() // Never return
        {
            Log("KillApp"); // But write to the log file before we die.
            Process proc = System.Diagnostics.Process.GetCurrentProcess(); // get the current process
            proc.Kill();
        }

        /// <summary>
        /// Records the exit code, lets "terminate" listeners run, then wakes the event thread so
        /// the loop sees the new ExitCode after its current pump and returns it.
        /// </summary>
        public static void Exit(int exitCode = 0)
        {
            Log("Set Node.ExitCode to " + exitCode + " " + Environment.StackTrace);
            // Note that exitCode cannot be Int32.MinValue.
            ExitCode = exitCode;
            Events.Emit("terminate", null);
            Resume();// The event callback must be called to kill the app.
        }


        public static void PrintStats()
        {
            Node._PrintStats = true;
        }

        /// <summary>
        /// Null until the first AddStartupTask; __RunEventLoop uses null to skip straight to
        /// "started".
        /// </summary>
        private static Queue<GCallbackNoArgs> StartupTasks = null;

        /// <summary>
        /// Tasks run one at a time in the order added, each started by a later CompleteStartupTask
        /// call.
        /// </summary>
        public static void AddStartupTask(GCallbackNoArgs cb)
        {
            if (Node.StartupTasks == null)
                Node.StartupTasks = new Queue<GCallbackNoArgs>();
            Node.StartupTasks.Enqueue(cb);
        }
        /// <summary>
        /// Each call either starts the next queued task on the next tick or, when the queue is
        /// empty, clears it and emits "started". With tasks A and B, the loop's call starts A, the
        /// next call starts B, and the third emits "started".
        /// </summary>
        public static void CompleteStartupTask()
        {
            Log("CompleteStartupTask: " + StartupTasks.Count + " tasks remaining");
            if (StartupTasks.Count == 0)
            {
                StartupTasks = null;
                Node.Events.Emit("started", null);
            }
            else
            {
                var cb = StartupTasks.Dequeue();
                Node.NextTick(cb);
            }
        }


        public static void AssertIsUIThread()
        {
            Assert.AreEqual(true, Node.IsUIThread());
        }
        public static void AssertIsBackgroundThread()
        {
            Assert.AreEqual(true, IsBackgroundThread());
        }
        /// <summary>
        /// False on the event loop thread and on a WPF or WinForms UI thread; true on any other
        /// thread.
        /// </summary>
        public static bool IsBackgroundThread()
        {
            if (Node.IsEventThread()) return false;
            if (HasWindow)
            {
                if (WindowCheckAccess())
                    return false;
            }
            if (Form != null)
            {
                if (Form.InvokeRequired == false)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// With neither a WPF window nor a Form assigned, every thread counts as the UI thread.
        /// </summary>
        public static bool IsUIThread()
        {
            if (Node.HasWindow)
                return Node.WindowCheckAccess();
            else if (Node.Form != null)
            {
                if (Node.Form.InvokeRequired)
                    return false;
                return true;
            }
            else
                return true;
        }
        public static void AssertIsEventThread()
        {
            Assert.AreEqual(true, IsEventThread());
        }
        public static void AssertIsNotEventThread()
        {
            Assert.AreEqual(false, IsEventThread());
        }
        /// <summary>
        /// Compares against the ID recorded by _RunEventLoop; while no loop runs that ID is -1, so
        /// this is false on every thread.
        /// </summary>
        public static bool IsEventThread()
        {
            return Node.eventLoopThreadID == System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        // OnEventThread runs the callback immediately if the current thread is the event thread,
        // otherwise it is queued for the next tick of the event thread.

        // Background thread invokes a callback to be executed on Node's thread.

        public static void OnEventThread(GCallbackNoArgs cb)
        {
            if (IsEventThread())
            {
                cb();
            }
            else
            {
                NextTick(cb);
            }
        }

        // Background thread invokes a callback to be executed on Node's thread.
        public static void OnEventThread(GCallback cb, object param)
        {
            if (IsEventThread())
            {
                cb(param);
            }
            else
            {
                NextTick(cb, param);
            }
        }

        // in a Console.App style application you can simply call Node.Start() 
        // from main() to setup the event model.
        //
        // Node.StartBackground() starts a background thread that pumps the event loop async (no blocking).

        public static void RunWithoutUI()
        {
            while (Node.IsRunning)
            {
                System.Threading.Thread.Sleep(100);
            }
        }
        /// <summary>
        /// Queues main before the worker starts, so it is the first tick the loop runs; returns 0
        /// at once rather than an exit code.
        /// </summary>
        public static int StartBackground(GCallbackNoArgs main)
        {
            ExitCode = int.MinValue;
            Assert.IsFalse(IsRunning);
            if (main != null)
                NextTick(main);
            // Set here as well as in the worker so a second StartBackground call fails its
            // assertion even before the worker thread has begun.
            IsRunning = true;
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_Work);
            backgroundWorker.RunWorkerAsync();
            return 0;
        }
        public static int StartBackground(GCallback main = null)
        {
            ExitCode = int.MinValue;
            Assert.IsFalse(IsRunning, "Node is already running");
            if (main != null)
                NextTick(main, null);
            IsRunning = true;
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_Work);
            backgroundWorker.RunWorkerAsync();
            return 0;
        }
        /// <summary>
        /// Runs on the BackgroundWorker's pool thread, which becomes the event loop thread;
        /// exceptions from the loop are routed to UnhandledException and IsRunning is cleared on
        /// every exit path.
        /// </summary>
        private static void backgroundWorker_Work(object sender, DoWorkEventArgs e)
        {
            Node.IsRunning = true;
            try
            {
                // Subscribed only for the lifetime of the loop and removed in the finally block.
                Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerChange;
                _RunEventLoop();
            }
            catch (Exception ex)
            {
                Node.UnhandledException(ex);
            }
            finally
            {
                Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerChange;

                Node.IsRunning = false;
            }
        }

        /// <summary>
        /// Zeroing the event thread's tick stamp makes the watcher skip its stall checks, so time
        /// spent suspended is not reported as a stalled loop.
        /// </summary>
        static void OnPowerChange(object s, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            Log("OnPowerChange " + e.Mode);
            switch (e.Mode)
            {
                case Microsoft.Win32.PowerModes.Resume:
                    Node.EventThread.tc = 0;
                    break;
                case Microsoft.Win32.PowerModes.Suspend:
                    Node.EventThread.tc = 0;
                    break;
            }
        }

        // Runs the callback on the UI thread.
        public static void OnUIThread(GCallbackNoArgs cb)
        {
            ProcessCallback p = new ProcessCallback();
            p.SetCallback(cb);
            p.FireOnUIThread = true;
            p.Invoke();
        }
        public static void OnUI(GCallbackNoArgs cb)
        {
            Node.OnUIThread(cb);
        }
        public static void OnUIThread(GCallback cb, object param)
        {
            ProcessCallback p = new ProcessCallback();
            p.SetCallback(cb, param);
            p.FireOnUIThread = true;
            p.Invoke();
        }

        public static void OnUI(GCallback cb, object param)
        {
            Node.OnUIThread(cb, param);
        }


        // This creates a callback that run on EventThread and then runs the callback on the UI (WPF or WINFORMS) thread.
        public static Int64 SetUITimeout(int ms, GCallbackNoArgs cb)
        {
            Assert.IsNotNull(cb);

            TimerCallback h = new TimerCallback();
            h.SetCallback(cb);
            h.FireAfter = System.DateTime.Now.AddMilliseconds(ms).Ticks;
            h.FireOnUIThread = true;
            // Timer IDs come from the same counter as GetObjectID.
            h.TimerID = Node.nextObjectID++;
            Node.EventThread.Timers.Add(h);
            // Wakes the event thread so it can account for the new timer's deadline.
            Node.EventThread.Resume();
            return h.TimerID;
        }
        public static Int64 SetUITimeout(int ms, GCallback cb, object param = null)
        {
            Assert.IsNotNull(cb);

            TimerCallback h = new TimerCallback();
            h.SetCallback(cb, param);
            h.FireAfter = System.DateTime.Now.AddMilliseconds(ms).Ticks;
            h.FireOnUIThread = true;
            h.TimerID = Node.nextObjectID++;
            Node.EventThread.Timers.Add(h);
            Node.EventThread.Resume();
            return h.TimerID;
        }



        // This is a blocking event pump.
        // Node will run until another callback calls Node.Exit( ExitCode )
        public static int Start(GCallback main = null)
        {
            ExitCode = int.MinValue;
            Assert.IsFalse(IsRunning);
            IsRunning = true;
            try
            {
                return _RunEventLoop(main);
            }
            finally
            {
                IsRunning = false;
            }
        }
        /// <summary>
        /// Logs the declaring type and method name of the callback's delegate, trying cb0 before
        /// cb1, only while DebugAlive is on.
        /// </summary>
        private static void DebugCallback(string prefix, ProcessCallback p)
        {
            if (Node.DebugAlive)
            {
                Delegate name = p.cb0;

                if (name == null)
                    name = p.cb1;

                if (name != null)
                    Node.Log(prefix + name.Method.DeclaringType.Name + "::" + name.Method.Name);
            }
        }

        /// <summary>
        /// Adds or removes one entry under the lock. Adding to an empty registry emits "restart";
        /// any call that leaves the registry at "|" emits "shutdown", including a removal when it
        /// was already empty.
        /// </summary>
        public static void KeepAlive(string id, bool keepAlive)
        {
            lock (objKeepAlives)
            {
                if (keepAlive)
                {
                    string old = KeepAlives;
                    // Appends without checking for duplicates, so the same ID can be held more
                    // than once.
                    KeepAlives = KeepAlives + id + "|";
                    Log("KeepAlive " + id + " added.");
                    if (old == "|")
                        Node.Events.Emit("restart", null);
                }
                else
                {
                    // Locates the first delimited occurrence of the ID before cutting it out.
                    int i = KeepAlives.IndexOf("|" + id + "|");
                    if (i != -1)
                        KeepAlives = KeepAlives.Substring(0, i) + KeepAlives.Substring(i + id.Length + 1);
                    Log("KeepAlive " + id + " removed.");
                }
                Log("KeepAlives are now " + KeepAlives);
                if (KeepAlives == "|")
                {
                    Log("Could terminate");
                    Node.Events.Emit("shutdown", null);
                }
            }
        }

        /// <summary>
        /// Like KeepAlive, but any existing "|id|" is replaced by "|" before appending, so the ID
        /// ends up once and last. "|a|b|" plus "a" becomes "|b|a|"; removing "b" from that leaves
        /// "|a|".
        /// </summary>
        public static void KeepAliveOnce(string id, bool keepAlive)
        {
            lock (objKeepAlives)
            {
                if (keepAlive)
                {
                    string old = KeepAlives;
                    KeepAlives = KeepAlives.Replace("|" + id + "|", "|") + id + "|";
                    Log("KeepAlive " + id + " added.");
                    if (old == "|")
                        Node.Events.Emit("restart", null);
                }
                else
                {
                    KeepAlives = KeepAlives.Replace("|" + id + "|", "|");
                    Log("KeepAlive " + id + " removed.");
                }
                Log("KeepAlives are now " + KeepAlives);
                if (KeepAlives == "|")
                {
                    Log("Could terminate");
                    Node.Events.Emit("shutdown", null);
                }
            }
        }

        /// <summary>
        /// Managed thread ID of the thread running the loop, -1 while none runs; background jobs
        /// read it to tell whether shutdown has begun.
        /// </summary>
        public static int eventLoopThreadID = -1;

        private static BackgroundWorker backgroundWorker;

        /// <summary>
        /// Records the loop thread so IsEventThread works, runs the loop, waits for the watcher to
        /// finish, then clears the recorded ID and emits "terminated".
        /// </summary>
        private static int _RunEventLoop(GCallback main = null)
        {
            eventLoopThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId;

            int code = __RunEventLoop(main);
            // Waits until the watcher leaves its loop. It leaves only once ExitCode is no
            // longer Int32.MinValue, and both exit paths of __RunEventLoop guarantee that.
            while (watcherRunning)
            {
                // Wait for the watcher thread to end
                System.Threading.Thread.Sleep(10);
            }

            // Shown by any late stall report once the loop has ended.
            CurrentCallback = "Terminated";

            eventLoopThreadID = -1;


            Node.Events.Emit("terminated", null);
            return code;
        }

        /// <summary>
        /// Builds a single diagnostic line from thread pool limits and free counts, SslSocket and
        /// NodeByteArray counters, native socket counts and the current callback text.
        /// </summary>
        public static string GetOnStalled()
        {
            int workerThreads;
            int portThreads;
            ThreadPool.GetMaxThreads(out workerThreads, out portThreads);
            int availableworkerThreads;
            int availableportThreads;
            ThreadPool.GetAvailableThreads(out availableworkerThreads, out availableportThreads);
            string s = "  workerThreads=" + workerThreads + "(" + availableworkerThreads + " available)";
            s += ", portThreads=" + portThreads + "(" + availableportThreads + " available)";
            s += ", SslSocket.StuckInRead=" + SslSocket.StuckInRead.ToString();
            s += ", SslSocket.StuckInWrite=" + SslSocket.StuckInWrite.ToString();
            s += ", SslSocket.StuckInAuthClient=" + SslSocket.StuckInAuthClient.ToString();
            s += ", SslSocket.StuckInAuthServer=" + SslSocket.StuckInAuthServer.ToString();
            s += ", SslSocket.ServerSockets=" + SslSocket.ServerSockets.ToString();
            s += ", SslSocket.ClientSockets=" + SslSocket.ClientSockets.ToString();
            s += ", SslSocket.FailedAuth=" + SslSocket.FailedAuth.ToString();
            s += ", NodeByteArray.Allocated=" + NodeByteArray.Allocated + " " + NodeByteArray.AllocatedBytes + "b";
            s += ", NodeByteArray.InUse=" + NodeByteArray.InUse + " " + NodeByteArray.InUseBytes + "b";

            s += ", OpenSocketCount=" + Native.OpenSocketCount;
            s += ", PartiallyOpenSocketCount=" + Native.PartiallyOpenSocketCount;
            if (Node.CurrentCallback != null)
                s += ", CurrentCallback=" + Node.CurrentCallback;
            return s;
        }
        public static void OnStalled()
        {
            Log(GetOnStalled());
        }

        /// <summary>
        /// Runs on a pool thread once per second until ExitCode is set. The event thread's tc is a
        /// millisecond Environment.TickCount stamp; unchecked int subtraction keeps the difference
        /// right across TickCount wrap-around. A tc of 0 means nothing is measured.
        /// </summary>
        private static void Watcher()
        {
            try
            {
                watcherRunning = true;
                NodeThread eventThread = EventThread;
                while (ExitCode == Int32.MinValue)
                {
                    if (eventThread.tc != 0)
                    {
                        int tickCount = Environment.TickCount;
                        int diff = tickCount - eventThread.tc;
                        // Over 10 seconds the stall is logged with diagnostics on every one-second
                        // check.
                        if (diff > 10000)
                        {
                            Node.Log("Event loop on thread " + eventLoopThreadID + " is stalled for " + diff);
                            Node.OnStalled();
                        }
                        if (diff > 60000)
                        {
                            // Between 60 and 120 seconds the process is killed; a gap of 120
                            // seconds or more instead resets tc to now, so the next count starts
                            // fresh rather than killing.
                            if (diff < 120000)
                            {
                                Node.Log("Killing app - event loop on thread " + eventLoopThreadID + " hasn't responded for a minute");
                                Node.OnStalled();
                                Node.Terminate();
                            }
                            else
                            {
                                eventThread.tc = tickCount;
                            }
                        }
                        // Independent of stalls, diagnostics are logged at most about every 10
                        // seconds, tracked by lasttc.
                        if (tickCount - eventThread.lasttc > 10000)
                        {
                            Node.OnStalled();
                            eventThread.lasttc = tickCount;
                        }
                    }
                    System.Threading.Thread.Sleep(1000);
                }
                Node.Log("Watcher terminated");
            }
            finally
            {
                watcherRunning = false;
            }
        }
        /// <summary>
        /// Starts stdin, sockets and the event thread, runs startup tasks or emits "started",
        /// launches the watcher, then loops: pump the event thread, return when ExitCode is set,
        /// then pump each worker and pull the event thread's ResumeAt down to the earliest time a
        /// worker asked for.
        /// </summary>
        private static int __RunEventLoop(GCallback main = null)
        {
            Assert.AreNotEqual(NodeSystem.None, NodeSystem, "Node.InitConsole/InitWinForms/InitWpf has not been called.");
            // A thread without a name gets "EventLoop" plus its managed ID.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "EventLoop" + Thread.CurrentThread.ManagedThreadId.ToString();

            if (Node.StdIn != null)
                Node.StdIn.Begin();
            Node.Sockets.Begin();

            if (main != null)
                Node.EventThread.NextTick(main, null);
            Node.EventThread.Begin();

            int nActiveWorkers = 0;

            if (Node.StartupTasks != null)
            {
                Node.CompleteStartupTask();
            }
            else
            {
                Node.Events.Emit("started", null);
            }


            // The loop must keep one environment; the assertion inside the loop compares each pass
            // against this ID.
            Int64 ObjectID = Node.Env.ObjectID;

            if (EnableWatcher)
                Node.OnBackgroundThread(Watcher);

            // The watcher occupies one background slot for the life of the loop, so it is excluded
            // from the count that keeps the loop alive.
            int minBackgroundProcesses = 0;
            if (EnableWatcher)
                minBackgroundProcesses++;

            Log("RunEventLoop started");

            while (true)
            {
                Assert.AreEqual(ObjectID, Node.Env.ObjectID);
                Node.Env.ResetCrumbs();
                if (Node.DebugAlive)
                    Node.Log("BeginEventLoop nActiveWorkers=" + nActiveWorkers + ", QueuedBackgroundProcesses=" + Node.QueuedBackgroundProcesses + ", minBackgroundProcesses=" + minBackgroundProcesses + ", Timers=" + Node.EventThread.Timers.Count + ", NextTickCallbacks=" + Node.EventThread.NextTickCallbacks.Count + ", KeepAlives=" + Node.KeepAlives);

                // Once Pump returns false, the loop still continues while a worker was active in
                // the previous pass or background jobs other than the watcher remain; with the
                // watcher on, one extra queued job makes the count 2, above 1, so looping goes on.
                if (Node.EventThread.Pump() == false)
                {
                    if (nActiveWorkers > 0 || Node.QueuedBackgroundProcesses > minBackgroundProcesses)
                    {
                    }
                    else
                    {
                        break;
                    }
                }

                if (ExitCode != Int32.MinValue)
                {
                    Node.Log("Node loop exiting(2) with ExitCode=" + ExitCode);
                    Node.Log("EventThread.NextTick.Count=" + Node.EventThread.NextTickCallbacks.Count);
                    Node.EventThread.NextTickCallbacks.Log();
                    return ExitCode;
                }

                // Removes finished workers first, stepping the index back after each removal so
                // the next worker is not skipped.
                for (int i = 0; i < Workers.Count; i++)
                {
                    if (Workers[i].IsFinished)
                    {
                        Workers.RemoveAt(i);
                        i--;
                    }
                }
                nActiveWorkers = 0;
                foreach (ProcessWorker w in Workers)
                {
                    Node.CurrentCallback = "ProcessWorker " + w.GetType().ToString();
                    Int64 tickstart = System.DateTime.Now.Ticks;
                    // A worker counts as active only if this pass returns a time other than
                    // Int64.MaxValue.
                    w.IsActive = false;
                    Int64 next = w.Pump();
                    // Measures wall time of the pump in DateTime ticks and converts to ms; a pump
                    // slower than MaxProcessWorkerMS raises errSlowProcessWorker.
                    if (Node.MaxProcessWorkerMS != 0)
                    {
                        // Log how long we executed
                        tickstart = System.DateTime.Now.Ticks - tickstart;
                        int ms = Node.TicksToMs(tickstart);
                        if (ms > Node.MaxProcessWorkerMS)
                        {
                            Node.EmitError("errSlowProcessWorker", "ProcessWorker " + w.Name + ".Pump has run for " + ms + "ms. The maximum run time is " + Node.MaxProcessWorkerMS);
                        }
                    }
                    if (next != Int64.MaxValue)
                    {
                        nActiveWorkers++;
                        w.IsActive = true;
                    }
                    // Pump results must be non-negative absolute tick times.
                    if (next < 0)
                        Assert.Fail("Worker.Pump returned " + next);
                    if (next < Node.EventThread.ResumeAt)
                    {
                        if (Node.DebugAlive)
                            Node.Log("Worker " + w.Name + " set resume to " + next);
                        Node.EventThread.ResumeAt = next;
                    }
                }

                Node.CurrentCallback = "Looping";
            }
            // Reached only by the break above, so a loop that ran out of work reports 0.
            if (ExitCode == Int32.MinValue)
                ExitCode = 0;
            Node.Log("Node loop exiting(3-no more callbacks) with ExitCode=" + ExitCode);
            return ExitCode;
        }

        /// <summary>
        /// Wakes the event thread from another thread; on the event thread it returns at once
        /// because that thread is already awake. Exceptions from the wake-up are swallowed.
        /// </summary>
        public static void Resume()
        {
            // Resume will be called from some other thread.
            // If this is the event thread, skip it.
            if (CurrentThread == EventThread)
                return;

            try
            {
                EventThread.Resume(); // Async wake up - could fail if there was an unhandled exception
            }
            catch (System.Exception e)
            {
            }
        }

        /// <summary>
        /// Wraps the exception as an ErrorArgs with code "UnhandledException" and sends it through
        /// EmitError.
        /// </summary>
        public static void UnhandledException(System.Exception e)
        {
            ErrorArgs err = new ErrorArgs();
            err.Code = "UnhandledException";
            err.Exception = e;
            Node.EmitError(err);
        }

        /// <summary>
        /// Listeners to "error" get first chance; when none sets Handled, the error is written
        /// through Error with the code as ID and then an assertion fails.
        /// </summary>
        public static void EmitError(ErrorArgs e)
        {
            Node.Events.Emit("error", e);

            if (e.Handled == false)
            {
                string message = e.Message ?? "";
                if (e.Exception != null)
                    message += "Exception was: " + e.Exception.ToString();
                message = "Error " + e.Code + " was not handled. " + message;
                Node.Error(e.Code, message);
                Assert.Fail(message);// Time to crash - could handle this better
            }
        }
        public static void EmitError(string code, string message = null)
        {
            ErrorArgs e = new ErrorArgs();
            e.Code = code;
            e.Message = message;
            EmitError(e);
        }

        /// <summary>
        /// Appends one line prefixed with the local log timestamp, trying up to three times with a
        /// 10 ms pause after each failure; if all three fail, the text is dropped without an error.
        /// </summary>
        public static void LogToFile(string fileName, string text)
        {
            const int RETRY_COUNT = 3;
            for (int i = 0; i < RETRY_COUNT; i++)
            {
                try
                {
                    File.AppendAllText(fileName, Node.GetLocalLogTimeStamp() + ": " + text + "\r\n");
                    break;// That worked
                }
                catch (System.Exception e)
                {
                    Thread.Sleep(10); // nothing better than delay to wait for the file to unfile
                }
            }

        }

        /// <summary>
        /// Forwards with a null ID; a null text is recorded as "&lt;null&gt;".
        /// </summary>
        public static void Log(string text, [CallerMemberName] string name = "", [CallerLineNumber] int line = 0)
        {
            Node.Log((string)null, text, name, line);
        }
        /// <summary>
        /// Unlike Warning, Error and Debug, a log record that nobody handles is not written to the
        /// console or log file.
        /// </summary>
        public static void Log(string id, string text, string name, [CallerLineNumber] int line = 0)
        {
            if (text == null)
                text = "<null>";
            LogArgs e = new LogArgs();
            e.LogType = "LOG";
            e.ID = id;
            e.Text = text;
            e.Handled = false;
            if (Node.LogHandler == null)
                Node.Events.Emit("log", e);
            else
                Node.LogHandler(e);
        }


        /// <summary>
        /// Unhandled warnings go to the thread's log file, when it has one, and to the console with
        /// a yellow WARNING label, both stamped with UTC log time.
        /// </summary>
        public static void Warning(string text)
        {
            LogArgs e = new LogArgs();
            e.LogType = "WARNING";
            e.ID = null;
            e.Text = text;
            e.Handled = false;
            if (Node.LogHandler == null)
                Node.Events.Emit("log", e);
            else
                Node.LogHandler(e);
            if (e.Handled == false)
            {
                string ts = Node.GetUtcLogTimeStamp();
                if (Node.Env.LogFile != null)
                    Node.Env.LogFile.WriteString(ts + " WARNING: " + text + "\r\n", null);
                System.Console.Write(ts + " ");
                System.Console.ForegroundColor = ConsoleColor.Yellow;
                System.Console.Write("WARNING");
                System.Console.ResetColor();
                System.Console.WriteLine(": " + text);
            }
        }
        /// <summary>
        /// Same as above, but the ID in square brackets takes the place of the WARNING label.
        /// </summary>
        public static void Warning(string id, string text)
        {
            LogArgs e = new LogArgs();
            e.LogType = "WARNING";
            e.ID = id;
            e.Text = text;
            e.Handled = false;
            if (Node.LogHandler == null)
                Node.Events.Emit("log", e);
            else
                Node.LogHandler(e);
            if (e.Handled == false)
            {
                string ts = Node.GetUtcLogTimeStamp();
                if (Node.Env.LogFile != null)
                    Node.Env.LogFile.WriteString(ts + " [" + id + "]: " + text + "\r\n", null);
                System.Console.Write(ts + " ");
                System.Console.ForegroundColor = ConsoleColor.Yellow;
                System.Console.Write("[" + id + "]");
                System.Console.ResetColor();
                System.Console.WriteLine(": " + text);
            }
        }

        /// <summary>
        /// Unhandled errors go to the thread's log file, when it has one, and to the console with a
        /// red ERROR label.
        /// </summary>
        public static void Error(string text)
        {
            LogArgs e = new LogArgs();
            e.LogType = "ERROR";
            e.ID = null;
            e.Text = text;
            e.Handled = false;

            if (Node.LogHandler == null)
                Node.Events.Emit("log", e);
            else
                Node.LogHandler(e);
            if (e.Handled == false)
            {
                string ts = Node.GetUtcLogTimeStamp();
                if (Node.Env.LogFile != null)
                    Node.Env.LogFile.WriteString(ts + " ERROR: " + text + "\r\n", null);

                System.Console.Write(ts + " ");
                System.Console.ForegroundColor = ConsoleColor.Red;
                System.Console.Write("ERROR");
                System.Console.ResetColor();
                System.Console.WriteLine(": " + text);
            }
        }
        /// <summary>
        /// Same as above, but the ID in square brackets replaces the ERROR label.
        /// </summary>
        public static void Error(string id, string text)
        {
            LogArgs e = new LogArgs();
            e.LogType = "ERROR";
            e.ID = id;
            e.Text = text;
            e.Handled = false;
            if (Node.LogHandler == null)
                Node.Events.Emit("log", e);
            else
                Node.LogHandler(e);
            if (e.Handled == false)
            {
                string ts = Node.GetUtcLogTimeStamp();
                if (Node.Env.LogFile != null)
                    Node.Env.LogFile.WriteString(ts + " [" + id + "]: " + text + "\r\n", null);
                System.Console.Write(ts + " ");
                System.Console.ForegroundColor = ConsoleColor.Red;
                System.Console.Write("[" + id + "]");
                System.Console.ResetColor();
                System.Console.WriteLine(": " + text);
            }
        }

        /// <summary>
        /// Does nothing unless IsDebug is on; unhandled records print with a blue DEBUG label.
        /// </summary>
        public static void Debug(string text)
        {
            if (Node.IsDebug)
            {
                LogArgs e = new LogArgs();
                e.LogType = "DEBUG";
                e.ID = null;
                e.Text = text;
                e.Handled = false;
                if (Node.LogHandler == null)
                    Node.Events.Emit("log", e);
                else
                    Node.LogHandler(e);
                if (e.Handled == false)
                {
                    string ts = Node.GetUtcLogTimeStamp();
                    if (Node.Env.LogFile != null)
                        Node.Env.LogFile.WriteString(ts + " [DEBUG]: " + text + "\r\n", null);
                    System.Console.Write(ts + " ");
                    System.Console.ForegroundColor = ConsoleColor.Blue;
                    System.Console.Write("DEBUG");
                    System.Console.ResetColor();
                    System.Console.WriteLine(": " + text);
                }
            }
        }

        /// <summary>
        /// Maps num from 0..range onto 0..scaleRange with integer division; 50 of 200 on a scale of
        /// 100 gives 25, and a range of 0 gives 0.
        /// </summary>
        public static int ScaleNumber(Int64 num, Int64 range, int scaleRange)
        {
            if (range == 0)
                return 0;
            Int64 v = (num * scaleRange) / range;
            return (int)v;
        }

        /// <summary>
        /// Splits seconds into hours, minutes and seconds, adding a day count at 24 hours or more;
        /// 90061 gives hr 25, min 1, sec 1, then "1d 01:01:01".
        /// </summary>
        public static string SecondsToTime(int sec)
        {
            int hr = sec / (60 * 60);
            sec -= (hr * 60 * 60);
            int min = sec / 60;
            sec -= (min * 60);
            if (hr < 24)
                return hr.ToString("00") + ":" + min.ToString("00") + ":" + sec.ToString("00");
            else
            {
                int d = hr / 24;
                hr -= d * 24;
                return d + "d " + hr.ToString("00") + ":" + min.ToString("00") + ":" + sec.ToString("00");
            }
        }
        public static string MsToTime(int ms)
        {
            return SecondsToTime(ms / 1000);

        }
        /// <summary>
        /// Converts through TicksToMs, so negative ticks show as "00:00:00".
        /// </summary>
        public static string TicksToTime(Int64 ticks)
        {
            return SecondsToTime(TicksToMs(ticks)/1000);

        }


        /// <summary>
        /// Turns a duration in DateTime ticks into ms, clamping negatives to 0 and huge values to
        /// int.MaxValue; 25,000 ticks gives 2.
        /// </summary>
        public static int TicksToMs(Int64 ticks)
        {
            if (ticks < 0)
                return 0;
            ticks /= 10000;// one Ms = 10k ticks
            if (ticks > int.MaxValue)
                return int.MaxValue;
            return (int)ticks;
        }
        /// <summary>
        /// Treats the argument as an absolute DateTime tick time and returns the ms left until it,
        /// or 0 once it has passed.
        /// </summary>
        public static int TickToMs(Int64 ticks)
        {
            long now = System.DateTime.Now.Ticks;
            if (ticks < now)
                return 0;
            ticks = (ticks - now) / 10000;// one Ms = 10k ticks
            if (ticks > int.MaxValue)
                return int.MaxValue;
            return (int)ticks;
        }
        /// <summary>
        /// Negative input gives 0; the long literal keeps ms times 10000 from overflowing int.
        /// </summary>
        public static Int64 MsToTicks(int ms)
        {
            if (ms < 0)
                return 0;
            return ms * 10000L;// one Ms = 10k ticks
        }

        // Node.QueueBackground() will create a background thread and call the event on that thread.
        // Watch out that the environment switches as soon as we call QueueBackground() so relevent state (local variables) may not be reachable.
        public static void OnBackgroundThread(GCallbackNoArgs cb)
        {
            ProcessCallback p = new ProcessCallback();
            p.SetCallback(cb);
            QueueBackground(p);
        }
        public static void QueueBackground(GCallbackNoArgs cb)
        {
            OnBackgroundThread(cb);
        }

        public static void OnBackgroundThread(GCallback cb, object param)
        {
            ProcessCallback p = new ProcessCallback();
            p.SetCallback(cb, param);
            QueueBackground(p);
        }
        public static void QueueBackground(GCallback cb, object param)
        {
            OnBackgroundThread(cb, param);
        }
        /// <summary>
        /// The queued count rises before the work item is queued, so the loop sees pending work at
        /// once. Both counters fall whether the callback returns or throws, and after a normal
        /// return Resume wakes the loop to re-check whether it can exit.
        /// </summary>
        private static void QueueBackground(ProcessCallback p)
        {
            System.Threading.Interlocked.Increment(ref Node.QueuedBackgroundProcesses);
            Assert.AreEqual(true, System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(
                (_p) =>
                {
                    try
                    {
                        System.Threading.Interlocked.Increment(ref Node.RunningBackgroundProcesses);
                        Assert.AreEqual(false, IsEventThread(), "QueueBackground is running on event thread");
                        Node.Env.ResetCrumbs();
                        p.Invoke();
                        System.Threading.Interlocked.Decrement(ref Node.RunningBackgroundProcesses);
                        System.Threading.Interlocked.Decrement(ref Node.QueuedBackgroundProcesses);
                        Node.Resume();
                    }
                    catch (ThreadAbortException e)
                    {
                        // We expect a ThreadAbortException when we Node.KillApp() so quietly ignore this.
                        System.Threading.Interlocked.Decrement(ref Node.RunningBackgroundProcesses);
                        System.Threading.Interlocked.Decrement(ref Node.QueuedBackgroundProcesses);
                        // An abort after the loop has ended is dropped silently; during a running
                        // loop it is reported as unhandled.
                        if (Node.eventLoopThreadID == -1)
                            return; // We are shutting down.
                        Node.Log("<< Background (failed - ThreadAbortException) " + Thread.CurrentThread.ManagedThreadId.ToString());
                        Node.UnhandledException(e);
                    }
                    catch (System.Exception e)
                    {
                        System.Threading.Interlocked.Decrement(ref Node.RunningBackgroundProcesses);
                        System.Threading.Interlocked.Decrement(ref Node.QueuedBackgroundProcesses);
                        Node.Log("<< Background (failed) " + Thread.CurrentThread.ManagedThreadId.ToString());
                        Node.UnhandledException(e);
                    }
                }
            ), p));
        }

        /// <summary>
        /// Registers and starts a named timer; allowedRuntimeMs of 0 means no limit, and the timer
        /// must be passed to EndTiming to leave ProcessTimers.
        /// </summary>
        public static ProcessTimer BeginTiming(string name, int allowedRuntimeMs = 0)
        {
            ProcessTimer pt = new ProcessTimer();
            pt.Name = name;
            pt.AllowedRuntimeMs = allowedRuntimeMs;
            Node.ProcessTimers.Add(pt);
            pt.Start();
            return pt;
        }
        /// <summary>
        /// Unregisters the timer, emits "timercompleted", logs the duration and warns when a set
        /// limit was exceeded.
        /// </summary>
        public static void EndTiming(ProcessTimer t)
        {
            Node.ProcessTimers.Remove(t);
            TimerCompletedArgs args = new TimerCompletedArgs();
            args.Timer = t;
            Node.Events.Emit("timercompleted", args);
            Node.Log(t.Name + " ran for " + Node.NiceTime(t.DurationMs));
            if (t.AllowedRuntimeMs != 0)
            {
                if (t.DurationMs > t.AllowedRuntimeMs)
                {
                    Node.Warning("Timer" + t.Name, "ProcessTimer " + t.Name + " ran for " + Node.NiceTime(t.DurationMs) + " but is only allowed to run for " + t.AllowedRuntimeMs + "ms");
                }
            }
        }

        /// <summary>
        /// Under one second prints zero-padded ms ("005ms"). Otherwise splits into days, hours,
        /// minutes, seconds and leftover ms, dropping leading zero units: 90001200 gives s 90001,
        /// hr 25, s 1, min 0, day 1, hr 1, ms 200, so "1d 01:00:01.200s".
        /// </summary>
        public static string NiceTime(int ms)
        {
            if (ms < 1000)
                return ms.ToString("000") + "ms";
            else
            {
                int s = ms / 1000;
                int hr = s / (60 * 60);
                s -= hr * 60 * 60;
                int min = s / (60);
                s -= min * 60;
                int day = hr / 24;
                hr -= day * 24;
                // Subtracts every whole second already accounted for, leaving only the sub-second
                // ms.
                ms -= ((day * 24 + hr) * 60 + min) * 60 * 1000 + s * 1000;
                if (day != 0)
                    return day + "d " + hr.ToString("00") + ":" + min.ToString("00") + ":" + s.ToString("00") + "." + ms.ToString("000") + "s";
                else if (hr == 0)
                {
                    if (min == 0)
                        return s.ToString("0") + "." + ms.ToString("000") + "s";
                    else
                        return min.ToString("0") + ":" + s.ToString("00") + "." + ms.ToString("000") + "s";
                }
                else
                    return hr.ToString("0") + ":" + min.ToString("00") + ":" + s.ToString("00") + "." + ms.ToString("000") + "s";
            }
        }
        #region

        /// <summary>
        /// Timers with a limit are reported once over it; timers without one only after ms, 30
        /// seconds by default.
        /// </summary>
        public static void PrintLongRunningTimers(int ms = 30000)
        {
            foreach (ProcessTimer t in Node.ProcessTimers)
            {
                if (t.AllowedRuntimeMs != 0)
                {
                    if (t.DurationMs > t.AllowedRuntimeMs)
                    {
                        Node.Warning("Timer" + t.Name, "ProcessTimer " + t.Name + " has been running for " + Node.NiceTime(t.DurationMs) + " but is only allowed to run for " + t.AllowedRuntimeMs + "ms");
                    }
                }
                else
                {
                    if (t.DurationMs > ms)
                    {
                        Node.Warning("Timer" + t.Name, "ProcessTimer " + t.Name + " has been running for " + Node.NiceTime(t.DurationMs));
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Only logs "name=value".
        /// </summary>
        public static void AddStat(string name, int value)
        {
            Node.Log(name + "=" + value);
        }

        public static void AddCounter(string name, int delta)
        {
            Node.Log(name + "+=" + delta);
        }
        private static MimeInfoList _Mime = null;
        /// <summary>
        /// Created on first access.
        /// </summary>
        public static MimeInfoList Mime
        {
            get
            {
                if (_Mime == null)
                    _Mime = new MimeInfoList();
                return _Mime;
            }
        }

        /// <summary>
        /// Removes '/', '+' and '=' from the Base64 hash so it can be used as a file name; the
        /// result can be shorter than 28 characters.
        /// </summary>
        public static string HashFileName(string data)
        {
            return Node.Hash(data).Replace("/", "").Replace("+", "").Replace("=", "");
        }
        public static string Hash(string data)
        {
            return Node.CreateHash_SHA1(data);
        }
        public static string Hash(byte[] data)
        {
            return Node.CreateHash_SHA1(data);
        }
        /// <summary>
        /// Hashes the UTF-8 bytes of the string.
        /// </summary>
        public static string CreateHash_SHA1(string data)
        {
            UTF8Encoding utf8 = new UTF8Encoding();
            return Node.CreateHash_SHA1(utf8.GetBytes(data));
        }
        public static string CreateHash_SHA1(byte[] data)
        {
            System.Security.Cryptography.SHA1 sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            byte[] hash = sha1.ComputeHash(data);

            string base64 = Convert.ToBase64String(hash);
            // SHA-1 yields 20 bytes, which Base64 always encodes as 28 characters ending in one
            // '='.
            Assert.AreEqual(28, base64.Length);
            return base64;
        }

        /// <summary>
        /// Formats as "yyyyMMdd HH:mm:ss.fff" with zero padding, used to prefix log lines.
        /// </summary>
        public static string GetLogTimeStamp(DateTime dt)
        {
            return string.Format("{0:D4}{1:D2}{2:D2} {3:D2}:{4:D2}:{5:D2}.{6:D3}",
                dt.Year,
                dt.Month,
                dt.Day,
                dt.Hour,
                dt.Minute,
                dt.Second,
                dt.Millisecond);
        }
        public static string GetUtcLogTimeStamp()
        {
            return Node.GetUtcLogTimeStamp(System.DateTime.Now);
        }
        /// <summary>
        /// Converts the given local time to UTC before formatting.
        /// </summary>
        public static string GetUtcLogTimeStamp(DateTime dtLocal)
        {
            return GetLogTimeStamp(System.TimeZone.CurrentTimeZone.ToUniversalTime(dtLocal));
        }
        public static string GetLocalLogTimeStamp()
        {
            return Node.GetLogTimeStamp(System.DateTime.Now);
        }
        public static string GetLocalLogTimeStamp(DateTime dtLocal)
        {
            return GetLogTimeStamp(dtLocal);
        }

        public static string GetTimeStamp()
        {
            return Node.GetTimeStamp(System.DateTime.UtcNow);
        }

        /// <summary>
        /// A Local-kind value is converted to UTC; Unspecified and Utc values are formatted as
        /// given. The result is 16 digits, ending in hundredths of a second, so ms 457 becomes 45.
        /// </summary>
        public static string GetTimeStamp(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Local)
                dt = TimeZone.CurrentTimeZone.ToUniversalTime(dt);

            return string.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D2}",
                dt.Year,
                dt.Month,
                dt.Day,
                dt.Hour,
                dt.Minute,
                dt.Second,
                dt.Millisecond / 10);
        }

        public static string GetLocalTimeStamp()
        {
            return Node.GetLocalTimeStamp(System.DateTime.Now);
        }

        /// <summary>
        /// Only a Utc-kind value is converted; any other kind is treated as already local.
        /// </summary>
        public static string GetLocalTimeStamp(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Utc)
                dt = TimeZone.CurrentTimeZone.ToLocalTime(dt);

            return string.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D2}",
                dt.Year,
                dt.Month,
                dt.Day,
                dt.Hour,
                dt.Minute,
                dt.Second,
                dt.Millisecond / 10);
        }


        /// <summary>
        /// Parses the 16-digit form from GetLocalTimeStamp; the last two digits are hundredths, so
        /// 45 becomes 450 ms and up to 9 ms of the original is lost. A non-numeric field parses as
        /// -1 and the DateTime constructor then throws.
        /// </summary>
        public static DateTime LocalTimeStampToLocalDateTime(string localTimestamp)
        {
            Assert.AreEqual(16, localTimestamp.Length);
            return new DateTime(
                StringToInt32(localTimestamp.Substring(0, 4), -1),
                StringToInt32(localTimestamp.Substring(4, 2), -1),
                StringToInt32(localTimestamp.Substring(6, 2), -1),
                StringToInt32(localTimestamp.Substring(8, 2), -1),
                StringToInt32(localTimestamp.Substring(10, 2), -1),
                StringToInt32(localTimestamp.Substring(12, 2), -1),
                StringToInt32(localTimestamp.Substring(14, 2), -1) * 10,
                DateTimeKind.Local);
        }

        /// <summary>
        /// Same layout as above, read as UTC.
        /// </summary>
        public static DateTime TimeStampToUtcDateTime(string utcTimestamp)
        {
            Assert.AreEqual(16, utcTimestamp.Length);
            return new DateTime(
                StringToInt32( utcTimestamp.Substring(0, 4), -1),
                StringToInt32(utcTimestamp.Substring(4, 2), -1),
                StringToInt32(utcTimestamp.Substring(6, 2), -1),
                StringToInt32(utcTimestamp.Substring(8, 2), -1),
                StringToInt32(utcTimestamp.Substring(10, 2), -1),
                StringToInt32(utcTimestamp.Substring(12, 2), -1),
                StringToInt32(utcTimestamp.Substring(14, 2), -1)*10,
                DateTimeKind.Utc);
        }
        public static DateTime TimeStampToLocalDateTime(string utcTimestamp)
        {
            return System.TimeZone.CurrentTimeZone.ToLocalTime(TimeStampToUtcDateTime(utcTimestamp));
        }

        public static double StringToDouble(string s, double defaultValue = -1.0)
        {
            if (s == null)
                return defaultValue;
            try
            {
                return Convert.ToDouble(s);
            }
            catch
            {
            }
            return defaultValue;
        }
        /// <summary>
        /// Cuts at the first '.', so "12.9" gives 12 and "-3.5" gives -3; ".5" leaves an empty
        /// string, which fails to convert and returns defaultValue.
        /// </summary>
        public static Int32 StringToInt32(string s, Int32 defaultValue = -1)
        {
            if (s == null)
                return defaultValue;
            int i = s.IndexOf(".");
            if (i != -1)
                s = s.Substring(0, i);
            try
            {
                i = Convert.ToInt32(s);
                return i;
            }
            catch
            {
            }
            return defaultValue;
        }
        public static Int64 StringToLong(string s, Int64 defaultValue = -1)
        {
            if (s == null)
                return defaultValue;
            int i = s.IndexOf(".");
            if (i != -1)
                s = s.Substring(0, i);
            try
            {
                return Convert.ToInt64(s);
            }
            catch
            {
            }
            return defaultValue;
        }

        private static List<ReadyWaiter> readyWaiters = null;

        /// <summary>
        /// Runs and removes every waiter registered for this object under the lock. After each
        /// callback the scan restarts from the start, since the callback may change the list.
        /// </summary>
        public static void Ready(IReady obj)
        {
            if (readyWaiters == null)
                return;
            lock (readyWaiters)
            {
                for (int i = 0; i < readyWaiters.Count; i++)
                {
                    ReadyWaiter rw = readyWaiters[i];
                    if (rw.obj == obj)
                    {
                        rw.obj = null;
                        Node.Log("Ready invoking " + rw.cb.Method.DeclaringType.Name + "::" + rw.cb.Method.Name);
                        readyWaiters.RemoveAt(i);
                        rw.cb(obj);
                        Node.Log("Ready invoked " + rw.cb.Method.DeclaringType.Name + "::" + rw.cb.Method.Name);
                        i = -1;
                    }
                }
            }
        }

        /// <summary>
        /// An object already ready gets its callback at once and true is returned; otherwise the
        /// waiter is stored until Ready is called for it, and false is returned.
        /// </summary>
        public static bool OnReady(IReady obj, ReadyCallback cb)
        {
            if (obj.IsReady)
            {
                cb(obj);
                return true;
            }
            if (readyWaiters == null)
                readyWaiters = new List<ReadyWaiter>();
            ReadyWaiter rw = new ReadyWaiter();
            rw.obj = obj;
            rw.cb = cb;
            readyWaiters.Add(rw);
            return false;
        }
        /// <summary>
        /// A bare drive like "c:" gets a backslash so the result is rooted: ("c:", "folder") gives
        /// "c:\folder", not "c:folder". Forward slashes in either part become the platform
        /// separator.
        /// </summary>
        public static string CombinePath(string a, string b)
        {
            if (a != null)
            {
                if (a.Length == 2)
                {
                    if (a[1] == ':')
                    {
                        a += "\\";
                    }
                }
                a = a.Replace('/', Path.DirectorySeparatorChar);
            }
            if (b != null)
                b = b.Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(a, b);
        }


        /// <summary>
        /// Joins with the separator only when both sides are non-empty; ("a", "/", "") gives "a".
        /// </summary>
        public static string Combine(string left, string sep, string right)
        {
            if (string.IsNullOrEmpty(left))
                return right;
            if (string.IsNullOrEmpty(right))
                return left;
            return left + sep + right;
        }

        public static string ApplicationPath
        {
            get
            {
                System.Reflection.Assembly b = System.Reflection.Assembly.GetAssembly(typeof(NodeFile));
                string url = b.CodeBase;
                Assert.AreEqual(true, url.ToUpper().StartsWith("FILE://"), "CodeBase is " + url);
                url = url.Substring(7, url.LastIndexOf('/') - 7);
                for (; url.StartsWith("/"); url = url.Substring(1, url.Length - 1)) ;
                if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
                {
                    url = "/" + url;
                }
                else
                {
                    if (url.IndexOf(":") == -1)
                        url = "//" + url;
                    url = url.Replace("/", "\\");
                }

                return url;
            }
        }
        public static void LogMemoryStats()
        {
            Node.Log("MemoryStats:");
            Process p = Process.GetCurrentProcess();
            // Process values are cached from the last read, so Refresh is needed for current
            // figures.
            p.Refresh(); // add this to refresh the values
            Node.Log("PrivateMemorySize64=" + p.PrivateMemorySize64.ToString("#,##0"));
            Node.Log("TotalMemory=" + System.GC.GetTotalMemory(false).ToString("#,##0"));
            Node.Log("WorkingSet64=" + p.WorkingSet64.ToString("#,##0"));
            Node.Log("PriorityClass=" + p.PriorityClass.ToString());
            Node.Log("UserProcessorTime=" + p.UserProcessorTime.ToString());
            Node.Log("PrivilegedProcessorTime=" + p.PrivilegedProcessorTime.ToString());
            Node.Log("TotalProcessorTime=" + p.TotalProcessorTime.ToString());
            Node.Log("PagedSystemMemorySize64=" + p.PagedSystemMemorySize64.ToString("#,##0"));
            Node.Log("PagedMemorySize64=" + p.PagedMemorySize64.ToString("#,##0"));
        }
    }
}
