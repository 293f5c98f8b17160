using Newtonsoft.Json;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// Player state posted to the media room as JSON. eStatus and the seconds are views of State and
	/// the millisecond fields, so each value is serialized once.
	/// </summary>
	public class MediaPlayerState
	{
		public string playerID;
		/// <summary>
		/// Percent, 0 to 100; Muted keeps it while the sound is off.
		/// </summary>
		public float Volume;
		public string MediaType;
		public string CurrentItemID;
		public string NextItemID;
		/// <summary>
		/// "none", "one" or "all".
		/// </summary>
		public string Repeat;
		/// <summary>
		/// "ready", "loading", "loaded", "playing" or "paused".
		/// </summary>
		public string State = "ready";
		public int PositionInMS;
		public int DurationInMS;
		public bool Muted;
		/// <summary>
		/// Counts the posted changes.
		/// </summary>
		public int n;

		[JsonIgnore]
		public RealMediaPlayerStatus eStatus
		{
			get
			{
				if (State == "loading") return RealMediaPlayerStatus.Loading;
				if (State == "loaded") return RealMediaPlayerStatus.Loaded;
				if (State == "playing") return RealMediaPlayerStatus.Playing;
				if (State == "paused") return RealMediaPlayerStatus.Paused;
				return RealMediaPlayerStatus.Ready;
			}
			set
			{
				State = value.ToString().ToLower();
			}
		}

		[JsonIgnore]
		public double PositionSec
		{
			get { return PositionInMS / 1000.0; }
			set { PositionInMS = (int)(value * 1000); }
		}

		[JsonIgnore]
		public double DurationSec
		{
			get { return DurationInMS / 1000.0; }
			set { DurationInMS = (int)(value * 1000); }
		}

		public MediaPlayerState Copy()
		{
			return (MediaPlayerState)MemberwiseClone();
		}

		public string ToJson()
		{
			return Json.Stringify(this);
		}

		public bool IsPlaying()
		{
			return eStatus == RealMediaPlayerStatus.Playing;
		}

		public bool IsPaused()
		{
			return eStatus == RealMediaPlayerStatus.Paused;
		}

		public bool IsReady()
		{
			return eStatus == RealMediaPlayerStatus.Ready;
		}

		public bool IsLoading()
		{
			return eStatus == RealMediaPlayerStatus.Loading;
		}
	}
}
