using Newtonsoft.Json;
using NodeNet;

namespace PriviTro
{
    /// <summary>
    /// Text reads like Buffered (the whole reply at EOF); TextRW like FullPacket (each frame as it
    /// comes, then EOF), so a reply can be passed on while it streams.
    /// </summary>
    public enum ChannelMode {Buffered=1, Line=2, Packet=3, FullPacket=4, Text=5, TextRW=6}
    

    
	public enum RoomState
	{
		Disconnected = 0,
		Connecting   = 1,
		Connected    = 2
	}
	
	
    public enum ConnectionStatus 
    {
        /// <summary>
        /// Groups are offset by 100: 1xx while connecting or connected, 2xx for failed or ended
        /// states, 300 once disposed.
        /// </summary>
        None          =   0,
    
        Connecting    =   1+100,
        PreAuth       =   2+100,
        Auth          =   3+100,
        Connected     =   4+100,
        /// <summary> Logged in: channels to the other side's services open. </summary>
        Online        =   5+100,
        LoggingIn     =   6+100,
        SocketConnected = 7+100,
        Authenticating =  8+100,
    
        NotPossible   =   5+200,
        Offline       =   6+200,
        Disconnected  =   7+200,
        Redirected    =   8+200,
        NotConnected  =   9+200,
        CloudFailover =  10+200,
        Redirect      =  11+200,
        Closed        =  12+200,
        Unused        =  13+200,
    
        Disposed      =      300,
    }   
    
    
    public enum ApiChannelStatus {Opening = 1, Open = 2, Closed = 3}
    
    /// <summary>
    /// Callback given to GetChannelTo once a channel to the destination is available.
    /// </summary>
    public delegate void Connection_OnGetChannel (ConnectionNewChannelArgs e);    

    public interface IConnectionManager
	{
        void        GetChannelTo        (Destination destination, Connection_OnGetChannel cb);
	}

    public delegate void Channel_OnInput (ConnectionInputArgs e);
}
