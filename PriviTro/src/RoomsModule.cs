using NodeNet;

namespace PriviTro
{
	public class RoomsModule : Module
	{
		public RoomsModule()
		{
			ModuleName = "MyDrive.Rooms";
		}

		/// <summary>
		/// Adds our MyDrive commands to the list of supported commands
		/// </summary>
		public override void RegisterCommands()
		{
			// The last argument matches the one passed for share.list.
			AddCommand("room.join", typeof(CmdRoomJoin), true);
		}
	}
}
