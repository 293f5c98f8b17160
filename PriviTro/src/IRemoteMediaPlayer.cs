namespace PriviTro
{
	/// <summary>
	/// A media player that can be driven from this device: LocalMediaPlayer plays here,
	/// RemoteMediaPlayer forwards to another device's media room.
	/// </summary>
	public interface IRemoteMediaPlayer
	{
		bool IsLocal();
		void Init(string destination);

		void Play(string itemID, int msPlayFrom);
		void PlayNext(string itemID);
		void PlayOrResume();
		void Pause();
		void Resume();
		void TogglePause();
		void Stop();
		void SkipToNext();
		void SkipToPrevOrRestart();

		/// <summary>
		/// Percent; -1 mutes, above 999 unmutes.
		/// </summary>
		void SetVolume(float percent);
		void SetRepeat(string repeat);
		void SetPositionMS(int ms);
		void Duck();
		void Unduck();

		void SetPlayList(PlayListFile list);
		void EditPlayList(PlayListOp op);

		RealMediaPlayerStatus GetPlayState();
		MediaMeta GetMeta();
		int CurrentPositionInMS();
		int DurationInMS();
	}
}
