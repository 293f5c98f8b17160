/*
 * Keeps one UDP socket on a background thread and passes each received datagram to the
 * UdpConnection whose address and port match the sender. Call Start before using Send or
 * Connections. Start creates the connection list and schedules the receive loop, and that loop
 * creates the socket. The socket binds to a system-chosen port on all local addresses. Datagrams
 * from senders with no matching entry are logged and dropped. After each receive or socket error,
 * the loop stops if Node.ExitCode no longer holds int.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NodeNet;

namespace PriviTro {
public class UdpConnectionList : List<UdpConnection> {
	/// <summary>
	/// Linear search that checks the port first and then compares the address string exactly. The
	/// address must therefore be in the text form that IPAddress.ToString produces in OnPacket.
	/// Returns null when nothing matches.
	/// </summary>
	public UdpConnection Find( string address, int port ) {
		foreach( UdpConnection con in this ) {
			if( con.Port==port ) {
				if( con.Address==address )
					return con;
			}
		}
		return null;
	}
	/// <summary>
	/// Get-or-create: a repeated call with the same address and port returns the stored instance
	/// instead of adding a duplicate.
	/// </summary>
	public UdpConnection Get( string address, int port ) {
		UdpConnection con=this.Find(address,port);
		if( con==null ) {
			con=new UdpConnection();
			con.Address=address;
			con.Port=port;
			this.Add(con);
		}
		return con;
	}
}// class

public class UdpClientServer {

	UdpConnectionList connections;

	public UdpConnectionList Connections {
		get { return this.connections; }
	}

	public void Start() {
		this.connections=new UdpConnectionList();
		Node.OnBackgroundThread(this.RunOnBackground);
	}

	/// <summary>
	/// Uses the same UdpClient as the receive loop, so outgoing datagrams leave from the port that
	/// peers reply to.
	/// </summary>
	public void Send( string hostname, int port, byte[]payload, int offset=0,int length=-1 ) {
		this.client.Send( payload, payload.Length, hostname, port );
	}

	UdpClient client;

	void RunOnBackground() {
		this.client=new UdpClient();

		try {
			// ExclusiveAddressUse must be set before calling Bind():
			client.ExclusiveAddressUse = false;
			// Address reuse is set while the socket is still unbound, so it takes effect for the
			// Bind call below.
			client.Client.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true );

			IPHostEntry ipHostEntry = Dns.GetHostEntry( Dns.GetHostName() );
			foreach( IPAddress address in ipHostEntry.AddressList ) {
				Log(" has " +address.ToString() );
			}

			client.Client.Bind( new IPEndPoint( IPAddress.Any, 0 ) ); // Allow a random port

			while( true ) {
				this.Log("Waiting for udp " +this.client.Client.LocalEndPoint.ToString() );

				IPEndPoint owner = new IPEndPoint(IPAddress.Any,0);
				byte[] data;
				try {
					// Receive blocks until a datagram arrives and fills owner with the sender's
					// endpoint. Because of this, the shutdown check below only runs after a packet
					// or a socket error.
					data = client.Receive( ref owner );
					this.OnPacket(owner,data);
				}
				catch( SocketException ee ) {
					// Seems that SocketException can appear intermittently, with ErrorCode=10054 - ignore it
					// See http://stackoverflow.com/questions/5662780/c-sharp-udpclient-receive-is-crashing-on-some-computers
					Log("Ignoring SocketException " +ee.ErrorCode );
					Log(ee.ToString());
				}

				if( Node.ExitCode!=int.MinValue ) {
					Log("Shutdown");
					this.client.Close();
					break;
				}
			}//while
		}// try
		catch( System.Threading.ThreadAbortException t ) {
			// An abort after ExitCode has been set counts as a normal shutdown; any other abort is
			// logged in full.
			if( Node.ExitCode!=int.MinValue ) {
				Log("Shutdown");
			}
			else {
				Log(t.ToString());
			}
		}
		catch( Exception ex ) {
			Log(ex.ToString());
		}
		finally {
			this.client.Close();
		}
	}//RunOnBackground()

	void OnPacket( IPEndPoint ep, byte[] bytes ) {
		try {
			// This text form of the address is the key that Find compares against
			// UdpConnection.Address.
			string address = ep.Address.ToString();
			this.Log( "Received udp from " +ep.ToString() );

			UdpConnection con = this.connections.Find( address, ep.Port );
			if( con!=null ) {
				this.Log("  existing UdpConnection");
				con.OnPacketReceived(bytes);
				return;
			}
		}
		catch( Exception ee ) {
			Log(ee.ToString());
		}
	}//OnPacket()

	private void Log( string t ) {
		Node.Log( "UDP: " +t );
	}

}// class

}// namespace
