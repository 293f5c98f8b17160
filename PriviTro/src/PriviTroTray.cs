using System.Threading;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// The tray icon of the app: privitro.ico, or privitro-busy.ico while something is active
	/// (SetActive, also named in the tool tip), and a menu to open the web UI, connect,
	/// disconnect, sign out, open the log, run at startup, control the media player and exit.
	/// The media keys and the menu's player items control this device's player. After each
	/// sign-in the shell entries (file manager menu) are written for the signed-in account.
	/// </summary>
	public class PriviTroTray : NativeTrayIcon
	{
		NativeIcon idleIcon;
		NativeIcon busyIcon;
		int nActive;
		IShellIntegration shell = new WindowsShellIntegration();

		protected override int X_Run()
		{
			idleIcon = new NativeIcon("privitro");
			busyIcon = new NativeIcon("privitro-busy");
			SetIcon(idleIcon);

			Menu.Add("open", "Open PriviTro", OpenWebUI);
			Menu.Add("connect", "Connect", delegate { App.Client.Connect(); });
			Menu.Add("disconnect", "Disconnect", delegate { App.Client.DisconnectByUser(); });
			Menu.Add("signout", "Sign out", delegate { App.Client.SignOut(); });
			Menu.Add("openlog", "Open log", delegate { App.Client.OpenLog(); });
			Menu.Add("startup", "Run at startup", delegate { shell.SetRunAtStartup(shell.GetRunAtStartup() != 2); });
			Menu.Add("pause", "Play/Pause", delegate { X_Event("pause"); });
			Menu.Add("nexttrack", "Next track", delegate { X_Event("nexttrack"); });
			Menu.Add("prevtrack", "Previous track", delegate { X_Event("prevtrack"); });
			Menu.Add("exit", "Exit", Terminate);

			App.Events.Listen(this, "login.completed", delegate () { shell.AddToShell(); });
			return 0;
		}

		/// <summary>The file manager page of the local HTTP server, in the default browser.</summary>
		void OpenWebUI()
		{
			if (App.Server == null || App.Server.http == null || App.Native == null)
				return;
			string url = App.Config.GetValue("http", "url", "/mydrive");
			App.Native.Execute("http://127.0.0.1:" + App.Server.http.Port + url + "/");
		}

		protected override void X_LeftClick()
		{
			OpenWebUI();
		}

		protected override void X_DoubleClick()
		{
			OpenWebUI();
		}

		/// <summary>Brings the menu up to date before it shows.</summary>
		protected override void X_RightClick()
		{
			bool connected = App.Client != null && App.Client.Cloud != null;
			Menu.EnableItem("connect", App.Client != null && !connected);
			Menu.EnableItem("disconnect", connected);
			Menu.EnableItem("signout", App.UserName != null);
			Menu.EnableItem("pause", LocalMediaPlayerAddIn.CurrentPlayer != null);
			Menu.EnableItem("nexttrack", LocalMediaPlayerAddIn.CurrentPlayer != null);
			Menu.EnableItem("prevtrack", LocalMediaPlayerAddIn.CurrentPlayer != null);
			Menu.SetItemText("startup", (shell.GetRunAtStartup() == 2 ? "\u2713 " : "") + "Run at startup");

			ShowToolTip(null);
		}

		/// <summary>
		/// The device name, what is active (doing), and the downloads and photo copies under way;
		/// cut to the 63 characters a NotifyIcon holds.
		/// </summary>
		void ShowToolTip(string doing)
		{
			string tip = "PriviTro";
			if (App.DeviceName != null)
				tip += " - " + App.DeviceName;
			foreach (string line in new string[] { doing, App.GetDownloadQueue().GetNotificationText(), PhotoSyncModule.GetNotificationText() })
			{
				if (line != null)
					tip += "\n" + line;
			}
			if (tip.Length > 63)
				tip = tip.Substring(0, 63);
			SetToolTip(tip);
		}

		/// <summary>
		/// Drives the current player (this device's, unless a remote one was chosen) on the event
		/// thread, where the posts of its room drive it too.
		/// </summary>
		protected override void X_Event(string id)
		{
			IRemoteMediaPlayer player = LocalMediaPlayerAddIn.CurrentPlayer;
			if (player == null)
				return;
			Node.OnEventThread(delegate ()
			{
				if (id == "pause")
					player.TogglePause();
				else if (id == "nexttrack")
					player.SkipToNext();
				else if (id == "prevtrack")
					player.SkipToPrevOrRestart();
			});
		}

		public override int SetActive(string process)
		{
			if (Interlocked.Increment(ref nActive) == 1 && busyIcon != null)
				SetIcon(busyIcon);
			ShowToolTip(process);
			return 0;
		}

		public override int SetInactive(string process)
		{
			if (Interlocked.Decrement(ref nActive) == 0 && idleIcon != null)
			{
				SetIcon(idleIcon);
				ShowToolTip(null);
			}
			return 0;
		}
	}
}
