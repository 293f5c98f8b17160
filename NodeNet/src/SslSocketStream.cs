/*
 * Adapts an SslSocket into the Stream that a .NET SslStream wraps, so TLS runs over the
 * event-driven socket. Raw bytes from the socket arrive through OnData and are held in a shared
 * buffer. SslStream pulls them through Read or BeginRead, and its encrypted output leaves through
 * Write to Socket.BaseWrite. SetClientSocket or SetServerSocket must run first, on the event
 * thread, to start the handshake; its completion callback hops back to the event thread with
 * Node.NextTick and reports through Socket.SslConnected. After the handshake, ProcessData decrypts
 * whole records and emits the plaintext as "data" events on the socket. The data buffer is guarded
 * by dataLocker and the pending async read by arLocker, because SslStream reads from a worker
 * thread during the handshake.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.ComponentModel;


namespace NodeNet
{
	/// <summary>
	/// Holds one TLS session per socket; the fields below are shared between the event thread and
	/// the thread SslStream runs its handshake on.
	/// </summary>
	public class SslSocketStream : Stream
	{
		/// <summary>
		/// Created with this object as its inner stream, so every SslStream read and write comes
		/// back through the Stream overrides below.
		/// </summary>
		SslStream sslStream = null;
		/// <summary>
		/// Set to null after onAuthTimeout closes the socket, which later callbacks test to see
		/// that the timeout has already been reported.
		/// </summary>
		internal SslSocket Socket = null;
		/// <summary>
		/// True from SetClientSocket or SetServerSocket until the NextTick after a successful
		/// handshake; while true, OnData only buffers, and Read blocks waiting for bytes.
		/// </summary>
		bool inHandshake = false;
		/// <summary>
		/// 0 on success; ERRNO.EAUTH or 1001 on failure; passed to Socket.SslConnected.
		/// </summary>
		int errno = 0;
		/// <summary>
		/// Decrypted bytes that the data listeners left unconsumed; they are put in front of the
		/// next decrypted chunk so order is kept.
		/// </summary>
		ByteBuffer recvBuffer = null;
		/// <summary>
		/// Raw bytes not yet read by sslStream; volatile because Read polls it from a non-event
		/// thread during the handshake.
		/// </summary>
		volatile ByteBuffer data = null;
		readonly object dataLocker = new object();

		/// <summary>
		/// Raw bytes handed out by Read since ProcessData last started; ProcessData returns it so
		/// OnData can report consumption.
		/// </summary>
		int nConsumed = 0;
		bool logReads = false;
		/// <summary>
		/// Handle from Node.SetTimeout; zero means no client timer is pending, which callbacks read
		/// as "already timed out or finished".
		/// </summary>
		long authTimer = 0;

		/// <summary>
		/// Shared across instances: incremented when a handshake starts and decremented when its
		/// completion is handled.
		/// </summary>
		public static int nAuthenticating = 0;



		/// <summary>
		/// Completes any pending async read with 0 bytes, so a thread blocked in EndRead returns,
		/// then frees both buffers.
		/// </summary>
		public void Release()
		{
			if( ar != null && !ar.IsCompleted )
			{
				ar.SetComplete( 0 );
			}

			if( recvBuffer != null )
			{
				recvBuffer.Release();
				recvBuffer = null;
			}

			// Freed under dataLocker because Read and ProcessAsyncRead copy from this buffer under
			// the same lock.
			lock( dataLocker )
			if( data != null )
			{
				data.Release();
				data = null;
			}
		}


		/// <summary>
		/// The same protocol set is offered for both client and server handshakes.
		/// </summary>
		static SslProtocols GetSupportedProtocols()
		{
			return SslProtocols.Tls13 | SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls;
		}


		/// <summary>
		/// Authenticate a client socket using ssl 
		/// </summary>
		/// <param name="socket"></param>
		public void SetClientSocket( SslSocket socket )
		{
			Node.AssertIsEventThread();
			// A client handshake may only start when no earlier client timer is still pending.
			Assert.AreEqual( 0, (decimal) authTimer );

			// BeginRead, EndRead and ProcessAsyncRead lock on this object, so it must exist before
			// SslStream starts reading.
			arLocker = new object();

			socket.OrigHandle = socket.Handle;

			inHandshake = true;
			Socket = socket;
			errno = 0;
			nAuthenticating++;
			// The validation callback below decides whether the server certificate is accepted.
			sslStream = new SslStream( this, false, ValidateServerCertificateCallback, null );

			logReads = true;
			Interlocked.Increment(ref SslSocket.StuckInAuthClient);

			// If this 30-second timer fires first, onAuthTimeout zeroes authTimer and the
			// completion callback then gives up instead of reporting twice.
			authTimer = Node.SetTimeout( 30000, onAuthTimeout );
			// Uses Socket.ServerName as the target host, sends no client certificates and does not
			// check revocation.
			sslStream.BeginAuthenticateAsClient( Socket.ServerName, null, GetSupportedProtocols(), false, new AsyncCallback( onAuthenticatedAsClient ), null );
		}



		/// <summary>
		/// Runs when the client handshake takes longer than 30 seconds: it reports EAUTH, closes
		/// the socket and drops the reference.
		/// </summary>
		void onAuthTimeout()
		{
			Log( "SslSocket authentication timeout" );
			authTimer = 0;
			errno = ERRNO.EAUTH;
			Socket.SslConnected( errno );
			if( Socket != null )
			{
				Socket.Close();
				Socket = null;
			}
		}



		// Completes client authentication 
		void onAuthenticatedAsClient( IAsyncResult ar )
		{
			// Runs on whatever thread SslStream completes on, so all socket notifications are
			// deferred with Node.NextTick to reach the event thread.
			try
			{
				if( ar == null ) Node.Log( "onAuthenticatedAsClient ar=null" );
				Interlocked.Decrement( ref SslSocket.StuckInAuthClient );
				// The timer is cleared before EndAuthenticateAsClient, but authTimer keeps its
				// value so the check below can still tell whether the timeout already fired.
				Node.ClearTimeout( authTimer );
				logReads = false;
				// Rethrows any handshake failure, which sends control to one of the catch blocks
				// below.
				sslStream.EndAuthenticateAsClient( ar );

				if( authTimer == 0 )
				{
					Node.Log( "SslSocket authentication completed, but we already got timeout" );
					return;
				}
				authTimer = 0;
				// The socket stays paused until the deferred step clears inHandshake, reports
				// success, resumes, and decrypts any ciphertext buffered during the handshake.
				Socket.Pause();
				Node.NextTick( delegate()
				{
					nAuthenticating--;
					inHandshake = false;
					Socket.SslConnected( errno );
					Socket.Resume();
					if( data != null ) ProcessData();
				} );
				return;
			}
			catch( AuthenticationException e )
			{
				nAuthenticating--;
				errno = ERRNO.EAUTH;
				Log( "Authentication Exception: " + e.ToString() );
			}
			catch( AggregateException e )
			{
				// 1001 marks failures that are not authentication errors; HandleAggregateException
				// may still overwrite it with EAUTH.
				errno = 1001;
				Log( "AggregateException" );
				nAuthenticating--;
				HandleAggregateException( e );
			}
			catch( IOException e )
			{
				Log( "IOException " + e.ToString() );
				// A null Socket means onAuthTimeout has already reported and closed it.
				if( Socket == null )
				{
					Node.Log( "SslSocket authentication completed (IOException), but we already got timeout" );
					return;
				}
				errno = 1001;
				nAuthenticating--;
				if( Socket.IsOpen )
				{
					Log( "Error detected: " + e.ToString() );
				}
			}
			catch( Exception e )
			{
				errno = 1001;
				nAuthenticating--;
				if( Socket != null ) Log( "Error on socket " + Socket.Handle );
				Log( "Error detected: " + e.ToString() );
			}
			// Failure path: the error is reported on the event thread unless the timeout already
			// reported it, in which case authTimer is zero.
			Node.NextTick( delegate
				{
					if( authTimer == 0 ) return;
					Socket.SslConnected( errno );
				} );
		}



		/// <summary>
		/// Authenticate a Server socket using ssl
		/// </summary>
		/// <param name="socket"></param>
		public void SetServerSocket( SslSocket socket )
		{
			// Unlike the client path, the server handshake sets no timeout.
			Node.AssertIsEventThread();
			arLocker = new object();

			socket.OrigHandle = socket.Handle;

			inHandshake = true;
			Socket = socket;
			errno = 0;
			nAuthenticating++;
			sslStream = new SslStream( this, false );
			Interlocked.Increment(ref SslSocket.StuckInAuthServer);
			// Presents Socket.Certificate.Certificate and does not ask the client for a
			// certificate.
			sslStream.BeginAuthenticateAsServer( Socket.Certificate.Certificate, false, GetSupportedProtocols(), false, new AsyncCallback( onAuthenticatedAsServer ), null );
		}



		// Completes server authentication 
		void onAuthenticatedAsServer( IAsyncResult ar )
		{
			try
			{
				Interlocked.Decrement(ref SslSocket.StuckInAuthServer);

				sslStream.EndAuthenticateAsServer( ar );
				Socket.Pause();
				Node.NextTick( delegate()
				{
					nAuthenticating--;
					inHandshake = false;
					Socket.SslConnected( errno );
					Socket.Resume();
					if( data != null ) ProcessData();
				} );
				return;
			}
			catch( AuthenticationException e )
			{
				nAuthenticating--;
				errno = ERRNO.EAUTH;
				Log( "Authentication Exception: " + e.ToString() );
			}
			catch( AggregateException e )
			{
				nAuthenticating--;
				errno = ERRNO.EAUTH;
				HandleAggregateException( e );
			}
			catch( IOException e )
			{
				nAuthenticating--;
				errno = ERRNO.EAUTH;
				if( Socket.IsOpen )
				{
					Log( "Error detected: " + e.ToString() );
				}
			}
			catch( Exception e )
			{
				nAuthenticating--;
				errno = ERRNO.EAUTH;
				Log( "Error detected: " + e.ToString() );
			}
			// Every failure path reports on the event thread; there is no timeout check here.
			Node.NextTick( delegate
				{
					Socket.SslConnected( errno );
				} );
		}



		/// <summary>
		/// Inner IOExceptions are swallowed and logged only while the socket is still open;
		/// AuthenticationException sets EAUTH. Any other inner type makes Handle throw a new
		/// AggregateException carrying it.
		/// </summary>
		void HandleAggregateException( AggregateException ex )
		{
			ex.Handle( x => 
				{
					if( x is IOException )
					{
						if( !Socket.IsOpen )
						{
							return true;
						}
						else
						{
							Log( "Error detected: " + x.ToString() );
							return true;
						}
					}
					else if( x is System.Security.Authentication.AuthenticationException )
					{
						errno = ERRNO.EAUTH;
						Log( "HandleAggregateException setting errno=ERRNO.EAUTH due to AuthenticationException" );
						return true;
					}
					else return false;

				} );
		}



		// The following method is invoked by the RemoteCertificateValidationDelegate.
		public static SslSocketStream_ValidateServerCertificateCallback ValidateServerCertificate;

		/// <summary>
		/// If the static ValidateServerCertificate hook is set, the hook decides. Otherwise the
		/// certificate is stored on the socket and accepted when there are no policy errors or when
		/// IgnoreCertErrors is set. Example: only chain errors with IgnoreCertErrors true returns
		/// true at the first check.
		/// </summary>
		bool ValidateServerCertificateCallback(
			 object sender,
			 X509Certificate certificate,
			 X509Chain chain,
			 SslPolicyErrors sslPolicyErrors )
		{
			if( ValidateServerCertificate != null )
			{
				ValidateServerCertificateArgs e = new ValidateServerCertificateArgs();
				e.Socket = this;
				e.Certificate = certificate;
				e.Chain = chain;
				e.PolicyErrors = sslPolicyErrors;
				ValidateServerCertificate( e );
				// The hook approves a certificate by resetting PolicyErrors to None before
				// returning.
				if( e.PolicyErrors == SslPolicyErrors.None ) return true;
				else return false;
			}
			else
			{
				// Store the possibly empty certificate.. If it's empty then you might have a problem
				Socket.Certificate = new SocketCertificate();
				Socket.Certificate.Certificate = certificate;

				// Only the chain-errors flag is tested here, so with IgnoreCertErrors set the
				// certificate is accepted even if other flags are also present.
				if( (sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.RemoteCertificateChainErrors )
				{
					Log( "ignoring RemoteCertificateChainErrors=" + Socket.IgnoreCertErrors );
					if( Socket.IgnoreCertErrors ) return true;
				}
				if( sslPolicyErrors == SslPolicyErrors.None ) return true;
				else
				{
					// some debug info
					try
					{
						// The logging is wrapped in try because chain may be null; an exception
						// there is only logged, and the accept or reject decision is still made
						// below.
						Log( "SslPolicyErrors=" + sslPolicyErrors );
						
						Log( "  debuging chain" );
						if( chain == null ) Log( "    chain = null" );
						else Log( "    chain != null" );
						Log( chain.ToString() );
						if( chain.ChainStatus == null ) Log( "    chain.ChainStatus = null" );
						else Log( "    chain.ChainStatus != null" );
						Log( "  chain.ChainStatus.Length=" + chain.ChainStatus.Length );
						for( int i = 0; i < chain.ChainStatus.Length; i++ )
						{
							Log( "  chain.ChainStatus[" + i + "].Status=" + chain.ChainStatus[i].Status + " " + chain.ChainStatus[i].StatusInformation );
							// ChainElements is indexed with the ChainStatus index i.
							Log( "                             :" + chain.ChainElements[i].Certificate.ToString( true ) );
						}
						int n = 0;
						foreach( var element in chain.ChainElements )
						{
							Log( "Chain element " + n );
							n++;
							var certificate2 = element.Certificate;
							Log( "  subject=" + certificate2.Subject );
							Log( "  issuer=" + certificate2.Issuer );
							Log( "  expires=" + certificate2.GetExpirationDateString() );
						}
					}
					catch( Exception e )
					{
						Log( e.ToString() );
					}

					if( Socket.IgnoreCertErrors ) return true;
					return false;
				}
			}
		}

		#region Stream implementation
		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { Log( "Length" ); throw new NotSupportedException(); } }
		public override long Position { get { Log( "Position" ); throw new NotSupportedException(); } set { Log( "setPosition " + value ); throw new NotSupportedException(); } }
		/// <summary>
		/// Has no work to do because Write hands bytes straight to Socket.BaseWrite.
		/// </summary>
		public override void Flush()
		{
			// Not supported by socket yet
		}

		public override long Seek( long offset, SeekOrigin origin )
		{
			Log( "Seek" );
			throw new NotSupportedException();
		}

		public override void SetLength( long length )
		{
			Log( "SetLength" );
			throw new NotSupportedException();
		}
		#endregion



		/// <summary>
		/// Called on the event thread for each raw chunk. With no socket, the chunk is discarded.
		/// During the handshake, or while earlier bytes are still buffered, the chunk is copied
		/// into data. Otherwise the incoming buffer is used directly without copying.
		/// </summary>
		public void OnData( StreamDataArgs e )
		{
			Node.AssertIsEventThread();

			if( Socket == null )
			{
				e.ConsumeAll();
			}
			else
			{
				try
				{
					if( inHandshake || data != null )
					{
						if( !Socket.IsOpen )
						{
							e.Consume( e.Buffer.Length );
							return;
						}
						else
						{
							lock( dataLocker )
							{
								if( data == null )
								{
									// Capacity is at least 10000 bytes or the chunk size,
									// whichever is larger.
									data = ByteBuffer.FromNodeByteArray( Math.Max( e.Buffer.Length, 10000 ) );
									data.LittleEndian = false;
								}
								data.Add( e.Buffer );
								e.Consume( e.Buffer.Length );
							}

							// May satisfy a BeginRead that SslStream is waiting on during the
							// handshake.
							ProcessAsyncRead();

							if( !inHandshake )
							{
								ProcessData();
							}
						}
						// An empty buffer is dropped so the next chunk can take the direct path
						// below.
						lock( dataLocker )
						if( data != null )
						{
							if( data.Length == 0 || !Socket.IsOpen )
							{
								data.Release();
								data = null;
							}
						}
					}
					else
					{
						// Borrows the event's buffer; only the n bytes ProcessData returns are
						// reported as consumed, and data is unlinked afterwards.
						data = e.Buffer;
						data.LittleEndian = false;
						int n = ProcessData();
						e.Consumed += n;
						data = null;
					}
				}
				catch( Exception ex )
				{
					Log( "Error in SslSocketStream.OnData" );
					Log( "inHandshake=" + inHandshake );
					if( data == null ) Log( "data == null" ); else Log( "data != null Length=" + data.Length ); 
					if( Socket == null ) Log( "Socket == null" ); else Log( "Socket != null" );
					if( e.Buffer == null ) Log( "e.Buffer == null" ); else Log( "e.Buffer.Length = " + e.Buffer.Length );
					Log( ex.ToString() );
					// The state is logged and the exception rethrown to the socket's caller.
					throw;
				}
			}
		}


		/// <summary>
		/// Completes async reads from the queue
		/// </summary>
		void ProcessAsyncRead()
		{
			// Completes a pending read only when at least ar.Count bytes are buffered, and copies
			// exactly Count bytes. Example: Count 5 with 3 buffered waits; after 300 more arrive,
			// 5 are copied and 298 remain.
			if( data == null ) return;
			if( ar == null ) return;
			lock( arLocker )
			{
				// Checked again under the lock because EndRead clears ar from another thread.
				if( ar == null ) return;
				if( ar.IsCompleted ) return;
			}

			lock( dataLocker )
			if( data.Length >= ar.Count )
			{
				Array.Copy( data.Data, data.Offset, ar.Buffer, ar.Offset, ar.Count );
				data.Move( ar.Count );
				if( data.Length == 0 )
				{
					data.Release();
					data = null;
				}
				ar.SetComplete( ar.Count );
			}
		}


		/// <summary>
		/// This routine is called by Socket.OnData to handle the raw buffer and let sslStream have first shot at it
		/// </summary>
		int ProcessData()
		{
			// Loops over whole TLS records in data, letting SslStream decrypt each and emitting
			// the plaintext; it returns the raw bytes consumed.
			int n;

			if( !Socket.IsOpen )
			{
				n = data.Length;
				data.Move( n );
				return n;
			}

			Node.AssertIsEventThread();
			nConsumed = 0;
			for(;;)
			{
				// A TLS record header is 5 bytes: content type, major and minor version, and a
				// 2-byte length.
				if( data.Length < 5 )
				{
					return nConsumed;
				}

				int major = data.GetByte( 1 );
				// With LittleEndian off, header bytes 17 03 03 01 00 give length 256, so the
				// record is complete only once 261 bytes are buffered.
				int packet_length = data.GetUInt16( 3 );
				if( major > 3 )
				{
					Assert.Fail( "ssl version is wrong" );
				}

				if( data.Length < packet_length + 5 )
				{
					// A partial record asks the socket for more input unless the socket is paused.
					if( !Socket.IsPaused ) 
						Socket.WaitForMoreData();
					return nConsumed;
				}

				// First let the sslStream take a shot at reading... in case it's a protocol message
				ByteBuffer tmp = new ByteBuffer( data.Length );
				int n1 = 0;
				try
				{
					n1 = sslStream.Read( tmp.Data, 0, data.Length );
				}
				catch( AggregateException ex )
				{
					errno = 0;
					HandleAggregateException( ex );
					if( errno == ERRNO.EAUTH )
					{
						// Adding arround here in case of huge packets so we aren't left in a never-ending loop with ssl
						data.Move( data.Length );
						n1 = 0;
					}
				}
				catch( Exception ex )
				{
					if( ex.InnerException != null )
					{
						var win32 = ex.InnerException as Win32Exception;
						if( win32 != null )
						{
							if( win32.HResult == -2147467259 )	// {"The received certificate has expired"}
							{
								Log( "The received certificate has expired" );
								// Buffered raw bytes are dropped, the socket is told EAUTH, and
								// decryption stops.
								data = null;
								errno = ERRNO.EAUTH;
								Socket.SslConnected( errno );
								return nConsumed;
							}
						}
					}
					// Any other error propagates to OnData, which logs and rethrows it.
					throw;
				}


				// no consumption... want more data
				if( n1 == 0 ) 
				{
					return nConsumed;
				}
				
				//
				// The sslStream consumed some bytes... 
				//
				tmp.Length = n1;

				StreamDataArgs sda = null;

				// combine any unconsumed bytes into this last buffer and let the consumer of the socket handle it
				bool alreadyCombinedRecvBuffer = false;
				// Leftover plaintext goes in front of the new bytes: recvBuffer takes tmp and
				// becomes tmp, so listeners see older bytes first.
				if( recvBuffer != null )
				{
					if( recvBuffer.Length > 0 )
					{
						recvBuffer.Add( tmp );
						tmp = recvBuffer;
						alreadyCombinedRecvBuffer = true;
					}
					else
					{
						recvBuffer.Release();
						recvBuffer = null;
					}
				}

				// if socket is paused we assume that the person sending the data wants us to chill so data goes to the bit bucket

				if(Socket.PauseReceiveCount > 0 ) 
				{
					// When receiving is paused with autoResume set, the flag is cleared and one
					// pause level is removed from nRecvPaused.
					if(Socket.autoResume)
					{
						Socket.autoResume = false;
						Socket.nRecvPaused--;
					}
				}

				// The loop ends only when tmp is empty or the socket's receive pause count becomes
				// nonzero.
				while( Socket.PauseReceiveCount == 0 && tmp.Length > 0 ) 
				{
					if( sda == null ) sda = new StreamDataArgs();
					sda.Buffer = tmp;
					sda.Consumed = 0;
					Socket.Emit( "data", sda );
					if( sda.Consumed == 0 && Socket.PauseReceiveCount == 0 ) 
					{
						// acknowledge that we succeeded to receive data and want new, also acknowledge that we haven't
						// consumed any data in case it has been copied onto the heap so we want to get rid of this object
						Socket.WaitForMoreData();
					}
				}

				// Bytes left while paused are kept in recvBuffer for the next record.
				if( tmp.Length > 0 )	// Tail data, this can happen when the next sslStream packet needed to be fetched.. and we couldn't handle tail.. so we must save it
				{
					// If tmp already is recvBuffer, the bytes are already stored there.
					if( !alreadyCombinedRecvBuffer )
					{
						if( recvBuffer == null )
						{
							recvBuffer = ByteBuffer.FromNodeByteArray( tmp.Length );
						}
						recvBuffer.Add( tmp );
					}
				}
			}
		}


		int DataLength()
		{
			// Reads the volatile field once, so the null check and Length refer to the same
			// buffer; returns -1 when there is none.
			ByteBuffer d = data;
			if( d == null ) return -1;
			return d.Length;
		}


		/// <summary>
		/// Must support async because the ssl layer may need to do background sockety things while holding the main
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		/// <param name="callback"></param>
		/// <param name="state"></param>
		/// <returns></returns>
		public override IAsyncResult BeginRead( byte[] buffer, int offset, int count, AsyncCallback callback, Object state )
		{
			// Only one read may be outstanding. It is stored in ar and tried on the next tick, and
			// again each time OnData adds bytes.
			Assert.IsNull( ar );
			var _ar = new SslReadAsyncResult( buffer, offset, count, callback, state );
			ar = _ar;
			Node.NextTick( ProcessAsyncRead );
			return _ar;
		}

		SslReadAsyncResult ar = null;
		object arLocker;



		/// <summary>
		/// Must support async because the ssl layer may need to do background sockety things while holding the main
		/// </summary>
		/// <param name="asyncResult"></param>
		/// <returns></returns>
		public override int EndRead( IAsyncResult asyncResult )
		{
			SslReadAsyncResult _ar = asyncResult as SslReadAsyncResult;
			if( _ar == null )
			{
				throw new ArgumentException( "AsyncResult was not obtained via BeginRead", "asyncResult" );
			}

			// The result must be the read started by BeginRead.
			Assert.AreEqual( ar, _ar );
			if( !_ar.IsCompleted )
			{
				// Blocking is only allowed off the event thread, because completion comes from the
				// event thread; the wait is capped at 60 seconds before an IOException.
				Node.AssertIsNotEventThread();
				if( !_ar.AsyncWaitHandle.WaitOne( 60000, false ) )
				{
					throw new IOException( "Failed to complete read operation" );
				}
			}

			lock( arLocker )
			{
				// Cleared under arLocker so ProcessAsyncRead cannot try to complete a read that
				// has already finished.
				ar = null;
			}
			return _ar.BytesRead;
		}



		/// <summary>
		/// Counts Read calls currently waiting in the handshake loop.
		/// </summary>
		static int nSleeping = 0;

		/// <summary>
		/// Only supports synced reads until a new data flow has been setup with start
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		public override int Read( byte[] buffer, int offset, int count )
		{
			// During the handshake, SslStream calls this on a worker thread, which sleeps in 1 ms
			// steps until OnData buffers bytes or the socket closes. Afterwards it returns
			// whatever is buffered, possibly fewer than count, or 0 when there is none.
			if( !Socket.IsOpen ) return 0;
			if( inHandshake )
			{
				bool first = false;
				nSleeping++;
				Node.AssertIsNotEventThread();
				Interlocked.Increment(ref SslSocket.StuckInRead);
				int inc = 0;
				while( DataLength() <= 0 )
				{
					if( Socket == null || !Socket.IsOpen ) break;
					if( !first || inc != DataLength() )
					{
						inc = DataLength();
						first = true;
					}
					Thread.Sleep( 1 );
				}
				Interlocked.Decrement(ref SslSocket.StuckInRead);
				nSleeping--;
			}

			lock( dataLocker )
			{
				if( data == null ) return 0;

				int n = count;
				if( data.Length < n ) n = data.Length;
				Array.Copy( data.Data, data.Offset, buffer, offset, n );
				data.Move( n );
				// This total is what ProcessData reports back to OnData as consumed.
				nConsumed += n;

				return n;
			}
		}



		/// <summary>
		/// Carries SslStream's output, both handshake messages and encrypted records, straight to
		/// the socket.
		/// </summary>
		public override void Write( byte[] buffer, int offset, int count )
		{
			try
			{
				Socket.BaseWrite( buffer, offset, count );
			}
			catch( Exception e )
			{
				Log( "Error in Write: " + e.ToString() );
				throw;
			}
		}



		/// <summary>
		/// This method writes unencrypted data, which is used for protocol data sent by the ssl stream
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		public void WriteUnencrypted( byte[] buffer, int offset, int count )
		{
			// Takes plaintext from the caller and passes it through sslStream.Write, which
			// encrypts it and sends the result through Write above.
			try
			{
				// Counts callers currently inside sslStream.Write.
				Interlocked.Increment(ref SslSocket.StuckInWrite);
				sslStream.Write( buffer, offset, count );
				Interlocked.Decrement(ref SslSocket.StuckInWrite);
			}
			catch( Exception e )
			{
				Log( "Error in WriteUnencrypted: " + e.ToString() );
				throw;
			}
		}



		/// <summary>
		/// Prefixes the socket handle whenever a socket is attached.
		/// </summary>
		internal void Log( string t )
		{
			if( Socket == null ) Node.Log( t );
			else Node.Log( "SslSocket Handle=" + Socket.Handle + ": " + t );
		}
	}
}
