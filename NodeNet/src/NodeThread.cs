/*
 * Runs a per-thread event loop in the style of process.nextTick and setTimeout. Each NodeThread
 * owns a queue of next-tick callbacks and a set of timers. Its Pump method sleeps until the
 * earliest due time, then runs due timers and queued callbacks. NextTick, SetTimeout and
 * SetInterval add work and then call Resume, which wakes the sleeping loop through a monitor on
 * objSleep and the WakeUp flag. ProcessSleeper waits by calling Node.CurrentThread.Sleep, so Begin
 * must set Node.CurrentThread before the first Pump. Setting ExitCode to anything other than
 * Int32.MinValue ends the loop at its next check.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Mime;
using System.Security.Policy;
using System.Threading;

namespace NodeNet
{
    public class NodeThread : EventEmitter
    {
        /// <summary>
        /// Every constructed NodeThread adds itself here, so the list must already be non-null when
        /// the constructor runs or construction throws.
        /// </summary>
        public static System.Collections.Generic.List<NodeThread> AllThreads;
        public string Name;
        public ProcessSleeper Sleeper;
        public bool IsRunning;
        public bool DebugAlive;
        /// <summary>
        /// Int32.MinValue means no exit has been requested; any other value makes ShouldExit, and
        /// the check at the end of Pump, stop the loop.
        /// </summary>
        public int ExitCode;
        /// <summary>
        /// Text saying what the loop is doing at the moment, such as the pending sleep period,
        /// "ProcessCallbacks" or "Looping"; it is set at each stage of Pump.
        /// </summary>
        public string CurrentCallback;

        private System.Object objSleep;
        public int tc;
        public int lasttc;
        /// <summary>
        /// Set by Resume and consumed by Sleep under objSleep. It stays set until a Sleep call
        /// clears it, so a Resume made while the loop is busy still makes the next wait return at
        /// once.
        /// </summary>
        public bool WakeUp = false;
        private System.ComponentModel.BackgroundWorker backgroundWorker;
        internal TimerCallbacks Timers;
        internal ProcessCallbacks NextTickCallbacks;
        /// <summary>
        /// Next wake-up time in DateTime ticks. Pump sleeps until this time and then recomputes it
        /// as the earliest of the default cap, the next timer and any pending next-tick work.
        /// </summary>
        public long ResumeAt;
        /// <summary>
        /// True only while Sleep is inside Monitor.Wait, so Resume knows whether a Pulse is needed.
        /// </summary>
        private bool isSleeping;

        public NodeThread(string name)
        {
            Name = name;
            AllThreads.Add(this);

            Sleeper = new ProcessSleeper();
            IsRunning = false;
            DebugAlive = false;
            ExitCode = System.Int32.MinValue;
            CurrentCallback = null;

            objSleep = new Object();
            tc = 0;

            Timers = new TimerCallbacks();
            NextTickCallbacks = new ProcessCallbacks();
        }

        public void Start()
        {
            // The loop runs on a BackgroundWorker thread from the thread pool, so Start returns
            // immediately.
            backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(backgroundWorker_Work);
            backgroundWorker.RunWorkerAsync();
        }

        private void backgroundWorker_Work(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // A thread's name can be set only once and pool threads are reused, so a name is given
            // only when none exists. For a NodeThread named "io" on managed thread 7 this gives
            // "io7".
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = Name + Thread.CurrentThread.ManagedThreadId.ToString();
            IsRunning = true;

            try
            {
                // The catch passes the exception to Node.UnhandledException and does not rethrow
                // it, so the unsubscribe and the IsRunning reset below still run after the loop
                // fails.
                Microsoft.Win32.SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(OnPowerChange);
                MainLoop();
            }
            catch (System.Exception ex)
            {
                Node.UnhandledException(ex);
            }

            // A new delegate for the same instance and method compares equal, so this removes the
            // handler added above.
            Microsoft.Win32.SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(OnPowerChange);
            IsRunning = false;
        }

        private void OnPowerChange(Object s, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                tc = 0;
            }
            else if (e.Mode == PowerModes.Suspend)
            {
                tc = 0;
            }
        }

        /// <summary>
        /// Begin must run first because ProcessSleeper waits on Node.CurrentThread. The loop then
        /// continues until Pump returns false.
        /// </summary>
        public void MainLoop()
        {
            // Main loop
            Begin();
            while (Pump())
            {
                // Pump
            }
        }

        public void Begin()
        {
            // Zero is already in the past, so the first Pump does not wait and processes any work
            // queued before the loop started.
            ResumeAt = 0;
            // ProcessSleeper.Sleep reaches the wake-up monitor through Node.CurrentThread, so this
            // assignment is what lets Resume on this object wake the loop.
            Node.CurrentThread = this;
        }

        private bool ShouldExit()
        {
            // Should we exit?
            if (ExitCode != System.Int32.MinValue)
            {
                Node.Log("Node thread '" + Name + "' exiting with ExitCode=" + ExitCode.ToString(), "ShouldExit", 122);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pump
        /// </summary>
        public bool Pump()
        {
            int tgarbage = 0;

            if (ShouldExit())
                return false;

            tc = Environment.TickCount;
            if (DebugAlive || tc - tgarbage > 1000)
            {
                tgarbage = tc;
            }

            // Sleep until wakeUp
            long untilTicks = System.DateTime.Now.Ticks;
            // The remaining wait in ticks, used only for logging and CurrentCallback. It is
            // negative when ResumeAt has already passed, as with ResumeAt 0 right after Begin.
            long sleepFor = (ResumeAt - untilTicks);
            if (DebugAlive)
                Node.Log("Sleep for " + sleepFor.ToString(), "Pump", 183);
            CurrentCallback = "Sleep for resumeAt=" + ResumeAt.ToString() + ", now=" + untilTicks.ToString() + ", period=" + sleepFor.ToString();

            tc = 0;
            lasttc = tc;

            // Blocks until ResumeAt is reached or Resume sets WakeUp. When ResumeAt is already
            // past, it returns at once.
            Sleeper.Sleep(ResumeAt);
            tc = Environment.TickCount;
            if (DebugAlive)
                Node.Log("Slept for " + (System.DateTime.Now.Ticks - untilTicks).ToString(), "Pump", 190);

            ResumeAt = System.Int64.MaxValue;
            // The default next wake-up is Node.MsToTicks(9000) after the time taken before
            // sleeping. The lines below can only lower it, so the loop never waits longer than
            // this cap.
            ResumeAt = untilTicks + Node.MsToTicks(9000);

            // Sleeper finished
            CurrentCallback = "ProcessCallbacks";

            // Run timed callbacks (setTimeout/setInterval)
            Timers.Process();

            // Run nextTick callbacks
            NextTickCallbacks.Process();

            // Get next timer
            if (Timers.ResumeAt < ResumeAt)
                ResumeAt = Timers.ResumeAt;
            // GetResumeAt gives 0 while callbacks are still queued, for example ones a callback
            // added during Process. The next Sleeper.Sleep then returns at once, and those
            // callbacks run on the next Pump.
            long resumeAt = NextTickCallbacks.GetResumeAt();
            if (resumeAt < ResumeAt)
                ResumeAt = resumeAt;

            // Should we exit?
            if (ExitCode != System.Int32.MinValue)
            {
                Node.Log("Node thread '" + Name + "' exiting with ExitCode=" + ExitCode.ToString(), "Pump", 207);
                return false;
            }

            // Looping
            CurrentCallback = "Looping";
            // True keeps MainLoop pumping; false is returned only once an exit code has been set.
            return true;
        }

        /// <summary>
        /// process.nextTick
        /// </summary>
        public void NextTick(GCallbackNoArgs cb)
        {
            // The callback is only queued here. Resume wakes the loop so the callback runs on the
            // next Pump of this thread's loop, even when NextTick is called from another thread.
            Assert.IsNotNull(cb);
            ProcessCallback callback = new ProcessCallback();
            callback.SetCallback(cb);
            NextTickCallbacks.Add(callback);
            Resume();
        }

        /// <summary>
        /// Same as the overload above, except that the delegate receives param when invoked.
        /// </summary>
        public void NextTick(GCallback cb, Object param = null)
        {
            Assert.IsNotNull(cb);
            ProcessCallback callback = new ProcessCallback();
            callback.SetCallback(cb, param);
            NextTickCallbacks.Add(callback);
            Resume();
        }

        /// <summary>
        /// setTimeout
        /// </summary>
        public long SetTimeout(int ms, GCallbackNoArgs cb)
        {
            Assert.IsNotNull(cb);
            // This local named tc hides the tc field inside the method. FireAfter is an absolute
            // DateTime tick count: ms 500 at time T gives T plus 5,000,000 ticks.
            TimerCallback tc = new TimerCallback();
            tc.SetCallback(cb);
            tc.FireAfter = System.DateTime.Now.AddMilliseconds(ms).Ticks;
            // The id from Node.GetObjectID is the value ClearTimeout takes to remove this timer.
            tc.TimerID = Node.GetObjectID();
            Timers.Add(tc);
            Resume();
            return tc.TimerID;
        }

        /// <summary>
        /// Same as above, but the delegate receives param when it fires.
        /// </summary>
        public long SetTimeout(int ms, GCallback cb, Object param = null)
        {
            Assert.IsNotNull(cb);
            TimerCallback tc = new TimerCallback();
            tc.SetCallback(cb, param);
            tc.FireAfter = System.DateTime.Now.AddMilliseconds(ms).Ticks;
            tc.TimerID = Node.GetObjectID();
            Timers.Add(tc);
            Resume();
            return tc.TimerID;
        }

        /// <summary>
        /// setInterval
        /// </summary>
        public long SetInterval(int ms, GCallbackNoArgs cb)
        {
            Assert.IsNotNull(cb);
            TimerCallback tc = new TimerCallback();
            tc.SetCallback(cb);
            tc.FireAfter = System.DateTime.Now.AddMilliseconds(ms).Ticks;
            tc.TimerID = Node.GetObjectID();
            // Storing the period in TimerInterval is the only difference from SetTimeout.
            tc.TimerInterval = ms;
            Timers.Add(tc);
            Resume();
            return tc.TimerID;
        }

        public long SetInterval(int ms, GCallback cb, Object param = null)
        {
            Assert.IsNotNull(cb);
            TimerCallback tc = new TimerCallback();
            tc.SetCallback(cb, param);
            tc.FireAfter = System.DateTime.Now.AddMilliseconds(ms).Ticks;
            tc.TimerID = Node.GetObjectID();
            tc.TimerInterval = ms;
            Timers.Add(tc);
            Resume();
            return tc.TimerID;
        }

        /// <summary>
        /// Removes from Timers the entry with an id returned by SetTimeout or SetInterval, so it
        /// serves both kinds of timer.
        /// </summary>
        public void ClearTimeout(long id)
        {
            Timers.Remove(id);
        }

        public void Resume()
        {
            // Takes the same monitor as Sleep, so setting WakeUp and checking isSleeping cannot
            // interleave with a thread entering or leaving Monitor.Wait.
            Monitor.Enter(objSleep);
            // If WakeUp is already set, a wake-up is still pending and unconsumed, so nothing more
            // is needed.
            if (WakeUp != true)
            {
                WakeUp = true;
                // A Pulse is needed only while the loop is inside Monitor.Wait. Otherwise the flag
                // alone makes its next Sleep return false at once.
                if (isSleeping)
                {
                    Monitor.Pulse(objSleep);
                    Monitor.Exit(objSleep);
                    return;
                }
            }
            Monitor.Exit(objSleep);
        }

        /// <summary>
        /// Returns false when a wake-up was pending, consuming it without waiting. Returns true
        /// after waiting up to ms or until pulsed. A pulse leaves WakeUp set, so ProcessSleeper's
        /// next call returns false and ends its loop.
        /// </summary>
        public bool Sleep(int ms)
        {
            // Two zero-length Thread.Sleep calls yield the processor, giving a Resume on another
            // thread a chance to set WakeUp before the lock is taken.
            if (WakeUp != true)
            {
                Thread.Sleep(0);
                if (WakeUp != true)
                {
                    Thread.Sleep(0);
                }
            }

            Monitor.Enter(objSleep);
            if (WakeUp)
            {
                WakeUp = false;
                Monitor.Exit(objSleep);
                return false;
            }

            isSleeping = true;
            // Wait releases objSleep while it waits, which lets Resume take the lock and pulse.
            Monitor.Wait(objSleep, ms);
            isSleeping = false;

            Monitor.Exit(objSleep);
            return true;
        }
    }

    /// <summary>
    /// ProcessCallback
    /// </summary>
    public class ProcessCallback
    {
        /// <summary>
        /// cb0 is set by the no-argument SetCallback, and cb1 with param by the other overload.
        /// InvokeOnCurrentThread runs whichever are non-null, cb0 first.
        /// </summary>
        internal GCallbackNoArgs cb0;
        internal GCallback cb1;
        public Object param;
        /// <summary>
        /// Captured only when Node.IsDebug is true, and quoted in the slow-callback error raised by
        /// ProcessCallbacks.Process.
        /// </summary>
        public string Stack;

        /// <summary>
        /// False from the constructor. When set, Invoke posts the call to the window or form thread
        /// instead of running it inline.
        /// </summary>
        public bool FireOnUIThread;

        /// <summary>
        /// ProcessCallback
        /// </summary>
        public ProcessCallback()
        {
            if (Node.IsDebug)
                Stack = Environment.StackTrace;
            FireOnUIThread = false;
        }

        /// <summary>
        /// Prefers cb0 and builds text like "MyClass::OnData" from the delegate's declaring type
        /// and method name.
        /// </summary>
        public string GetDebugString()
        {
            System.Delegate cb = cb0;
            if (cb == null)
                cb = cb1;
            if (cb != null)
            {
                return cb.Method.DeclaringType.Name + "::" + cb.Method.Name;
            }
            return "No callback";
        }
        /// <summary>
        /// Clear
        /// </summary>
        public void Clear()
        {
            // A callback marked for the UI thread keeps its delegates, so IsValid stays true after
            // Clear.
            if (FireOnUIThread != true)
            {
                cb0 = null;
                cb1 = null;
            }
        }

        /// <summary>
        /// IsValid
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (cb0 != null)
                    return true;
                if (cb1 != null)
                    return true;
                return false;
            }
        }

        public void SetCallback(GCallbackNoArgs cb)
        {
            cb0 = cb;
        }

        public void SetCallback(GCallback cb, Object param)
        {
            cb1 = cb;
            this.param = param;
        }

        /// <summary>
        /// Window dispatch is tried before Node.Form; if neither exists, the callback runs inline
        /// even when FireOnUIThread is set. Exceptions thrown while posting are handled here;
        /// exceptions from the callback itself are caught in InvokeOnCurrentThread, on whichever
        /// thread runs it.
        /// </summary>
        public void Invoke()
        {
            if (FireOnUIThread && Node.HasWindow)
            {
                // Callback on window thread
                try
                {
                    GCallbackNoArgs gcb = new GCallbackNoArgs(InvokeOnCurrentThread);
                    Node.WindowBeginInvoke(gcb); // at DispatcherPriority.Normal
                }
                catch (System.Exception e)
                {
                    HandleException(e);
                }
            }
            else if (FireOnUIThread && Node.Form != null)
            {
                // Callback on window thread
                try
                {
                    GCallbackNoArgs gcb = new GCallbackNoArgs(InvokeOnCurrentThread);
                    Node.Form.BeginInvoke(gcb);
                }
                catch (System.Exception e)
                {
                    HandleException(e);
                }
            }
            else
                InvokeOnCurrentThread();
        }

        protected virtual void InvokeOnCurrentThread()
        {
            try
            {
                if (cb0 != null)
                    cb0.Invoke();
                if (cb1 != null)
                    cb1.Invoke(param);
            }
            catch (System.Exception e)
            {
                HandleException(e);
            }
        }
        // Handle an exception that occurred during a callback
        private void HandleException(System.Exception e)
        {
            // The error is not rethrown but emitted as an ErrorArgs with Code "UnhandledException"
            // and the callback's debug string, so one failing callback does not stop Process or
            // the loop.
            ErrorArgs err = new ErrorArgs();
            err.Code = "UnhandledException";
            err.Exception = e;
            err.Message = "Exception in " + GetDebugString();
            Node.EmitError(err);
        }
    }

    /// <summary>
    /// ProcessCallbacks
    /// </summary>
    public class ProcessCallbacks
    {

        /// <summary>
        /// A concurrent queue, because NextTick may enqueue from other threads while the loop
        /// thread dequeues.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentQueue<ProcessCallback> callbacks;

        public ProcessCallbacks()
        {
            callbacks = new System.Collections.Concurrent.ConcurrentQueue<ProcessCallback>();
        }

        public int Count
        {
            get
            {
                return callbacks.Count;
            }
        }

        public void Add(ProcessCallback cb)
        {
            callbacks.Enqueue(cb);
        }

        public long GetResumeAt()
        {
            // Zero means run again without waiting. Int64.MaxValue lets the other wake-up times in
            // Pump win.
            if (callbacks.Count != 0)
                return 0;
            return System.Int64.MaxValue;
        }

        public void Log()
        {
            Node.Log(">> ProcessCallbacks.Log", "Log", 36);
            // ToArray takes a snapshot, so enqueues made during logging do not affect the loop
            // below.
            ProcessCallback[] cbs = callbacks.ToArray();
            foreach (var cb in cbs)
            {
                Node.Log(cb.GetDebugString(), "Log", 39);
            }
            Node.Log("<< ProcessCallbacks.Log", "Log", 41);
        }

        /// <summary>
        /// Process
        /// </summary>
        public void Process()
        {
            if (callbacks.Count == 0) return;

            // Add dummy callback to avoid infinite loop
            ProcessCallback dummy = new ProcessCallback();
            // The dummy marks the current end of the queue. Only callbacks queued before this call
            // run now; any added while running wait for the next pass instead of keeping this loop
            // going forever.
            callbacks.Enqueue(dummy);

            while (true)
            {
                ProcessCallback cb;
                bool bOK = callbacks.TryDequeue(out cb);
                if (!bOK)
                    break;

                // An exit request stops processing at once and leaves the rest of the queue,
                // including the dummy, in place. A leftover dummy has no callback, so a later pass
                // skips it as invalid.
                if (Node.ExitCode != System.Int32.MinValue)
                {
                    // Exit requested
                    return;
                }
                Assert.IsNotNull(cb);

                // Exit if dummy callback reached
                if (cb == dummy)
                    return;

                // Entries with no delegate, such as a cleared callback or a leftover dummy, are
                // dequeued and dropped.
                if (cb.IsValid)
                {
                    // Process callback

                    // Reset crumbs
                    Node.Env.ResetCrumbs();

                    // Run callback
                    long cbStart = System.DateTime.Now.Ticks;
                    // Names the running callback while it runs; it is cleared right after.
                    Node.CurrentCallback = cb.GetDebugString();

                    cb.Invoke();

                    Node.CurrentCallback = null;

                    // Assert that the callback time was not exceeded
                    if (Node.MaxCallbackMS != 0)
                    {

                        // Calculate ms that callback took
                        cbStart = System.DateTime.Now.Ticks - cbStart;
                        // If the elapsed time comes to 2500 ms and Node.MaxCallbackMS is 1000,
                        // errSlowCallback is emitted with the stack from when the callback was
                        // added and the crumbs. The callback has already finished, so nothing is
                        // interrupted.
                        int ms = Node.TicksToMs(cbStart);
                        if (ms > Node.MaxCallbackMS)
                        {
                            // Call
                            Node.EmitError("ProcessCallbacks.errSlowCallback",
                                "Callback '" + cb.GetDebugString() + "' has run for " + ms.ToString() + "ms. "
                                 + "The maximum run time is " + Node.MaxCallbackMS.ToString() + ". "
                                 + "Callback was added at " + cb.Stack + ". Crumbs:\r\n" + Node.GetCrumbs());
                        }
                    }

                    Node.Env.ResetCrumbs();
                }
            }
        }
    }

    /// <summary>
    /// ProcessSleeper
    /// </summary>
    public class ProcessSleeper : ProcessWorker
    {
        /// <summary>
        /// Sleep()
        /// </summary>
        public virtual void Sleep(long untilTick)
        {
            // Until WakeUp
            while (true)
            {
                // untilTick is in DateTime ticks; the loop ends once it has passed.
                long now = System.DateTime.Now.Ticks;
                if (untilTick <= now)
                    break;

                int ms = Node.TicksToMs(untilTick - now);
                // A gap that converts to 0 ms is raised to 1, so the wait is not a zero-length
                // call that would spin until untilTick.
                if (ms == 0)
                    ms = 1;
                // False means a pending wake-up was consumed, so the sleep ends early. True means
                // the wait timed out or was pulsed, and the loop checks the time again.
                if (Node.CurrentThread.Sleep(ms) != true)
                    break;
            }
        }
    }
}
