using System;
using System.Collections.Generic;

namespace NodeNet
{
	/// <summary>
	/// Event loop sleeper that polls all sockets and hands each event to its Socket before passing
	/// control to the next sleeper in the chain.
	/// </summary>
	public class SocketSleeper : ProcessSleeper
	{
		List<Socket> sockets;
		List<Socket> closedSockets; // when a socket is closed during event handling, add it here
		ProcessSleeper nextSleeper;
		PollArgs p;
		public SocketSleeper() // SocketSleeper is a singleton. Only one instance will be created
		{
			Name = "SocketSleeper";
			sockets = new List<Socket>();
			closedSockets = new List<Socket>();
			Node.Events.Listen(this, "terminate", onProcessTerminate, null);

			p = new PollArgs(); // Allocate once and reuse
			nextSleeper = Node.EventThread.Sleeper;
			// Inserts itself at the front of the chain; the previous sleeper is called after each
			// poll.
			Node.EventThread.Sleeper = this;

			Native.Init();
		}

		public int ActiveSockets { get { return sockets.Count; } } // this is not sockets created and closed, it is socket currently in the sleeper


		private void onProcessTerminate(object unused)
		{
			End();
		}

		public void AddSocket(Socket s)
		{
			Node.AssertIsEventThread();
			sockets.Add(s);
		}

		public void RemoveSocket(Socket s)
		{
			// Removal is deferred because Sleep may be iterating the list; the removal takes place
			// at the end of Sleep.
			closedSockets.Add(s); // We can't remove sockets during event handling
		}

		// Returns the next awake time
		public override long Pump()
		{			
			// Asks to be woken as late as possible; polling in Sleep does the real waiting.
			if(ActiveSockets == 0)
				return long.MaxValue;
			else
				return long.MaxValue - 1;
		}

		// Sleeps untill the timer, but will be woken up when a socket gets data.
		public override void Sleep(long untilTick)
		{
			int pollres;
			long now = System.DateTime.Now.Ticks;
			int ms = Node.TicksToMs(untilTick - now);

			// A value of 0 is raised to 1 so Poll does not return at once with a zero timeout.
			if(ms == 0) // must be bigger than 0
				ms = 1;

			// flush written data and close sockets that should be closed
			foreach(Socket s in sockets)
			{
				s.Sleep();
			}

			do
			{
				Node.CurrentCallback = "SocketSleeper.Sleep(" + ms.ToString() + ") 1";
				pollres = Native.Poll(ms, p);
				Node.CurrentCallback = "SocketSleeper.Sleep(" + ms.ToString() + ") 2";
				if(pollres == 1)     // Data recieve
				{
					Socket s = p.Socket;
					if(s != null)
					{
						s.Event(p); // data is in p
					}
					else
					{
						Node.Log("Couldn't find socket " + p.SocketHandle.ToString() + ", errNo=" + p.ErrNo.ToString() + ", flags=" + p.Flags.ToString());
						Node.Log("   Writing 'UnhandledException' to make it easier to find this error. Why couldn't we find the socket?");
					}
				}
				if(pollres != 0)
					untilTick = 0; // immediate return , because we dont want one socket to consume all server CPU
			} while(pollres == 1);  // 1 = an event was handled, poll again

			Node.CurrentCallback = "SocketSleeper.Sleep(" + ms.ToString() + ") 3";

			// Now its safe to remove sockets, its between two loops
			if(closedSockets.Count > 0)
			{
				foreach(Socket s in closedSockets)
				{
					sockets.Remove(s);
				}
				closedSockets.Clear();
			}

      nextSleeper.Sleep(untilTick);
		}
	}
}
