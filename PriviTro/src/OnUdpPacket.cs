namespace PriviTro
{
	public delegate void OnUdpPacket(UdpPacketArgs e);
}
