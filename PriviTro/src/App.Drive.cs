using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using DokanNetMirror;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// The members of App that only the virtual drive (004, DokanNetMirror) uses.
	/// </summary>
	public static partial class App
	{
		/// <summary>
		/// Set by Mirror while the drive is mounted.
		/// </summary>
		public static bool Mounted;

		/// <summary>
		/// Count of drive requests begun (Mirror.Log counts each BEGIN: line).
		/// </summary>
		public static int Requests;

		/// <summary>
		/// Every channel the drive has taken with GetChannel, and whether it is still in use.
		/// </summary>
		public static List<CachedChannel> Channels = new List<CachedChannel>();

		/// <summary>
		/// Time spent waiting for replies, by request name (each Waiter adds its wait).
		/// </summary>
		public static StatList NetworkRequests = new StatList();

		private static int lastAllocatedID = 0;

		/// <summary>
		/// The connection to the cloud, which knows the signed-in user.
		/// </summary>
		public static Connection con
		{
			get { return ConnectionManager.Cloud; }
		}

		/// <summary>
		/// A new id, unique in this process, for logging handles and cache entries.
		/// </summary>
		public static int AllocateID()
		{
			return Interlocked.Increment(ref lastAllocatedID);
		}

		/// <summary>
		/// Brings a drive file name to the form the cache is keyed by: backslashes, one leading
		/// backslash, no trailing one; "\" is the root. "client4/c/a/" becomes "\client4\c\a".
		/// </summary>
		public static string FixFileName(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				return "\\";
			fileName = fileName.Replace('/', '\\');
			if (!fileName.StartsWith("\\"))
				fileName = "\\" + fileName;
			while (fileName.Length > 1 && fileName.EndsWith("\\"))
				fileName = fileName.Substring(0, fileName.Length - 1);
			return fileName;
		}

		/// <summary>
		/// The drive file name as a MyDrive path, which the server side is given: "\client4\c\a.txt"
		/// becomes "/client4/c/a.txt".
		/// </summary>
		public static string FixFileNameMD(string fileName)
		{
			return FixFileName(fileName).Replace('\\', '/');
		}

		public static Waiter GetWaiter(string name)
		{
			return new Waiter(name);
		}

		/// <summary>
		/// Gets a channel to the device that a drive path names (in either slash form), from any
		/// thread; cb runs on the event thread, with a null Channel when there is none. A path that
		/// names no device, such as the "" that listings use, goes to the user's cloud, which
		/// answers the root and passes a list of a device's folder on to that device.
		/// </summary>
		public static void GetChannel(string path, Connection_OnGetChannel cb)
		{
			string stack = Environment.StackTrace;
			PriviTroPath p = new PriviTroPath(path.Replace('\\', '/'));
			Destination to = new Destination(p.User, p.Device != null ? p.Device : "CLOUD");
			ConnectionManager.GetChannelTo(to, delegate(ConnectionNewChannelArgs e)
			{
				if (e.Channel != null)
				{
					lock (Channels)
					{
						CachedChannel c = Channels.Find(x => x.Channel == e.Channel);
						if (c == null)
						{
							c = new CachedChannel();
							c.Channel = e.Channel;
							Channels.Add(c);
						}
						c.InUse = true;
						c.Stack = stack;
					}
				}
				cb(e);
			});
		}

		/// <summary>
		/// Gives back a channel from GetChannel (null is ignored); the release itself runs on the
		/// event thread.
		/// </summary>
		public static void ReleaseChannel(ApiChannel ch)
		{
			if (ch == null)
				return;
			lock (Channels)
			{
				CachedChannel c = Channels.Find(x => x.Channel == ch);
				if (c != null)
					c.InUse = false;
			}
			Node.OnEventThread(delegate()
			{
				ch.Release();
			});
		}

		/// <summary>
		/// Called before the process is stopped, so the log is complete. Log lines are handed to
		/// Node.Log as they come and nothing is held back here, so there is nothing to write.
		/// </summary>
		public static void FlushLog()
		{
		}

		/// <summary>
		/// Logged whatever the drive's own logging switches (EnableLogging) say.
		/// </summary>
		public static void AlwaysLog(string text, [CallerMemberName] string name = "", [CallerLineNumber] int line = 0)
		{
			Node.Log(text, name, line);
		}

		/// <summary>
		/// A line that must stand out: logged as a warning.
		/// </summary>
		public static void LogHigh(string text)
		{
			Node.Warning(text);
		}

		/// <summary>
		/// Progress of a long test run: logged and shown on the console.
		/// </summary>
		public static void LogProgress(string text, [CallerMemberName] string name = "", [CallerLineNumber] int line = 0)
		{
			Node.Log(text, name, line);
			Console.WriteLine(text);
		}
	}
}
