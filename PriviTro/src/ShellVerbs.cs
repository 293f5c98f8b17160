using System;
using System.IO;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// The verbs that the file manager entries of WindowsShellIntegration start the program with:
	/// --account=USER/DEVICE getpubliclink "FILE" and --account=USER/DEVICE share "FOLDER".
	/// getpubliclink asks the device that runs with the same config (its [http] port), signed in
	/// with the [client] user and password, for a public link to the file (getpubliclink), prints
	/// the link and shows it there as a toast. The device has no command to share a folder, so
	/// share is refused.
	/// </summary>
	static class ShellVerbs
	{
		/// <summary>The exit code of the verb, or -1 when the arguments hold none.</summary>
		public static int Run(string[] args)
		{
			string account = null;
			string verb = null;
			string file = null;
			foreach (string arg in args)
			{
				if (arg.StartsWith("--account="))
					account = arg.Substring("--account=".Length);
				else if (arg.StartsWith("--"))
					continue;
				else if (verb == null)
					verb = arg.ToLower();
				else if (file == null)
					file = arg;
			}
			if (verb == null)
				return -1;

			if (verb != "getpubliclink" || account == null || file == null)
			{
				Console.WriteLine("errInvalid The device has no command for '" + verb + "'.");
				return 1;
			}

			string name = GetPriviTroPath(account, file);
			if (name == null)
			{
				Console.WriteLine("errNotFound '" + file + "' is in none of the shares of this device.");
				return 1;
			}

			CmdGetPublicLinkRequest req = new CmdGetPublicLinkRequest();
			req.File = name;
			string link = null;
			string result = "errOffline The device is not running.";
			Node.Start(delegate (object o)
			{
				Node.SetTimeout(15000, delegate () { Node.Exit(1); });
				string url = "ws://127.0.0.1:" + App.Config.GetValue("http", "port", "80") + App.Config.GetValue("http", "url", "/mydrive") + "/ws";
				WebSocket ws = new WebSocket(url, 5000);
				ws.ListenOnce(req, "closing", delegate () { Node.Exit(1); });
				ws.ListenOnce(req, "connect", delegate ()
				{
					Connection con = new Connection(App.Config.GetValue("client", "device", Environment.MachineName), true);
					con.SetOutgoingClientSocket(ws);
					con.GetControlChannel(delegate (ConnectionNewChannelArgs e)
					{
						if (e.Channel == null)
						{
							Node.Exit(1);
							return;
						}
						CmdLoginRequest login = new CmdLoginRequest();
						login.UserName = App.Config.GetValue("client", "user");
						login.Password = App.Config.GetValue("client", "password");
						e.Channel.ExecuteCommand("login", login).ThenOnEvent(delegate (Promise p)
						{
							result = p.Result as string;
							if (result == null || !result.StartsWith("OK"))
							{
								Node.Exit(1);
								return null;
							}
							e.Channel.ExecuteCommand("getpubliclink", req).ThenOnEvent(delegate (Promise p2)
							{
								result = p2.Result as string;
								CmdGetPublicLinkResult res = result != null && result.StartsWith("OK ") ? Json.TryParse<CmdGetPublicLinkResult>(result.Substring(3)) : null;
								if (res == null || res.Link == null)
								{
									Node.Exit(1);
									return null;
								}
								link = res.Link;
								CmdNativeCommandRequest toast = new CmdNativeCommandRequest();
								toast.Command = "toast";
								toast.P1 = link;
								e.Channel.ExecuteCommand("native", toast).ThenOnEvent(delegate (Promise p3)
								{
									Node.Exit(0);
									return null;
								});
								return null;
							});
							return null;
						});
					});
				});
			});
			Console.WriteLine(link ?? result);
			return link == null ? 1 : 0;
		}

		/// <summary>
		/// /USER/DEVICE/SHARE/PATH of a local file that lies in one of the [Folders] shares, or null.
		/// </summary>
		static string GetPriviTroPath(string account, string file)
		{
			string full = Path.GetFullPath(file);
			Folders folders = new Folders();
			folders.Load(App.Config);
			foreach (Folder folder in folders)
			{
				string root = Path.GetFullPath(folder.Path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
					return "/" + account + "/" + folder.Name + "/" + full.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
			}
			return null;
		}
	}
}
