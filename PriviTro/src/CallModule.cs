using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// Remote desktop and calls, over native.dll (CallModuleNative), and the UdpConnections that
	/// other devices open to this one (udp.incoming). Loading it does not touch native.dll.
	/// </summary>
	public class CallModule : Module
	{
		public CallModule()
		{
			ModuleName = "MyDrive.Call";
		}

		public override void RegisterCommands()
		{
			AddCommand("udp.incoming", typeof(CmdUdpIncoming));
		}
	}
}
