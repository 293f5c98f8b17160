namespace PriviTro
{
	/// <summary>One encoder option of a RemoteDesktopStream.</summary>
	public class EncoderKeyValue
	{
		public string key;
		public string value;
	}
}
