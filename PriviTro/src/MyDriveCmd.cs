using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;
using NodeNet;

namespace PriviTro {
public abstract class MyDriveCmd : Cmd {
	
	[Conditional ("EnableLogging")]
	protected void Debug (string t) {
		Log (t);
	}
	protected void LogError (string t) {
		Log (t);
	}

	protected override void SetActive (bool active) {
		if (active)
			App.SetActive (Name);
		else
			App.SetInactive (Name);
	}

	public Account LocalAccount {
		get {
			if (Connection == null)
				return null;

			return ((Channel)Channel).LocalAccount;
		}
	}
	public void GetChannel (string destination, Connection_OnGetChannel cb) {
		if (destination.ToUpper () == "CLOUD")
			destination = LocalUserNameUpper + "/CLOUD";

		Node.Log ("Cmd.GetChannel(destination='" + destination + "', asUser='" +
			LocalUserNameUpper + "')");

		ConnectionManager.GetChannelFromTo(LocalDestination, new Destination (destination),
			cb, 1);
	}
	public void GetChannel (Destination destination, Connection_OnGetChannel cb) {
		ConnectionManager.GetChannelFromTo(LocalDestination, destination, cb, 1);
	}
	
	/// <summary> Forwards a GCommand. Take this command and send it elsewhere. </summary>
	public void ForwardTo (Destination destination) {
		new RouteRemoteCommand (this, destination);
	}
}

}
