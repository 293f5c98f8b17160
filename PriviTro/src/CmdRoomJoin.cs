/*
 * Handles the room.join command. It reads the room name from a JSON object or from the raw
 * parameter text, then passes the request to Rooms.OnJoin on this command's channel. Any exception
 * is logged and answered with errError.
 */
using System;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// Note that 'name' must be a fully-qualified path (cloud or device) - not a relative name.
	/// </summary>
	public class CmdRoomJoin : MyDriveCmd
	{
		Room Room;

		protected override void x_Run()
		{
			RoomName.Test();
			try
			{
				_run();
			}
			catch (Exception x)
			{
				Error("errError", "An error occurred.");
				Node.Error("CRASH", x.ToString());
			}
		}

		protected override void x_Help()
		{
			Write("Connects to a room on this device.\n");
			Write("\n");
			Write("Request:\n");
			Write("  room.join {\n");
			Write("    'room':'...'\n");
			Write("    }\n");
			Write("  room.join {room}    - shorter form\n");
			Write("\n");
			Write("Response:\n");
			Write("  OK {}               - room joined\n");
			Write("  errInvalid          - room name is not valid\n");
			Write("\n");
		}

		private void _run()
		{
			base.IsLongRunning = true;

			if (string.IsNullOrEmpty(Parameters))
			{
				DenyInvalid();
				return;
			}

			RoomJoinRequest r;
			// A leading brace selects JSON parsing, and anything else is taken as the room name
			// itself.
			if (Parameters[0] == '{')
			{
				r = Json.TryParse<RoomJoinRequest>(Parameters);
			}
			else
			{
				r = new RoomJoinRequest();
				r.Room = Parameters;

				// A shortcut syntax is to put quotes around the whole path
				if ((r.Room.StartsWith("'") && r.Room.EndsWith("'")) ||
					(r.Room.StartsWith("\"") && r.Room.EndsWith("\"")))
				{
					// Example: the text 'home/chat' (eleven characters with its quotes) becomes
					// home/chat once the first and last characters are dropped.
					r.Room = r.Room.Substring(1, r.Room.Length - 2);
				}
			}

			// A failed JSON parse shows up here as null. An empty name is rejected the same way,
			// with DenyInvalid.
			if (r == null)
			{
				DenyInvalid();
				return;
			}

			if (string.IsNullOrEmpty(r.Room))
			{
				DenyInvalid();
				return;
			}

			Rooms.OnJoin(Channel, r);
		}
	}
}
