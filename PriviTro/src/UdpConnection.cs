/*
 * Runs one UDP session with a peer, using a channel to the user's "cloud" device for setup. The
 * initiating side calls Connect, which sends "udp.init" on that channel. A reply starting with "1"
 * gives a cloud address and token to send a UDP packet to. A reply starting with "2" gives the
 * peer's address, port and token; the connection then registers in the shared UdpServer list and
 * starts the handshake. The other side enters through ConnectAsTarget with both tokens already
 * known. Every datagram is one type byte ('C', 'A' or 'D') followed by UTF-8 text, and control
 * packets must carry ourAuthToken.
 */
using System;
using NodeNet;
using System.Text;

namespace PriviTro {
public class UdpPacketArgs {
	public UdpConnection Connection;
	public string Text;
}

public class UdpConnectArgs {
	public UdpConnection Connection;
}

public class UdpConnection {
	// Max number of Bytes in a UDP packet. See https://stackoverflow.com/a/35697810
	public int MaxPacketSize=508;

	public UdpConnectionState State;
	public string Target;
	public string Address;
	public int Port;

	public OnUdpConnect OnConnect;
	public OnUdpPacket OnPacket;

	ApiChannel chCloud;
	string ourAuthToken; // Incoming authtoken which the remote device must send to us
	string theirAuthToken; // Outgoing authtoken which we send to the remote device
	bool receivedOpeningPacket;

	public UdpConnection() {
		this.receivedOpeningPacket=false;
		this.State=UdpConnectionState.None;
		this.MaxPacketSize=508;
	}

	public void Connect( string target ) {
		this.Target=target;

		this.EmitOnConnect(UdpConnectionState.Opening);

		// Asks for a channel from this device to the same user's "cloud" device. onGotCloudChannel
		// receives the result, where a null Channel means failure.
		ConnectionManager.GetChannelFromTo(
			new Destination( App.UpperUserName,App.DeviceNameUpper ),
			new Destination( App.UpperUserName,"cloud" ),
			onGotCloudChannel,
			1, 0
		);
	}

	public void ConnectAsTarget( string source, string sourceAddress, int sourcePort,
		string sourceAuthToken, string targetAuthToken
	) {
		this.theirAuthToken=sourceAuthToken;
		this.ourAuthToken=targetAuthToken;
		this.Target=source;
		this.Address=sourceAddress;
		this.Port=sourcePort;
		// Address and Port are set before the connection is added, because
		// UdpClientServer.OnPacket finds connections by those two fields.
		App.Client.UdpServer.Connections.Add(this);
		this.EmitOnConnect(UdpConnectionState.Opening);

		// The first tick sends "C" right away and schedules the retries.
		this.onTimer();
	}


	/// <summary>
	/// Once removed from the list, later datagrams from this endpoint are dropped by
	/// UdpClientServer.OnPacket.
	/// </summary>
	public void Dispose() {
		this.OnConnect=null;
		this.OnPacket=null;
		App.Client.UdpServer.Connections.Remove(this);
	}

	/// <summary>
	/// State is updated even when nobody listens, because onTimer and OnPacketReceived branch on
	/// it.
	/// </summary>
	private void EmitOnConnect( UdpConnectionState state ) {
		this.State=state;

		if( this.OnConnect==null )
			return;

		UdpConnectArgs ev = new UdpConnectArgs();
		ev.Connection = this;
		OnConnect(ev);
	}

	void onGotCloudChannel( ConnectionNewChannelArgs ne ) {
		Node.Log("UdpConnection gotchannel");

		if( ne.Channel==null ) {
			Node.Log("UdpConnection ne.channel = null");
			this.EmitOnConnect(UdpConnectionState.None);
			return;
		}

		this.chCloud = ne.Channel;
		// onCloudChannelInput asserts e.IsText, so the channel is switched to line mode before the
		// input handler is attached.
		this.chCloud.SetLineMode();

		this.chCloud.OnInput( onCloudChannelInput, 0 );

		var req = new CmdUdpInitRequest();
		req.target = this.Target;

		this.chCloud.Execute("udp.init",req);
	}

	void onCloudChannelInput( ConnectionInputArgs e ) {
		if( e.IsEOF ) {
			this.chCloud.Release();
			this.chCloud=null;
			return;
		}

		Assert.AreEqual(true,e.IsText);

		Node.Log( "udp: onCloudChannelInput: [" +e.Text +"]" );
		// The first character selects the reply kind and the rest is parsed as JSON. For example,
		// "1{...}" becomes a CmdUdpInitResponse1.
		if( e.Text.StartsWith("1") ) {
			var resp1 = Json.TryParse<CmdUdpInitResponse1>( e.Text.Substring(1) );

			Node.Log("udp: Sending udp packet to cloud at " +resp1.address +":" +resp1.port );
			// The token sent to the cloud becomes the token that incoming 'C' and 'A' packets must
			// carry.
			this.ourAuthToken=resp1.token;
			App.Client.SendUdp( resp1.address, resp1.port, resp1.token );

			return;
		}

		if( e.Text.StartsWith("2") ) {
			var resp2 = Json.TryParse<CmdUdpInitResponse2>( e.Text.Substring(1) );
			this.Address=resp2.address;
			this.Port=resp2.port;
			this.theirAuthToken=resp2.token;
			// Address and Port are set just above, so registration now lets replies from the peer
			// reach OnPacketReceived.
			App.Client.UdpServer.Connections.Add(this);
			this.onTimer();
			return;
		}

		if( e.Text.StartsWith("err") ) {
			this.chCloud.Release();
			this.chCloud=null;
			this.EmitOnConnect( UdpConnectionState.None );
			return;
		}

		Assert.Fail();
	}

	/// <summary>
	/// Worked case: while State is Opening and no valid 'C' has arrived, each tick sends
	/// "C"+theirAuthToken and re-arms itself for 500 ms. The first tick after a valid 'C' sends "A"
	/// and sets Open, which ends the chain. A drop to None through an error reply also stops the
	/// retries.
	/// </summary>
	void onTimer() {
		Node.Log("UdpConnection " +this.State +", receivedOpeningPacket=" +this.receivedOpeningPacket);
		if( this.State!=UdpConnectionState.Opening )
			return;

		// Once the peer's "C" has arrived, "A" is sent (and sent again for each later "C" from the
		// peer) and the connection counts as Open without waiting for the peer's "A".
		if( this.receivedOpeningPacket ) {
			this.WriteControlPacket("A",this.theirAuthToken);
			this.EmitOnConnect(UdpConnectionState.Open);
		}
		else {
			this.WriteControlPacket("C",this.theirAuthToken);
			Node.SetTimeout( 500, this.onTimer );
		}
	}

	internal void OnPacketReceived( byte[] bytes ) {
		// Null or empty datagrams are ignored before bytes[0] is read.
		if( bytes==null || bytes.Length<1 )
			return;
		byte type = bytes[0];
		if( type=='C' ) {
			if( this.State == UdpConnectionState.Opening ) {
				string token=Encoding.UTF8.GetString(bytes,1,bytes.Length-1);
				// A 'C' with the wrong token is dropped silently, and the retries continue.
				if( token != this.ourAuthToken )
					return;
				this.receivedOpeningPacket=true;
			}
			else if( this.State == UdpConnectionState.Open ) {
				string token=Encoding.UTF8.GetString(bytes,1,bytes.Length-1);
				if( token == this.ourAuthToken )
					this.WriteControlPacket("A",this.theirAuthToken);
			}
			return;
		}
		if( type=='A' ) {
			if( this.State == UdpConnectionState.Opening ) {
				string token=Encoding.UTF8.GetString(bytes,1,bytes.Length-1);
				if( token != this.ourAuthToken )
					return;
				this.receivedOpeningPacket=true;
				// A valid 'A' opens the connection at once, without waiting for the next tick.
				this.EmitOnConnect(UdpConnectionState.Open);
			}
			return;
		}
		// Data packets are delivered in any state; any other type byte is ignored.
		if( type=='D' ) {
			if( this.OnPacket != null ) {
				UdpPacketArgs ev = new UdpPacketArgs();
				ev.Connection = this;
				ev.Text = Encoding.UTF8.GetString(bytes,1,bytes.Length-1);
				this.OnPacket( ev );
			}
			return;
		}
	}

	void WriteControlPacket( string packetType, string payload ) {
		Node.Log("UdpConnection.WriteControlPacket " +packetType +payload);
		// The one-letter type and the payload are joined into a single string for
		// App.Client.SendUdp.
		App.Client.SendUdp( this.Address, this.Port, packetType +payload );
	}

	public void Write( string t ) {
		this.WriteControlPacket("D",t);
	}
}// class

}// namespace
