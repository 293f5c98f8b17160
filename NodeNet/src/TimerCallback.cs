/*
 * A timer entry that runs its callback only while it is Waiting. It reports a run that takes
 * longer than Node.MaxCallbackMS, then either retires a one-shot timer or returns a repeating one
 * to Available.
 */
using System;
namespace NodeNet
{
	public class TimerCallback : ProcessCallback
	{
		public long TimerID = 0;
		public long FireAfter = 0;
		public int TimerInterval = 0;
		public int State = CallbackState.Available;

		public void ClearTimer()
		{
			State = CallbackState.Closed;
			TimerID = 0;
			TimerInterval = 0;
			// Sets the due time to the largest possible value, with ID and interval zeroed and
			// state Closed.
			FireAfter = long.MaxValue;
			Clear();
		}

		protected override void InvokeOnCurrentThread()
		{
			if( State == CallbackState.Waiting )
			{
				Node.Env.ResetCrumbs();
				Node.CurrentCallback = GetDebugString();

				long start = DateTime.Now.Ticks;
				base.InvokeOnCurrentThread();

				// A limit of 0 turns off timing checks; ticks are converted to milliseconds before
				// the comparison.
				if( Node.MaxCallbackMS != 0 )
				{
					// Calculate call time
					start = DateTime.Now.Ticks - start;
					int ms = Node.TicksToMs( start );
					if( ms > Node.MaxCallbackMS )
					{
						Node.EmitError( "errSlowCallback", "Timer '" + GetDebugString() + "' has run for " + ms + "ms. The maximum run time is " + Node.MaxCallbackMS + ". Timer was added at " + Stack + ". Crumbs: " + Node.GetCrumbs() );
					}
				}

				Node.CurrentCallback = null;
				Node.Env.ResetCrumbs();

				// Checked again because the callback itself may have changed the state, for
				// example by clearing the timer; only a timer still Waiting is retired or reset
				// here.
				if( State == CallbackState.Waiting )
				{
					if( TimerInterval == 0 )
					{
						ClearTimer();
					}
					else
					{
						State = CallbackState.Available;
					}
				}
			}
		}
	}
}
