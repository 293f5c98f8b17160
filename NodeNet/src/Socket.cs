using System;
using System.Diagnostics;

// A TCP Socket. You can read or write data with this socket, you can also
// listen for new connections by calling socket.Listen()

using Newtonsoft.Json;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Runtime.ConstrainedExecution;
using static System.Net.Mime.MediaTypeNames;

namespace NodeNet
{
	/// <summary>
	/// A TCP socket driven by the event loop: the sleeper polls the native socket and hands each
	/// result to Event, reads are passed to "data" handlers, and writes collect in a buffer that is
	/// flushed when the loop sleeps.
	/// </summary>
	public class Socket : EventEmitter
	{
		/// <summary>
		/// Counts sockets that are listening or connected; raised on listen, accept and successful
		/// connect, lowered in CleanUp and on a failed connect.
		/// </summary>
		public static int OpenSockets = 0;

		public long Handle;  /// a socket id. This number can be used to identify this Socket in the future
		protected SocketStatus status;
		protected bool canRead = false;
		protected bool canWrite = false;
		public int BytesRead = 0;						/// How many bytes have we read on this socket?
		public int BytesWritten = 0;						/// How many bytes have we written on this socket?
		public SocketEncoding Encoding = SocketEncoding.Ascii;				/// Default encoding used when strings are written to the socket
		bool hasRaisedEndEvent = false;// For emitting the 'close' event only once
		bool isListening;				// is this a listening socket
		public string StackTrace;		/// For debug purposes we can keep track of where it was created

		public bool AllowHalfOpen = false;	/// If true the socket is not closed when the other side closes its end

		ByteBuffer recvBuffer;
		internal int nRecvPaused = 0; // Are we allowed to read more data?
		internal bool autoResume = false;

		/// Idle 

		long lastActivity; // use = -1 if we emitted the 'idle' event
		long lastReceive;
		long lastSend;
		int idleTimeAllowed;
		public bool ResetIdleOnWrite = false;

		public bool IsDrained = false; /// true if the send buffer has been drained
		public int Port;
		public long ObjectID;

		internal int nAutoFlush = 0;		/// Is the flushing of the Write Buffer enabled?
		NodeMemoryStream writeBuffer;	/// When you write data on this socket, it will go first in the write buffer, then when the socket sleeps, the data will be written on the native socket

		bool wantClose; // to close the socket on next sleep
		internal WinSocket NativeSocket = null;
		long timerID = 0;
		bool keepAlive = false;


		public System.Net.IPEndPoint LocalEndPoint
		{
			get
			{
				if(NativeSocket == null)
					return null;
				if(NativeSocket.tcpListener == null)
					return null;
				return (System.Net.IPEndPoint)NativeSocket.tcpListener.LocalEndpoint;
			}
		}

		public System.Net.IPEndPoint RemoteEndPoint
		{
			get
			{
				if(NativeSocket == null)
					return null;
				return (System.Net.IPEndPoint)NativeSocket.tcp.Client.RemoteEndPoint;
			}
		}
		/// <summary>
		/// --------------------------------------- EVENT SIGNALS -----------------------------------------
		/// </summary>
		public Socket()
		{
			ObjectID = Node.GetObjectID();

			lastReceive = 0;
			lastSend = 0;
			lastActivity = 0;

			AllowHalfOpen = false;

			Encoding = SocketEncoding.Ascii;

			isListening = false;

			if(Node.IsDebug)
				StackTrace = Environment.StackTrace;

			// The receive buffer collects incoming bytes until the data handlers consume them.
			recvBuffer = new ByteBuffer(10 * 1000);

			IsDrained = true;

			AddSupportedEvents("connect");
			AddSupportedEvents("error");
			AddSupportedEvents("drain");
			AddSupportedEvents("data");
			AddSupportedEvents("close");
			AddSupportedEvents("closing");
			AddSupportedEvents("destroy");
			AddSupportedEvents("idle");
		}

		void EmitClosing()
		{
			SocketCloseArgs args = new SocketCloseArgs();
			args.Socket = this;
			Emit("closing", args);
		}


		public SocketStatus Status
		{
			get
			{
				return status;
			}
		}


		/// <summary>
		/// True if this socket listens for new connections
		/// </summary>
		public bool IsListening
		{
			get
			{
				return isListening;
			}
		}

		public bool CanWrite { get { return canWrite; } }


		public int IdleTimeAllowed // =0 if no idle timeout
		{
			get
			{
				return idleTimeAllowed;
			}
			set
			{
				idleTimeAllowed = value;
				// The pending idle timer is always replaced, so at most one is active per socket.
				if(timerID != 0)
					Node.ClearTimeout(timerID);
				timerID = 0;

				if(idleTimeAllowed != 0)
					timerID = Node.SetTimeout(idleTimeAllowed + 1000, new GCallbackNoArgs(OnTimeout));
			}
		}
		public int IdleTimeMs// Since we read or wrote to this socket
		{
			get
			{
				long now = Node.TickCount;
				// Idle time is measured from the later of the last send and the last receive.
				if(lastSend > lastReceive)
					now -= lastSend;
				else
					now -= lastReceive;
				return Node.TicksToMs(now);
			}
		}
		public int TimeSinceLastReceiveMs { get { return Node.TicksToMs(Node.TickCount - lastReceive); } }
		public int TimeSinceLastSendMs { get { return Node.TicksToMs(Node.TickCount - lastSend); } }

		void Log(string t)
		{
			Node.Log("socket.handle=" + Handle.ToString() + " " + t);
		}
		/// <summary>
		/// Idle timer callback: emits 'idle' once the socket has had no activity for longer than
		/// IdleTimeAllowed, then re-arms itself while the socket stays connected.
		/// </summary>
		void OnTimeout()
		{
			Log("OnTimeout status=" + status.ToString());
			timerID = 0;

			// The timer is not re-armed here, so once the socket leaves Connected the idle checks
			// stop.
			if(status != SocketStatus.Connected)
				return;

			if(lastActivity == -1)
			{
				EmitIdle(); // still idle since the last 'idle' event
				// A handler may already have set IdleTimeAllowed, which arms its own timer; that
				// timer is kept.
				if(timerID == 0 && idleTimeAllowed != 0)
					timerID = Node.SetTimeout(idleTimeAllowed + 1000, new GCallbackNoArgs(OnTimeout));
			}
			else
			{
				long now = Node.TickCount;
				if(lastActivity == 0)
					lastActivity = now; // set activity on creation

				int lastActivitySinceInMs = Node.TicksToMs(now - lastActivity);
				if(lastActivitySinceInMs > idleTimeAllowed)
				{
					lastActivity = -1;
					EmitIdle();
					lastActivitySinceInMs = 0;
				}

				if(timerID == 0 && idleTimeAllowed != 0) // if not restarted in the callback
					timerID = Node.SetTimeout(idleTimeAllowed - lastActivitySinceInMs + 1000, new GCallbackNoArgs(OnTimeout));
			}
		}
		void EmitIdle()
		{
			SocketIdleArgs args = new SocketIdleArgs();
			args.Socket = this;
			Emit("idle", args);
		}

		/// <summary>
		///---------------------------------------------- Encoding Stuff --------------------
		/// </summary>
		public void SetUtf8() /// Sets the default encoding used by Encode and Write(string)
		{
			Encoding = SocketEncoding.Utf8;
		}

		public void SetAscii() /// Sets the default encoding used by Encode and Write(string)
		{
			Encoding = SocketEncoding.Ascii;
		}
		public void SetBinary() /// Sets the default encoding used by Encode and Write(string)
		{
			Encoding = SocketEncoding.Binary;
		}

		bool HasFlag(int value, int flag)
		{
			if((value & flag) == flag)
				return true;
			else
				return false;
		}

		// Called on the event thread
		public virtual void Event(PollArgs p)
		{
			// Sums the bits handled below so that any flag left unhandled can be detected at the
			// end.
			int usedFlags = 0;

			if(Node.IsDebug)
			{
				Assert.AreEqual(Handle, p.SocketHandle);

				string s = "";
				// https://man7.org/linux/man-pages/man2/epoll_ctl.2.html
				if(HasFlag(p.Flags, PollArgs.EPOLLIN)) s += "EPOLLIN,";
				if(HasFlag(p.Flags, PollArgs.EPOLLPRI)) s += "EPOLLPRI,";
				if(HasFlag(p.Flags, PollArgs.EPOLLOUT)) s += "EPOLLOUT,";
				if(HasFlag(p.Flags, PollArgs.EPOLLRDNORM)) s += "EPOLLRDNORM,";
				if(HasFlag(p.Flags, PollArgs.EPOLLRDBAND)) s += "EPOLLRDBAND,";
				if(HasFlag(p.Flags, PollArgs.EPOLLWRNORM)) s += "EPOLLWRNORM,";
				if(HasFlag(p.Flags, PollArgs.EPOLLWRBAND)) s += "EPOLLWRBAND,";
				if(HasFlag(p.Flags, PollArgs.EPOLLMSG)) s += "EPOLLMSG,";
				if(HasFlag(p.Flags, PollArgs.EPOLLERR)) s += "EPOLLERR,";
				if(HasFlag(p.Flags, PollArgs.EPOLLHUP)) s += "EPOLLHUP,";
				Node.Log("Socket.Event handle=" + Handle.ToString() + " flags=" + s + " buflen=" + p.BufferLength.ToString() + " errNo=" + p.ErrNo);
			}


			// On a listening socket each event means a new connection, which is wrapped in a new
			// connected Socket and reported through 'connect'.
			if(isListening)
			{
				Node.AssertIsEventThread();

				// A new connection was accepted, wrap it in a new socket

				Socket s = new Socket();
				s.NativeSocket = p.NewWinSocket;
				s.NativeSocket.Socket = s;
				s.Handle = p.NewHandle;
				s.status = SocketStatus.Connected;
				s.canRead = true;
				s.canWrite = true;
				OpenSockets++;
				Node.Sockets.AddSocket(s); // Added on the event thread

				Node.AddCounter("sockets", 1);

				// New Connection arrived, a new socket is now in the Accept State
				SocketConnectArgs args = new SocketConnectArgs();
				args.Socket = s;

				Node.Log("New connection on port " + Port.ToString() + ", Handle=" + s.Handle.ToString() + ", OpenSockets=" + OpenSockets.ToString());
				EmitConnect(args);
			}
			else
			{
				if(HasFlag(p.Flags, PollArgs.EPOLLOUT))
				{
					usedFlags += PollArgs.EPOLLOUT;
					IsDrained = true;
					// The first writable event after an async connect signals the connect result
					// rather than a drain.
					if(status == SocketStatus.Connecting) // on Connected emit the event
					{
						// Connected may rewrite the flags after a failed connect, so the checks
						// below see only what still needs handling.
						p.Flags = Connected(p.Flags, p.ErrNo);
					}
					else
					{
						EmitDrain();
					}
				}

				if(HasFlag(p.Flags, PollArgs.EPOLLIN))
				{
					// Adds 1, which assumes EPOLLIN is the value 1 so that the final comparison
					// with p.Flags holds.
					usedFlags++;
					// A readable event with zero bytes means the other side closed its end.
					if(p.BufferLength == 0) // client closed connection
					{
						Node.Log("handle " + Handle.ToString() + " closed by the other side");

						EmitClose();
					}
					else if(p.BufferLength < 0)
					{
						if(p.ErrNo == ERRNO.ECONNREFUSED) // Connection Refused during async connect on Linux
						{
							Assert.Fail("Shouldn't get this");
							Assert.AreEqual(true, HasFlag(p.Flags, PollArgs.EPOLLERR));
						}
					}
					else
					{
						lastReceive = Node.TickCount;
						lastActivity = lastReceive;

						BytesRead += p.BufferLength;
						recvBuffer.Add(p.Buffer, 0, p.BufferLength);
						// While reading is paused, data only accumulates; a pause made by
						// WaitForMoreData is lifted by the arrival of new data, and Pump runs only
						// once the pause count reaches 0.
						if(nRecvPaused > 0)
						{
							if(autoResume)
							{
								autoResume = false;
								nRecvPaused--;
								if(nRecvPaused == 0)
									Pump();
							}
						}
						else
						{
							Pump();
						}
					}
				}

				if(HasFlag(p.Flags, PollArgs.EPOLLERR))
				{
					usedFlags += PollArgs.EPOLLERR;

					SocketErrorArgs eargs = new SocketErrorArgs();
					eargs.ErrNo = p.ErrNo;
					eargs.Socket = this;
					eargs.Code = p.ErrNo.ToString();
					Emit("error", eargs);
				}


				if(HasFlag(p.Flags, PollArgs.EPOLLHUP))
				{
					usedFlags += PollArgs.EPOLLHUP;

					Node.Log("EmitClose - EPOLLHUP");
					EmitClose();
				}
				else if(HasFlag(p.Flags, PollArgs.EPOLLRDHUP))
				{
					usedFlags += PollArgs.EPOLLRDHUP;
					Node.Log("EmitClose - EPOLLRDHUP");
					EmitClose();
				}

				// Any flag not handled above fails the assertion, so a new flag type needs its own
				// branch.
				if(usedFlags != p.Flags)
				{
					Assert.Fail("Event " + p.Flags.ToString() + " was not fully handled");
				}
			}
		}

		public bool IsPaused
		{
			get
			{
				if(nRecvPaused > 0)
					return true;
				else
					return false;
			}
		}

		public int PauseReceiveCount
		{
			get
			{
				return nRecvPaused;
			}
		}
		/// <summary>
		///--------------------------------------- Reading -----------------------------------------
		/// </summary>
		public int Pause()
		{
			nRecvPaused++;
			autoResume = false;
			return nRecvPaused;
		}
		/// <summary>
		/// Requires a prior Pause. The buffered data is pumped on the next tick, not inside this
		/// call.
		/// </summary>
		public int Resume()
		{
			Assert.AreNotEqual(0, nRecvPaused);
			nRecvPaused--;
			Node.NextTick(new GCallbackNoArgs(Pump));
			return nRecvPaused;
		}
		/// <summary>
		/// Pauses reading until the next data arrives, which lifts this pause automatically in
		/// Event.
		/// </summary>
		public void WaitForMoreData()
		{
			Pause();
			autoResume = true;
		}

		// Passes the received data to the data handlers until reading is paused or the buffer is empty.
		// If a handler consumes nothing, reading waits for more data.
		void Pump()
		{
			StreamDataArgs args = null;
			while(nRecvPaused == 0 && recvBuffer.Length > 0)
			{
				if(args == null)
					args = new StreamDataArgs();

				args.Buffer = recvBuffer;
				args.Consumed = 0;
				OnData(args);
				if(args.Consumed == 0 && nRecvPaused == 0)
					WaitForMoreData();
			}
		}

		// this method can be overriden
		protected virtual void OnData(StreamDataArgs e)
		{
			Emit("data", e);
		}
		public void EmitError(string code)
		{
			SocketErrorArgs args = new SocketErrorArgs();
			args.Code = code; // Named "code" to be consistent with node js

			args.Socket = this;
			// Add a stacktrace if we are in debug
			if(StackTrace == null)
				args.Message = "Socket " + Handle.ToString();
			else
				args.Message = "Socket " + Handle.ToString() + " created at: " + StackTrace + "\r\n\r\n";
			EmitError(args);
		}

		public void EmitError(string code, string text)
		{
			SocketErrorArgs args = new SocketErrorArgs();
			args.Code = code; // Named "code" to be consistent with node js

			args.Socket = this;
			// Add a stacktrace if we are in debug
			if(StackTrace == null)
				args.Message = text + "\r\nSocket " + Handle.ToString();
			else
				args.Message = text + "\r\nSocket " + Handle.ToString() + " created at: " + StackTrace + "\r\n\r\n";
			EmitError(args);
		}


		/// <summary>
		/// ---------------------------------------  Connecting Accepting ---------------------------------------------
		/// </summary>
		/// <param name="address"></param>
		/// <param name="port"></param>
		public void Listen(System.Net.IPAddress address, int port)
		{ // start listening and accepting on an address and a port
			Port = port;
			Node.Sockets.AddSocket(this);
			isListening = true;
			// A listening socket is never marked Connected and cannot be read or written.
			status = SocketStatus.Connecting; // listening is not connected
			canRead = false;
			canWrite = false;
			Handle = Native.socket_listen(this, Native.Session, address, port);
			// A handle of 0 from socket_listen is reported as the port being in use; a negative
			// handle carries the native error id and message.
			if(Handle == 0)
			{
				EmitError("EADDRINUSE"); // port in use
			}
			else if(Handle < 0)
			{
				EmitError(Native.LastErrorID, Native.LastErrorMessage);
			}
			else
			{
				OpenSockets++;
			}
		}

		public bool TryListen(System.Net.IPAddress address, int port)
		{ 
			// Like Listen, but returns false instead of emitting "error"
			Port = port;
			Node.Sockets.AddSocket(this);
			isListening = true;
			status = SocketStatus.Connecting; // listening is not connected
			canRead = false;
			canWrite = false;
			Handle = Native.socket_listen(this, Native.Session, address, port);
			// Unlike Listen, both 0 and negative handles give false; the socket stays registered
			// and marked as listening.
			if(Handle <= 0)
			{
				return false; // port in use
			}
			else
			{
				OpenSockets++;
				return true;
			}
		}


		/// <summary>
		/// Keeps a one-second timer chain alive while DNS resolution is pending, presumably so the
		/// event loop has a timer to wake on; it stops once keepAlive is false.
		/// </summary>
		private void onKeepAlive()
		{
			if(!keepAlive)
				return;
			Node.SetTimeout(1000, new GCallbackNoArgs(onKeepAlive)); // i don't have a way to clear the timer
		}
		public void Connect(int port, string host, int timeoutInMilliseconds)
		{
			Port = port;
			// Set before resolution starts so the status shows Connecting right away; the DNS
			// callback checks it to skip connecting if it changed in the meantime.
			status = SocketStatus.Connecting; // show status immediately 
			Node.OnEventThread(new GCallbackNoArgs(() => // start dns lookup on event thread
			{
				ConnectOnEventThread(host, timeoutInMilliseconds);
			}
			));
		}
		private void ConnectOnEventThread(string host, int timeoutInMilliseconds)
		{
			Node.Sockets.AddSocket(this);

			if(Node.IsDebug)
				Node.Debug("Resolving host " + host);
			keepAlive = true;
			onKeepAlive();

			Node.Log("Connecting to " + host  + ":" + Port.ToString());

			// Resolve async
			Dns.BeginGetHostAddresses(host, delegate (IAsyncResult ar)
			{
				if(status != SocketStatus.Connecting)
				{
					// user disconnected, Native socket was destroyed
				}
				else
				{
					keepAlive = false;

					IPAddress addr = null;
					try
					{
						IPAddress[] addresses = Dns.EndGetHostAddresses(ar);
						foreach(IPAddress a in addresses)
						{
							// Only IPv4 addresses are used; a host with only IPv6 addresses
							// resolves to null and fails as unreachable.
							if(a.AddressFamily == AddressFamily.InterNetwork)
							{
								addr = a;
								break;
							}
						}
					}
					catch(SocketException se)
					{
						addr = null;
					}
					if(Node.IsDebug)
					{
						if(addr == null)
						{
							Node.Debug("Could not resolve host " + host);
						}
						else
						{
							Node.Debug("Resolved host " + host + " to " + addr.ToString());
						}
					}
					// Connect on Node thread
					Node.NextTick(new GCallbackNoArgs(() =>
					{
						_Connect(Port, addr, timeoutInMilliseconds);
					}));
				}
			}
			, null);
		}

		/// <summary>
		/// The caller must already be on the event thread, since AddSocket asserts it.
		/// </summary>
		public void Connect(int port, System.Net.IPAddress address, int timeoutInMilliseconds)
		{
			Port = port;
			Node.Sockets.AddSocket(this);
			_Connect(port, address, timeoutInMilliseconds);
		}

		// Aborts an async connect on the native socket
		public void AbortConnect()
		{
			WinSocket ws = Native.FindSocketByHandle(Handle);
			if(ws == null)
				return;
			ws.AbortConnect();
		}


		// Called from Connect, where we have resolved the hostname into an ip address
		private void _Connect(int port, System.Net.IPAddress address, int timeoutInMilliseconds)
		{
			Port = port;

			// Counters and the close flag are reset so a socket object can be connected again.
			hasRaisedEndEvent = false;
			BytesRead = 0;
			BytesWritten = 0;

			byte[] adress;

			if(address == null)
			{// resolution failed, emit a connect event with a host unreachable error
				status = SocketStatus.Disconnected;
				canRead = false;
				canWrite = false;
				SocketConnectArgs args = new SocketConnectArgs();
				// A failed resolution is reported through 'connect' with ErrNo 113 instead of
				// through 'error'.
				args.ErrNo = ERRNO.EHOSTUNREACH; // host unreachable
				args.Socket = this;
				Node.Sockets.RemoveSocket(this);
				EmitConnect(args);
				return;
			}
			else // resolution OK
			{
				status = SocketStatus.Connecting; // we try to connect. if event = success then become isConnected
				canRead = true;
				canWrite = true;

				adress = address.GetAddressBytes();

				Handle = Native.socket_connect(this, Native.Session, port, adress, timeoutInMilliseconds);

				if(Handle == 0)
				{
					Node.Error("socket_create couldn't create the socket");
				}
				else
				{// successful connect is signaled on WRITE event
					if(Node.IsDebug)
						Node.Debug("Created socket " + Handle.ToString());

					Node.AddCounter("sockets", 1);
				}
			}
		}

		/// <summary>
		/// Reports the result of an async connect; on a nonzero errNo the native socket is
		/// destroyed and the socket removed.
		/// </summary>
		int Connected( int flags, int errNo) // Emits the connect event. Returns the flags that remain to be handled.
		{
			// OpenSockets is raised first and lowered again on failure, so it counts only
			// successful connects.
			OpenSockets++;
			status = SocketStatus.Connected;
			if(errNo != 0)
			{
				OpenSockets--;
				status = SocketStatus.Disconnected;
				canRead = false;
				canWrite = false;
				if(timerID != 0)
					Node.ClearTimeout(timerID);
				timerID = 0;

				Node.AddCounter("sockets", -1);

				Native.socket_destroy(Handle);
				// A negative handle marks the socket as no longer backed by a native socket.
				Handle = -100;

				Node.Sockets.RemoveSocket(this);

				// Returns only the EPOLLOUT bit, which the caller has already counted, so the
				// other flags on a failed connect are not handled again.
				flags = 4; // only the already handled EPOLLOUT flag remains
			}
			else
			{
				Node.Log("Socket.Connected Handle=" + Handle.ToString() +  ", OpenSockets=" + OpenSockets.ToString());
			}
			// report the connect event

			SocketConnectArgs args = new SocketConnectArgs();
			args.ErrNo = errNo;
			args.Socket = this;
			EmitConnect(args);
			return flags;
		}

		/// <summary>
		/// ----------------------------------- WRITING ----------------------------------
		/// </summary>
		public int Write( byte[] b) { return Write(b,0,b.Length); }
		public int Write( byte[] b, int length) { return Write(b, 0, length); }

		public NodeMemoryStream GetWriteBuffer(int length)
		{
			if(writeBuffer == null)
			{
				writeBuffer = new NodeMemoryStream(length);
			}
			else
			{
				writeBuffer.Allocate(length);
			}
			return writeBuffer;
		}

		/// <summary>
		/// A counter, not a bool: each false must be matched by a true. Flushing happens only when
		/// the counter is 0, and it starts at 0.
		/// </summary>
		public void AutoFlush(bool b) /// Calling this method repeatedly will increase/decrease a counter instead of just setting a bool
		{
			if(b) /// its not a bool, to allow simpler nested states
				nAutoFlush--;
			else
				nAutoFlush++;
		}

		public virtual void Flush()
		{
			if(writeBuffer != null)
			{
				lock(this)
				{
					// Sends only the unread part of the buffer; the buffer is then dropped and a
					// new one is allocated on the next write.
					Native.socket_write(Handle, writeBuffer.GetData(), writeBuffer.ReadPos, writeBuffer.Available);
					writeBuffer = null;
				}
			}
    }

		public virtual int Write(NodeMemoryStream b) // returns 0 on success
		{
			int available = b.Available;
			int ret = Write(b.GetData(), b.ReadPos, available);
			// The stream is advanced by the whole amount even when the write was refused.
			b.Move(available);
			return ret;
		}

		public virtual int Write(byte[] b, int offset, int length)
		{
			// The data is put in the write buffer, it is flushed when the socket sleeps.
			// Returns 0 on success, 1 if the socket can't be written to.

			if(length == 0)
				return 0;
			lock(this)
			{
				// Cleared before the checks, so a refused write also leaves IsDrained false until
				// the next writable event.
				IsDrained = false;

				if(!canWrite)
				{
					Node.Log("Attempt to write to closed socket " + Handle.ToString() + " " + Environment.StackTrace);
					return 1;
				}
				if(status != SocketStatus.Connected)
				{
					Node.Log("Attempt to write to " + status.ToString() + " socket " + Handle.ToString() + " " + Environment.StackTrace);
					return 1;
				}
				lastSend = Node.TickCount;
				if(ResetIdleOnWrite)
					lastActivity = lastSend;

				BytesWritten += length;

				GetWriteBuffer(length).Write(b, offset, length);

				return 0;
			}
		}

		public int Write(ByteBuffer b) { return Write(b.Data,b.Offset,b.Length); }
		public int Write(ByteBuffer b, int length) { return Write(b.Data, b.Offset, length); }
		/// <summary>
		/// The offset is relative to the ByteBuffer's own offset.
		/// </summary>
		public int Write(ByteBuffer b, int offset, int length) { return Write(b.Data, b.Offset + offset, length); }

		public byte[] Encode(string s, SocketEncoding encoding = SocketEncoding.Default)
		{
			if(encoding == SocketEncoding.Default)
				encoding = Encoding;

			if(encoding == SocketEncoding.Ascii)
			{
				// With ASCII, characters outside its range are replaced by the encoder's fallback.
				return System.Text.Encoding.ASCII.GetBytes(s.ToCharArray());
			}
			else if(encoding == SocketEncoding.Utf8)
			{
				return System.Text.Encoding.UTF8.GetBytes(s.ToCharArray());
			}
			else
			{
				// Binary and any other encoding are not supported for strings.
				Assert.Fail();
				return null;
			}
		}

		public int Write(string s, SocketEncoding encoding = SocketEncoding.Default)
		{
			if(!canWrite)
			{
				Node.Log("Attempt to write to closed socket " + Handle.ToString() + " " + Environment.StackTrace);
				return 1;
			}

			return Write(Encode(s, encoding));
		}

		/// <summary>
		//---------------------------------------- Closing ---------------------------------------
		/// </summary>
		/// 
		void EmitDrain()
		{
			SocketDrainArgs args = new SocketDrainArgs();
			args.Socket = this;
			Emit("drain", args);
		}

		protected virtual void EmitClose()
		{
			// The close sequence runs only once: drain if needed, then 'closing', then 'close',
			// then cleanup.
			if(!hasRaisedEndEvent)
			{
				canRead = false;
				hasRaisedEndEvent = true;

				// A pending drain is emitted before close so writers waiting on it are released.
				if(!IsDrained)
				{
					IsDrained = true;
					EmitDrain();
				}

				EmitClosing(); // Let the user switch out stuff before "close" is raised

				SocketCloseArgs eargs = new SocketCloseArgs();
				eargs.Socket = this;
				Emit("close", eargs);

				CleanUp();
			}

			// Runs on every call, so the write side is also shut unless half-open is allowed.
			if(!AllowHalfOpen)
				Close();
		}

		public bool IsOpen
		{
			get
			{
				if(!canRead)
					return false;
				if(!canWrite)
					return false;
				return true;
			}
		}
		/// <summary>
		/// ------------------------------------------- Close Routines ---------------------------------------------
		/// </summary>
		///
		public void Sleep()
		{
			if(nAutoFlush == 0)
				Flush();

			// Under Mono a send still in flight fails once the socket is shut down, so the close
			// waits for the writes to finish (their completion wakes the loop).
			if(wantClose && (NativeSocket == null || NativeSocket.pendingWrites == 0))
			{
				wantClose = false;
				Native.socket_close(Handle);
				CleanUp();
			}
		}

		/// <summary>
		/// Only marks the socket for closing; the native close happens in the next Sleep, after the
		/// pending writes have been flushed.
		/// </summary>
		public void Close()
		{
			if(isListening)
			{
				Assert.AreEqual(false, canRead);
				Assert.AreEqual(false, canWrite);

				Node.Log("Close listening socket " + Handle.ToString());

				wantClose = true;
			}
			else if(canWrite)
			{
				canWrite = false;
				wantClose = true;
				EmitClosing();
			}
		}

		/// <summary>
		/// Releases the socket only when it can neither read nor write and is not already
		/// Disconnected, so calling it more than once is harmless.
		/// </summary>
		void CleanUp()
		{
			if(canRead) // no cleanup since reading is possible
				return;
			if(canWrite) // no cleanup since writing is possible
				return;
			if(status == SocketStatus.Disconnected) // Already cleaned up
				return;

			status = SocketStatus.Disconnected;

			if(timerID != 0)
				Node.ClearTimeout(timerID);
			timerID = 0;

			Native.socket_destroy(Handle);

			Node.AddCounter("sockets", -1);

			Node.Sockets.RemoveSocket(this);

			// If the close path was skipped, 'close' is still emitted exactly once before
			// 'destroy'.
			if(!hasRaisedEndEvent)
			{
				hasRaisedEndEvent = true;
				SocketCloseArgs a = new SocketCloseArgs();
				a.Socket = this;
				Emit("close", a);
			}

			SocketDestroyArgs args = new SocketDestroyArgs();
			args.Socket = this;
			EmitDestroy(args);
			OpenSockets--;
			ReleaseNative();
			Handle = -200;
		}

		protected virtual void ReleaseNative() // does nothing, derived sockets can override it
		{
		}

		/// <summary>
		/// Fired when a connection is accepted or an async connect is done
		/// </summary>
		protected virtual void EmitConnect(SocketConnectArgs e)
		{
			Emit("connect", e);
		}

		protected virtual void EmitDestroy(SocketDestroyArgs e)
		{
			// 'destroy' is deferred to the next tick so handlers run after cleanup has finished.
			EmitNextTick("destroy", e);
		}
}
}
