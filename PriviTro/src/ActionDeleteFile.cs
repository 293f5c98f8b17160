/*
 * Sends every name in Files in one "delete" request to the computer named by the first file, and
 * finishes with the single buffered reply. An empty list finishes with "OK" without connecting.
 */
using System.Collections.Generic;
using System.Linq;
using NodeNet;

namespace PriviTro {
	public class ActionDeleteFile : ActionConnection {
		public List<string> Files;
		public string ReportProgress;
		public string Token;
		public ActionDeleteFile() {
			Files = new List<string>();
		}

		public void AddFile(string file) {
			this.Files.Add(file);
		}

		protected override void Start() {
			if (Files.Count == 0) {
				Finish("OK");
			} else GetChannel(new Destination(Files[0]));
		}

		protected override void OnGotChannel() {
			if (RemoteChannel == null) return;
			var req = new CmdDeleteRequest();
			req.Files = Files.ToArray();
			req.ReportProgress = ReportProgress;
			req.Token = Token;
			RemoteChannel.SetBufferedMode();
			RemoteChannel.OnInput(delegate(ConnectionInputArgs r) {
				Finish(r.Text);
			});
			RemoteChannel.Execute("delete", req);
		}
	}
}
