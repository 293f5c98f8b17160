using System.Collections.Generic;

namespace DokanNetMirror
{
	/// <summary>
	/// Request statistics, one Stat per name (App.NetworkRequests).
	/// </summary>
	public class StatList : List<Stat>
	{
		/// <summary>
		/// Counts one request of this name taking ticks.
		/// </summary>
		public void Add(string name, long ticks)
		{
			lock (this)
			{
				Stat s = Find(x => x.Name == name);
				if (s == null)
				{
					s = new Stat();
					s.Name = name;
					Add(s);
				}
				s.Count++;
				s.Ticks += ticks;
			}
		}

		/// <summary>
		/// The names that took the most time come first.
		/// </summary>
		public void SortByTicks()
		{
			lock (this)
			{
				Sort((a, b) => b.Ticks.CompareTo(a.Ticks));
			}
		}
	}
}
