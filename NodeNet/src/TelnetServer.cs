/*
 * Telnet server that wraps each accepted socket in a TelnetConnection and emits it as "connect".
 */
namespace NodeNet
{
	public class TelnetServer : SocketServer
	{
		/// <summary>
		/// Passed to each new connection to decide whether it parses and emits input.
		/// </summary>
		public bool EmitInput;
		public TelnetServer()
		{
			AddSupportedEvents( "connect" );
			EmitInput = true;
		}
		protected override void OnConnect( SocketConnectArgs a )
		{
			TelnetConnection c = new TelnetConnection( a.Socket, EmitInput );
			TelnetConnectArgs e = new TelnetConnectArgs();
			e.Connection = c;
			Emit( "connect", e );
		}
	}
}
