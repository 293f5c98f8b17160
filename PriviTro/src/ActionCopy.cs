/*
 * Runs a remote "copy" command over a channel to the destination and tracks its progress line by
 * line. Start asks for a channel, and OnGotChannel sends the request and routes each input line to
 * onInput. "+ADD" lines grow CopyQueue, and "+" progress lines advance CurrentIndex while the byte
 * totals stay in step. UpdateCopied marks as copied the queue entries the remote passed without a
 * final report. Abort may come before or after the channel exists: the aborted flag covers the
 * first case and a "cancel" write covers the second.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriviTro {
	public class ActionCopy : ActionConnection {
		public CmdCopyRequest Request;
		public List<ActionCopyItem> CopyQueue;
		public int CurrentIndex;
		public long TotalBytesToCopy;
		public long TotalBytesCopied;
		public long TotalBytesSkipped;
		string fileError;
		bool aborted;

		protected override void Start() {
			NodeNet.Node.AssertIsEventThread();
			GetChannel(new Destination(Request.to));
		}
		protected override void OnGotChannel() {
			NodeNet.Node.AssertIsEventThread();
			if (RemoteChannel == null) return;
			if (aborted) {
				Finish("errAbort");		// Aborted before the copy was sent: it is not sent.
				return;
			}
			CopyQueue = new List<ActionCopyItem>();
			// -1 means no progress line has arrived yet. The first "+" line sets it to 0, and
			// CurrentItem returns null until then.
			CurrentIndex = -1;
			RemoteChannel.SetLineMode();
			RemoteChannel.OnInput(onInput);
			RemoteChannel.Execute("copy", Request);
		}
		public void Abort() {
			aborted = true;
			if (RemoteChannel == null) return;
			// The write is moved onto the event thread because Abort may be called from elsewhere,
			// while onInput and OnGotChannel assert they run there.
			NodeNet.Node.OnEventThread(delegate() {
				RemoteChannel.Write("cancel");
				RemoteChannel.EOF();
			});
		}
		private void onInput(ConnectionInputArgs ia) {
			NodeNet.Node.AssertIsEventThread();

			if (ia.IsClosed) {
				Finish("errDisconnected");		// Remote computer dropped out without an error message.
				return;
			} else if (ia.IsEOF) {
				// We've already marked Finished on "OK" or getting an error message.
				NodeNet.Assert.IsNotNull(Result);
				return;
			}
			if (ia.Text.StartsWith("STAT ")) {
				return;							// Let the node connection handler have it.
			} else if (ia.Text.StartsWith("- ")) {
				// One file failed and the copying device goes on with the next; the copy ends with this error.
				CmdCopyError e = NodeNet.Json.TryParse<CmdCopyError>(ia.Text.Substring(2));
				// Only the first per-file error is kept, and at "OK" it replaces "OK" as the final
				// result.
				if (e != null && fileError == null) fileError = e.error;
				return;
			} else if (ia.Text.StartsWith("P ")) {
				// The callback lets the caller see the current item now marked "prompt".
				CopyQueue[CurrentIndex].Action = "prompt";
				CallCallbackNow();
			} else if (ia.Text.StartsWith("+ADD ")) {
				CmdCopyProgress j = NodeNet.Json.TryParse<CmdCopyProgress>(ia.Text.Substring(5));
				if (j != null) {
					ActionCopyItem i = new ActionCopyItem();
					i.Name = j.name;
					i.Size = j.size;
					TotalBytesToCopy += i.Size;
					CopyQueue.Add(i);
					CallCallbackNow();
				}
			} else if (ia.Text.StartsWith("+ ")) {
				CmdCopyProgress result = NodeNet.Json.TryParse<CmdCopyProgress>(ia.Text.Substring(2));
				if (result == null) return;
				if (CurrentIndex == -1) {
					CurrentIndex = 0;
				}
				UpdateCopied(result.name);
				var item = CopyQueue[CurrentIndex];
				// A size of -2 means the remote skipped the file, so its size counts toward
				// TotalBytesSkipped rather than TotalBytesCopied.
				if (result.size == -2) {
					item.Action = "skipped";
					TotalBytesSkipped += item.Size;
					++CurrentIndex;			// Skip this one and do the next one
				} else {
					// Replaces this item's earlier share of the total with the new count, so
					// repeated reports don't double count. With 300 recorded and a report of 800,
					// the total rises by 500.
					TotalBytesCopied = TotalBytesCopied - item.BytesCopied + result.size;
					item.BytesCopied = result.size;
					item.Action = "copying";
					// The item completes here only when the reported size equals its queued size.
					// A zero-size item never completes here and is finished later by UpdateCopied.
					if (item.Size == result.size && result.size != 0) {
						item.Action = "copied";
						++CurrentIndex;
					}
				}
				CallCallbackNow();
			} else {
				if (ia.Text == "OK") {
					if (fileError != null) {
						Finish(fileError);
						return;
					}
					UpdateCopied(null);
				}
				Finish(ia.Text);
			}
		}
		private void UpdateCopied(string currentFileName) {
			// Walks forward from CurrentIndex and treats every entry before the one named
			// currentFileName as finished. With null (on "OK") no name matches, so all remaining
			// entries are passed. Entries that already have an Action, such as "skipped", keep it.
			for (int i = CurrentIndex; i < CopyQueue.Count; ++i) {
				ActionCopyItem item = CopyQueue[i];
				if (item.Name != currentFileName) {
					if (item.Action == null) {
						item.Action = "copied";
						TotalBytesCopied = TotalBytesCopied - item.BytesCopied + item.Size;
						item.BytesCopied = item.Size;
					}
					CallCallbackNow();
					++CurrentIndex;
				} else {
					// Ends the loop at the named file so that CurrentIndex points at it.
					i = CopyQueue.Count;
				}
			}
		}

		public ActionCopyItem GetItemAt(int index) {
			if (CopyQueue == null) return null;
			if (index < 0) return null;
			if (index >= CopyQueue.Count) return null;
			return CopyQueue[index];
		}
		public ActionCopyItem CurrentItem {
			get { return GetItemAt(CurrentIndex); }
		}
		public ActionCopyItem PreviousItem {
			get { return GetItemAt(CurrentIndex - 1); }
		}
	}
}
