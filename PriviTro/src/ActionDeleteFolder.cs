/*
 * Deletes a folder by sending its path as the only entry of a "delete" request, with progress
 * reporting off, over a channel opened as AsUser. Unlike ActionCreateFolder, AsUser is required
 * here and the destination user is not filled from it. The first reply closes the channel and
 * becomes the result.
 */
using System;
using NodeNet;

namespace PriviTro {
	public class ActionDeleteFolder : Action {
		public string Path;
		public Destination AsUser;
		Channel RemoteChannel;
		protected override void Start() {
			Node.Log("ActionDeleteFolder 1", "Start", 18);
			Assert.IsNotNull(Path);
			Assert.IsNotNull(AsUser);

			PriviTroPath p = new PriviTroPath(Path);
			Destination dest = new Destination(Path);
			ConnectionManager.GetChannelFromTo(AsUser, dest,
				delegate(ConnectionNewChannelArgs e) {
					Node.Log("ActionDeleteFolder 2", "Start", 30);

					Channel ch = (Channel) e.Channel;
					if (ch == null) {
						// A null channel means the device could not be reached, so the action ends
						// without sending anything.
						Finish("errOffline", "'" + p.DeviceUpper + "' is not online.");
					} else {
						Node.Log("ActionDeleteFolder 3", "Start", 38);
						RemoteChannel = ch;
						onGotChannel();
					}
				}, 1);
		}

		private void onGotChannel() {
			Node.Log("ActionDeleteFolder 4", "onGotChannel", 47);
			RemoteChannel.SetBufferedMode();
			RemoteChannel.OnInput(onInput);
			var req = new CmdDeleteRequest();
			req.Files = new string[1];
			req.Files[0] = this.Path;
			req.ReportProgress = "false";
			RemoteChannel.Execute("delete", req);
		}

		private void onInput(ConnectionInputArgs e) {
			Node.Log("ActionDeleteFolder 5", "onInput", 60);
			RemoteChannel.Close();
			RemoteChannel = null;
			Finish(e.Text);
		}
	}
}
