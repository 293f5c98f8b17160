namespace PriviTro
{
	public enum UdpConnectionState
	{
		None,
		Opening,
		Open,
	}
}
