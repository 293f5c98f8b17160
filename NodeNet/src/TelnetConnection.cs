/*
 * Adapts a Socket into a line-based connection that emits "input" events, with a mode that
 * switches to raw binary. Connections come either from a socket that is already accepted, through
 * the constructor, or from Connect. Close and destroy events are forwarded from the socket. While
 * ExpectedBinaryBytes is greater than zero, onData passes raw bytes on and counts down as they are
 * consumed. Otherwise it emits text lines that end in LF or CRLF.
 */
using System;

namespace NodeNet
{
	public class TelnetInputArgs : StreamDataArgs
	{
		public TelnetConnection Connection;
		public string Line;
	}

	public class TelnetConnection : EventEmitter
	{
		public Socket Socket = null;
		int expectedBinaryBytes = 0;
		int lastLog = 0;
		
		public TelnetConnection(){}
		/// <summary>
		/// emitInput false leaves the data event unhooked, so this instance emits no "input"
		/// events.
		/// </summary>
		public TelnetConnection( Socket socket, bool emitInput )
		{
			Socket = socket;
			if( emitInput ) InitInput();

			Socket.Listen( this, "close", delegate( object a ) 
			{
				Socket.Close();
				Emit( "close" );
			} );
			Socket.Listen( this, "destroy", delegate( object a )
			{
				Emit( "destroy" ); 
				Socket = null;
			} );
		}

		void InitInput()
		{
			Socket.Listen( this, "data", delegate( object da )
			{
				StreamDataArgs e = (StreamDataArgs) da;
				onData( e );
			} );
		}

		public void Connect( string host, int timeoutInMilliseconds )
		{
			// Splits at the first colon only, into host and port; text with no colon is ignored,
			// and Convert.ToInt32 throws on a port that is not a number.
			string[] tmp = host.Split( new char[] { ':' }, 2 );
			if( tmp.GetUpperBound( 0 ) == 1 )
			{
				Connect( Convert.ToInt32( tmp[1] ), tmp[0], timeoutInMilliseconds );
			}
		}



		public void Connect( int port, string host, int timeoutInMilliseconds )
		{
			Socket = new Socket();
			Socket.Connect( port, host, timeoutInMilliseconds );
			Socket.Listen( this, "connect", delegate( object a )
			{
				SocketConnectArgs e = (SocketConnectArgs) a;
				if( e.ErrNo != 0 )
				{
					// On a failed connect Socket is cleared, so IsConnected becomes false before
					// listeners see the event.
					Socket = null;
				}
				Emit( "connect", e );
			} );
			InitInput();
			Socket.Listen( this, "close", delegate( object a )
			{
				Socket.Close();
				Socket = null;
				Emit( "close" );
			} );
			Socket.Listen( this, "destroy", delegate( object a )
			{
				Assert.IsNull( Socket );
				Emit( "destroy" );
			} );
		}



		public bool IsConnected
		{
			get
			{
				// Only checks that a socket object exists; it is true straight after Connect,
				// before the connect completes.
				if( Socket == null ) return false;
				return true;
			}
		}



		public void Close()
		{
			if( Socket == null ) return;
			Socket.Close();
		}



		/// <summary>
		/// Sets the number of bytes that are supposed to be binary data
		/// </summary>
		/// <param name="num"></param>
		public void ExpectBinary( int num )
		{
			ExpectedBinaryBytes = num;
		}
		public int ExpectedBinaryBytes
		{
			get
			{
				return expectedBinaryBytes;
			}
			set
			{
				// Logs a rise as the new total, and a fall together with how many bytes arrived,
				// for example 10 to 6 logs "received 4".
				if( value > expectedBinaryBytes )
				{
					Node.Log( "expectedBinaryBytes=" + value );
					lastLog = value;
				}
				else
				{
					Node.Log( "expectedBinaryBytes=" + value + " received " + (expectedBinaryBytes-value) );
				}
				expectedBinaryBytes = value;
			}
		}



		void onData( StreamDataArgs sda )
		{
			TelnetInputArgs b = null;

			if( expectedBinaryBytes > 0 )
			{
				// oh noes.. we're supposed to get binary data until we've read up all
				b = new TelnetInputArgs();
				b.Connection = this;
				// When fewer bytes are present than expected, handlers get the same buffer, and
				// their Consume moves it directly; otherwise they get a view limited to the
				// expected count, for example the first 3 of 8 bytes.
				if( expectedBinaryBytes > sda.Buffer.Length )
				{
					b.Buffer = sda.Buffer;
				}
				else
				{
					b.Buffer = new ByteBuffer( sda.Buffer, 0, expectedBinaryBytes );
				}
				Emit( "input", b );
				ExpectedBinaryBytes -= b.Consumed;
				if( b.Buffer == sda.Buffer )
				{
					// The shared buffer has already moved, so only the counter is raised; moving
					// it again would skip bytes.
					sda.Consumed += b.Consumed;
				}
				else
				{
					sda.Consume( b.Consumed );
				}
			}
			else
			{
				int toConsume, n;
				n = sda.Buffer.FindMarker( (byte)'\n', 0 );
				toConsume = 1;
				// With no LF yet, nothing is consumed, so the partial line stays for later data.
				if( n == -1 ) return;
				int n2 = sda.Buffer.FindMarker( (byte)'\r', (byte) '\n', 0 );
				// A CRLF found before the first LF must end at it, so the CR is left out of the
				// line and both bytes are consumed: "ab\r\n" gives line "ab" and consumes 4.
				if( n2 != -1 && n2 < n )
				{
					n = n2;
					toConsume = 2;
				}
				b = new TelnetInputArgs();
				b.Connection = this;
				b.Line = sda.Buffer.GetUtf8( n );
				// At most one line is taken per call, and it is consumed before handlers run.
				sda.Consume( n + toConsume );
				Emit( "input", b );
			}
		}

		public void Pause()
		{
			// Pause, Resume, IsPaused and the writes all need Socket to be non-null.
			Socket.Pause();
		}

		public void Resume()
		{
			Socket.Resume();
		}

		public bool IsPaused
		{
			get
			{
				return Socket.IsPaused;
			}
		}

		public void WriteLine( string s )
		{
			// Lines are written with CRLF endings using the socket's default encoding.
			Socket.Write( s + "\r\n", SocketEncoding.Default );
		}

		public void Write( byte [] b )
		{
			Write( b, 0, b.Length );
		}

		public void Write( byte [] b, int length )
		{
			Write( b, 0, length );
		}

		public void Write( byte [] b, int offset, int length )
		{
			Socket.Write( b, offset, length );
		}
	}
}
