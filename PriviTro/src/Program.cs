using System;
using System.IO;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// The start of the device app. Options: --config=FILE names the ini file (default
	/// ~/.privitro/privitro.ini). All arguments are also kept in App.Args for the server.
	/// </summary>
	public static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			try
			{
				InitApp(args);
				// The file manager entries start the program with a verb, which runs and ends.
				int verb = ShellVerbs.Run(args);
				if (verb != -1)
					return verb;
				CreateServer();

				// Run starts the server and then the WinForms message loop until Exit.
				PriviTroTray tray = new PriviTroTray();
				App.Tray = tray;
				int result = tray.Run();
				App.SaveConfig();
				// The event loop and its threads still run; returning would abort them.
				Environment.Exit(result);
				return result;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
				return 1;
			}
		}

		/// <summary>
		/// The app's state before anything runs: arguments, config, events and dependencies.
		/// </summary>
		public static void InitApp(string[] args)
		{
			// The event loop asserts that a UI system was chosen before it starts.
			Node.InitWinForms();
			App.Args = args;
			App.Config = LoadConfig(args);
			// NativeApp's base listens on App.Events, so it must exist first.
			App.Events = new EventEmitter();
			App.Dependencies = new DependencyController();
			App.Init();
		}

		/// <summary>
		/// The native side and the server, which Run (or a host) then starts.
		/// </summary>
		public static void CreateServer()
		{
			// [server] log=Y writes what the program logs to the log file that OpenLog shows.
			if (App.Config.GetValue("server", "log", "N") == "Y")
				Node.Events.Listen(App.Events, "log", delegate (object e) { App.LogToFile(((LogArgs)e).Text); });
			new NativeApp();
			App._Server = new Server();
		}

		/// <summary>
		/// Loads the ini file named by --config=FILE, or ~/.privitro/privitro.ini. A missing file
		/// gives an empty config that is saved there once something is set.
		/// </summary>
		static IniFile LoadConfig(string[] args)
		{
			string fileName = "~/.privitro/privitro.ini";
			foreach (string arg in args)
			{
				if (arg.StartsWith("--config="))
					fileName = arg.Substring("--config=".Length);
			}
			fileName = Path.GetFullPath(App.ResolveFileName(fileName));
			App.CreateFolder(Path.GetDirectoryName(fileName));

			IniFile ini = new IniFile();
			if (!ini.Load(fileName))
				Console.WriteLine("No config at " + fileName + ", starting with an empty one.");
			return ini;
		}
	}
}
