/*
 * Fetches the share list for a local account, optionally for one invited user, by sending a
 * share.list command to /CLOUD and storing the parsed Shares and Version. Results are cached for
 * ten seconds under a key built from the account and the user, so repeated calls in that window
 * finish at once without a round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// Returns the list of shares from this device.
	/// Fills in the Shares.
	/// </summary>
	public class ActionGetShares : Action
	{
		private const int cacheSharesMS = 10000;

		// Ins...
		public Account LocalAccount;
		public string Path;
		public string ForUser;

		// Outs...
		public List<Share> Shares;
		public string Version;

		protected override void Start()
		{
			Assert.IsNotNull(LocalAccount);
			// Lowercasing makes both the cache key and the user sent in the request the same
			// whatever case the caller used.
			if (ForUser != null) ForUser = ForUser.ToLower();
			string key = "ActionGetShares|" + LocalAccount.UserNameUpper + "|" + App.V(ForUser);

			Shares = (List<Share>)App.GetCache(key, cacheSharesMS);
			if (Shares != null)
			{
				Finish("OK", null);
				return;
			}

			DriveCommand cmd = new DriveCommand();
			cmd.Destination = new Destination("/CLOUD");
			cmd.Command = "share.list";
			CmdShareListRequest req = new CmdShareListRequest();
			req.ForUser = ForUser;
			cmd.Args = req;

			cmd.OnData = delegate (ConnectionInputArgs e)
			{
				if (e == null)
				{
					Finish("errOffline", null);
					return;
				}

				if (e.IsClosed)
				{
					Finish("errOffline", null);
					return;
				}

				Assert.AreEqual(true, e.IsText, "Unhandled PayloadType " + e.PayloadType + " in ActionGetShares");
				Node.Log("ActionGetShares got: '" + e.Text + "'", "Start");

				// Any reply not starting with "OK " becomes the result code as is; otherwise the
				// JSON after the three-character prefix is parsed.
				if (!e.Text.StartsWith("OK "))
				{
					Finish(e.Text, null);
					return;
				}

				CmdShareListResponse resp = Json.TryParse<CmdShareListResponse>(e.Text.Substring(3));

				Shares = resp.Shares;
				Version = resp.Version;
				if (Shares != null)
				{
					foreach (Share s in Shares)
					{
						// Example: "/photos/" becomes "/photos", while a bare "/" is kept because
						// its length is one.
						if (s.path.Length > 1 && s.path.EndsWith("/"))
						{
							// Trim off trailing slash
							s.path = s.path.Substring(0, s.path.Length - 1);
						}
					}
				}

				App.Cache(key, Shares, cacheSharesMS);
				Finish("OK", null);
			};

			cmd.Go();
		}
	}
}
