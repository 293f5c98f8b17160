/*
 * Runs the shared command queue with no real media behind it. Each command is executed on the UI
 * thread and ends at once. Loads finish straight through OnLoadComplete and seeks through
 * OnSeekComplete. Timer and notify commands fall through to the base class.
 */
using NodeNet;

namespace PriviTro
{
	public class RealMediaPlayerNone : RealMediaPlayer
	{
		bool loading;

		public RealMediaPlayerNone(LocalMediaPlayer owner) : base(owner)
		{
		}

		public override void Init()
		{
			// 3 makes ExecuteNextCommand run each command on the UI thread.
			MediaThread = 3;

			loading = false;

			base.Init();
		}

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
				// Timer and notify commands reach the base class, which completes them.
				base.ExecuteCommand(cmd);
			}
		}

		void OnLoad(string localFileName, string mdFileName)
		{
			BeginLoad(localFileName, mdFileName);
			Node.Log("RealMediaPlayerNone.Load " + localFileName);

			// With no file, the load ends immediately and the state stays Ready.
			if (FileNameMD == null)
			{
				Node.Log("RealMediaPlayerNone.Load - GetState().FileName is null");
				EndLoad();
				return;
			}

			{
				// This only logs here, since there is no media whose volume could be set.
				_SetVolume();

				// There is no real media, so the load completes at once; OnLoadComplete ends the
				// load command.
				OnLoadComplete();
			}

		}

		public override MediaMeta GetMeta()
		{
			Node.Log("RealMediaPlayerNone.GetMeta");
			return base.GetMeta();
		}

		protected override void UpdateState(MediaPlayerState state)
		{
			Node.Log("RealMediaPlayerNone.UpdateState");
			base.UpdateState(state);
		}

		void OnSetVolume(float percent)
		{
			Node.Log("RealMediaPlayerNone.SetVolume");
			BeginSetVolume(percent);
			_SetVolume();
			// The notify waits behind this command and runs once EndSetVolume completes it.
			QueueNotifyStateChanged();
			EndSetVolume();
		}

		void _SetVolume()
		{
			Node.Log("RealMediaPlayerNone._SetVolume");
		}

		void OnSeek(int msPos)
		{
			BeginSeek(msPos);
			EndSeek();
			// There is no real media, so the seek completes at once.
			OnSeekComplete();
		}


		void OnPlay()
		{
			Node.Log("RealMediaPlayerNone.Play");

			// BeginPlay may ignore the request, for example while loading, but EndPlay still
			// completes the command.
			BeginPlay();
			EndPlay();
		}
		void OnPause()
		{
			Node.Log("RealMediaPlayerNone.Pause");

			BeginPause();
			EndPause();
		}


		void OnStop()
		{
			BeginStop();
			EndStop();
		}

		void LogState()
		{
		}
	}
}
