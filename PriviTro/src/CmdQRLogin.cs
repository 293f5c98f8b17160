/*
 * Parses the command's Parameters into a CmdQRLoginRequest stored in arg; any exception is
 * reported as errError and logged as CRASH.
 */
using NodeNet;
using System;
using System.Dynamic;




namespace PriviTro
{
	public class CmdQRLogin : MyDriveCmd
	{
		CmdQRLoginRequest	arg;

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

		void _run()
		{
			arg = Json.TryParse<CmdQRLoginRequest>(Parameters);
		}
	}
}
