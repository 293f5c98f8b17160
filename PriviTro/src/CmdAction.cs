using NodeNet;
using System;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace PriviTro
{
	/// <summary>
	/// Runs a CommandAction whose request is parsed from the JSON parameters into RequestType; a
	/// parse failure ends with errInvalid before the action starts.
	/// </summary>
	public class CmdAction : MyDriveCmd
	{
		public CommandAction Action;
		public Type RequestType;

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
			Action.Request = Json.TryParse(Parameters, RequestType);
			if (Action.Request == null)
			{
				Error("errInvalid", "Invalid parameters.");
				return;
			}

			// make sure LocalAccount is set even before Go / DoWork (without that we
			// will crash when SendEvent tries to switch LocalAccount to get a query-plan
			Action.LocalAccount = LocalAccount;
			Action.RemoteDestination = RemoteDestination;

			Action.Go(onDone);
		}

		/// <summary>
		/// A non-OK result, or an OK carrying a message, finishes with that message; otherwise the
		/// action's Response becomes the output.
		/// </summary>
		void onDone(Action action)
		{
			var ar = (CommandAction)action;

			if (action.Result != "OK")
			{
				Finish(action.Result, action.Message);
				return;
			}

			if (action.Message != null)
			{
				// An OK result may carry a message or a Response, never both.
				Assert.IsNull(ar.Response);
				Finish(action.Result, action.Message);
			}
			else
			{
				Finish("OK", ar.Response);
			}
		}
	}
}
