using System.Threading;

namespace PriviTro
{
	/// <summary>
	/// One entry of the real media player's command queue; Num numbers the commands for the log.
	/// </summary>
	public class RealMediaPlayerCommand
	{
		static int lastNum = 0;

		public int Num;
		public string Command;
		public object P1;
		public object P2;

		public RealMediaPlayerCommand(string command, object p1, object p2)
		{
			Num = Interlocked.Increment(ref lastNum);
			Command = command;
			P1 = p1;
			P2 = p2;
		}

		public bool Is(string command)
		{
			return Command == command;
		}
	}
}
