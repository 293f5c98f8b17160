/*
 * Prints a sorted list of every command name registered by the server's modules, leaving out MAN
 * itself, then finishes with no further output; an exception during the run is reported to the
 * caller as errError and logged as CRASH.
 */
using NodeNet;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace PriviTro
{
	public class CmdMan : MyDriveCmd
	{

		protected override void x_Run()
		{
			try
			{
				_run();
			}
			catch (Exception e)
			{
				Error("errError", "An error occurred.");
				NodeNet.Node.Error("CRASH", e.ToString());
			}
		}

		protected override void x_Help()
		{
			List<string> cmds = new List<string>();
			Write("Available commands:\n");

			foreach (Module mod in App.Server.Modules)
			{
				foreach (ModuleCommand c in mod.Commands)
				{
					if (c.Name == "MAN")
						continue;
					cmds.Add(c.Name);
				}
			}
			cmds.Sort();
			foreach (string c in cmds)
				Write("  " + c + "\n");

			Write("Use \"{cmd} help\" for more information.\n");
		}

		void _run()
		{
			x_Help();

			FinishNoOutput();
		}
	}
}
