namespace DokanNetMirror
{
	/// <summary>
	/// A channel the drive has used (App.Channels): in use from App.GetChannel until
	/// App.ReleaseChannel, with the stack of the GetChannel call that took it.
	/// </summary>
	public class CachedChannel
	{
		public PriviTro.ApiChannel Channel;
		public bool InUse;
		public string Stack;
	}
}
