using System;
using NodeNet;

namespace PriviTro
{
	public class ShareModule : Module
	{
		public ShareModule()
		{
			ModuleName = "MyDrive.Share";
		}

		public override void RegisterCommands()
		{
			AddCommand("share.list", typeof(CmdShareList), true);
		}

		public static void ResetShares(GCallbackNoArgs cb)
		{
			if (cb != null) cb();
		}

		#region CheckPermission variants
		/// <summary>
		/// Determines the permissions of the specified user on the specified path
		/// </summary>
		/// <param name="channel">The channel the other user is trying to access the file through.</param>
		/// <param name="path">The path they are trying to access</param>
		/// <returns>A promise you can Then()</returns>
		public static Promise CheckPermission(ApiChannel channel, MyDrivePath path)
		{
			Node.Log("CheckPermission channel.LocalUserName=" + channel.LocalUserNameUpper + ", channel.RemoteUserName=" + channel.RemoteUserNameUpper + ", path.User=" + App.V(path.User), "CheckPermission");

			// This remote identity gets no access to shares.
			if (channel.RemoteUserNameUpper == "FRONTEND@SERVICES.EXAMPLE")
			{
				// It's localhost
				Promise p1 = new Promise();
				p1.ResolveObject(new SharePermission(null, FilePermission.None));
				return p1;
			}

			// A user acting on their own machine, or on a path with no user, gets full admin
			// rights.
			if (channel.LocalUserNameUpper == channel.RemoteUserNameUpper)
			{
				// They are acting on themselvews
				if (path.User == null || path.UserUpper == channel.LocalUserNameUpper)
				{
					// It's their local machine... no need to check with them
					return new Promise().ResolveObject(new SharePermission(null, FilePermission.Admin));
				}
			}

			// Check for shares
			return CheckPermission(channel, ((Channel)channel).LocalAccount, channel.RemoteUserNameUpper, path);
		}


		public static Promise CheckPermission(ApiChannel channel, Account localUser, string remoteUserName, MyDrivePath path)
		{
			// Changes the caller's path object so that its user is the local user.
			if (path.User == null)
			{
				// This can happen when we make requests directly to the cloud/services instead of thru a device.
				// We will NOT fix up the path to include the user name in the destination... doing so actually has no net purpose
				// because all that means is that the cloud/service has to strip it _out_ again.
				// So instead we'll just pretend the path works by filling it in with the current user
				path.User = channel.LocalUserNameUpper;
			}

			Promise p = new Promise();

			Assert.AreEqual(localUser.UserNameUpper, App.LocalAccount.UserNameUpper);

			Node.Log("CheckPermission localUser.UserName=" + localUser.UserNameUpper + ", remoteUserName=" + remoteUserName + ", path.User=" + path.User, "CheckPermission");

			if (localUser.UserNameUpper == remoteUserName.ToUpper())
			{
				// They are acting on themselvews
				if (path.User == null || path.UserUpper == remoteUserName.ToUpper())
				{
					// It's their local machine... no need to check with them
					p.ResolveObject(new SharePermission(null, FilePermission.Admin));
					return p;
				}
			}

			ActionGetShares a = new ActionGetShares();
			a.LocalAccount = localUser;
			a.ForUser = remoteUserName;
			a.Go(delegate (Action action)
			{
				Node.Log("CheckPermission a.Result=" + a.Result, "CheckPermission");
				// Any failure to get shares, for example offline, means no access, not an error.
				if (a.Result != "OK")
				{
					p.ResolveObject(new SharePermission(null, FilePermission.None));
					return;
				}

				if (path.User != null) Assert.AreEqual(localUser.UserName.ToUpper(), path.User.ToUpper());
				// GetFullPath may change path.User, so it is saved and put back afterwards.
				string user = path.User;
				string strPathUpper = path.GetFullPath().ToUpper();
				path.User = user;
				Node.Log("CheckPermission checking shares for '" + remoteUserName + "', sharecount=" + a.Shares.Count + ", path=" + strPathUpper, "CheckPermission");
				Node.Log("strPathUpper=" + strPathUpper, "CheckPermission");

				Share theShare = null;
				string theFlags = null;

				foreach (Share s in a.Shares)
				{
					Node.Log("CheckPermission share: " + Json.Stringify(s), "CheckPermission");
					string sn = s.path.ToUpper();

					// strPath is child of share path
					//   share:
					//     DEVICE
					//     DEVICE,C
					//     DEVICE,C:\temp\photos
					//
					//   path:  (strPath)
					//     DEVICE				(exactly the share, so it matches)
					//     DEVICE,C			(exactly the share, so it matches)
					//     DEVICE,C:\temp		(not a child of the share... doesn't match)
					//     DEVICE,C:\temp\photos\many  (yes it matches)
					//     DEVICE,C:\temp\x (user acting on own machie)
					//
					if (strPathUpper == sn || strPathUpper.StartsWith(sn + "/"))
					{
						// When several shares match, the highest of "", "r", "rw", "rwa" wins. On
						// equal rank the first one found is kept.
						if (theShare != null)
						{
							// Choose the greater permission
							if (s.permission == "rwa" && theFlags != "rwa")
							{
								// s has greater permission
								theShare = null;
							}
							else if (s.permission == "rw" && (theFlags == "r" || theFlags == ""))
							{
								// s has greater permission
								theShare = null;
							}
							else if (s.permission == "r" && theFlags == "")
							{
								// s has greater permission
								theShare = null;
							}
						}

						if (theShare == null)
						{
							theShare = s;
							theFlags = s.permission;
						}
					}
				}

				if (theShare != null)
				{
					Node.Log("Found share: " + theFlags, "CheckPermission");
					p.ResolveObject(new SharePermission(theShare, new FilePermission(theFlags)));
					return;
				}

				// A public folder with no matching share gives read access.
				if (path.IsPublicFolder)
				{
					Node.Log("Share not found but folder is PUBLIC, so read access", "CheckPermission");
					p.ResolveObject(new SharePermission(null, FilePermission.ReadOnly));
					return;
				}

				Node.Log("Share not found, no access", "CheckPermission");
				// The shares found are attached so the caller can inspect them on denial.
				p.SetObjectValue("shares", a.Shares);
				p.ResolveObject(new SharePermission(null, FilePermission.None));
				return;
			});

			return p;
		}


		// This is old
		public static void CheckPermission(Channel channel, MyDrivePath path, CheckPermissionCallback cb)
		{
			Promise p = CheckPermission(channel, path);
			p.ThenOnEvent(delegate (Promise rp)
			{
				SharePermission ap = (SharePermission)rp.Result;
				cb(ap.Share, ap.Access);
				return null;
			});
		}

		// This is old
		public static void CheckPermission(Channel channel, Account localUser, string remoteUserName, MyDrivePath path, CheckPermissionCallback cb)
		{
			Promise p = CheckPermission(channel, localUser, remoteUserName, path);
			p.ThenOnEvent(delegate (Promise rp)
			{
				SharePermission ap = (SharePermission)rp.Result;
				cb(ap.Share, ap.Access);
				return null;
			});
		}

		#endregion
	}
}
