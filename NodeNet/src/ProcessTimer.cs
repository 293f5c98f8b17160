/*
 * Measures elapsed time with pause, resume and nested Start/End pairs, and defines ProcessWorker,
 * a base for work registered with Node. ProcessTimer counts Start calls so that only the outermost
 * End stops the clock and hands the timer to Node.EndTiming.
 */
using Microsoft.Win32;
using System;

namespace NodeNet
{
    /// <summary>
    /// ProcessTimer
    /// </summary>
    public class ProcessTimer
    {
        public string Name;
        public long StartTicks;
        public int AllowedRuntimeMs;
        /// <summary>
        /// Ticks accumulated before the last Pause. StartTicks of 0 marks the timer as paused.
        /// </summary>
        long _duration;
        int nRunning;

        public ProcessTimer()
        {
        }

        public ProcessTimer(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Start
        /// </summary>
        public void Start()
        {
            // Only the first of nested Start calls restarts the clock. Start, Start, End, End
            // reports once, at the second End.
            nRunning++;
            if (nRunning == 1)
            {
                StartTicks = System.DateTime.Now.Ticks;
                _duration = 0;
            }
        }

        /// <summary>
        /// DurationTicks
        /// </summary>
        public long DurationTicks
        {
            get
            {
                if (StartTicks == 0)
                {
                    return _duration;
                }
                else
                {
                    return _duration + (System.DateTime.Now.Ticks - StartTicks);
                }
            }
        }

        public int DurationMs
        {
            get
            {
                // DateTime ticks are 100 ns, so there are 10000 per ms: 25,000,000 ticks give 2500
                // ms.
                return (int)(DurationTicks / 10000);
            }
        }

        /// <summary>
        /// Pause
        /// </summary>
        public void Pause()
        {
            if (StartTicks == 0)
                return;
            // Folds the running span into _duration before marking the timer paused.
            _duration = DurationTicks;
            StartTicks = 0;
        }

        public void Resume()
        {
            if (StartTicks != 0)
                return;
            StartTicks = System.DateTime.Now.Ticks;
        }

        /// <summary>
        /// End
        /// </summary>
        public void End()
        {
            nRunning--;
            if (nRunning == 0)
            {
                Pause();
                Node.EndTiming(this);
            }
            // Excess End calls fail the assertion after the zero check, so the count stays
            // negative.
            if (nRunning < 0)
                Assert.Fail("ProcessTimer.End called too many times");
        }
    }

    #region ProcessWorker

    /// <summary>
    /// ProcessWorker
    /// </summary>
    public class ProcessWorker : EventEmitter
    {
        public string Name;
        public bool IsFinished;
        public bool IsActive;

        public ProcessWorker()
        {
            Name = "ProcessWorker";
        }

        public void Begin()
        {
            Node.AddWorker(this);
        }

        public void End()
        {
            IsFinished = true;
        }

        /// <summary>
        /// The default returns Int64.MaxValue, the same value ProcessCallbacks.GetResumeAt uses
        /// when nothing is pending.
        /// </summary>
        public virtual long Pump()
        {
            return System.Int64.MaxValue;
        }
    }
    #endregion ProcessWorker
}
