using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// Remote desktop and calls, over native.dll (CallModuleNative). It registers no commands yet,
	/// and loading it does not touch native.dll.
	/// </summary>
	public class CallModule : Module
	{
		public CallModule()
		{
			ModuleName = "MyDrive.Call";
		}

		public override void RegisterCommands()
		{
		}
	}
}
