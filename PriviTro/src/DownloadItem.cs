using Newtonsoft.Json;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// One file in the DownloadQueue. Each change is sent as "progress" on the item and as
	/// "downloadprogress" on App.Events, and once more with IsComplete when the item leaves the queue.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class DownloadItem : EventEmitter
	{
		[JsonProperty] public string From;
		public string UpperFrom;
		[JsonProperty] public string To;
		[JsonProperty] public long BytesExpected;
		[JsonProperty] public long BytesReceived;
		/// <summary>
		/// A DownloadSessionState value.
		/// </summary>
		[JsonProperty] public int Status;
		[JsonProperty] public string error;

		public DownloadItem()
		{
			AddSupportedEvents("progress");
		}

		public long BytesRemaining
		{
			get { return BytesExpected - BytesReceived; }
		}

		public string ToJson()
		{
			return Json.Stringify(this);
		}

		public void NotifyProgress(DownloadQueue queue)
		{
			Notify(false);
		}

		public void NotifyComplete(DownloadQueue queue)
		{
			Notify(true);
		}

		void Notify(bool isComplete)
		{
			Emit("progress", NewArgs(isComplete));
			App.Events.Emit("downloadprogress", NewArgs(isComplete));
		}

		// Each emit gets its own args, since Emit writes each listener's User into them.
		DownloadQueueProgressArgs NewArgs(bool isComplete)
		{
			var e = new DownloadQueueProgressArgs();
			e.Item = this;
			e.IsComplete = isComplete;
			return e;
		}
	}
}
