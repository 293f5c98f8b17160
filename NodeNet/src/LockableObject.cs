/*
 * Provides a re-entrant lock owned by a managed thread id and built on an AutoResetEvent. The
 * first Lock creates the event unsignaled and takes ownership. Repeated Lock calls by the owner
 * only raise the count, and other threads block on the event. When Unlock brings the count to zero
 * it clears the owner and signals the event, waking one waiter, which then takes ownership.
 */
using System.Threading;

namespace NodeNet
{
	public class LockableObject
	{
		AutoResetEvent objLock;
		/// <summary>
		/// Managed thread id of the owner; 0 means unowned.
		/// </summary>
		int threadLock;
		/// <summary>
		/// Nesting depth for the owning thread.
		/// </summary>
		int nLock;

		public bool HasLock()
		{
			if (threadLock == Thread.CurrentThread.ManagedThreadId)
				return true;
			return false;
		}
		public bool IsLocked()
		{
			if (threadLock == 0)
				return false;
			return true;
		}
		public void Lock()
		{
			lock (this)
			{
				if (objLock == null)
				{
					objLock = new AutoResetEvent (false);
					threadLock = Thread.CurrentThread.ManagedThreadId;
					nLock = 1;
					return;
				}
				if (threadLock == Thread.CurrentThread.ManagedThreadId)
				{
					nLock++;
					return;
				}
			}
			// The wait happens outside lock(this) so the owner can still enter Unlock and signal.
			objLock.WaitOne ();
			lock (this)
			{
				threadLock = Thread.CurrentThread.ManagedThreadId;
				nLock = 1;
			}
		}
		public bool TryLock()
		{
			lock (this)
			{
				if (threadLock != 0)
					return false;
				if (objLock == null)
				{
					Lock();
					return true;
				}
				// Never blocks: WaitOne(0) takes the signal only if Unlock has already set it.
				if (!objLock.WaitOne (0))
					return false;
				threadLock = Thread.CurrentThread.ManagedThreadId;
				nLock = 1;
				return true;
			}
		}
		/// <summary>
		/// Hands ownership of a held lock to the calling thread without changing the count; does
		/// nothing while unowned.
		/// </summary>
		public void TakeLock ()
		{
			lock (this)
			{
				if (threadLock == 0)
					return;
				threadLock = Thread.CurrentThread.ManagedThreadId;
			}
		}
		public void Unlock()
		{
			lock (this)
			{
				// Calls from a thread that doesn't own the lock are ignored.
				if (threadLock != Thread.CurrentThread.ManagedThreadId)
					return;
				nLock--;
				if (nLock == 0)
				{
					threadLock = 0;
					objLock.Set ();
				}
			}
		}
	}
}
