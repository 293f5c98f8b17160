using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace NodeNet
{
	/// <summary>
	/// Manages listening sockets and tracks the connections they accept until each one closes.
	/// </summary>
	public abstract class SocketServer : EventEmitter
	{
		public System.Collections.Generic.List<Socket> Sockets;
		// The accepted connections
		public System.Collections.Generic.List<Socket> ActiveSockets;

		public SocketServer() 
		{
			Sockets = new List<Socket>();
			ActiveSockets = new List<Socket>();

			Node.Events.Listen(this, "terminate", onProcessTerminate, null);

			AddSupportedEvents("connection");
		}

		private void onProcessTerminate(object unused)
		{
			Close();
		}

		public bool IsListening
		{
			get
			{
				if(Sockets.Count == 0)
					return false;
				return true;
			}
		}

		// The listening Sockets each forwards an event to the server when they are connected. 
		public void Listen(int port)
		{
			Listen(System.Net.IPAddress.Any, port); // no reason to worry about IP6
		}
		public void Listen(Socket socket,int port)
		{
			Listen(socket, System.Net.IPAddress.Any, port); // no reason to worry about IP6
		}
		public bool TryListen(int port)
		{
			return TryListen(System.Net.IPAddress.Any, port); // no reason to worry about IP6
		}
		public bool TryListen(Socket socket, int port)
		{
			return TryListen(socket, System.Net.IPAddress.Any, port); // no reason to worry about IP6
		}

		public void Listen(System.Net.IPAddress address, int port)
		{
			Listen(new Socket(), address, port);
		}
		
		public void Listen(Socket socket, System.Net.IPAddress address, int port)
		{
			Sockets.Add(socket);

			// Handlers are attached before the socket starts listening, so an error emitted by
			// Listen reaches OnSocketError.
			socket.Listen(this, "connect", _OnConnect, null);


      // Trap events on the listening socket
      socket.Listen(this, "data", delegate (object a) { Assert.Fail("Should never get 'data' event for a listening socket"); StreamDataArgs arg = (StreamDataArgs)a; Console.WriteLine("Got socket data '" + arg.Data + "'"); }, null);
      socket.Listen(this, "close", delegate (Object a) { socket.Close(); }, null);
			socket.Listen(this, "error", OnSocketError, null);

			socket.Listen(address, port);
		}
		public bool TryListen(System.Net.IPAddress address, int port)
    {
      return TryListen( new Socket(), address, port);
		}
    public bool TryListen(Socket socket, System.Net.IPAddress address, int port)
    {
      Sockets.Add(socket);

      socket.Listen(this, "connect", _OnConnect, null); 


      // Trap events on the listening socket
      socket.Listen(this, "data", delegate (object a) { Assert.Fail("Should never get 'data' event for a listening socket"); StreamDataArgs arg = (StreamDataArgs)a; Console.WriteLine("Got socket data '" + arg.Data + "'"); }, null);
      socket.Listen(this, "close", delegate (Object a) { socket.Close(); }, null);
      socket.Listen(this, "error", OnSocketError, null);

	    return socket.TryListen(address, port);// Return false if the port is used
    }

    private void OnSocketError(object a)
		{
			EmitError((ErrorArgs)a);
		}

		/// <summary>
		/// Stop listening for new connections and close the active 'accepted' connections.
		/// Clears ActiveSockets.
		/// Clears the list of sockets.
		/// </summary>
		public void Close() 
		{
			// Runs on the event thread because socket lists and close state belong to that thread.
			Node.OnEventThread( new GCallbackNoArgs(() =>
			{
				foreach(Socket s in Sockets)
				{
					s.Close();
				}
				foreach(Socket s in ActiveSockets)
				{
					s.Close();
				}
				Sockets.Clear();
				ActiveSockets.Clear();
			}));
		}

		private void _OnConnect(Object _a)
		{
			SocketConnectArgs a = (SocketConnectArgs)_a;
			ActiveSockets.Add(a.Socket);

			// The socket is passed as user data so onClosed knows which entry to remove.
			a.Socket.Listen(this, "close", onClosed, a.Socket);

			OnConnect(a);
		}

		protected virtual void OnConnect(SocketConnectArgs a)
		{
		}

		void onClosed(Object e)
		{// a closed socket is no longer active
			GCallbackArgs a = (GCallbackArgs)e;
			ActiveSockets.Remove((Socket)a.User);
		}
	}
}
