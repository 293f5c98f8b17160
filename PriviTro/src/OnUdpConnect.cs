namespace PriviTro
{
	/// <summary>
	/// Called on each change of UdpConnection.State.
	/// </summary>
	public delegate void OnUdpConnect(UdpConnectArgs e);
}
