/*
 * Downloads one remote file by sending a "list" request, reading a one-line header, then taking
 * binary packets until end of file. onHeader checks the size and opens either a disk file or a
 * byte array, then switches the channel to packet mode for onData. A disk file is new, or is
 * seeked to ResumeFrom when the remote agrees to resume. onData appends each packet and counts
 * BytesReceived. A failure along the way only sets result, which CloseAndFinish reports after
 * closing the file.
 */
using System;
using System.IO;
using NodeNet;

namespace PriviTro {
	/// <summary>
	/// This action can either save the remote file to a disk file, or if you don't give a destination
	/// file name, it will hold the contents in a memory array, which the caller can retrieve when the
	/// action is complete.
	/// </summary>
	public class ActionCopyFileFromRemote : ActionConnection {
		public string From;
		public string To;
		public string Token;
		public bool ReportProgress;
		NodeFile nf;
		public long BytesReceived;
		public long BytesExpected;
		public byte[] Content;
		string result;

		// Parameters for resume:
		public long ResumeFrom;
		public string ResumeIfHash;

		protected override void Start() {
			result = "OK";
			NodeNet.Assert.IsNotNull(From);
			NodeNet.Assert.AreEqual(true, From.StartsWith("/"));
			if (To != null) {
				nf = new NodeFile();
				string dir = Path.GetDirectoryName(To);
				bool r = App.CreateFolder(dir);
				if (r == false) {
					Finish("errFolder", "Could not create folder");
					return;
				}
			}
			GetChannel(new Destination(From));
		}

		protected override void OnGotChannel() {
			if (RemoteChannel==null) return;
			BytesReceived = 0;
			// -1 marks that no header has been read yet, and onHeader replaces it with the real
			// size.
			BytesExpected = -1;
			RemoteChannel.SetLineMode();
			RemoteChannel.OnInput(onHeader, 0);
			var req = new CmdListRequest();
			req.name = From;
			req.token = Token;
			req.resumeFrom = ResumeFrom;
			req.resumeIfHash = ResumeIfHash;
			RemoteChannel.Execute("list", req);
		}

		private void onHeader(ConnectionInputArgs e) {
			if (e.IsEOF) {
				NodeNet.Assert.Fail();
				return;
			}
			string str = e.IsClosed ? "errDisconnected" : e.Text;
			if (str.StartsWith("OK file")) {
				CmdListFileResponse r = NodeNet.Json.TryParse<CmdListFileResponse>(str.Substring(7));
				if (r == null) {
					NodeNet.Assert.Fail();
				}
				// Rejects a missing or negative size. In memory mode it also rejects a size over
				// int.MaxValue, because Content is an array with int length.
				if (r == null || r.Size < 0 || (To == null && r.Size > int.MaxValue)) {
					if (nf!=null) {
						nf.Close();
						nf = null;
					}
					Finish("errInvalid");
					return;
				}
				if (To == null) Content = new byte[r.Size];
				// When the remote answers "resume", the first ResumeFrom bytes count as already
				// received and writing continues at that offset. Otherwise writing starts from
				// zero.
				if (r.Resuming == "resume") {
					BytesReceived = this.ResumeFrom;
					if (To != null) {
						nf = new NodeFile();
						nf.OpenForUpdate(To);
						nf.SeekFromStart(this.ResumeFrom);
					}
				} else {
					BytesReceived = 0;
					if (To != null) {
						nf = new NodeFile();
						nf.OpenForWrite(To, true);
					}
				}
				BytesExpected = r.Size;
				RemoteChannel.SetPacketMode();
				RemoteChannel.OnInput(onData, 0);
			} else {
				if (nf!=null) {
					nf.Close();
					nf = null;
				}
				Finish(str);
			}
		}
		private void CloseAndFinish(string result) {
			if (nf!=null) {
				if (result=="OK") Mobile.UpdateDevice(nf.FileName);
				// Finish waits for the close callback, so the file is closed before the caller
				// sees the result.
				nf.Close(delegate (NodeFileClosedArgs unused) {
					nf = null;
					Finish(result);
				});
			} else {
				Finish(result);
			}
		}
		private void onData(ConnectionInputArgs e) {
			if (e.IsEOF) {
				CloseAndFinish(result);
				return;
			}
			if (e.IsBinary) {
			} else if (e.IsClosed) {
				NodeNet.Node.Log("ActionCopyFileFromRemote - closed", "onData", 158);
				CloseAndFinish("errDisconnected");
				return;
			} else {
				NodeNet.Node.Log("ActionCopyFileFromRemote - " + e.PayloadType, "onData", 163);
			}

			byte[] buffer = e.Buffer.GetBytes();
			if (To == null) {
				// A packet that would overrun the array sets the error result and is dropped, but
				// the transfer still runs to end of file. For example, a 100-byte array with 90
				// received accepts at most 10 more bytes.
				if (BytesReceived < 0 || buffer.Length > Content.Length - BytesReceived) {
					result = "err";
				} else {
					Array.Copy(buffer, 0, Content, BytesReceived, buffer.Length);
				}
			} else {
				// Writes complete through a callback, and a failed write only marks result, which
				// is reported at end of file.
				nf.WriteBytes(buffer, 0, buffer.Length, onWriteBytesCompleted);
			}
			BytesReceived += buffer.Length;
			if (ReportProgress) CallCallbackNow();
			e.ConsumeAll();
		}
		private void onWriteBytesCompleted(NodeFileWriteBytesArgs e) {
			if (e.Written == -1) {
				result = "err";
			}
		}
	}
}
