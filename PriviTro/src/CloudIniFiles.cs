using System.Collections.Generic;
using NodeNet;

namespace PriviTro
{
	#region CloudIniFileChangedEventArgs
	public class CloudIniFileChangedEventArgs : GCallbackArgs
	{
		public CloudIniFile File;
		public IniFile OldIni;
	}
	#endregion

	/// <summary>
	/// Centralized class for easy access to MyDrive Ini files.
	/// It keeps a shared instance of each ini file open at all times.
	/// It automatically notifies of changes via filechanges (no sockets user/tesets allowed).
	/// </summary>
	public class CloudIniFiles
	{
		private static List<CloudIniFile> files;
		private static Room roomFileChanges;

		/// <param name="cloudFileName">The cloud file name.  Example "/cloud/.private/options.ini"</param>
		/// <returns>CloudIniFile.  On the local device, you access it via .Ini.</returns>
		public static CloudIniFile Get(string cloudFileName, object owner = null, GCallback onChanged = null)
		{
			if (files == null)
				files = new List<CloudIniFile>();

			CloudIniFile file = null;
			foreach (CloudIniFile f in files)
			{
				if (f.FileName == cloudFileName)
				{
					file = f;
					break;
				}
			}

			if (file == null)
			{
				file = new CloudIniFile();
				file.FileName = cloudFileName;
				files.Add(file);
			}
			
			if (onChanged != null)
			{
				file.Listen(owner, "changed", onChanged);
			}

			Listen();

			return file;
		}

		/// <summary>
		/// Makes sure we are listening to the filechanges room
		/// </summary>
		public static void Listen()
		{
			// Checked again inside the lock, so only one thread joins the room.
			if (roomFileChanges != null) return;
			lock (App.Client)
			{
				if (roomFileChanges != null) return;

				Room r = Rooms.GetRoom(App.UserName + "/cloud/mydrive.filechanges");
				// Returns without joining; a later Get tries again.
				if (r == null)
				{
					// It doesn't exist because App has not been defined yet
					return;
				}
				roomFileChanges = r;

				r.Join(new ClientConnectionManager());
				r.Listen(App.Client, "connect", room_onConnect);
				r.Listen(App.Client, "input", room_onInput);
				r.Listen(App.Client, "closed", room_onClosed);
			}
		}

		private static void room_onConnect(object _e/*RoomConnectArgs*/)
		{
			RoomConnectArgs e = (RoomConnectArgs)_e;
		}

		private static void room_onInput(object _e/*RoomInputArgs*/)
		{
			RoomInputArgs e = (RoomInputArgs)_e;
			RoomPost p = e.Post;
			string msg = "room_onInput:" + e.Post.Sender + " says " + e.Post.Name + ":'" + e.Post.Content + "'";
			Node.Log(msg, "room_onInput");

			// The content of a "modify" post is a file name, compared without regard to case; only
			// the first match is refreshed.
			if (p.Name == "modify")
			{
				string f = p.Content.ToUpper();
				foreach (CloudIniFile file in files)
				{
					if (file.FileName.ToUpper() == f)
					{
						file.Refresh();
						return;
					}
				}
			}
		}

		private static void room_onClosed(object _e/*RoomClosedArgs*/)
		{
			RoomClosedArgs e = (RoomClosedArgs)_e;
			// Cleared so the next Listen joins the room again.
			roomFileChanges = null;
			e.Room.RemoveListener(App.Client);
		}
	}

	/// <summary>
	/// Provides easy access to a shared CloudIniFile.
	/// It's shared at near zero cost.
	/// It automatically emits a changed event if it's changed.
	/// Note that the changed event happens via network sockets - so if it's local and has already been saved, it will receive the change at a slight delay.
	/// </summary>
	public class CloudIniFile : CloudFile
	{
		private bool refreshQueued;
		private string lastContent;

		public IniFile Ini;

		protected override void onLoaded(string result)
		{
			Node.Log("fileLoaded " + FileName + " " + result);

			if (result == "OK")
			{
				// Reloading identical content raises no changed event.
				if (lastContent == Content)
				{
					// Nothing to do because this was just the echo back of our own change
					refreshQueued = false;
					return;
				}
				lastContent = Content;

				CloudIniFileChangedEventArgs e = new CloudIniFileChangedEventArgs();
				e.File = this;
				e.OldIni = Ini;
				// A new IniFile is built so that listeners can compare it with OldIni.
				Ini = new IniFile();
				Ini.LoadFromString(Content);
				Emit("changed", e);
			}

			// Cleared even when the load fails, so Refresh can queue another load.
			refreshQueued = false;
		}

		public void LoadLocal()
		{
			string localFileName = App.ResolveFileName("{app.private}/" + Node.HashFileName(FileName));
			Node.Log("CloudFileName=" + FileName);
			Node.Log("LocalFileName=" + localFileName);

			Ini = new NodeNet.IniFile();
			Ini.Load(localFileName);
		}

		protected override int onBeforeSave()
		{
			if (Ini == null)
			{
				// A nonzero return stops the save when nothing was loaded.
				return 1;
			}

			string c = Ini.ToString();

			// Compare them to make sure we are not saving no changes
			Node.Log("onBeforeSave");
			Node.Log("old:");
			Node.Log(Content);
			Node.Log("new:");
			Node.Log(c);

			// The content is still assigned when it has not changed.
			if (Content == c)
			{
				Node.Log("No changes to " + FileName + " so not saving");
			}
			Content = c;

			return 0;
		}

		/// <summary>
		/// Several calls before the next tick cause only one load.
		/// </summary>
		public void Refresh()
		{
			if (refreshQueued) return;
			refreshQueued = true;
			Node.NextTick(doRefresh);
		}

		public bool IsRefreshing
		{
			get
			{
				return refreshQueued;
			}
		}

		private void doRefresh()
		{
			Node.Log("doRefresh " + FileName);
			App.Client.ConnectToCloud(onCloudConnected);
		}

		private void onCloudConnected()
		{
			if (App.Client.IsLoggedIn)
			{
				// A load is refused while a save is pending, so the refresh waits until the save ends.
				if (PendingSave != null)
				{
					PendingSave.Then(delegate (Promise p) { Node.NextTick(onCloudConnected); return null; });
					return;
				}
				Node.Log("doRefresh2a " + FileName);
				Load();
			}
			else
			{
				Node.Log("doRefresh2b " + FileName);
				refreshQueued = false;
			}
		}
	}
}
