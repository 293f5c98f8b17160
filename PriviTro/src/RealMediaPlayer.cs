using System;
using System.Collections.Generic;
using NodeNet;

namespace PriviTro
{
	public abstract class RealMediaPlayer : EventEmitter
	{
		protected LocalMediaPlayer Player;

		protected MediaMeta Meta = null;
		private int msTrackPosition = 0;
		private long tcTrackStart;
		private bool isPlaying = false;

		protected int MediaThread;
		private List<RealMediaPlayerCommand> Commands;

		public string FileNameLocal;
		public string FileNameMD;
		public string CompletedID; // When MediaCompleted, Set To id
		bool inBeginLoad;
		protected bool IsLoading;

		// 4.15.18 - this is the current position, after EstimateCurrentPosition() accounts for being between timer events,
		// it can't just in it because we need to alter tcTrackStart when we seek.
		private int EstimateCurrentPosition()
		{
			if (Player.State.eStatus != RealMediaPlayerStatus.Playing)
				return msTrackPosition;

			// Interpolates between timer ticks: with msTrackPosition 10000 and 750 ms since
			// tcTrackStart, the estimate is 10750.
			int elapsed = Node.TicksToMs(Node.TickCount - tcTrackStart);
			return msTrackPosition + elapsed;
		}

		public RealMediaPlayer(LocalMediaPlayer owner)
		{
			Player = owner;
			MediaThread = 0;
			Commands = new List<RealMediaPlayerCommand>();

			AddSupportedEvents("update");

			Init();
		}

		public virtual void Init()
		{
			IsLoading = false;
		}

		public void QueueLoad(string localFileName, string mdFileName)
		{
			App.Log("RealMediaPlayer.Load '" + localFileName + "', '" + mdFileName + "'");

			// Set before queuing so OnLoadComplete queues a play once loading finishes.
			isPlaying = true;
			// Stop runs first so the previous file is released and the state is cleared before the
			// new load.
			QueueCommand("stop");
			QueueCommand("load", localFileName, mdFileName);
		}

		void SetStatus(MediaPlayerState state, RealMediaPlayerStatus status)
		{
			state.eStatus = status;
			// Clearing the cached JSON forces the next NotifyIfStateChanged to emit, even if the
			// serialized text matches.
			lastState = null;
		}

		protected void BeginLoad(string localFileName, string mdFileName)
		{
			inBeginLoad = true;

			App.Log("RealMediaPlayer.Load " + localFileName);
			IsLoading = true;

			App.Log("RealMediaPlayer.Load 1");

			// An empty name is treated like null, so the player goes straight to Ready and no
			// timer starts.
			if (string.IsNullOrEmpty(localFileName))
				localFileName=null;

			App.Log("RealMediaPlayer.Load 2");

			MediaPlayerState state = LockState();
			App.Log("RealMediaPlayer.Load 3");
			FileNameLocal = localFileName;
			FileNameMD = mdFileName;
			if (localFileName==null)
			{
				SetStatus(state, RealMediaPlayerStatus.Ready);
			}
			else
			{
				SetStatus(state, RealMediaPlayerStatus.Loading);
				startTimer();
			}

			App.Log("RealMediaPlayer.Load 4");

			msTrackPosition = 0;
			state.PositionSec = 0;
			state.DurationSec = 0;

			Meta = null;

			App.Log("RealMediaPlayer.Load 5");

			UnlockState();

			App.Log("RealMediaPlayer.Load 6");

		}
		protected void EndLoad()
		{
			// Guards against completing the load command twice, since both the load command and
			// the load events call EndLoad.
			if (!inBeginLoad)
				return;
			inBeginLoad = false;
			CommandComplete();
		}

		protected void OnLoadFailed()
		{
			App.Log("RealMediaPlayer.OnLoadFailed");

			// I think we should only get OnLoadFailed or OnLoadComplete once for each thing we actually load
			Assert.AreEqual(true, IsLoading);

			IsLoading = false;

			MediaPlayerState state = LockState();
			SetStatus(state,RealMediaPlayerStatus.Ready);
			// -1 marks that there is no usable position after a failed load.
			state.PositionInMS = -1;
			Node.Log("Call UpdateState OnLoadFailed");
			UpdateState(state);
			UnlockState();
			// Emits regardless of the cached state so listeners always hear about the failure.
			NotifyNow();
				
			EndLoad();
		}

		protected void OnLoadComplete()
		{
			App.Log("RealMediaPlayer.OnLoadComplete");

			// I think we should only get OnLoadFailed or OnLoadComplete once for each thing we actually load
			Assert.AreEqual(true, IsLoading);

			IsLoading = false;

			// once loading is done, move the media into the paused state.
			MediaPlayerState state = LockState();

			SetStatus(state, RealMediaPlayerStatus.Paused);
			Node.Log("Call UpdateState OnLoadComplete");
			UpdateState(state);
			UnlockState();

			if (isPlaying)
				QueuePlay();

			EndLoad();
		}

		bool IsQueued(string command)
		{
			lock (Commands)
			{
				foreach (RealMediaPlayerCommand c in Commands)
				{
					if (c.Is(command))
						return true;
				}
				return false;
			}
		}


		void QueueCommand(string command, object p1 = null, object p2 = null)
		{
			lock (Commands)
			{
				RealMediaPlayerCommand cmd = new RealMediaPlayerCommand(command, p1, p2);
				App.Log("QueueCommand " + cmd.Num + " " + command);
				Commands.Add(cmd);
				// Starts execution only when the queue was empty; otherwise CommandComplete will
				// reach this command later.
				if (Commands.Count != 1)
					return;
			}
			ExecuteNextCommand();
		}

		private void CommandComplete()
		{
			lock (Commands)
			{
				RealMediaPlayerCommand last = Commands[0];
				App.Log("CommandComplete " + last.Num + " " + last.Command + ", remaining=" + (Commands.Count - 1));
				Commands.RemoveAt(0);
				if (Commands.Count == 0)
					return;
				// This runs while the lock is still held, so a synchronous command chain executes
				// entirely inside the lock on this thread.
				ExecuteNextCommand();
			}
		}

		private void ExecuteNextCommand()
		{
			// The caller must ensure the queue is not empty. MediaThread selects the thread: 0
			// runs inline, 1 background, 2 event thread, 3 UI.
			RealMediaPlayerCommand cmd = Commands[0];

			if (MediaThread == 0) // MediatThread.Node
			{
				ExecuteCommand(cmd);
			}
			else if (MediaThread == 1) // MediaThread.Background
			{
				Node.OnBackgroundThread(_ExecuteCommand, cmd);
			}
			else if (MediaThread == 2) // MediaThread.Worker
			{
				Node.OnEventThread(_ExecuteCommand, cmd);
			}
			else if (MediaThread == 3) // MediaThread.UI
			{
				Node.OnUIThread(_ExecuteCommand, cmd);
			}
		}

	void _ExecuteCommand(object _cmd)
		{

			RealMediaPlayerCommand cmd = (RealMediaPlayerCommand)_cmd;
			App.Log("Executing media command " + cmd.Num + " " + cmd.Command + " timerID=" + timerID);
			ExecuteCommand(cmd);
		}

		/// <summary>
		/// Every branch must end with CommandComplete, or no later command will run.
		/// </summary>
		protected virtual void ExecuteCommand(RealMediaPlayerCommand cmd)
		{
			if (cmd.Is("timer"))
			{
				BeginTimer();
				EndTimer();
			}
			else if (cmd.Is("notify"))
			{
				DoNotify();
				CommandComplete();
			}
			else if (cmd.Is("setvolume"))
			{
				BeginSetVolume((float)cmd.P1);
				EndSetVolume();
			}
			else if (cmd.Is("seek"))
			{
				BeginSeek((int)cmd.P1);
				EndSeek();
			}
			else if (cmd.Is("play"))
			{
				BeginPlay();
				EndPlay();
			}
			else if (cmd.Is("pause"))
			{
				BeginPause();
				EndPause();
			}
			else if (cmd.Is("load"))
			{
				BeginLoad((string)cmd.P1, (string)cmd.P2);
				EndLoad();
			}
			else if (cmd.Is("stop"))
			{
				BeginStop();
				EndStop();
			}
			else
			{
				Assert.Fail("Unhandled command '" + cmd.Command + "'");
			}
		}

		public virtual MediaMeta GetMeta()
		{
			return Meta;
		}


		protected virtual void UpdateState(MediaPlayerState state)
		{
			if (IsLoading)
			{
				Assert.AreEqual("loading", state.State);
				return;
			}
		}

		protected MediaPlayerState LockState()
		{
			return Player.LockState();
		}

		protected void UnlockState()
		{
			Player.UnlockState();
		}



		// set volume to a percent, -1 == muted
		public void QueueSetVolume(float percent)
		{
			QueueCommand("setvolume", percent);
		}

		protected void BeginSetVolume(float percent)
		{
			MediaPlayerState state = LockState();

			// A negative value mutes and keeps the stored volume; a value above 999 only unmutes;
			// anything else sets the volume and unmutes.
			if (percent < 0)
				state.Muted = true;
			else if (percent > 999)
				state.Muted = false;
			else
			{
				state.Muted = false;
				state.Volume = percent;
			}
			UnlockState();
		}
		protected void EndSetVolume()
		{
			CommandComplete();
		}

		public void QueueSeek(int msPos)
		{
			QueueCommand("seek", msPos);
		}
		protected void BeginSeek(int msPos)
		{
			App.Log("RealMediaPlayer.BeginSeek 1");

			MediaPlayerState state = LockState();
			// Resets the interpolation base so EstimateCurrentPosition counts from the new
			// position.
			msTrackPosition = msPos;
			tcTrackStart = Node.TickCount;

			App.Log("RealMediaPlayer.BeginSeek 2");

			// Reports Loading until OnSeekComplete moves the state to Paused.
			SetStatus(state, RealMediaPlayerStatus.Loading);
			App.Log("RealMediaPlayer.BeginSeek 3");
			UnlockState();

			App.Log("RealMediaPlayer.BeginSeek 4");
		}
		protected void EndSeek()
		{
			QueueNotifyStateChanged();
			App.Log("RealMediaPlayer.EndSeek 1");
			CommandComplete();
			App.Log("RealMediaPlayer.EndSeek 2");
		}
		protected void OnSeekComplete()
		{


			App.Log("RealMediaPlayer.OnSeekComplete 1");
			MediaPlayerState state = LockState();
			App.Log("RealMediaPlayer.OnSeekComplete 2");
			SetStatus(state, RealMediaPlayerStatus.Paused);
			App.Log("RealMediaPlayer.OnSeekComplete 3");
			UnlockState();
			App.Log("RealMediaPlayer.OnSeekComplete 4");

			// Resumes playback after the seek if the last request was play.
			if (isPlaying)
			{
				App.Log("RealMediaPlayer.OnSeekComplete 5");
				QueuePlay();
			}

			QueueNotifyStateChanged();
			App.Log("RealMediaPlayer.OnSeekComplete 6");

		}

		public void QueuePlay()
		{
			isPlaying = true;
			QueueCommand("play");
		}
		protected void BeginPlay()
		{
			MediaPlayerState state = LockState();

			if (FileNameMD == null)
			{
				UnlockState();
				return;
			}

			// Play is ignored while loading, when already playing, or when nothing is loaded
			// (Ready). OnLoadComplete and OnSeekComplete queue it again later.
			if (state.eStatus == RealMediaPlayerStatus.Loading ||
				state.eStatus == RealMediaPlayerStatus.Playing)
			{
				UnlockState();
				return;
			}

			if (state.eStatus == RealMediaPlayerStatus.Ready)
			{
				UnlockState();
				return;
			}

			if (state.eStatus != RealMediaPlayerStatus.Loaded &&
				state.eStatus != RealMediaPlayerStatus.Paused)
				Assert.AreEqual("loaded|paused", state.State);

			SetStatus(state, RealMediaPlayerStatus.Playing);
			UnlockState();

			// Starts interpolation from now, at the current msTrackPosition.
			tcTrackStart = Node.TickCount;

			startTimer();
		}

		protected void EndPlay()
		{
			QueueNotifyStateChanged();
			CommandComplete();
		}

		public void QueuePause()
		{
			isPlaying = false;
			QueueCommand("pause");
		}
		protected void BeginPause()
		{
			MediaPlayerState state = LockState();

			Assert.AreEqual("playing", state.State);
			SetStatus(state, RealMediaPlayerStatus.Paused);

			UnlockState();
		}
		protected void EndPause()
		{
			QueueNotifyStateChanged();
			CommandComplete();
		}


		public void QueueStop()
		{
			QueueCommand("stop");
		}
		protected void BeginStop()
		{
			MediaPlayerState state = LockState();
			App.Log("RealMediaPlayer.Stop 2");
			SetStatus(state, RealMediaPlayerStatus.Ready);
			FileNameMD = null;
			FileNameLocal = null;
			state.PositionSec = 0;
			state.DurationSec = 0;

			App.Log("RealMediaPlayer.Stop 3");
			UnlockState();
			App.Log("RealMediaPlayer.Stop 4");
		}
		protected void EndStop()
		{
			QueueNotifyStateChanged();
			CommandComplete();
		}

		//////////////////////////////////////////////////////////////////////
		//
		// core media events
		//
		//////////////////////////////////////////////////////////////////////

		protected void OnMediaCompleted()
		{
			App.Log("RealMediaPlayer.OnMediaCompleted timerID=" + timerID);
			MediaPlayerState state = LockState();

			CompletedID = state.CurrentItemID;
			Assert.IsNotNull(CompletedID, "state.CurrentItemID was null during OnMediaCompleted");

			SetStatus(state, RealMediaPlayerStatus.Ready);
			// Snaps the position to the end so the timer notices the change and reports it.
			state.PositionSec = state.DurationSec;

			UnlockState();

			// With no timer running, nothing else will notice completion, so a notification is
			// sent directly.
			if (timerID == 0)
			{
				App.Log("node event loop is not running so calling NotifyIfStateChanged");
				try
				{
					NotifyIfStateChanged();
				}
				catch (Exception ex)
				{
					App.Log("Exception in OnMediaCompleted calling NotifyIfStateChanged. " + ex.ToString());
					return;
				}
			}
			// if the timer is running, it will pick up and notify on state change,
			// because evidently media completion events cannot be trusted, we notify change on a timer
			// and when media is completed, set to ready and go to endposition, and the timer will notice
			// and notify.
		}

		public void QueueNotifyStateChanged()
		{
			QueueCommand("notify");
		}
		void DoNotify()
		{
			// While the timer runs, it does the notifying, so a queued notify does nothing.
			if (timerID != 0)
				return;

			// i dont understand why DoNotify is queued, these should go out RSN
			NotifyIfStateChanged();
		}

		void NotifyNow()
		{
			Emit("update");
		}

		void NotifyIfStateChanged()
		{
			App.Log("NotifyIfStateChanged");
			MediaPlayerState state = LockState();
			Node.Log("Call UpdateState NotifyIfStateChanged");
			UpdateState(state);

			int msCurrent = state.PositionInMS;

			// if we're out of sync with playback by more than a second, just change the string to forcibly notify
			if ( Math.Abs(msCurrent-lastPosition) > 1200 )
			{
				lastState = null;
			}

			// if the position we're at and where we're estimating it should be are more than a second off,
			// restart the interpolation - this happens when we seek within the file
			if ( Math.Abs(EstimateCurrentPosition()-msCurrent) > 1200 )
			{
				lastState = null;
				msTrackPosition = msCurrent;
				tcTrackStart = Node.TickCount;
			}

			lastPosition = msCurrent;
			// The position and n are zeroed during serialization so ordinary playback progress
			// does not count as a change; both are restored afterwards.
			state.PositionInMS = 0;
			int n = state.n;
			state.n = 0;
			string str = state.ToJson();
			state.PositionInMS = msCurrent;
			state.n = n;

			App.Log("NotifyIfStateChanged p=" + str);
			App.Log("NotifyIfStateChanged lastState=" + lastState);

			if (str != lastState)
			{
				lastState = str;

				Emit("update");
			}

			// CompletedID lasts only until the next notification pass.
			CompletedID = null;
			UnlockState();
		}

		string lastState;
		int lastPosition;


		/////////////////////////////////////////////////////////////////////
		//
		// timer
		//
		///////////////////////////////////////////////////////////////////////


		long timerID;
		void startTimer()
		{
			if (timerID != 0)	// arleady started
				return;

			// there's a race here, handle position long before state is on Playing status,
			// so we need to be more aggresive about having it it notice our state is off,
			// so clear this so that first thing we do is say we're out of sync
			lastState = null;
			// Fires every 500 ms. It is stopped in BeginTimer once the state is neither playing
			// nor loading.
			timerID = Node.SetInterval(500, onTimer);

			App.Log("startTimer timerID=" + timerID);

			QueueNotifyStateChanged();
		}

		void stopTimer()
		{
			App.Log("stopTimer timerID=" + timerID);
			if (timerID == 0)
				return;

			Node.ClearTimeout(timerID);
			timerID = 0;
		}

		// we can queue timer events because they include things that change
		// like when we move to next track, or stop playback so I don't think
		// we can actally get away with something so simple as just calling during the timer

		void onTimer() // every 500ms
		{
			// Skips if a timer command is already queued, so slow commands cannot pile up timer
			// ticks.
			if (!IsQueued("timer"))
				QueueCommand("timer");
		}

		void BeginTimer()
		{
			MediaPlayerState state = LockState();
			Node.Log("Call UpdateState BeginTimer");
			UpdateState(state);

			App.Log("RealMediaPlayer.BeginTimer " + Json.Stringify(state) + " timerID=" + timerID);

			if (!state.IsPlaying() && !state.IsLoading())
			{
				stopTimer();
			}
			UnlockState();

			NotifyIfStateChanged();
		}
		protected void EndTimer()
		{
			CommandComplete();
		}

	}

}
