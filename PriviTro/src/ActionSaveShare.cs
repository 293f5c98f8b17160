/*
 * Sends the given share list to /CLOUD as a share.save command and finishes with the reply text,
 * or with errOffline when no input comes or the connection closes.
 */
using System;
using System.Collections.Generic;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// Saves the list of shares to the cloud.
	/// </summary>
	public class ActionSaveShare : Action
	{
		// Ins...
		public Account Account;
		public List<Share> Shares;

		protected override void Start()
		{
			// Both inputs are required, and a null one ends with errInvalid before anything is
			// sent.
			if (Shares == null || Account == null)
			{
				Error("errInvalid", "Invalid parameters.");
				return;
			}

			DriveCommand cmd = new DriveCommand();
			cmd.Destination = new Destination("/CLOUD");
			cmd.Command = "share.save";
			CmdShareSaveRequest req = new CmdShareSaveRequest();
			
			req.shares = Shares;
			cmd.Args = req;

			cmd.OnData = delegate (ConnectionInputArgs e)
			{
				if (e == null || e.IsClosed)
				{
					Finish("errOffline", null);
					return;
				}

				Finish(e.Text, null);
			};

			cmd.Go();
		}
	}
}
