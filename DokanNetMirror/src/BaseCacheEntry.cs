using NodeNet;
using PriviTro;
using System;
using System.Threading;

namespace DokanNetMirror
{
	/// <summary>
	/// What every cached entry shares: a reader/writer lock (any number of readers, or one writer)
	/// built on the entry's monitor, a reference count for the open handles that use it, a lock
	/// count for the handles open for writing, and a status whose changes wake waiting threads.
	/// </summary>
	public class BaseCacheEntry
	{
		/// <summary>
		/// The values of FileCacheEntry.Type.
		/// </summary>
		public static class EntryType
		{
			public const int IDK = 0;
			public const int FOLDER = 1;
			public const int FILE = 2;
		}

		public int ID;
		public long CreatedAtTick;
		/// <summary>
		/// 0 until the entry is first filled; ProcessListResult relies on that.
		/// </summary>
		public long TickLastUpdated;
		/// <summary>
		/// Set directly only where no waiting thread needs to hear of it (Stale, Invalid).
		/// </summary>
		public CacheStatus _status = CacheStatus.New;
		public int nReaders;
		public int nWriters;
		int refCount;
		int nLocks;
		long nStatusChanges;

		/// <summary>
		/// The entry and its change count when this thread last opened an entry for read, so
		/// WaitForStatusChange after Close does not miss a change made between the two.
		/// </summary>
		[ThreadStatic]
		static BaseCacheEntry lastRead;
		[ThreadStatic]
		static long lastReadChanges;

		public BaseCacheEntry()
		{
			ID = App.AllocateID();
			CreatedAtTick = Node.TickCount;
		}

		/// <summary>
		/// Setting the status wakes the threads waiting on this entry.
		/// </summary>
		public CacheStatus Status
		{
			get { return _status; }
			set
			{
				_status = value;
				StatusChanged();
			}
		}

		public int RefCount
		{
			get { return refCount; }
		}

		/// <summary>
		/// True while a handle open for writing holds the entry (Lock until Unlock); fetched
		/// results then do not overwrite it.
		/// </summary>
		public bool Locked
		{
			get { return nLocks > 0; }
		}

		/// <summary>
		/// The entry holds fetched values (fresh, or older ones still in use).
		/// </summary>
		public bool HasData
		{
			get { return _status == CacheStatus.Fresh || _status == CacheStatus.Stale || _status == CacheStatus.Refreshing; }
		}

		public void OpenForRead()
		{
			lock (this)
			{
				while (nWriters > 0)
					Monitor.Wait(this);
				nReaders++;
				lastRead = this;
				lastReadChanges = nStatusChanges;
			}
		}

		public void OpenForWrite()
		{
			lock (this)
			{
				while (nWriters > 0 || nReaders > 0)
					Monitor.Wait(this);
				nWriters++;
			}
		}

		/// <summary>
		/// Ends one OpenForRead or OpenForWrite; a writer excludes readers, so a held write is the
		/// one being closed.
		/// </summary>
		public void Close()
		{
			lock (this)
			{
				if (nWriters > 0)
					nWriters--;
				else if (nReaders > 0)
					nReaders--;
				else
					Assert.Fail("Close - not open: " + Debug());
				Monitor.PulseAll(this);
			}
		}

		public void AddRef()
		{
			Interlocked.Increment(ref refCount);
		}

		public void Release()
		{
			Interlocked.Decrement(ref refCount);
		}

		public void Lock()
		{
			lock (this)
			{
				nLocks++;
			}
		}

		public void Unlock()
		{
			lock (this)
			{
				nLocks--;
			}
		}

		/// <summary>
		/// Marks the entry as just fetched and wakes its waiters.
		/// </summary>
		public void SetFresh()
		{
			TickLastUpdated = Node.TickCount;
			_status = CacheStatus.Fresh;
			StatusChanged();
		}

		public void StatusChanged()
		{
			lock (this)
			{
				nStatusChanges++;
				Monitor.PulseAll(this);
			}
		}

		/// <summary>
		/// Waits until the thread fetching the entry has finished, then returns with the entry
		/// open for read (the caller closes it).
		/// </summary>
		public void WaitForData()
		{
			lock (this)
			{
				while (_status == CacheStatus.Getting)
					Monitor.Wait(this);
			}
			OpenForRead();
		}

		/// <summary>
		/// Waits for the next StatusChanged after this thread's last read of the entry. It returns
		/// without the entry open.
		/// </summary>
		public void WaitForStatusChange()
		{
			lock (this)
			{
				long seen = nStatusChanges;
				if (lastRead == this)
					seen = lastReadChanges;
				while (nStatusChanges == seen)
					Monitor.Wait(this);
			}
		}

		public virtual string Debug()
		{
			return "Entry" + ID + ", Status=" + Status + ", RefCount=" + RefCount + ", nReaders=" + nReaders + ", nWriters=" + nWriters + ", Locked=" + Locked;
		}
	}
}
