using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NodeNet;

namespace PriviTro {
	/// <summary>
	/// The item at index 0 is always the one being downloaded; every other item waits its turn
	/// behind it.
	/// </summary>
	public class DownloadQueue : List<DownloadItem> {

		DownloadQueueStatus Status = DownloadQueueStatus.Empty;
		bool allowMobile = false; // Allow downloading on mobile network
		bool isCopying; // true while Copy action is running
		long hashFileLength; // Used in HashFile

		public DownloadQueue () {
			Init ();
		}

		void Init () {
			allowMobile = false;
			App.Events.Listen (this, "connection.changed", onConnectionChanged);
		}
		void Deinit () {
			App.Events.RemoveListener (this);
		}
		// Returns a one-line string describing the downloads
		public string GetNotificationText () {
			if (this.Count == 0) {
				return null;
			}
			long totalBytes = 0;
			foreach (DownloadItem qi in this) {
				totalBytes += qi.BytesExpected;
			}
			string result;

			if (Status == DownloadQueueStatus.Paused || Status == DownloadQueueStatus.UserPaused) result = "Queued ";
			else result = "Downloading ";
			result += Count.ToString () + " files, " + App.FileSizeToString (totalBytes) + " remaining";

			// Adds the current file's remaining bytes only while a copy is running and something
			// is left.
			if (Status == DownloadQueueStatus.Copying && CurrentItem.BytesRemaining != 0) {
				result += " " + App.FileSizeToString (CurrentItem.BytesRemaining);
			}

			return result;

		}

		void onConnectionChanged () {
			Node.Log ("DownloadQueue onConnectionChanged CloudStatus=" + ConnectionManager.CloudStatus.ToString () + ", Status=" + Status.ToString () + ", Count=" + Count.ToString () + ", isCopying=" + isCopying.ToString (), "onConnectionChanged");
			if (Count == 0) {
				return;
			}
			if (ConnectionManager.CloudStatus == ConnectionStatus.Online) {
				// Only a connection-driven pause resumes by itself; a UserPaused queue stays
				// paused.
				if (Status != DownloadQueueStatus.Paused) return;
				// After a drop, a mobile connection resumes only if Resume was called earlier
				// while on mobile.
				if (!allowMobile) {
					if (App.Native.GetConnectionType () == "MOBILE") return;
				}

				Node.Log ("DownloadQueue resuming");
				DownloadNext ();
			} else {
				if (IsPaused ()) return;

				// Online states returned earlier, so a drop while not paused is expected to catch
				// a running copy.
				Assert.AreEqual (DownloadQueueStatus.Copying, Status);
				Node.Log ("DownloadQueue Pausing");
				Status = DownloadQueueStatus.Paused;
				UpdateLockScreen ();
				// The current item stays at index 0 so that DownloadNext picks it up again when
				// the connection returns.
				UpdateItemStatusAndError (CurrentItem, (int)DownloadSessionState.QUEUED);
			}
		}

		public bool IsPaused () {
			if (Status == DownloadQueueStatus.Paused) return true;
			if (Status == DownloadQueueStatus.UserPaused) return true;
			return false;
		}

		public DownloadItem CurrentItem {
			get {
				if (Count == 0) return null;
				return this [0];
			}
		}

		public DownloadItem Queue (string fromFileName, string toFileName, long fileSize) {

			string upperFileName = fromFileName.ToUpper ();
			// Scan the queue to see if that file is already waiting for download
			DownloadItem item = null;
			if (Count > 0) {
				// Index 0 is checked first so that an item already downloading is reported as
				// RUNNING, not QUEUED.
				if (this [0].UpperFrom == upperFileName) {
					// File is currently being downloaded
					UpdateItemStatusAndError (this [0], (int)DownloadSessionState.RUNNING);
					return this [0];
				}
				foreach (DownloadItem qi in this) {
					if (qi.UpperFrom == upperFileName) {
						item = qi;
						break;
					}
				}
			}
			if (item == null) {
				// This item is not in the queue
				item = new DownloadItem ();
				item.From = fromFileName;
				item.UpperFrom = fromFileName.ToUpper ();
				item.To = toFileName;
				item.BytesExpected = fileSize;

				if (FileExists (toFileName, item.BytesExpected)) {
					// Don't download if the file already exists somehow
					Node.Log ("DownloadQueue: File already exists: " + toFileName, "Queue");
					UpdateItemStatusAndError (item, (int)DownloadSessionState.DONE);
					return item;
				}
				Node.Log ("DownloadQueue: Queued from=" + item.From + ", to=" + item.To, "Queue");
				this.Add (item);
				// The first item in an empty queue starts the download; later items just wait.
				if (this.Count == 1) {
					Resume ();
					return item;
				}
			}
			// File is already in the queue.
			UpdateItemStatusAndError (item, (int)DownloadSessionState.QUEUED);
			UpdateLockScreen ();
			return item;
		}

		public void ClearQueue () {
			if (Count == 0) return;
			allowMobile = false;
			while (Count > 0) {
				DownloadItem qi = this [0];
				UpdateItemStatusAndError (qi, (int)DownloadSessionState.ABORTED);
				_RemoveAt (0);
			}
			Status = DownloadQueueStatus.Empty;
			UpdateLockScreen ();
		}

		public void AbortDownload (string fileName) {
			fileName = fileName.ToUpper (); // Case insensitive
			DownloadItem qi = null;
			// Index 0 is skipped while a copy runs so the active transfer is not removed under its
			// callback.
			int start = 1;
			if (IsPaused ()) start = 0;
			for (int i = start; i < Count; i++) {
				qi = this [i];
				if (qi.UpperFrom == fileName) {
					UpdateItemStatusAndError (qi, (int)DownloadSessionState.ABORTED);
					_RemoveAt (i);
					UpdateLockScreen ();
					break;
				}
			}
		}

		void ServiceOffline (Destination device) {
			for (int i = 0; i < Count; i++) {
				Destination itemFrom = new Destination (this [i].From);
				if (device.IsSameAs (itemFrom)) {
					this [i].error = "errOffline";
					this [i].Status = (int)DownloadSessionState.ABORTED;
					_RemoveAt (i);
					// Steps back one index after a removal so the item that moved into this slot
					// is still checked.
					i--;
				}
			}
		}

		void ServiceOnline (Destination device) {
		}

		// Update this.Status, and also Error, BytesExpected, BytesReceived if they are not -1
		void UpdateItemStatusAndError (DownloadItem qi, int status, string error = null, long bytesExpected = -1, long bytesReceived = -1) {
			// Checks if anything has really changed before sending a status update
			string json1 = qi.ToJson ();
			qi.Status = status;
			qi.error = error;
			// Received bytes are only written together with expected bytes, and are skipped when
			// expected is -1.
			if (bytesExpected != -1) {
				qi.BytesExpected = bytesExpected;
				qi.BytesReceived = bytesReceived;
			}
			string json2 = qi.ToJson ();
			if (json2 == json1) return;

			qi.NotifyProgress (this);
		}

		bool FileExists (string fileName, long expectedSize) {
			System.IO.FileInfo file = new System.IO.FileInfo (fileName);
			if (!file.Exists) return false;
			// A size of 0 means unknown, so any non-empty file counts as present, and an empty
			// file does not.
			if (expectedSize == 0) {
				// Unknown size. If it exists it's probably good
				if (file.Length > 0) return true;
			} else {
				if (file.Length == expectedSize) return true;
			}
			return false;
		}

		public void Pause () {
		}

		// Start downloading the queued items
		public void Resume () {
			if (App.Native.GetConnectionType () == "MOBILE") allowMobile = true;

			DownloadNext ();
		}

		string HashFile (string fileName) {

			if (!System.IO.File.Exists (fileName)) return null;

			System.IO.FileStream stream = new System.IO.FileStream (fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
			// This length becomes the resume offset, so it has to come from the same stream that
			// was hashed.
			hashFileLength = stream.Length; // Store partial file length

			System.Security.Cryptography.HashAlgorithm sha = new System.Security.Cryptography.SHA1CryptoServiceProvider ();
			byte[] hash = sha.ComputeHash (stream);
			stream.Close ();
			string s = Convert.ToBase64String (hash);
			// A SHA-1 digest is 20 bytes, which is always 28 characters in Base64.
			Assert.AreEqual (28, s.Length); // Should be always 28
			return s;
		}

		void DownloadNext () {
			if (Count == 0) {
				// No, there is nothing to download
				allowMobile = false; // Reset to false
				Status = DownloadQueueStatus.Empty;
				UpdateLockScreen ();
				return;
			}
			// Start downloading the first file in the queue
			DownloadItem qi = this [0];
			Node.Log ("Downloading " + qi.From + " to " + qi.To, "DownloadNext");

			// It's possible that the downloaded file exists already, for example when the app is started again before the file is removed from the queue
			if (FileExists (qi.To, qi.BytesExpected)) {
				Node.Log (".. " + qi.To + " already exists. No need to download", "DownloadNext");
				UpdateItemStatusAndError (qi, (int)DownloadSessionState.DONE);
				DownloadComplete ();
				return;
			}

			bool usePartial = true;

			UpdateItemStatusAndError (qi, (int)DownloadSessionState.RUNNING);

			ActionCopyFileFromRemote copy = new ActionCopyFileFromRemote ();
			long copyStartedAt = Node.TickCount;
			int progress = 0;

			copy.From = qi.From;
			copy.To = qi.To;
			if (usePartial) copy.To += ".partial";


			// Resume from .partial file
			if (System.IO.File.Exists (copy.To)) {
				// The hash lets the remote side check that the partial bytes match before
				// appending from ResumeFrom.
				copy.ResumeIfHash = HashFile (copy.To);
				copy.ResumeFrom = hashFileLength;
			}






			string folder = System.IO.Path.GetDirectoryName (qi.To);
			if (!App.CreateFolder (folder)) {
				isCopying = false;
				// Folder is invalid, camera folder probably. Skip this file
				UpdateItemStatusAndError (qi, (int)DownloadSessionState.ABORTED, "errFolder");
				DownloadComplete ();
				return;
			}

			if (usePartial) {

				DownloadPartialInfoFile info = new DownloadPartialInfoFile ();
				info.From = qi.From;
				info.FileSize = qi.BytesExpected;
				// The info file records the source and size beside the .partial file.
				System.IO.File.WriteAllText (qi.To + ".partial.info", Json.Stringify (info));
			}

			copy.ReportProgress = true;
			Status = DownloadQueueStatus.Copying;
			isCopying = true;

			copy.Go (delegate(Action action) {
				Node.Log ("DownloadQueue.Copy result=" + App.V (action.Result) + ", Status=" + Status.ToString () + ", CloudStatus=" + ConnectionManager.CloudStatus.ToString (), "DownloadNext");

				if (action.Result == null) {
					// No, it's being executed
					int progressNow = NodeNet.Node.ScaleNumber (copy.BytesReceived, copy.BytesExpected, 200);
					if (progress != progressNow) {
						progress = progressNow;
						UpdateItemStatusAndError (qi, (int)DownloadSessionState.RUNNING, null, copy.BytesExpected, copy.BytesReceived);
						UpdateLockScreen ();
					}
					return;
				}
				if (action.Result == "OK") {
					string s = "Copied " + copy.BytesReceived.ToString ("#,##0") + " in " + NodeNet.Node.TicksToTime (NodeNet.Node.TickCount - copyStartedAt);
					Node.Log (s, "DownloadNext");
					isCopying = false;
					if (usePartial) {
						try {
							App.TryDeleteFile (qi.To + ".partial.info");
							// The rename only happens after success, so the final name never
							// points at an incomplete file.
							System.IO.File.Move (qi.To + ".partial", qi.To);
						} catch (Exception x) {
							Node.Log ("Error renaming file " + qi.To + ".partial to " + qi.To + ": " + x.ToString (), "DownloadNext");
							UpdateItemStatusAndError (qi, (int)DownloadSessionState.ABORTED, x.Message);
							DownloadComplete ();
							return;
						}
					}
					App.Native.Toast (s);
					ServiceOnline (new Destination (qi.From));
					UpdateItemStatusAndError (qi, (int)DownloadSessionState.DONE);
				} else {
					if (action.Result == "errOffline") {
						// Service is offline (USB or network). Fail all files from this relay
						isCopying = false;
						// Every queued item from the same source is dropped before moving on,
						// including the current one at index 0.
						ServiceOffline (new Destination (qi.From));
						DownloadNext();
						return;
					}

					isCopying = false;

					if (!IsPaused ()) {
						UpdateItemStatusAndError (qi, (int)DownloadSessionState.ABORTED, action.Result);
					}

				}

				// Retries the download after a direct connection got interrupted
				if (action.Result == "errDisconnected") {
					// Only a direct connection retries; the current item stays at index 0 so
					// DownloadNext restarts it.
					if (copy.IsDirect) {
						if (!IsPaused ()) {
							DownloadNext ();
							return;
						}
					}
				}

				// When paused, the item stays at the head of the queue so it can resume later.
				if (IsPaused ()) {
					return;
				}

				DownloadComplete ();

			});
						
		}

		void DownloadComplete () {
			// Always removes index 0, so it must only be called while the finished item is still
			// at the head.
			_RemoveAt (0);
			DownloadNext();
		}

		// Removes item at the given index. Sends any notification to listeners
		void _RemoveAt (int index) {

			DownloadItem qi = this [index];

			// If there is somebody waiting to be notified about this download item, let them know
			qi.NotifyComplete (this);

			RemoveAt (index);
		}

		public void RemoveListener (object listener) {
			foreach (DownloadItem item in this) {
				item.RemoveListener (listener);
			}
		}

		void UpdateLockScreen () {
		}
	}


}
