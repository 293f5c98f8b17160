using NodeNet;
using PriviTro;
using System.Threading;

namespace DokanNetMirror
{
	/// <summary>
	/// Blocks a worker thread until a reply handler releases it; a Release that comes before the
	/// Wait lets the Wait return at once. The time from creation to Release is counted under the
	/// waiter's name in App.NetworkRequests.
	/// </summary>
	public class Waiter
	{
		string name;
		long startTick;
		bool released;

		public Waiter(string name)
		{
			this.name = name;
			startTick = Node.TickCount;
		}

		public void Wait()
		{
			lock (this)
			{
				while (!released)
					Monitor.Wait(this);
			}
		}

		public void Release()
		{
			lock (this)
			{
				if (released)
					return;
				released = true;
				Monitor.PulseAll(this);
			}
			App.NetworkRequests.Add(name, Node.TickCount - startTick);
		}
	}
}
