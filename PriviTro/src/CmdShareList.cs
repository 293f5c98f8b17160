using System;
using NodeNet;

namespace PriviTro
{
	#region CmdShareList

	/// <summary>
	/// Request:
	///   share.list {
	///		path:'...'					// Folder for sharing
	///		user:'{invitedUserName}'    // Optional user name to list the shares for
	///     version: '...'              // All Share objects have a Version. If the Version matches what we already have, it means we don't have to send the list across the wire.
	///       }
	///   
	/// Response:
	///   OK &lt;CmdShareListResponse&gt;
	///     
	/// Purpose:
	///   Returns the shares for the user.
	///   
	/// </summary>
	public class CmdShareList : MyDriveCmd
	{
		/// <summary>
		/// Parameters
		/// </summary>
		private CmdShareListRequest req;

		protected override void x_Run()
		{
			try
			{
				_run();
			}
			catch (Exception x)
			{
				Error("errError", "An error occurred.");
				Node.Error("CRASH", x.ToString());
			}
		}

		private void _run()
		{
			// Empty parameters mean a default request with no path, user or version.
			if (string.IsNullOrEmpty(Parameters))
			{
				req = new CmdShareListRequest();
			}
			else
			{
				req = Json.TryParse<CmdShareListRequest>(Parameters);
				if (req == null)
				{
					Error("errInvalid", "Invalid parameters.");
					return;
				}
			}

			// Admins can view shares on behalf of other users
			if (LocalUserNameUpper != RemoteUserNameUpper)
			{
				// You can only view shares on behalf of admins
				if (req.ForUser != null)
				{
					Error("errInvalid", "Invalid parameters - 'user' must be null.");
					return;
				}
				// A remote caller only ever sees shares granted to itself.
				req.ForUser = RemoteUserNameUpper;
			}

			if (req.ForUser != null)
			{
				// This is pointless since you can only get your own shares for now.
				if (req.ForUser.ToUpper() == LocalUserNameUpper)
				{
					// Asking for the local user's own shares is rejected.
					Error("errInvalid", "Invalid parameters.");
					Assert.Fail();
					return;
				}
			}

			// We could do a query just  for this path, but since this folder probably has 0 shares, and 10,000 other folders have 0 shares, it's really not worth it.
			ActionGetShares a = new ActionGetShares();
			a.Path = req.Path;
			a.LocalAccount = LocalAccount;
			a.ForUser = req.ForUser;
			a.Go(onGetShares);
		}

		private void onGetShares(Action action)
		{
			ActionGetShares a = (ActionGetShares)action;
			if (a.Result != "OK")
			{
				Finish(a.Result, a.Message);
				return;
			}

			CmdShareListResponse resp = new CmdShareListResponse();

			// The list is left out only when the client sent a version equal to the current one.
			if (req.Version != a.Version || req.Version == null) resp.Shares = a.Shares;
			resp.Version = a.Version;

			Finish("OK", resp);
		}
	}
	#endregion

	#region CmdShareListRequest
	public class CmdShareListRequest
	{
		[Newtonsoft.Json.JsonProperty("path")]
		public string Path;

		[Newtonsoft.Json.JsonProperty("user")]
		public string ForUser;

		[Newtonsoft.Json.JsonProperty("ver")]
		public string Version;
	}
	#endregion

	#region CmdShareListResponse
	/// <summary>
	/// When the version matches, Shares is null and only Version is returned.
	/// </summary>
	public class CmdShareListResponse
	{
		[Newtonsoft.Json.JsonProperty("shares")]
		public System.Collections.Generic.List<Share> Shares;

		/// <summary>
		/// All Share objects have a Version. If the Version matches what we already have, it means we don't have to send the list across the wire.
		/// But that's only if the 'Version' is included in the ShareListRequest.
		/// This will be non-null whenever the list changes.
		/// </summary>
		[Newtonsoft.Json.JsonProperty("ver")]
		public string Version;
	}

	#endregion
}
