/*
 * Declares two delegate types, each taking one command object as its only argument.
 */
using NodeNet;

namespace PriviTro
{
	public delegate void ApiDriveCommandCompleted (ApiDriveCommand cmd);
	public delegate void CmdCompleted (Cmd cmd);
}
