/*
 * Callback arguments carrying the status and message of a failed login.
 */
using NodeNet;

namespace PriviTro
{
	public class LoginFailedArgs : GCallbackArgs
	{
		public string Status;
		public string Message;
	}
}
