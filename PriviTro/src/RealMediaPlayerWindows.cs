/*
 * Connects the queued command machinery of RealMediaPlayer to the WPF MediaPlayer and runs every
 * command on the UI thread. ExecuteCommand takes over setvolume, seek, play, pause, load and stop,
 * and pairs the base Begin/End helpers with calls on the media object. Loading is asynchronous.
 * OnLoad opens the file, and the load command stays at the head of the queue until onMediaOpened
 * or onMediaFailed reaches EndLoad. msPosSeekTo carries a seek that was asked for before opening
 * across to the open event.
 */
using System;
using System.Windows.Media;
using NodeNet;

namespace PriviTro
{
	public class RealMediaPlayerWindows : RealMediaPlayer
	{
		MediaPlayer media = null;
		/// <summary>
		/// -1 means no seek is pending. OnSeek sets it, and Init, OnLoad and OnStop reset it.
		/// </summary>
		int msPosSeekTo=-1;

		public RealMediaPlayerWindows(LocalMediaPlayer owner) : base(owner)
		{
		}

		public override void Init()
		{
			// Value 3 makes ExecuteNextCommand dispatch through Node.OnUIThread, which the
			// UI-thread assertions in the handlers depend on.
			MediaThread = 3; // UI Thread

			msPosSeekTo=-1;


			base.Init();
		}

		/// <summary>
		/// Every branch here must reach its End call, directly or through a media event, or the
		/// queue stalls. The timer and notify commands fall through to the base class.
		/// </summary>
		protected override void ExecuteCommand(RealMediaPlayerCommand cmd)
		{
			if (cmd.Is("setvolume"))
			{
				OnSetVolume((float)cmd.P1);
			}
			else if (cmd.Is("seek"))
			{
				OnSeek((int)cmd.P1);
			}
			else if (cmd.Is("play"))
			{
				OnPlay();
			}
			else if (cmd.Is("pause"))
			{
				OnPause();
			}
			else if (cmd.Is("load"))
			{
				OnLoad((string)cmd.P1, (string)cmd.P2);
			}
			else if (cmd.Is("stop"))
			{
				OnStop();
			}
			else
			{
				base.ExecuteCommand(cmd);
			}
		}


		void OnLoad(string localFileName, string mdFileName)
		{
			App.Log("RealMediaPlayerWindows.Load " + localFileName + ", " + mdFileName);

			msPosSeekTo=-1;

			BeginLoad(localFileName, mdFileName);
			Node.AssertIsUIThread();

			// Without an md file name the load fails at once, and OnLoadFailed still completes the
			// load command through EndLoad.
			if (FileNameMD == null)
			{
				Node.Log("RealMediaPlayerWindows.Load - GetState().FileName is null");
				OnLoadFailed();
				return;
			}
			media = new System.Windows.Media.MediaPlayer();
			media.MediaOpened += onMediaOpened;
			media.MediaEnded  += onMediaEnded;
			media.MediaFailed += onMediaFailed;
			media.BufferingStarted += onMediaBufferingStarted;
			media.BufferingEnded   += onMediaBufferingEnded;
			try
			{
				media.Open(new System.Uri(localFileName));
			}
			catch (Exception ex)
			{
				Node.Log("RealMediaPlayerWindows.Load failed: " + ex.ToString());
				// If Open throws, the media is released and the load is reported as failed so the
				// load command still completes.
				media.Close();
				media = null;
				OnLoadFailed();
				return;
			}


			// Applies the stored volume and mute settings to the newly created player.
			_SetVolume();
		}

		public override MediaMeta GetMeta()
		{
			Node.Log("RealMediaPlayerWindows.GetMeta");
			return base.GetMeta();
		}

		protected override void UpdateState(MediaPlayerState state)
		{
			Node.Log("RealMediaPlayerWindows.UpdateState");
			base.UpdateState(state);

			if (media == null)
				return;

			// Read failures are ignored, so the previous position and duration remain in the
			// state.
			try
			{
				state.PositionInMS = (int)media.Position.TotalMilliseconds;
			}
			catch (Exception) { }
			try
			{
				if (media.NaturalDuration.HasTimeSpan)
					state.DurationInMS = (int)media.NaturalDuration.TimeSpan.TotalMilliseconds;
			}
			catch (Exception) { }
		}

		void OnSetVolume(float percent)
		{
			Node.Log("RealMediaPlayerWindows.SetVolume");
			BeginSetVolume(percent);
			_SetVolume();
			QueueNotifyStateChanged();
			EndSetVolume();
		}

		void _SetVolume()
		{
			Node.AssertIsUIThread();

			Node.Log("RealMediaPlayerWindows._SetVolume");
			if (media == null)
				return;

			if (Player.State.Muted)
			{
				media.Volume = 0;
				Node.Log("media.Volume set to muted");
			}
			else
			{
				// The volume is stored as a percent, and WPF expects 0 to 1, so 50 becomes 0.5.
				media.Volume = Player.State.Volume/100;
				Node.Log("media.Volume set to " + (Player.State.Volume/100) + " is now " + media.Volume);
			}
		}

		void OnSeek(int msPos)
		{
			BeginSeek(msPos);
			Node.AssertIsUIThread();

			// Kept so that onMediaOpened can queue this seek again once the file is open.
			msPosSeekTo=msPos;

			if (IsLoading)
				Node.Log("Media still loading - can't seek to " + msPos);

			if (media == null || IsLoading)
			{
				EndSeek();

				// so seek while still loading doesn't call OnSeekComplete it delays that until loading is done
				if (!IsLoading)
					OnSeekComplete();
			}
			else
			{
				// With media open the seek applies immediately. OnSeekComplete then moves the
				// status back to Paused and queues play if playback was wanted.
				media.Position = TimeSpan.FromMilliseconds(msPos);
				EndSeek();
				OnSeekComplete();
			}
		}

		void OnPlay()
		{
			Node.Log("RealMediaPlayerWindows.Play");

			Node.AssertIsUIThread();

			if (media != null)
				BeginPlay();

			if (media != null)
			{
				Node.Log("Play1");
				LogState();
				media.Play();
				Node.Log("Play2");
				LogState();
			}

			EndPlay();
		}
	
		void OnPause()
		{
			Node.Log("RealMediaPlayerWindows.Pause");

			Node.AssertIsUIThread();

			// BeginPause asserts that the status is playing, so pausing from any other status
			// fails that assertion.
			BeginPause();

			if (media != null)
			{
				media.Pause();
			}

			EndPause();
		}

		void OnStop()
		{
			msPosSeekTo=-1;
			BeginStop();
			Node.AssertIsUIThread();

			if (media != null)
			{
				media.Stop();
				media.Close();
				// Clearing media makes UpdateState and _SetVolume skip until the next load.
				media = null;
			}

			EndStop();
		}

		//////////////////////////////////////////////////////////////////////
		//
		// wpf media player events
		//
		//////////////////////////////////////////////////////////////////////

		void onMediaOpened(object sender, EventArgs e)
		{
			Node.Log("RealMediaPlayerWindows.onMediaOpened");
			Node.AssertIsUIThread();

			// The load is still at the queue head, so this seek waits. OnLoadComplete may queue
			// play, EndLoad removes the load, and then the seek runs before the play.
			if (msPosSeekTo != -1)
				QueueSeek(msPosSeekTo);

			OnLoadComplete();
			LogState();
		}

		void onMediaEnded(object Sender, EventArgs e)
		{
			Node.Log("RealMediaPlayerWindows.onMediaEnded");
			Node.AssertIsUIThread();
			// Sets the status to Ready and the position to the duration, and the timer or a direct
			// call then emits the update.
			OnMediaCompleted();
		}

		void onMediaFailed(object Sender, EventArgs e)
		{
			Node.Log("RealMediaPlayerWindows.onMediaFailed");
			Node.AssertIsUIThread();
			// The player is released before the failure is reported, so later calls see no media.
			media.Close();
			media = null;
			OnLoadFailed();
		}

		void onMediaBufferingStarted(object sender, EventArgs e)
		{
			Node.Log("RealMediaPlayerWindows.onMediaBufferingStarted");			Node.AssertIsUIThread();
			LogState();
		}

		void onMediaBufferingEnded(object sender, EventArgs e)
		{
			Node.Log("RealMediaPlayerWindows.onMediaBufferingEnded");
			Node.AssertIsUIThread();
			LogState();
		}

		/// <summary>
		/// The body is empty, so every call to it has no effect.
		/// </summary>
		void LogState()
		{
		}

	}
}
