namespace NodeNet
{
	public class IniAddress
	{
		public string Protocol;
		public string Address;
		public int Port;

		public IniAddress Parse(string addr)
		{
			string[] a = addr.Split(new char[] { ':' }, 3);
			if (addr.Contains("://"))
			{
				Protocol = a[0];
				Address = a[1].Substring (2);
				if (a.GetUpperBound(0) >= 2)
					Port = Node.StringToInt32(a[2], -1);
			}
			else
			{
				Address = a[0];
				if (a.GetUpperBound(0) >= 1)
					Port = Node.StringToInt32(a[1], -1);
			}
			return this;
		}
	}

}
