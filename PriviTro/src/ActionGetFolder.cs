using System;
using System.Collections.Generic;
using NodeNet;

namespace PriviTro {
	public class ActionGetFolder : ActionConnection {

		public String Folder;			// Remote folder. Full path: for example: "/user/testbox/MyTmp"
		public bool Recursive;			// Get all subfolders.

		public JListFolder Root;		// Result

		private JListFolder cur;		// Folder currently being processed
		private string curPath;
		private List<QueuedFolder> folderQueue;

		protected override void Start() {
			Assert.IsNotNull(Folder);
			GetChannel(new Destination(Folder));
		}

		protected override void OnGotChannel() {
			if (RemoteChannel == null) return;	// gotChannel has finished it with errOffline
			RemoteChannel.SetBufferedMode();
			RemoteChannel.OnInput(onListRemote);

			folderQueue = new List<QueuedFolder>();
			QueueFolder(null, Folder);
			PumpQueue();
		}

		private void QueueFolder(JListFolder folder, string path) {
			QueuedFolder qf = new QueuedFolder();
			qf.Folder = folder;
			qf.Path = path;
			folderQueue.Add(qf);
		}

		private void PumpQueue() {
			// Are we done querying all folders?
			if (folderQueue.Count == 0) {
				Finish("OK");
				return;
			}

			// No. Take first entry out of the queue and send list command.
			QueuedFolder qf = folderQueue[0];
			folderQueue.RemoveAt(0);

			cur = qf.Folder;
			curPath = qf.Path;
			CmdListRequest r = new CmdListRequest();
			r.name = qf.Path;
			RemoteChannel.Execute("list", r);
		}

		private void onListRemote(ConnectionInputArgs a) {
			if (a.IsClosed) {
				Finish("errClosed");
				return;
			}
			if (!a.IsText) {
				Node.Log("Unhandled PayloadType " + a.PayloadType.ToString() + " in ActionGetFolder.onListRemote", "onListRemote", 102);
				return;
			}
			if (!a.Text.StartsWith("OK ")) {
				Finish(a.Text);
				return;
			}
			CmdListResult folder = NodeNet.Json.TryParse<CmdListResult>(a.Text.Substring(3));
			if (Root == null) Root = folder;
			else {
				cur.folders = folder.folders;
				cur.items = folder.items;
			}
			if (Recursive) {
				foreach (var cf in folder.folders) {
					QueueFolder(cf, curPath + "/" + cf.name);
				}
			}
			PumpQueue();
		}
	}
	class QueuedFolder {
		public JListFolder Folder;		// The JListFolder to receive the result. Null for the first folder.
		public string Path;				// Full path
	}
}
