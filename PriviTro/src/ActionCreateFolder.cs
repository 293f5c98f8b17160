/*
 * Creates a folder on the computer named in Path by opening a channel as AsUser and sending one
 * "createfolder" request. The single buffered reply closes the channel and becomes the result.
 */
using System;
using NodeNet;

namespace PriviTro {
	public class ActionCreateFolder : Action {
		public string Path;
		public Destination AsUser;
		Channel RemoteChannel;

		protected override void Start() {
			Assert.IsNotNull(Path);
			Node.Log("ActionCreateFolder Path=" + Path, "Start", 21);
			PriviTroPath p = new PriviTroPath(Path);
			Destination dest = new Destination(Path);
			// A path without its own user borrows the user from AsUser. When AsUser is null, the
			// path is used as given.
			if (dest.User == null && AsUser != null) dest.User = AsUser.User;
			ConnectionManager.GetChannelFromTo(AsUser, dest,
				delegate(ConnectionNewChannelArgs e) {
					Channel ch = (Channel)e.Channel;
					if (ch == null) {
						Finish("errOffline", "'" + p.DeviceUpper + "' is not online.");
					} else {
						RemoteChannel = ch;
						onGotChannel();
					}
				}, 1);
		}
		private void onGotChannel() {
			RemoteChannel.SetBufferedMode();
			RemoteChannel.OnInput(onInput);
			var req = new CmdCreateFolderRequest();
			req.Name = this.Path;
			RemoteChannel.Execute("createfolder", req);
		}
		private void onInput(ConnectionInputArgs e) {
			RemoteChannel.Close();
			RemoteChannel = null;
			Finish(e.Text);
		}
	}
}
