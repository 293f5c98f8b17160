/*
 * Keeps a list of timer callbacks that Process polls: it runs those that are due, sets interval
 * timers up to fire again, and keeps ResumeAt at the earliest pending fire time so calls made
 * before then return early. Add and Remove change the list under a lock, and Process rebuilds
 * Count on every full pass.
 */
using System;
using System.Collections.Generic;

namespace NodeNet {
  public class TimerCallbacks {
    List<TimerCallback> callbacks;
    int count;
    /// <summary>
    /// Tick value of the earliest pending FireAfter; long.MaxValue when the list is empty.
    /// </summary>
    public long ResumeAt;

    public TimerCallbacks() {
      callbacks = new List<TimerCallback>();
    }

    public int Count { get { return count; } }

    public void Add(TimerCallback cb) {
      lock(callbacks) {
        count++;
        // Lowering ResumeAt here stops Process from returning early past this new timer.
        if (cb.FireAfter < ResumeAt)
          ResumeAt = cb.FireAfter;
        callbacks.Add(cb);
      }
    }

    public void Remove(long id) {
      if (id == 0)
        return; // do nothing
      lock(callbacks) {
        foreach (var cb in callbacks) {
          if (cb.TimerID == id) {
            // The entry stays in the list; Process skips or purges it later by its state.
            cb.ClearTimer();
            count--;
            return;
          }
        }
      }
      Assert.Fail("Timer "+id+" not found");
    }

    public void Process() {
      if (callbacks.Count == 0) {
        ResumeAt = long.MaxValue;
        return;
      }
      long now;
      int n, closed;
      TimerCallback cb;
      now = DateTime.Now.Ticks;
      if (now < ResumeAt) {
        return;
      }
      ResumeAt = long.MaxValue;
      lock(callbacks) {
        // Taking the count once means callbacks added during this pass wait for the next one.
        n = callbacks.Count; 
      }
      closed = 0;
      count = 0;
      for (int i = 0; i < n; i++) {
        if (Node.ExitCode != int.MinValue)
          return; // another callback caused node to exit
        lock(callbacks) {
          cb = callbacks[i];
        }
        if (cb.State == CallbackState.Closed) {
          closed++;
        }
        else if (cb.State == CallbackState.Available) { // resumable and available to run
          if (cb.TimerID == 0) {
            cb.ClearTimer();
          }
          else if (cb.FireAfter <= now) {
            if (cb.TimerInterval != 0) {
              // Rescheduled from the current time before Invoke, so TimerInterval 500 fires again
              // 500 ms after this run.
              cb.FireAfter = DateTime.Now.AddMilliseconds(cb.TimerInterval).Ticks;
              if (cb.FireAfter < ResumeAt)
                ResumeAt = cb.FireAfter;
              count++;
            }
            cb.State = CallbackState.Waiting;
            cb.Invoke();
          }
          else {// not ready to fire yet, but needs resuming
            if (cb.FireAfter < ResumeAt)
              ResumeAt = cb.FireAfter;
            count++;
          }
        }
      }
      if (closed > 10) { // purge closed callbacks
        lock(callbacks) {
          for (int i = 0; i < callbacks.Count; i++) {
            if (callbacks[i].State == CallbackState.Closed) {
              // The i-- re-checks the entry that shifted into slot i after RemoveAt.
              callbacks.RemoveAt(i);
              i--;
            }
          }
        }
      }
    } // Process
  } // class TimerCallbacks
} // namespace
