using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// The optional CI module, loaded when [server] modules names MYDRIVE.CI. It registers no
	/// commands yet.
	/// </summary>
	public class CIModule : Module
	{
		public CIModule()
		{
			ModuleName = "MyDrive.CI";
		}

		public override void RegisterCommands()
		{
		}
	}
}
