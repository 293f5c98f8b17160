using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// udp.incoming {source, address, port, token}, sent by the cloud when the device "source"
	/// opens a UdpConnection to this one (udp.init): address and port are where the source's
	/// UDP packets come from. This device sends the token to the cloud's UDP port (the host and
	/// port of [client] cloud), so the cloud learns where its packets come from and tells the
	/// source; both sides then open with the token. Text that arrives is logged.
	/// </summary>
	public class CmdUdpIncoming : MyDriveCmd
	{
		protected override void x_Run()
		{
			CmdUdpIncomingRequest req = Json.TryParse<CmdUdpIncomingRequest>(Parameters);
			if (req == null || req.source == null || req.address == null || req.token == null)
			{
				DenyInvalid();
				return;
			}
			if (!IsFrontendOrCloudConnection || App.Client == null || App.Client.UdpServer == null)
			{
				Deny();
				return;
			}

			Url cloud = new Url(App.Config.GetValue("client", "cloud"));
			App.Client.SendUdp(cloud.HostName, cloud.Port != -1 ? cloud.Port : (cloud.Protocol == "wss" ? 443 : 80), req.token);

			UdpConnection con = new UdpConnection();
			con.OnConnect = delegate (UdpConnectArgs e) { Node.Log("UdpConnection with " + e.Connection.Target + " is " + e.Connection.State); };
			con.OnPacket = delegate (UdpPacketArgs e) { Node.Log("UdpConnection from " + e.Connection.Target + ": " + e.Text); };
			con.ConnectAsTarget(req.source, req.address, req.port, req.token, req.token);
			Finish("OK", new { });
		}
	}
}
