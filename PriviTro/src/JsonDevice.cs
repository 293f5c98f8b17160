namespace PriviTro
{
	/// <summary>
	/// A device in the cloud's "services" reply (CmdServicesResult); no member is read.
	/// </summary>
	public class JsonDevice
	{
	}
}
