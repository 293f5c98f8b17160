/*
 * Wraps the plain socket so that traffic passes through an SSL stream object. A listening instance
 * accepts native connections in Event and builds a server-mode SslSocket for each one. That child
 * keeps a link to its listener and has an idle timeout until SslConnected reports the handshake
 * result. A client instance holds back its connect event until the stream has been created in
 * client mode and SslConnected is called. Outgoing bytes collect in sslWriteBuffer and are handed
 * to the stream as unencrypted data on Flush. BaseWrite gives direct access to the inherited raw
 * write path.
 */
using System;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace NodeNet
{
	public class SslSocket : Socket
	{
		public string ServerName;
		public bool IgnoreCertErrors;
		public SocketCertificate Certificate;
		/// <summary>
		/// Created per connection, in server mode on accept or in client mode after a successful
		/// TCP connect; while null, reads are discarded and writes are dropped.
		/// </summary>
		SslSocketStream stream = null;
		/// <summary>
		/// Set only on accepted connections and cleared once SslConnected has run, so it also tells
		/// SslConnected whether it is on the server or the client side.
		/// </summary>
		SslSocket listeningSocket = null;
		internal long OrigHandle = 0;
		/// <summary>
		/// Makes sure the connect event is raised exactly once, whether by EmitConnect,
		/// SslConnected or EmitClose.
		/// </summary>
		bool emittedConnect = false;

		/// <summary>
		/// Idle limit given to each accepted socket during the handshake; SslConnected compares
		/// against it to see whether anyone changed the limit since the accept.
		/// </summary>
		public static int MaximumConnectionTimeAllowed = 30002;

		public static int StuckInRead = 0;
		public static int StuckInWrite = 0;
		public static int StuckInAuthServer = 0;
		public static int StuckInAuthClient = 0;

		public static int ServerSockets = 0;
		public static int ClientSockets = 0;
		public static int FailedAuth = 0;



		public SslSocket()
		{
		}



		protected override void ReleaseNative()
		{
			// The stream is released and disposed before the native handle goes, and nulled so a
			// second call does nothing.
			if( stream != null )
			{
				stream.Release();
				stream.Dispose();
				stream = null;
			}

			base.ReleaseNative();
		}


		/// <summary>
		/// Accepts an ssl connection and requires a certificate to be passed in
		/// We must override Event, because we need to spawn a new SslSocket instead of a regular Socket when we accept connections
		/// </summary>
		/// <param name="p"></param>
		public override void Event( PollArgs p )
		{
			if( IsListening )
			{
				Node.AssertIsEventThread();

				// The child copies the listener's name and certificate, so both must be set on the
				// listener before connections arrive.
				SslSocket clientSocket = new SslSocket();
				clientSocket.listeningSocket = this;
				clientSocket.ServerName = ServerName;
				Assert.IsNotNull( ServerName, "SslSocket.ServerName cannot be null" );
				clientSocket.Certificate = Certificate;
				clientSocket.NativeSocket = p.NewWinSocket;
				clientSocket.NativeSocket.Socket = clientSocket;
				clientSocket.Handle = p.NewHandle;
				clientSocket.status = SocketStatus.Connected;
				clientSocket.canRead = true;
				clientSocket.canWrite = true;
				clientSocket.stream = new SslSocketStream();
				clientSocket.IdleTimeAllowed = SslSocket.MaximumConnectionTimeAllowed;
				// The listener subscribes to the child's idle event, so a handshake that stalls
				// past the limit gets closed by onIdle.
				clientSocket.Listen( this, "idle", onIdle );
				clientSocket.stream.SetServerSocket( clientSocket );

				Socket.OpenSockets++;
				Node.Log( "New ssl connection on port " + Port + ", Handle=" + clientSocket.Handle + ", OpenSockets=" + Socket.OpenSockets );
				Node.Sockets.AddSocket( clientSocket );
			}
			else base.Event( p );
		}



		void onIdle( object _e )
		{
			var e = (SocketIdleArgs) _e;
			SslSocket s = (SslSocket) e.Socket;
			Node.Log( "Closing idle SslSocket " + e.Socket.Handle );
			e.Socket.Close();
		}


		protected override void OnData( StreamDataArgs e )
		{
			if( stream == null )
			{
				// With no SSL stream there is nothing to decrypt into, so all incoming bytes are
				// thrown away.
				e.Consume( e.Buffer.Length );
			}
			else stream.OnData( e );
		}



		protected override void EmitConnect( SocketConnectArgs e )
		{
			if( e.ErrNo == 0 )
			{
				// A successful outbound connect only creates the client stream and returns, so
				// users get their connect event from SslConnected after the handshake and not
				// here.
				if( !IsListening )
				{
					stream = new SslSocketStream();
					stream.SetClientSocket( this );
					return;
				}
			}
			emittedConnect = true;
			base.EmitConnect( e );
		}



		protected override void EmitClose()
		{
			// If the socket closes before any connect event, a synthetic ECONNABORTED connect is
			// raised first, so waiters always see one result.
			if( !emittedConnect )
			{
				emittedConnect = true;
				var a = new SocketConnectArgs();
				a.ErrNo = ERRNO.ECONNABORTED;
				a.Socket = this;
				base.EmitConnect( a );
			}
			base.EmitClose();
		}



		public override void Flush()
		{
			// Hands everything buffered since the last flush to the stream as one block, then lets
			// the base class flush.
			if( sslWriteBuffer != null )
			{
				stream.WriteUnencrypted( sslWriteBuffer.GetData(), sslWriteBuffer.ReadPos, sslWriteBuffer.Available );
				sslWriteBuffer = null;
			}
			base.Flush();
		}



		internal void SslConnected( int errno )
		{
			Node.AssertIsEventThread();
			if( listeningSocket != null )
			{
				RemoveListener( listeningSocket, "idle" );
				// A limit still equal to the handshake value is cleared to 0, while a limit set by
				// user code is kept.
				if( IdleTimeAllowed == SslSocket.MaximumConnectionTimeAllowed ) IdleTimeAllowed = 0;
			}

			SocketConnectArgs e = new SocketConnectArgs();
			e.ErrNo = errno;
			e.Socket = this;

			if( listeningSocket != null )
			{
				// A failed server-side handshake is closed and released without notifying the
				// listener.
				if( errno != 0 )
				{
					Close();
					ReleaseNative();
					listeningSocket = null;
				}
				else
				{
					// On success the connect event is raised on the listener and not on the child,
					// which is how server code learns of new secure connections.
					listeningSocket.EmitConnect( e );
					listeningSocket = null;
				}
			}
			else
			{
				emittedConnect = true;
				base.EmitConnect( e );
			}
		}



		public override int Write( NodeMemoryStream b )
		{
			// This dispatches to the byte-array override below, so n is always 0; the caller's
			// stream is released here.
			int n = Write( b.GetData(), b.ReadPos, b.Available );
			b.Release();
			return n;
		}



		NodeMemoryStream sslWriteBuffer = null;
		public override int Write( byte[] b, int offset, int length )
		{
			Node.AssertIsEventThread();
			// Returns 0 and buffers nothing while the stream does not yet exist, which for a
			// client is until the TCP connect succeeds.
			if( length == 0 ) return 0;
			if( stream == null ) return 0;

			if( sslWriteBuffer == null )
			{
				sslWriteBuffer = new NodeMemoryStream( length );
			}
			else
			{
				// Further writes before a Flush go into the same buffer, so several small writes
				// reach the stream together.
				sslWriteBuffer.Allocate( length );
			}
			sslWriteBuffer.Write( b, offset, length );
			return 0;
		}



		internal int BaseWrite( byte[] b, int offset, int length )
		{
			return base.Write( b, offset, length );
		}
	}
}
