/*
 * Resolves one sync conflict copy, named by the request's target path, in favour of the local side
 * ("ours") or the other side. _run parses the request and cuts the " (conflict ...)" tag out of
 * the target name, which gives the base file and the lower-cased conflict text. It then hands off
 * to the deleted or the modified handler. Each handler queues deletes and copies on a Copier that
 * runs as the local user and device, and onCopyComplete finishes the command once the copier
 * completes. The timer starts in x_Run and ends in OnCommandFinished.
 */
using System;
using System.Linq;

namespace PriviTro
{
	public class CmdSyncResolve : MyDriveCmd
	{
		protected override void x_Run()
		{
			timer = NodeNet.Node.BeginTiming("CmdSyncResolve", 0);
			// Any exception is reported to the caller only as a generic error, while the full
			// exception text is logged under CRASH.
			try
			{
				_run();
			}
			catch (Exception x)
			{
				Error("errError", "An error occurred.");
				NodeNet.Node.Error("CRASH", x.ToString());
			}
		}

		protected override void OnCommandFinished()
		{
			timer.End();
		}

		NodeNet.ProcessTimer timer;

		string targetFile;
		string baseFile;

		private void _run()
		{
			var extOurs = " (conflict";

			arg = NodeNet.Json.TryParse<CmdSyncResolveRequest>(this.Parameters);
			if (arg == null)
			{
				Error("errInvalid", "Invalid parameters.");
				return;
			}

			// CHECK TARGET FILE
			var f1 = arg.target;
			if (f1 == null)
			{
				Error("errInvalid", "Target file '"+arg.target+"' is not valid.");
				return;
			}
			targetFile = f1;
			NodeNet.Node.Log("resolve '" + f1 + "' using '" + arg.winner + "'");

			// PARSE TARGET FILE
			// here we will have "C:/users/.../AppData/Local/Temp/1581717625172.txt (conflict - modified on Other-PC, deleted locally).txt"
			var s = f1.IndexOf(extOurs);
			if (s == -1)
			{
				Error("errInvalid", "File name must contain '"+extOurs+"'");
				return;
			}
			// The search starts at the marker and looks for the ")." that closes the tag and
			// begins the extension. For "report (conflict - modified on Other-PC).txt", s is 6,
			// conflict becomes " - modified on other-pc" and baseFile becomes "report.txt".
			var e = f1.IndexOf(").", s);
			if (e == -1)
			{
				Error("errInvalid", "File name must contain '" + extOurs + "'");
				return;
			}
			// Lower-casing lets the Contains checks below and the device names cut from this text
			// ignore the case of the file name.
			var conflict = f1.Substring(s + extOurs.Length, e - s - extOurs.Length).ToLower();
				// now we have: " - modified on other-pc, deleted locally"
			baseFile = f1.Substring(0, s) + f1.Substring(e + 1, f1.Length - e - 1); // remove the ' (conflict...)' part, keep the '.ext'
			NodeNet.Node.Log("conflict=" + conflict);
			NodeNet.Node.Log("baseFile=" + baseFile);

			// Text such as " - modified on other-pc, deleted locally" has no " - deleted on ", so
			// it goes to the modified handler, which treats the ", deleted locally" suffix itself.
			if (conflict.Contains(" - deleted on "))
				resolveDeleteConflict(conflict);
			else if (conflict.Contains(" - modified on "))
				resolveModifiedConflict(conflict);
			else Error("errInvalid", "Unknown conflict '" + conflict + "'");
		}

		CmdSyncResolveRequest arg;

		/// <summary>
		/// Handles a local file whose remote copy was deleted.
		/// </summary>
		void resolveDeleteConflict(string conflict)
		{
			// here we are resolving a conflict where we have local file = file VERSION and remote doesnt have the file
			NodeNet.Assert.AreEqual(true, conflict.StartsWith(" - deleted on "));
			var remote = conflict.Substring(" - deleted on ".Length);
			NodeNet.Node.Log("resolveDeleteConflict remote='" + remote + "'");
			// Any winner other than exactly "ours" takes the else branch.
			if (arg.winner == "ours")
			{
				NodeNet.Node.Log("copy the file to remote");
				var copier = new Copier();
				copier.AsUser = new Destination(this.Connection.LocalUserNameUpper, App.DeviceName);
				copier.Delete(targetFile);
				// The final true lets the copy replace any file already at the remote path.
				copier.Copy(baseFile, arg.remoteFolder + "/" + NodeNet.NodeFile.GetFileName(baseFile), true);
				// Removes the matching conflict copy on the remote side, named with this machine's
				// lower-case device name, e.g. "report (conflict - modified on my-pc, deleted
				// locally).txt".
				copier.Delete(arg.remoteFolder + "/" + System.IO.Path.GetFileNameWithoutExtension(baseFile) + " (conflict - modified on " + this.LocalMachineName + ", deleted locally)" + System.IO.Path.GetExtension(baseFile));
				copier.OnComplete(this.onCopyComplete);
				copier.Start();
			}
			else
			{
				NodeNet.Node.Log("delete the file locally");
				var copier = new Copier();
				copier.AsUser = new Destination(this.Connection.LocalUserNameUpper, App.DeviceName);
				copier.Delete(targetFile);
				copier.Delete(baseFile);
				copier.Delete(arg.remoteFolder + "/" + System.IO.Path.GetFileNameWithoutExtension(baseFile) + " (conflict - modified on " + this.LocalMachineName + ", deleted locally)" + System.IO.Path.GetExtension(baseFile));
				copier.OnComplete(this.onCopyComplete);
				copier.Start();
			}
		}

		/// <summary>
		/// The copier calls this after its queued operations, and it finishes the command with an
		/// empty response.
		/// </summary>
		void onCopyComplete()
		{
			var x = new CmdSyncResolveResponse();
			Finish("OK", x);
		}

		/// <summary>
		/// In lower case, as the device names in the conflict copies that Sync names.
		/// </summary>
		private string LocalMachineName
		{
			get { return App.DeviceName.ToLower(); }
		}

		void resolveModifiedConflict(string conflict)
		{
			NodeNet.Assert.AreEqual(true, conflict.StartsWith(" - modified on "));
			// For " - modified on other-pc, deleted locally", remote ends up as "other-pc" once
			// the suffix is cut below.
			var remote = conflict.Substring(" - modified on ".Length);
			var forDeletedLocally = remote.IndexOf(", deleted locally");
			if (forDeletedLocally != -1)
				remote = remote.Substring(0, forDeletedLocally);
			NodeNet.Node.Log("resolveModifiedConflict remote='" + remote + "'");
			if (arg.winner == "ours")
			{
				if (forDeletedLocally == -1)
				{
					NodeNet.Node.Log("copy the file to remote");
					var copier = new Copier();
					copier.AsUser = new Destination(this.Connection.LocalUserNameUpper, App.DeviceName);
					copier.Delete(targetFile);
					copier.Copy(baseFile, arg.remoteFolder + "/" + NodeNet.NodeFile.GetFileName(baseFile), true);
					copier.Delete(arg.remoteFolder + "/" + System.IO.Path.GetFileNameWithoutExtension(baseFile) + " (conflict - modified on " + this.LocalMachineName + ")" + System.IO.Path.GetExtension(baseFile));
					copier.OnComplete(this.onCopyComplete);
					copier.Start();
				}
				else
				{
					// Here the file was deleted locally. Choosing "ours" therefore removes the
					// remote file and its "deleted on" conflict copy. The device in that copy's
					// name comes from parsing the target path.
					NodeNet.Node.Log("delete the remote file");
					var copier = new Copier();
					copier.AsUser = new Destination(this.Connection.LocalUserNameUpper, App.DeviceName);
					copier.Delete(targetFile);
					var p = new MyDrivePath();
					p.Parse(arg.target);
					copier.Delete(arg.remoteFolder + "/" + System.IO.Path.GetFileNameWithoutExtension(baseFile) + " (conflict - deleted on " + p.Device + ")" + System.IO.Path.GetExtension(baseFile));
					copier.Delete(arg.remoteFolder + "/" + NodeNet.NodeFile.GetFileName(baseFile));
					copier.OnComplete(this.onCopyComplete);
					copier.Start();
				}
			}
			else
			{
				if (forDeletedLocally == -1)
				{
					NodeNet.Node.Log("copy the file to us");
					NodeNet.Assert.Fail();
				}
				else
				{
					NodeNet.Node.Log("copy the file to us");
					var copier = new Copier();
					copier.AsUser = new Destination(this.Connection.LocalUserNameUpper, App.DeviceName);
					copier.Delete(targetFile);
					// Copies the remote version over the local base file, replacing it.
					copier.Copy(arg.remoteFolder + "/" + NodeNet.NodeFile.GetFileName(baseFile), baseFile, true);
					var p = new MyDrivePath();
					p.Parse(arg.target);
					copier.Delete(arg.remoteFolder + "/" + System.IO.Path.GetFileNameWithoutExtension(baseFile) + " (conflict - deleted on " + p.Device + ")" + System.IO.Path.GetExtension(baseFile));
					copier.OnComplete(this.onCopyComplete);
					copier.Start();
				}
			}
		}
	}
}
