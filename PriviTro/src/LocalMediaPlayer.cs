/*
 * Runs media playback on this device and takes its commands from a per-device room. Commands
 * posted to the room go through room_onInput to the play, pause, seek and playlist methods. Those
 * methods work out a local file for the chosen item, or queue a download and wait for the
 * "downloadprogress" event before playing. The real player's "update" event drives auto-advance
 * according to the repeat mode, then NotifyIfStateChanged, which posts State as JSON when it
 * differs from the last posted copy. After a playlist is replaced, nUpdatesPaused holds back
 * per-item edits until every item has a status or a one-second timer fires, and then one full
 * update is posted.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NodeNet;

namespace PriviTro
{
	public class LocalMediaPlayer : IRemoteMediaPlayer
	{
		/// <summary>
		/// Status codes kept in PlayListFileItem.LocalStatus; onDownloadProgress copies the
		/// download queue's item Status into that field and compares it with these constants, so
		/// the values must match the queue's codes.
		/// </summary>
		private const int StatusUnknown = 0;
		private const int StatusReady = 1;
		private const int StatusDownloadFailed = 2;
		private const int StatusDownloading = 3;

		public ApiConnection ActiveConnection;

		/// <summary>
		/// Serialized and posted to the room. Readers on other threads go through
		/// LockState/UnlockState or CopyState, while the command methods here write its fields
		/// directly.
		/// </summary>
		public MediaPlayerState State;

		/// <summary>
		/// Set in the constructor and replaced by RealMediaPlayerNone if no platform player was
		/// made. Commands reach it through its Queue* methods, and it reports back through its
		/// "update" event.
		/// </summary>
		private RealMediaPlayer realMediaPlayer;

		/// <summary>
		/// Start offset recorded by _Play; after a cached copy is queued, a nonzero value is sent
		/// to the player as a seek.
		/// </summary>
		private int msPositionToStartPlaying = 0;
		/// <summary>
		/// True while the current item is being fetched. GetPlayState then reports Loading and
		/// GetMeta uses the playlist item's name. It is cleared when a file is queued, on Stop, and
		/// when the current item's download fails.
		/// </summary>
		private bool bDownloadingNextTrack = false;

		private PlayListFile PlayList;

		private Room room;

		private LockableObject stateLock = new LockableObject();
		private ApiChannel chPlayer = null;

		private double lastPosition = 0;

		/// <summary>
		/// Nesting counter. While it is above zero, onMediaUpdate does not call
		/// NotifyIfStateChanged, and AllowUpdates sends one notification when the count returns to
		/// zero.
		/// </summary>
		private int nPreventUpdates = 0;

		/// <summary>
		/// JSON of the last state posted by NotifyIfStateChanged, used to skip posting an unchanged
		/// state again.
		/// </summary>
		private string lastRoomState = null;

		/// <summary>
		/// Handle of the one-second fallback timer armed by _SetPlayList; the old one is cleared
		/// before re-arming, so at most one is pending.
		/// </summary>
		private long setPlayListTimerID;
		/// <summary>
		/// Nonzero while a newly set playlist is still having its item statuses resolved. In that
		/// time NotifyPlayListItemChanged posts nothing, and SendFullUpdate resets it to 0.
		/// </summary>
		private int nUpdatesPaused = 0;

		/// <summary>
		/// Last INI text uploaded; savePlayListToCloud skips an upload when the text is identical.
		/// </summary>
		private string lastSave = null;

		/// <summary>
		/// The order of steps matters. State defaults are set first, App.Init runs before any
		/// listener is attached, and the real player exists before its "update" event is
		/// subscribed. The first NotifyIfStateChanged is deferred with NextTick until after
		/// construction.
		/// </summary>
		public LocalMediaPlayer()
		{
			this.State = new MediaPlayerState();
			State.playerID = null;

			State.Volume = 100;
			State.MediaType = "none";

			State.eStatus = RealMediaPlayerStatus.Ready;

			State.CurrentItemID = null;
			State.NextItemID = null;

			State.Repeat = "none";

			Log("LocalMediaPlayer.ctor 1");
			App.PreventAccess("LocalMediaPlayer");

			Log("LocalMediaPlayer.ctor 2");
			try
			{
				App.Init();
			}
			catch (Exception ex)
			{
				Log(ex.ToString());
				throw ex;
			}
			Log("LocalMediaPlayer.ctor 3");

			//monitor when the UserName is changed
			//and switch over to the new room
			App.Events.Listen(this, "UserOrPasswordChanged", onUserOrPasswordChanged);

			this.PlayList = new PlayListFile();

			// WPF is absent under Mono, where the WPF player is never made (see NewWindowsPlayer).
			if (Type.GetType("Mono.Runtime") == null)
				realMediaPlayer = NewWindowsPlayer();
			// Gives later calls a player object to queue to even when no platform player was
			// created.
			if (realMediaPlayer == null)
				realMediaPlayer = new RealMediaPlayerNone(this);

			Log("LocalMediaPlayer.ctor 8");
			realMediaPlayer.Listen(this, "update", onMediaUpdate);
			Log("LocalMediaPlayer.ctor 9");

			App.Events.Listen(this, "downloadprogress", onDownloadProgress);
			Log("LocalMediaPlayer.ctor 11");

			// Virtual hook, empty here, called after every listener is attached.
			Init();
			Log("LocalMediaPlayer.ctor 12");

			Node.NextTick(NotifyIfStateChanged);
			Log("LocalMediaPlayer.ctor 13");
			App.AllowAccess("LocalMediaPlayer");
		}

		// Its own method, so that only this method fails to compile where WPF is absent.
		private RealMediaPlayer NewWindowsPlayer()
		{
			return new RealMediaPlayerWindows(this);
		}

		private void Log(string t)
		{
			App.Log(t);
		}

		public MediaPlayerState CopyState()
		{
			MediaPlayerState state = LockState().Copy();
			UnlockState();
			return state;
		}

		/// <summary>
		/// Returns State with stateLock held; each call must be paired with UnlockState, as
		/// CopyState and the position getters do around a single read.
		/// </summary>
		public MediaPlayerState LockState()
		{
			stateLock.Lock();
			return State;
		}

		public void UnlockState()
		{
			stateLock.Unlock();
		}

		public void OnNodeRestarted()
		{
		}

		public bool IsLocal()
		{
			return true;
		}

		/// <summary>
		/// Rebuilds the room whenever the credentials change. For example, user "BOB" on device
		/// "pc1" owns "BOB/pc1/pc1-MEDIA". If either name is null, no room exists, and every
		/// room.Post below is skipped by its null check.
		/// </summary>
		private void onUserOrPasswordChanged()
		{
			Log("LocalMediaPlayer.onUserOrPasswordChanged - create room");
			if (room != null)
			{
				// Close only ends a joined room; the room this device owns stays, so stop listening.
				room.RemoveListener(this);
				room.Close();
				room = null;
			}

			if (App.UpperUserName == null)
				return;
			if (App.DeviceName == null)
				return;

			room = Rooms.GetRoom(App.UpperUserName + "/" + App.DeviceName + "/" + App.DeviceName + "-MEDIA");
			room.CreateRoom();
			room.Listen(this, "input", room_onInput);
			room.Listen(this, "userleft", room_onUserLeft);
		}

		/// <summary>
		/// Stops playback only when the channel that last sent "play" leaves; other departures are
		/// ignored.
		/// </summary>
		private void room_onUserLeft(object _e)
		{
			var e = (RoomUserLeftArgs)_e;
			if (e.Channel == chPlayer)
			{
				this.chPlayer = null;
				Stop();
			}

		}

		/// <summary>
		/// Dispatches a room post by its Name, and unknown names are ignored. For "play", content
		/// "abc 5000" plays item "abc" from 5000 ms and "abc" alone plays from 0. A second token is
		/// parsed with -1 as the fallback, and _Play treats -1 as "use the saved position".
		/// </summary>
		private void room_onInput(object _e)
		{
			var ev = (RoomInputArgs)_e;
			var post = ev.Post;
			string message = post.Sender + " says " + post.Name + ":'" + post.Content + "'";
			Log(message);

			if (post.Name == "query")
			{
				// Matched by substring, so content such as "playlist,state" answers with both
				// posts.
				if (post.Content.Contains("playlist"))
					PostPlayList();

				if (post.Content.Contains("state"))
					PostState("query");
			}
			else if (post.Name == "playlist.edit")
			{
				var op = Json.TryParse<PlayListOp>(post.Content);
				// Applies the edit and marks the playlist dirty; no reply is posted here.
				EditPlayList(op);
			}
			else if (post.Name == "play")
			{
				string[] toks = post.Content.Split(' ');
				string itemID = toks[0];
				int positionMS = 0;
				if (toks.GetUpperBound(0) >= 1)
					positionMS = Node.StringToInt32(toks[1], -1);

				Play(itemID, positionMS);
				// Recorded after Play so that room_onUserLeft can tell whether the controlling
				// channel left.
				this.chPlayer = ev.Sender;
			}
			else if (post.Name == "seek")
			{
				// Content is a position in milliseconds, with -1 passed as the parse fallback.
				SetPositionMS(Node.StringToInt32(post.Content, -1));
			}
			else if (post.Name == "playnext")
			{
				PlayNext(post.Content);
			}
			else if (post.Name == "nexttrack")
			{
				SkipToNext();
			}
			else if (post.Name == "prevtrack")
			{
				SkipToPrevOrRestart();
			}
			else if (post.Name == "pause")
			{
				// Content selects one of five actions; any other text does nothing.
				if (post.Content == "pause")
				{
					Pause();
				}
				else if (post.Content == "stop")
				{
					Stop();
				}
				else if (post.Content == "resume")
				{
					Resume();
				}
				else if (post.Content == "toggle")
				{
					TogglePause();
				}
				else if (post.Content == "play/resume")
				{
					PlayOrResume();
				}
			}
			else if (post.Name == "repeat")
			{
				SetRepeat(post.Content);
			}
			else if (post.Name == "setplaylist")
			{
				// Replaces the whole playlist; content that fails to parse is dropped without a
				// reply.
				var jpl = Json.TryParse<JsonPlayList>(post.Content);
				if (jpl == null)
					return;

				var playlist = new PlayListFile();
				playlist.LoadJson(jpl);
				SetPlayList(playlist);
			}
			else if (post.Name == "download")
			{
				var req = Json.TryParse<RoomDownloadRequest>(post.Content);
				if (req == null)
					return;

				// Queues a fetch of the named file, independent of the playlist.
				Download(req.FileName,req.FileSize);
			}
			else if (post.Name == "abort")
			{
				string mdFileName = post.Content;
				AbortDownload(mdFileName);
			}
			else if (post.Name == "volume")
			{
				// Volume is applied on the UI thread; the content is a percentage.
				Node.OnUIThread(() =>
						SetVolume((float)Node.StringToDouble(post.Content,-1))
					);
			}
			else if (post.Name == "audio.play")
			{
				Assert.Fail();
			}
			else if (post.Name == "stop")
			{
				Stop();
			}
			else if (post.Name == "audio.getstate")
			{
				Assert.Fail();
			}
		}

		protected virtual void Init()
		{
		}

		public PlayListFile GetPlayList()
		{
			return this.PlayList;
		}

		/// <summary>
		/// Looked up from PlayList on every access, so it follows SetCurrentItemById without being
		/// cached.
		/// </summary>
		public PlayListFileItem CurrentItem
		{
			get
			{
				if (PlayList == null)
					return null;
				return PlayList.FindCurrentItem();
			}
		}

		private bool isVideo(string url)
		{
			if (url.IndexOf(".mp4") != -1)
				return true;
			return false;
		}

		/// <summary>
		/// Clears the downloading flag because a file is now queued. Player exceptions are logged
		/// and swallowed so that the calling flow continues.
		/// </summary>
		private void playLocalFile(string localFileName, string mdFileName)
		{

			try
			{
				Log("playing " + localFileName);

				bDownloadingNextTrack = false;
				realMediaPlayer.QueueLoad(localFileName, mdFileName);
			}
			catch (Exception ex)
			{
				Log("Error in playLocalFile");
				Log(ex.ToString());
			}

		}

		/// <summary>
		/// When CompletedID is set, posts "track.completed" and then picks the next track by
		/// Repeat. "none" uses playNext, "one" replays the current id from 0, and "all" wraps from
		/// last to first. For example, with 3 items and the current one at index 2, n+1 equals the
		/// count and item 0 plays; at index 1, playNext plays index 2. Afterwards the state is
		/// posted unless PreventUpdates is active, and an exception while posting terminates the
		/// node.
		/// </summary>
		private void onMediaUpdate()
		{
			Log("LocalMediaPlayer.onMediaUpdate");
			App.PreventAccess("onMediaUpdate");
			if (realMediaPlayer.CompletedID != null)
			{
				if (room != null)
					room.Post(null, "track.completed", realMediaPlayer.CompletedID);

				Log("LocalMediaPlayer.onMediaUpdate: a track just finished playing");
				if (PlayList != null)
				{
					Log("LocalMediaPlayer.onMediaUpdate: autoplay the next item, repeat=" + this.State.Repeat + ", count=" + PlayList.Items.Count.ToString() + ", current=" + State.CurrentItemID);
					if (this.State.Repeat == "none")
					{
						playNext();
					}
					else if (this.State.Repeat == "one")
					{
						Play(State.CurrentItemID, 0);
					}
					else if (this.State.Repeat == "all")
					{
						int n = PlayList.IndexOf(State.CurrentItemID);
						if (n + 1 == PlayList.GetItemCount())
							Play(PlayList.GetItemAt(0).ID, 0);
						else
							playNext();
					}
				}
			}
			App.AllowAccess("onMediaUpdate");

			if (nPreventUpdates > 0)
				return;
			try
			{
				App.PreventAccess("onMediaUpdate2");
				NotifyIfStateChanged();
				App.AllowAccess("onMediaUpdate2");
			}
			catch (Exception ex)
			{
				Log(ex.ToString());
				Node.Terminate();
			}
		}

		private void PreventUpdates()
		{
			nPreventUpdates++;
		}

		/// <summary>
		/// Extra calls at zero are ignored. The last release posts one notification that covers
		/// every change made in the meantime.
		/// </summary>
		private void AllowUpdates()
		{
			if (nPreventUpdates == 0)
				return;
			nPreventUpdates--;
			if (nPreventUpdates == 0)
				NotifyIfStateChanged();
		}

		/// <summary>
		/// A queued NextItemID takes priority and is consumed once. Otherwise the item after the
		/// current one plays; nothing plays if the current item is not in the list or no item
		/// follows it.
		/// </summary>
		private void playNext()
		{
			if (State.NextItemID != null)
			{
				var itemID = State.NextItemID;
				State.NextItemID = null;
				Play(itemID, 0);
			}
			else
			{
				if (PlayList == null)
					return;
				int n = PlayList.IndexOf(CurrentItem);
				if (n != -1)
				{
					PlayListFileItem piNext = PlayList.GetItemAt(n + 1);
					if (piNext != null)
						Play(piNext.ID, 0);
				}
			}
		}

		public void Stop()
		{
			App.PreventAccess("stop");
			bDownloadingNextTrack = false;
			realMediaPlayer.QueueStop();
			App.AllowAccess("stop");
		}

		public void PlayOrResume()
		{
			App.PreventAccess("PlayOrResume");
			_PlayOrResume();
			App.AllowAccess("PlayOrResume");

		}

		private string GetPlayListItemIdAt(int index)
		{
			if (PlayList == null)
				return null;
			PlayListFileItem item = PlayList.GetItemAt(index);
			if (item == null)
				return null;
			return item.ID;
		}

		/// <summary>
		/// With a playlist but no current item, this starts item 0; otherwise it resumes unless
		/// already playing. On an empty list the id is null, so _Play finds no item and sets the
		/// state to "ready".
		/// </summary>
		private void _PlayOrResume()
		{
			Log("TRACE: LocalMediaPlayer.PlayOrResume");
			if (realMediaPlayer == null)
				return;
			if (PlayList != null)
			{
				if (CurrentItem == null)
				{
					Play(GetPlayListItemIdAt(0), 0);
					return;
				}
			}
			if (State.IsPlaying())
				return;
			Resume();
		}

		/// <summary>
		/// Uses the same start-from-first-item rule as _PlayOrResume, then pauses or resumes
		/// depending on whether State reports playing.
		/// </summary>
		public void TogglePause()
		{
			if (realMediaPlayer == null)
				return;
			if (PlayList != null)
			{
				if (CurrentItem == null)
				{
					Play(GetPlayListItemIdAt(0), 0);
					return;
				}
			}
			if (State.IsPlaying())
			{
				Pause();
			}
			else
			{
				Resume();
			}
		}

		private bool isPlayingVideo()
		{
			return false;
		}

		/// <summary>
		/// Only "none", "one" and "all" are accepted; any other value, or the value already set,
		/// returns without a notification.
		/// </summary>
		public void SetRepeat(string repeat)
		{
			if (State.Repeat == repeat)
				return;
			if (repeat != "none"
				&& repeat != "one"
				&& repeat != "all"
				)
				return;
			State.Repeat = repeat;
			NotifyIfStateChanged();
		}

		public void SetPositionMS(int ms)
		{
			realMediaPlayer.QueueSeek(ms);
		}

		/// <summary>
		/// Compares serialized State with the last posted JSON. On a difference it increments
		/// State.n and serializes again, so the counter is part of the posted text; the second
		/// comparison then also differs, so that text is posted and stored. For example, a volume
		/// change with n=4 posts a state with n=5, while no change leaves n untouched. An exception
		/// terminates the node.
		/// </summary>
		private void NotifyIfStateChanged()
		{
			try
			{
				App.PreventAccess("NotifyIfStateChanged");
				string json = this.State.ToJson();
				if (lastRoomState != json)
				{
					this.State.n++;
					Log("lastRoomState=" + lastRoomState);
					Log("jsonState=" + json);
					Log("state changed " + Environment.StackTrace);
					json = this.State.ToJson();
				}
				if (lastRoomState != json)
				{
					Log("LocalMediaPlayer.NotifyIfStateChanged subscriber changed");
					lastRoomState = json;
					PostState("NotifyIfStateChanged");
				}
				App.AllowAccess("NotifyIfStateChanged");
			}
			catch (Exception ex)
			{
				Log(ex.ToString());
				Node.Terminate();
			}
		}

		/// <summary>
		/// caller is used only in the log. The full state is posted even when unchanged, which the
		/// "query" command and SendFullUpdate rely on.
		/// </summary>
		private void PostState(string caller)
		{
			Node.Log("PostState(" + caller + ") " + State.ToJson());
			if (room != null)
				room.Post(null, "state", this.State.ToJson());
		}

		private void PostPlayList()
		{
			if (room != null)
			{
				if (this.PlayList == null)
				{
					// Posts null content when no playlist is set.
					room.Post(null, "playlist", null);
				}
				else
				{
					room.Post(null, "playlist", PlayList.SerializeToJson(true));
				}
			}
		}

		/// <summary>
		/// Fires one second after _SetPlayList. If nUpdatesPaused is still nonzero, some statuses
		/// never resolved, so this forces the full update.
		/// </summary>
		private void setPlayListTimer()
		{
			setPlayListTimerID = 0;
			if (nUpdatesPaused == 0)
				return;

			SendFullUpdate();

		}

		/// <summary>
		/// Posts a single "update" op carrying the item's index. Nothing is posted while a full
		/// update is pending, because that update carries every item.
		/// </summary>
		public void NotifyPlayListItemChanged(PlayListFileItem pi)
		{
			if (room == null)
				return;

			if (nUpdatesPaused > 0)
				return;

			var op = new PlayListOp();
			op.op = "update";
			op.index = this.PlayList.IndexOf(pi);
			op.item = pi.ToNotifyJson();
			room.Post(null, "playlist.edit", Json.Stringify(op));
		}

		/// <summary>
		/// Posts only when the status actually changes.
		/// </summary>
		private void SetItemStatus(PlayListFileItem item, int status)
		{
			App.Log("SetItemStatus " + item.FileName + "=" + status);
			if (item.LocalStatus == status)
				return;
			item.LocalStatus = status;
			NotifyPlayListItemChanged(item);
		}

		/// <summary>
		/// Sends the full update only once every item has left StatusUnknown; the first unknown
		/// item ends the check and leaves the rest to the timer.
		/// </summary>
		private void SendFullUpdateIfRequired()
		{
			if (nUpdatesPaused == 0)
				return;
			foreach (PlayListFileItem item in this.PlayList.Items)
			{
				if (item.LocalStatus == StatusUnknown)
					return;
			}
			SendFullUpdate();
		}

		/// <summary>
		/// Clears the pause first, so per-item edits are posted again after this.
		/// </summary>
		public void SendFullUpdate()
		{
			nUpdatesPaused = 0;

			Log("LocalMediaPlayer.SendFullUpdate 1");
			PostPlayList();
			PostState("SendFullUpdate");
			Log("LocalMediaPlayer.SendFullUpdate 2");

		}

		/// <summary>
		/// Acts only on items whose status is unknown. Items on this device, or already in the
		/// cache, become Ready. Any other item is marked DownloadFailed here, because a download
		/// starts only when _Play selects it.
		/// </summary>
		private void GetItemStatus(PlayListFileItem item, bool cacheOK = true)
		{
			App.Log("GetItemStatus " + item.FileName + ", LocalStatus=" + item.LocalStatus);
			if (item.LocalStatus != StatusUnknown)
				return;

			string canonicalName = item.GetCanonicalName();
			App.Log("GetItemStatus canonicalName=" + canonicalName);
			Destination dest = new Destination(canonicalName);
			if (App.IsLocal(dest))
			{
				App.Log("GetItemStatus IsLocal");
				SetItemStatus(item, StatusReady);
			}
			else
			{
				String localFilespec = LocalMediaPlayerAddIn.GetLocalMusicFileName(new MyDrivePath(canonicalName));
				App.Log("GetItemStatus GetLocalMusicFileName=" + localFilespec);
				if (File.Exists(localFilespec))
				{
					App.Log("GetItemStatus Exists");
					SetItemStatus(item, StatusReady);
				}
				else
				{
					App.Log("GetItemStatus Does Not Exist");
					SetItemStatus(item, StatusDownloadFailed);
				}
			}
		}

		/// <summary>
		/// Matches queue items to playlist items by source file name and copies status, error and
		/// byte counts into each match. On completion, a Ready current item starts playing. A
		/// failed current item posts "track.completed" and moves on through playNext. Every match
		/// posts an item update.
		/// </summary>
		private void onDownloadProgress(object _e)
		{
			var e = (DownloadQueueProgressArgs)_e;

			if (PlayList == null)
				return;

			if (e.Item == null)
				return;

			App.PreventAccess("onDownloadProcess");
			foreach (PlayListFileItem pi in PlayList.Items)
			{
				if (pi.FileName == e.Item.From)
				{
					pi.LocalStatus = e.Item.Status;
					pi.Error = e.Item.error;
					pi.Size = e.Item.BytesExpected;
					pi.BytesReceived = e.Item.BytesReceived;
					if (e.IsComplete)
					{
						if (e.Item.Status == StatusReady)
						{
							pi.LocalFileName = LocalMediaPlayerAddIn.GetLocalMusicFileName(pi);
							if (pi == CurrentItem)
							{
								playLocalFile(pi.LocalFileName, pi.FileName);
							}
						}
						else if (e.Item.Status == StatusDownloadFailed)
						{
							if (pi == CurrentItem)
							{
								bDownloadingNextTrack = false;
								if (room != null)
									room.Post(null, "track.completed", pi.ID);
								playNext();
							}
						}
					}
					NotifyPlayListItemChanged(pi);
				}
			}
			App.AllowAccess("onDownloadProcess");
		}

		/// <summary>
		/// Each of these getters reads one State field under the lock.
		/// </summary>
		public double CurrentPositionInSeconds()
		{
			LockState();
			double ret = State.PositionSec;
			UnlockState();
			return ret;
		}

		public int CurrentPositionInMS()
		{
			LockState();
			int ret = State.PositionInMS;
			UnlockState();
			return ret;
		}

		public int DurationInMS()
		{
			LockState();
			int ret = State.DurationInMS;
			UnlockState();
			return ret;
		}

		private void onSavePlayListTimer(object _pl)
		{
			var pl = (PlayListFile)_pl;
			// Clears the dirty flag before saving.
			pl.ClearDirty();
			savePlayListToCloud(pl);
		}

		/// <summary>
		/// Skips the upload when the cloud is not connected, the playlist has no file name, or the
		/// text equals the last upload. lastSave is updated before the put starts.
		/// </summary>
		private void savePlayListToCloud(PlayListFile pl)
		{
			if (ConnectionManager.CloudStatus != ConnectionStatus.Connected)
				return;
			if (pl.FileName == null)
				return;
			string s = pl.SerializeToIni();
			if (s == lastSave)
				return;
			lastSave = s;
			var act = new ActionPutFile();
			act.To = pl.FileName;
			act.SetUtf8Content(s);
			act.Go();
		}

		public void Init(string destination)
		{
		}

		/// <summary>
		/// Both position helpers are stubs, so a -1 start position in _Play resolves to 0.
		/// </summary>
		private void saveTrackPosition(int positionMS)
		{
		}

		private int getTrackPositionMS(string itemId)
		{
			return 0;
		}

		public void Play(string itemID, int msPlayFrom)
		{
			App.PreventAccess("Play");
			_Play(itemID, msPlayFrom);
			App.AllowAccess("Play");
		}

		/// <summary>
		/// With an unknown id, the current item is cleared and "ready" is posted, but the id is
		/// still saved to config. Otherwise the file is resolved in this order. A file on this
		/// device owned by this user, or by no user, plays from its own local path. Next, a cached
		/// copy plays and then seeks to the start offset. Failing both, the player stops, the item
		/// is marked Downloading and the file is queued into the cache, and onDownloadProgress
		/// starts playback when the download completes.
		/// </summary>
		private void _Play(string itemID, int msPlayFrom)
		{
			Log("TRACE: LocalMediaPlayer.Play");
			Log("LocalMediaPlayer.Play itemID=" + itemID + ", playFrom=" + msPlayFrom);
			if (PlayList == null)
				Log("  PlayList is null");
			if (PlayList == null)
				return;
			if (State.IsReady())
			{
				saveTrackPosition(0);
			}
			else if (State.IsPaused() || State.IsPlaying())
			{
				{
					int positionMS = State.PositionInMS;
					saveTrackPosition(positionMS);
				}
			}

			State.CurrentItemID = itemID;
			PlayList.SetCurrentItemById(itemID);
			if (CurrentItem == null)
			{
				State.CurrentItemID = null;
				State.State = "ready";
				Log("  CurrentItem=null");
				App.Config.SetValue("mydrive", "playlist.current", itemID);
				NotifyIfStateChanged();
			}
			else
			{
				App.Config.SetValue("mydrive", "playlist.current", itemID);
				if (msPlayFrom == -1)
					msPlayFrom = getTrackPositionMS(itemID);

				msPositionToStartPlaying = msPlayFrom;

				var mdFile = new MyDrivePath(CurrentItem.FileName);
				Destination dest = new Destination(CurrentItem.FileName);
				// The destination's service and the path's device must name the same device,
				// compared case-insensitively.
				Assert.AreEqual(dest.Service.ToUpper(), mdFile.Device.ToUpper());
				if (mdFile.Device.ToUpper() == App.DeviceNameUpper)
				{
					if (mdFile.User == null || mdFile.User == App.UpperUserName)
					{
						Log("Play:Call playLocalFile(1)");
						playLocalFile(mdFile.GetLocalName(), CurrentItem.FileName);
						Log("Play:Called playLocalFile(1)");
						return;
					}
				}
				String localFilespec = LocalMediaPlayerAddIn.GetLocalMusicFileName(mdFile);
				if (File.Exists(localFilespec))
				{
					Log("Play:Call playLocalFile(2)");
					playLocalFile(localFilespec, CurrentItem.FileName);
					Log("Play:Called playLocalFile(2)");
					if (this.msPositionToStartPlaying != 0)
						realMediaPlayer.QueueSeek(this.msPositionToStartPlaying);
				}
				else
				{
					Log("  download the file");
					bDownloadingNextTrack = true;
					// Raised around the stop and the status change, so the player updates from
					// stopping post one combined state when AllowUpdates releases.
					PreventUpdates();
					realMediaPlayer.QueueStop();
					CurrentItem.LocalStatus = StatusDownloading;
					AllowUpdates();
					NotifyPlayListItemChanged(CurrentItem);
					App.GetDownloadQueue().Queue(CurrentItem.FileName, localFilespec, (int)CurrentItem.Size);
				}
			}
		}

		/// <summary>
		/// Stores one item to play when the current track completes; repeating the same id is a
		/// no-op.
		/// </summary>
		public void PlayNext(string itemID)
		{
			if (this.State.NextItemID == itemID)
				return;

			this.State.NextItemID = itemID;
			NotifyIfStateChanged();
		}

		public void SkipToNext()
		{
			if (PlayList.Items.Count == 0)
				return;
			// Wraps around: with 4 items, index 3 goes to 0, and an item not found in the list
			// also goes to 0.
			int n = PlayList.IndexOf(CurrentItem);
			//if the list doesn't contain it, or it is at the end
			if (n == -1 || n == PlayList.Items.Count - 1)
				n = 0;
			else
				n++;
			//else just to the next one
			Play(GetPlayListItemIdAt(n), 0);
		}

		public void SkipToPrevOrRestart()
		{
			Log("LocalMediaPlayer.SkipToPrevOrRestart itemCount=" + PlayList.Items.Count);
			if (PlayList.Items.Count == 0)
				return;
			// After more than 3 seconds the track restarts; otherwise the previous track plays,
			// wrapping around, so with 4 items index 0 goes to 3.
			if (CurrentPositionInSeconds() > 3.0)
			{
				Log("  after 3 seconds, go to track start");
				SetPositionMS(0);
			}
			else
			{
				int n = -1;
				n = PlayList.IndexOf(CurrentItem);
				Log("  go to the previous track (currently on " + n + ")");
				if (n == -1 || n == 0)
					n = PlayList.Items.Count - 1;
				else
					n--;
				Play(GetPlayListItemIdAt(n), 0);
			}
		}

		/// <summary>
		/// The pause is queued whatever the current state is.
		/// </summary>
		public void Pause()
		{
			Log("TRACE: LocalMediaPlayer.Pause");
			if (realMediaPlayer == null)
				return;
			Log("TRACE: LocalMediaPlayer.Pause State=" + this.State.State);
			if (State.IsPlaying())
			{
				saveTrackPosition(State.PositionInMS);
			}
			realMediaPlayer.QueuePause();
		}

		public void Resume()
		{
			App.PreventAccess("Resume");
			try
			{
				_Resume();
			}
			catch (Exception ex)
			{
				Log(ex.ToString());
				throw ex;
			}
			App.AllowAccess("Resume");
		}

		/// <summary>
		/// Returns without queueing if State already reports playing.
		/// </summary>
		private void _Resume()
		{
			Log("TRACE: LocalMediaPlayer.Resume");
			Log("LocalMediaPlayer.Resume 1");
			if (realMediaPlayer == null)
				return;
			Log("LocalMediaPlayer.Resume 2");
			Log("LocalMediaPlayer.Resume 3 - " + State.ToJson());
			Log("LocalMediaPlayer.Resume state.eStatus = " + State.eStatus);
			if (State.IsPlaying())
				return;
			Log("LocalMediaPlayer.Resume 4");
			Log("LocalMediaPlayer.Resume 6");
			realMediaPlayer.QueuePlay();
			Log("LocalMediaPlayer.Resume 7");
		}

		public void SetVolume(float percent)
		{
			App.PreventAccess("SetVolume");
			// An explicit volume cancels ducking, so a later Unduck does not restore the old
			// level.
			duckVolume = -1;
			realMediaPlayer.QueueSetVolume(percent);
			App.AllowAccess("SetVolume");
		}

		/// <summary>
		/// -1 means not ducked; any other value is the volume to restore.
		/// </summary>
		private float duckVolume = -1;

		public void Duck()
		{
			if (this.State.Muted == true)
				return;
			duckVolume = State.Volume;
			// Cuts the volume to a tenth, so 80 becomes 8; nothing happens while muted.
			realMediaPlayer.QueueSetVolume(duckVolume / 10.0f);
		}

		public void Unduck()
		{
			if (duckVolume < 0)
				return;
			if (State.Muted == false)
				realMediaPlayer.QueueSetVolume(duckVolume);
			// Cleared whether or not the volume was restored.
			duckVolume = -1;
		}

		public void SetPlayList(PlayListFile list)
		{
			App.PreventAccess("SetPlayList");
			Log("SetPlayList clear trackpositions");
			// Saved track positions are cleared before the list is replaced.
			App.SetLocalOption("player", "positions", "|");
			_SetPlayList(list);
			App.AllowAccess("SetPlayList");
		}

		/// <summary>
		/// Stops playback and clears the next and current ids before installing the list. With a
		/// list, it takes the list's current id, saves the list as JSON locally, pauses per-item
		/// edits, resolves each item's status and arms the fallback timer. It then posts the full
		/// update at once if every status resolved. A null list posts the update immediately.
		/// </summary>
		private void _SetPlayList(PlayListFile list)
		{
			Log("SetPlayList");

			Stop();

			this.State.NextItemID = null;

			//clearing the current track here prevents us from playing
			//tracks from within SetPlaylist !!!
			State.CurrentItemID = null;

			PlayList = list;

			if (list != null)
			{
				State.CurrentItemID = list.CurrentItemID;

				App.SetLocalOption("mydrive", "playlist", list.SerializeToJson(false));

				// Any nonzero value marks the pause; TickCount only supplies one.
				nUpdatesPaused = System.Environment.TickCount;

				foreach (PlayListFileItem item in list.Items)
				{
					GetItemStatus(item);
				}

				Node.ClearTimeout(setPlayListTimerID);
				setPlayListTimerID = Node.SetTimeout(1000, setPlayListTimer);

				SendFullUpdateIfRequired();
			}
			else
				SendFullUpdate();
		}

		public void EditPlayList(PlayListOp op)
		{
			App.PreventAccess("EditPlayList");
			// Requires a playlist to be set; SetDirty marks it, and onSavePlayListTimer clears the
			// mark.
			this.PlayList.EditList(op);
			PlayList.SetDirty();
			App.AllowAccess("EditPlayList");
		}

		/// <summary>
		/// Accepts a normal path or a ".partial" or ".partial.info" name. For example,
		/// "x.mp3.partial.info" becomes "x.mp3.partial". The JSON info file beside the local
		/// partial file then gives the original source and size, and the target is the partial's
		/// local name without ".partial". If the info is missing or unreadable, the target is the
		/// cache location. Targets containing more than one "@" are rejected with a toast.
		/// </summary>
		private void Download(string mdFromFileName, long size)
		{
			string toFileName = null;

			string fromFileName = mdFromFileName;
			string lfn = fromFileName.ToLower();
			if (lfn.EndsWith(".partial.info"))
			{
				fromFileName = fromFileName.Substring(0, fromFileName.Length - ".info".Length);
				lfn = fromFileName.ToLower();
			}
			var fromFile = new MyDrivePath(fromFileName);
			if (lfn.EndsWith(".partial"))
			{
				try
				{
					//like, c:/music/a/b/c.mp3$2392fe9cb9aac$.partial
					string localPartialFileName = fromFile.GetLocalName();
					if (localPartialFileName != null)
					{
						var downloadPartialInfo = Json.TryParse<DownloadPartialInfoFile>(File.ReadAllText(localPartialFileName + ".info"));
						if (downloadPartialInfo != null)
						{
							fromFileName = downloadPartialInfo.From;
							size = downloadPartialInfo.FileSize;
							toFileName = localPartialFileName.Substring(0, localPartialFileName.Length - ".partial".Length);
							Node.Log("Resuming download");
						}
					}
				}
				catch (Exception)
				{
				}
			}
			if (toFileName == null)
				toFileName = LocalMediaPlayerAddIn.GetLocalMusicFileName(fromFile);

			Node.Log("Download " + fromFileName + "(" + size + ") to " + toFileName);

			bool pass = true;
			if (Helper.CountOf(toFileName, "@") > 1)
			{
				pass = false;
			}

			if (pass == false)
			{
				string s = "CmdMediaDownload generated invalid toFileName.\r\n";
				s += "mdFromFileName: <<" + mdFromFileName + ">>\r\n";
				s += "toFileName: <<" + toFileName + ">>\r\n";
				s += "MusicCacheFS: <<" + App.MusicCacheFS + ">>\r\n";
				Node.Log(s);
				App.Native.Toast("Invalid filename");
			}
			else
			{
				var item = App.GetDownloadQueue().Queue(fromFileName,toFileName,size);
				item.Listen(this, "progress", onProgress);
			}
		}
		private void onProgress(object _e)
		{
			var e = (DownloadQueueProgressArgs)_e;
		}

		private void AbortDownload(string mdFileName)
		{
			App.GetDownloadQueue().AbortDownload(mdFileName);
		}

		/// <summary>
		/// Reports Loading during a download, whatever state the player is in.
		/// </summary>
		public RealMediaPlayerStatus GetPlayState()
		{
			if (bDownloadingNextTrack)
				return RealMediaPlayerStatus.Loading;
			return State.eStatus;
		}

		public MediaMeta GetMeta()
		{
			//If we're downloading the next track, then get the meta info from the cloud item which contains
			//a reference to the cloud MP3...once that is downloaded, it becomes the current track, which means
			//then we'll pull the metadata from the real mediaplayer
			if (bDownloadingNextTrack)
			{
				MediaMeta meta = new MediaMeta();
				meta.TrackName = CurrentItem.GetName();
				return meta;
			}
			return realMediaPlayer.GetMeta();
		}
	}
}
