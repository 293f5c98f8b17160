/*
 * Registers a module named MyDrive.Options that adds no commands.
 */
using NodeNet;

namespace PriviTro
{
	public class OptionsModule : Module
	{
		public OptionsModule()
		{
			ModuleName = "MyDrive.Options";
		}

		public override void RegisterCommands()
		{
		}
	}
}
