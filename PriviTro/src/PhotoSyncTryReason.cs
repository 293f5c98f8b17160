namespace PriviTro
{
	/// <summary>
	/// Why a photo sync is tried; every reason but UserInitiated needs the auto-copy option and
	/// honours the Wi-Fi-only setting.
	/// </summary>
	public enum PhotoSyncTryReason
	{
		Init,
		Connected,
		NewPhoto,
		UserInitiated,
	}
}
