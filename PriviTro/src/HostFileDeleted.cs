/*
 * Holds one public name field and declares no other members.
 */
using NodeNet;

namespace PriviTro
{
	public class HostFileDeleted
	{
		public string name;
	}
}
