namespace PriviTro
{
	/// <summary>
	/// Status of the real media player; MediaPlayerState carries it as the lowercase State string.
	/// </summary>
	public enum RealMediaPlayerStatus
	{
		Ready,
		Loading,
		Loaded,
		Playing,
		Paused,
	}
}
