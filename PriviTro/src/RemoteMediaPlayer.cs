using System;
using System.Linq;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// Forwards controls to another device through a shared room and mirrors the state that device
	/// posts back.
	/// </summary>
	public class RemoteMediaPlayer : IRemoteMediaPlayer
	{
		PlayListFile playlist = null;
		string playerID;
		double trackLength;
		double trackPosition;
		/// <summary>
		/// Holds Environment.TickCount when a play state was last received, or -1 when not playing.
		/// </summary>
		int trackStart;	// tick count of last play || -1
		string playstate;
		Room room=null;

		public bool IsLocal() { return false; }

		public void Init(string roomName)
		{
			// A timestamp identifies this player, so its own playlist edits can be recognized when
			// they come back.
			playerID = Node.GetTimeStamp();
			if (room!=null)
				room.Close();

			room = Rooms.GetRoom(roomName);
			room.Join(new ClientConnectionManager());

			room.Listen(this, "connect", room_onConnect);
			room.Listen(this, "input", room_onInput);
			room.Listen(this, "closed", room_onClosed);
		}

		void room_onConnect(object _e)
		{
			// note we should be automatically listening for playlist changes, could call
			// on answer to this that could send us an empty playlist for example - or whoever
			// we find first could not have the same playlist we had - maybe we should switch
			// to whoever has the most plays in their playlist, maybe user can specify which room
			// they want app to connect to? app can tell us don't determine by who has the most
			// plays.
			//
			// for now what am I trying to do when I ask for playlist and state?

			room.Post(null, "query", "playlist,state");
		}

		void room_onClosed(object _e)
		{
			room = null;
			LocalMediaPlayerAddIn.SwitchToLocalPlayer();
		}

		void room_onInput(object _e)
		{
			RoomInputArgs e = (RoomInputArgs)_e;
			RoomPost post = e.Post;

			string msg = "room_onInput:" + post.Sender + " says " + post.Name + ":'" + post.Content + "'";
			Node.Log(msg);

			if (post.Name=="state")
			{
				MediaPlayerState state = Json.TryParse<MediaPlayerState>(post.Content);
				playstate = state.State;
				// State is only mirrored when the duration is known (not negative); otherwise only
				// the play state string is updated.
				if (state.DurationInMS >= 0)
				{
					trackLength = state.DurationSec;
					trackPosition = state.PositionSec;
					if (!state.IsPlaying())
						trackStart = -1;
					else
						trackStart = Environment.TickCount;
				}
				NotifyLocalSubscribers();
			}
			else if (post.Name=="playlist")
			{
				if (playlist==null)
					playlist = new PlayListFile();
				playlist.Deserialize(post.Content);
			}
			else if (post.Name == "playlist.edit")
			{
				PlayListOp op = Json.TryParse<PlayListOp>(post.Content);
				// Our own echoed edit is already applied locally. A repeated add would duplicate
				// the entry, so it becomes an update and other ops are dropped.
				if (op.requestor == playerID)
				{
					if (op.op == "add")
					{
						op.op = "update"; // just update - add's can result in repeats since we already did it
					}
					else
						op = null; // drop it, we've already edited playlist
				}

				if (op!=null && playlist!=null)
					playlist.EditList(op);
			}
		}

		void NotifyLocalSubscribers()
		{
		}


		//////////////////////////////////////////////////////////////////////
		//
		// IMediaPlayer interface
		//
		//////////////////////////////////////////////////////////////////////


		public void Play(string itemID, int msPlayFrom)
		{
			sendRemoteCommand("play", itemID + " " + msPlayFrom);
		}
		public void PlayNext(string itemID)
		{
			sendRemoteCommand("playnext", itemID);
		}

		public void PlayOrResume()
		{
			sendRemoteCommand("pause", "play/resume");
		}
		public void SkipToNext()
		{
			sendRemoteCommand("nexttrack");
		}
		public void SkipToPrevOrRestart()
		{
			sendRemoteCommand("prevtrack");
		}
		public void Pause()
		{
			sendRemoteCommand("pause", "pause");
		}
		public void Resume()
		{
			sendRemoteCommand("pause", "resume");
		}

		public void TogglePause()
		{
			sendRemoteCommand("pause", "toggle");
		}

		public void Stop()
		{
			sendRemoteCommand("pause", "stop");
		}

		public void SetVolume(float percent)
		{
			sendRemoteCommand("volume", percent.ToString());
		}

		public void SetRepeat(string repeat)
		{
			sendRemoteCommand("repeat", repeat);
		}

		public void Duck()
		{
		}

		public void Unduck()
		{
		}

		public void SetPlayList(PlayListFile list)
		{
			playlist = list;

			JsonPlayList json = list.ToJson(false);
			NotifyLocalSubscribers();
			sendRemoteCommand("setplaylist", Json.Stringify(json)); // setplaylist
		}

		public void EditPlayList(PlayListOp op)
		{
			// Applied locally first, so the echo from the room can be recognized and skipped.
			playlist.EditList(op); // incase reentrant
			op.requestor = playerID; // ignore this ourselves
			sendRemoteCommand("playlist.edit", Json.Stringify(op));
		}

		public RealMediaPlayerStatus GetPlayState()
		{
			if (playstate == "loading") return RealMediaPlayerStatus.Loading;
			else if (playstate == "loaded") return RealMediaPlayerStatus.Loaded;
			else if (playstate == "playing") return RealMediaPlayerStatus.Playing;
			else if (playstate == "paused") return RealMediaPlayerStatus.Paused;
			else if (playstate == "ready") return RealMediaPlayerStatus.Ready;
			else
			{
				Assert.Fail(playstate);
				return RealMediaPlayerStatus.Ready;
			}
		}
		public MediaMeta GetMeta()
		{
			MediaMeta meta = new MediaMeta();
			meta.TrackName = "RemoteMediaPlayer";
			return meta;
		}


		public int CurrentPositionInMS()
		{
			if (trackStart == -1)
			{
				// The cast applies before the multiply, so 12.7 s becomes 12000 ms.
				return (int)trackPosition * 1000;
			}
			else
			{
				if (trackLength < 1)
					return 0;

				// This is integer division, so elapsed time advances in whole seconds; 1999 ms
				// adds 1.
				double newTrackPosition = trackPosition + (Environment.TickCount - trackStart) / 1000;
				// The estimate is clamped to the track length, so it never runs past the end.
				if (newTrackPosition > trackLength)
					return (int)trackLength * 1000;

				return (int)newTrackPosition * 1000;
			}
		}

		public int DurationInMS()
		{
			return (int)trackLength * 1000;
		}


		public void SetPositionMS(int ms)
		{
			trackPosition = ms / 1000.0;
			// Restarts interpolation from the new position only while playing.
			if (trackStart != -1)
				trackStart = Environment.TickCount;
			sendRemoteCommand("seek", ms.ToString());
		}


		/////////////////////////////////////////////////////////////////////////
		//
		// Remote Control
		//
		/////////////////////////////////////////////////////////////////////////


		private void sendRemoteCommand(string command, string arg = null)
		{
			// Throws if the room was closed, since room_onClosed sets it to null.
			room.Post(null, command, arg);
		}

	}
}
