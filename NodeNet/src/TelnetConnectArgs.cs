/*
 * Event payload that hands a new TelnetConnection to listeners.
 */
namespace NodeNet
{
	public class TelnetConnectArgs : GCallbackArgs
	{
		public TelnetConnection Connection;
	}
}
