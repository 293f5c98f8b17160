namespace DokanNetMirror
{
	/// <summary>
	/// Number and total ticks of the network requests of one name.
	/// </summary>
	public class Stat
	{
		public string Name;
		public int Count;
		public long Ticks;
	}
}
