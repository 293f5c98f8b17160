/*
 * Forwards socket connections between devices through cloud channels. After login,
 * PortForwarderModule reads two tables from devices.ini and starts one PortForwarderServer for
 * each local port in ForwardingPorts. Each socket such a server accepts becomes a
 * PortForwarderConnection: it finds the remote device if it is not known yet, opens a channel and
 * runs "portforward" on it. On the receiving device, CmdPortForward looks the service up in
 * AvailablePorts, checks access, connects a socket to the row's dest and copies bytes both ways.
 * Each side pauses the input it cannot forward yet until the far end is connected.
 */
using NodeNet;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;

namespace PriviTro
{
	public class CmdPortForward : MyDriveCmd
	// Cloud Command
	// Request:	'service':''
{
	/// <summary>
	/// Null until permission is granted, and null again after a close. The handlers test for null
	/// before writing to it.
	/// </summary>
	NodeNet.Socket	localSocket;
	/// <summary>
	/// Any exception from _run is logged as CRASH and answered with a generic error instead of
	/// propagating to the caller.
	/// </summary>
	protected override void x_Run()
	{
		try
		{	_run();
		}
		catch(Exception e)
		{	Error("errError", "An error occurred.");
			Node.Error("CRASH", e.ToString());
			}
		}
	
	protected override void x_Help()
		{	Write("Opens a channel to a port forwarded device. Any data written is forwarded to the device.\n");
			Write("\n");
			Write("Request:\n");
			Write("  portforward {\n");
			Write("    'service':''          // The rule name\n");
			Write("  }\n");
			Write("\n");
		}
	
	private void _run()
	{	NodeNet.Node.Log("CmdPortForward: run");
		this.IsLongRunning = true;		// Do not send this request to any peers in cloud
				
		Channel.OnInput(channel_onData);
		Channel.SetFullPacketMode();

		// Prevent channel from responding to peer channel until we're ready...
		Channel.Pause();
	
		// Find the service in the portforwarding table
		
		CmdPortForwardRequest r = NodeNet.Json.TryParse<CmdPortForwardRequest>(Parameters);

		// This falls through to ServiceNotFound when AvailablePorts is still null (LoadFromIni has
		// not set it) or when no row matches both this device and the requested name.
		GalvavoDataSource ds = PortForwarderModule.AvailablePorts;
		if(ds!=null)
		{	for(int i=0; i<ds.RowCount(); i++)
			{	GalvavoDataSourceRow row1 = ds.GetRow(i);
				// Device and service names are compared case-insensitively by lowering both sides.
				// The first row that matches wins, and the return ends the search.
				if(ds.GetString(row1, "device").ToLower()!=App.DeviceName.ToLower())
					continue;
				if(ds.GetString(row1, "name").ToLower()!=r.Service.ToLower())
					continue;
				// The row's access column decides the permission. dest is stored on the promise so
				// onCheckPermission can read it after the promise resolves.
				Promise p = PortForwarderModule.CheckPermission(LocalUserNameUpper, RemoteUserNameUpper, ds.GetString(row1, "access"));
				p.SetStringValue("dest", ds.GetString(row1, "dest"));
				p.ThenOnEvent(onCheckPermission);
				
				return;
				}
			}

		ServiceNotFound();
		}
	
	/// <summary>
	/// Ends the long-running command without writing an error to the channel.
	/// </summary>
	void ServiceNotFound()
		{
			FinishLongRunning();
			}
	
	object onCheckPermission(Promise p)
	{	if((string)p.Result=="allow")
		{	
			// From PortForwarderConnection.ConnectToLocal
			localSocket = new Socket();
			localSocket.Listen(this, "connect", localSocket_onConnect);
			localSocket.Listen(this, "data", localSocket_onData);
			localSocket.Listen(this, "close", localSocket_onClose);
			string dest = p.GetStringValue("dest", "");
			int i = dest.IndexOf(":");
			int port = Node.StringToInt32(dest.Substring(i+1), -1);
			localSocket.Connect(port, dest.Substring(0, i), 5000);
			}
		else
		{	ServiceNotFound();
			}
		return null;
		}
	
	/// <summary>
	/// When the channel closes, the local socket is detached, closed and cleared, and the command
	/// ends. Binary data is written to the socket if one exists, but it is consumed either way, so
	/// input that arrives without a socket is dropped.
	/// </summary>
	void channel_onData(ConnectionInputArgs e)
	{	Node.Log("CmdPortForward: channel_onData");
		if(e.IsClosed)
		{	if(localSocket!=null)
			{	localSocket.RemoveListener(this);
				localSocket.Close();
				localSocket = null;
				}
			FinishLongRunning();
			}
		else if(e.IsBinary)
		{	if(localSocket!=null)
				localSocket.Write(e.Data, e.Offset, e.Length);
			e.ConsumeAll();
			}
		}
	
	/// <summary>
	/// The channel is resumed on both outcomes. After a failure the command is finished right away,
	/// so the resume is not left pending.
	/// </summary>
	void localSocket_onConnect(object _e)
	{	Node.Log("CmdPortForward: localSocket_onConnect");
		SocketConnectArgs e = (SocketConnectArgs)_e;
		if(e.ErrNo!=0)
		{	localSocket.RemoveListener(this);
			localSocket = null;
			Channel.Resume();
			FinishLongRunning();
			}
		else Channel.Resume();
		}

	/// <summary>
	/// Each chunk from the device is flushed at once, so it is not held in the channel's buffer.
	/// </summary>
	void localSocket_onData(object _sda)
	{	StreamDataArgs sda = (StreamDataArgs)_sda;
		Node.Log("CmdPortForward: localSocket_onData " + sda.Length.ToString() + "b");
		if(Channel!=null)
		{	Channel.Write(sda.Data, sda.Offset, sda.Length);
			Channel.Flush();
			}
		sda.ConsumeAll();
		}

	/// <summary>
	/// The local side closing ends the command. Clearing the field makes later channel data skip
	/// the write.
	/// </summary>
	void localSocket_onClose(object e)
	{	Node.Log("CmdPortForward: localSocket_onClose");
		localSocket.RemoveListener(this);
		localSocket = null;
		FinishLongRunning();
		}

	}
/// <summary>
/// Owns the static port tables that CmdPortForward reads, and keeps the set of local listening
/// servers in step with them.
/// </summary>
public class PortForwarderModule : Module
// For managing a VPN to your other devices
{	static public GalvavoDataSource AvailablePorts;		// Anyone can connect
	static public GalvavoDataSource ForwardingPorts;	// Just me
	/// <summary>
	/// The servers that are currently running. StartPortForwarderServers replaces this list as a
	/// whole each time it runs.
	/// </summary>
	static public List<PortForwarderServer> ActivePorts;

	public PortForwarderModule()
	{	ModuleName = "MyDrive.PortForwarding";
		ActivePorts = new List<PortForwarderServer>();
		// The tables are loaded only after the login.completed event fires.
		App.Events.Listen(this, "login.completed", onLogin);
		}
	
	public override void RegisterCommands()
	{	AddCommand("portforward", typeof(CmdPortForward), true);
		}

	/// <summary>
	/// Only completes the queue. A null queue is allowed.
	/// </summary>
	void Upgrade_InitOptions(ProcessQueue q)
	{	if(q!=null)
			q.Completed();
		}
		
	/// <summary>
	/// Resolves the promise synchronously. The rules are: the same user is allowed, an empty access
	/// value denies, "*" allows everyone, and otherwise only an exact, case-insensitive match of
	/// the whole value allows. For example, an access value of "userb,userc" denies "userb",
	/// because the string is never split.
	/// </summary>
	static public Promise CheckPermission(string localUser, string remoteUser, string useraccess)
	{	Assert.IsNotNull(localUser);
		Assert.IsNotNull(remoteUser);
		localUser = localUser.ToLower();
		remoteUser = remoteUser.ToLower();

		Promise p = new Promise();
		string permission = null;
		if(localUser==remoteUser)
		{	permission = "allow";
			}
		else if(string.IsNullOrEmpty(useraccess))
		{	permission = "deny";
			}
		else
		{	useraccess = useraccess.ToLower();
			if(useraccess=="*") { permission = "allow"; }
			else if(useraccess==remoteUser) { permission = "allow"; }
			else { permission = "deny"; }
			}
	
		Node.Log("PortForwarderModule.CheckPermission(" + App.V(localUser) + ", " + App.V(remoteUser) + ", " + App.V(useraccess) + ") = " + permission);
		p.ResolveString(permission);
		return p;
		}

	void onLogin()
	{	LoadOptions();
		}

	/// <summary>
	/// onOptionsChanged is registered as the change handler, and Refresh asks for the current
	/// contents of the file.
	/// </summary>
	void LoadOptions()
	{	CloudIniFile file = CloudIniFiles.Get("/cloud/.private/devices.ini", null, onOptionsChanged);
		file.Refresh();
	}
	
	void onOptionsChanged(object _e)
	{	Node.Log("PF:onOptionsChanged");
		CloudIniFileChangedEventArgs e = (CloudIniFileChangedEventArgs)_e;
		CloudIniFile file = e.File;
		IniFile ini = file.Ini;
		
		// If either table is missing, loading is skipped this time. onIniLocked then writes empty
		// tables and saves the file instead.
		bool needLock = false;
		if(ini.GetValue("portforwarding", "available", null)==null)
			needLock = true;
		if(ini.GetValue(App.DeviceName, "portforwarding", null)==null)
			needLock = true;
		
		if(needLock)
		{	file.Lock().Then(onIniLocked);
			return;
			}
		
		LoadFromIni(ini);
		}
	
	/// <summary>
	/// Each table is replaced only when its text parses, so a failed Load keeps the previous value.
	/// After that the listening servers are reconciled against ForwardingPorts.
	/// </summary>
	void LoadFromIni(IniFile ini)
	{	string s;
		
		GalvavoDataSource ds = new GalvavoDataSource();
		s = ini.GetValue("portforwarding", "available", null);
		Assert.IsNotNull(s);
		if(ds.Load(s))
			AvailablePorts = ds;
		
		s = ini.GetValue(App.DeviceName, "portforwarding", null);
		Assert.IsNotNull(s);
		ds = new GalvavoDataSource();
		if(ds.Load(s))
			ForwardingPorts = ds;
		
		StartPortForwarderServers();
		}
	
	/// <summary>
	/// The promise result must be "OK" and the file must be stored under the "file" value. Any
	/// other result stops with an Assert.Fail and writes nothing.
	/// </summary>
	object onIniLocked(Promise p)
	{	CloudIniFile file = (CloudIniFile)p.GetObjectValue("file");
		IniFile ini = file.Ini;
		string err = (string)p.Result;
		if(err!="OK")
		{	Assert.Fail("initIniFile - err=" + err);
			return null;
			}

		// These column names are the ones CmdPortForward reads (device, name, access, dest).
		if(ini.GetValue("portforwarding", "available", null)==null)
		{	GalvavoDataSource ds = new GalvavoDataSource();
			ds.AddColumn("name");
			ds.AddColumn("active");
			ds.AddColumn("desc");
			ds.AddColumn("device");
			ds.AddColumn("dest");
			ds.AddColumn("access");
			ini.SetValue("portforwarding", "available", ds.Stringify());
			}

		// These column names are the ones StartPortForwarderServers reads (user, service,
		// localport).
		if(ini.GetValue(App.DeviceName, "portforwarding", null)==null)
		{	GalvavoDataSource ds = new GalvavoDataSource();
			ds.AddColumn("user");
			ds.AddColumn("service");
			ds.AddColumn("localport");
			ini.SetValue(App.DeviceName, "portforwarding", ds.Stringify());
			}
		
		file.Save();
		
		return null;
		}
	
	/// <summary>
	/// Reconciles running servers with the table, keyed on local port, user and service. For
	/// example, if 8080 and 9090 are running and the table lists 8080 and 7070, then 8080 is kept,
	/// 9090 is closed and 7070 is created. A localport that does not parse becomes 0.
	/// </summary>
	void StartPortForwarderServers()
	{	lock(this)
		{	List<PortForwarderServer> serversToActivate = new List<PortForwarderServer>();
			
			Node.Log("StartPortForwarderServers: forwarding " + ForwardingPorts.RowCount().ToString() + " ports");
			for(int i=0; i<ForwardingPorts.RowCount(); i++)
			{	GalvavoDataSourceRow row = ForwardingPorts.GetRow(i);
				string user = ForwardingPorts.GetString(row, "user");
				string service = ForwardingPorts.GetString(row, "service");
				int lp = Node.StringToInt32(ForwardingPorts.GetString(row, "localport"), 0);
				
				Node.Log("  Forward port " + lp.ToString() + " to /" + user + "/" + service);

				bool found = false;
				for(int j=0; j<ActivePorts.Count; j++)
				{	PortForwarderServer server = ActivePorts[j];
					if(server.LocalPort==lp)
					 if(server.RemoteUser==user)
					  if(server.RemoteService==service)
					  {	Node.Log("    already forwarding");
						found = true;
						serversToActivate.Add(server);
						// Removing the match leaves only the servers to stop in ActivePorts. The
						// break ends the scan, so the shifted indexes are never used.
						ActivePorts.RemoveAt(j);
						break;
						}
					}
					
				if(found)
					continue;
				
				Node.Log("    new port");
				PortForwarderServer srv = new PortForwarderServer();
				srv.RemoteUser = user;
				srv.RemoteService = service;
				srv.LocalPort = lp;

				serversToActivate.Add(srv);
				}
			foreach(PortForwarderServer srv in ActivePorts)
			{	Node.Log("Stopping port " + srv.LocalPort.ToString() + " from forwarding to /" + srv.RemoteUser + "/" + srv.RemoteService);
				srv.Close();
				}
			
			// A kept server that is not listening is started again here, so a failed TryListen is
			// retried on the next reconcile.
			foreach(PortForwarderServer srv in serversToActivate)
			{	if(!srv.IsListening)
					srv.Start();
				}

			ActivePorts = serversToActivate;
			}
		}
	}

/// <summary>
/// The JSON body of the "portforward" command. PortForwarderConnection sends it and CmdPortForward
/// parses it.
/// </summary>
public class CmdPortForwardRequest
{	[JsonProperty("service")] public string Service;
	}
	
// This is an instance of a PortForwaderServer which listens on LocalPort, and opens a cloud connection to /RemoteUser/RemoteDevice/RemoteService or /RemoteUser/RemoteService
public class PortForwarderServer : SocketServer
{	public int LocalPort;
	public string RemoteUser;
	public string RemoteService;
	public string RemoteDevice;		// Null until DiscoverRemote() is performed
	
	/// <summary>
	/// The TryListen result is only logged. A failure is not raised to the caller.
	/// </summary>
	public void Start()
	{	bool b = TryListen(LocalPort);
		Node.Log("TryListen(" + LocalPort.ToString() + ") -> /" + RemoteUser + "/" + RemoteService + " returned " + b.ToString());
		}
		
	/// <summary>
	/// Every accepted socket gets its own PortForwarderConnection.
	/// </summary>
	protected override void OnConnect(SocketConnectArgs a)
	{	new PortForwarderConnection(this, a);
		}
	}

// This object manages a single connection thru this forwarding tube
// Until a Channel is openned, and data is successfully passed back and forth on that channel - the connection is "half-open"
public class PortForwarderConnection
{	Socket				localSocket;
	ApiChannel			ch;

	PortForwarderServer	server;
	
	/// <summary>
	/// The socket is paused so nothing is read before a channel exists. Once a server has a
	/// RemoteDevice, later connections skip discovery.
	/// </summary>
	public PortForwarderConnection(PortForwarderServer server, SocketConnectArgs e)
	{	Node.Log("PortForward: new connection");
		this.server = server;
		localSocket = e.Socket;
		localSocket.Listen(this, "data", localSocket_onData);
		localSocket.Listen(this, "close", localSocket_onClose);
		localSocket.Pause();
		
		if(server.RemoteDevice==null)
			DiscoverRemote();
		else
			ConnectToRemote();
		}
	
	/// <summary>
	/// Sends "portforward.query" to the remote user. In the returned table, the row whose id equals
	/// RemoteService supplies the device, which is cached on the shared server. A failed query or
	/// no matching row closes the socket.
	/// </summary>
	void DiscoverRemote()
	{	DriveCommand cmd = new DriveCommand();
		cmd.Destination = new Destination(server.RemoteUser + "/CLOUD");		// A bit of a hack = use the remote currentuserroot identifier (unusable) that signifies the recipient is /localuser/remoteuser/CLOUD, not /remoteuser
		cmd.Command = "portforward.query";
		cmd.OnResult = delegate(string result, string data)
		{	if(result!="OK")
			{	Node.Log("portforward.query failed - close the socket");
				localSocket.Close();
				return;
				}
			GalvavoDataSource ds = new GalvavoDataSource();
			if(ds.Load(data))
			{	for(int i=0; i<ds.RowCount(); i++)
					{	GalvavoDataSourceRow r1 = ds.GetRow(i);
						if(ds.GetString(r1, "id") == server.RemoteService)
						{	server.RemoteDevice = ds.GetString(r1, "device");
							ConnectToRemote();
							return;
							}
						}
				}
			if(localSocket!=null)
				localSocket.Close();
			Assert.Fail("TODO: port " + server.RemoteService + " not found");
			};
		cmd.Go(null);
		}
	
	/// <summary>
	/// If the local socket closed while the channel was being opened, the new channel is closed and
	/// discarded. Otherwise the request is sent before the socket is resumed, so local data only
	/// starts flowing once the command is on its way.
	/// </summary>
	void ConnectToRemote()
	{	ConnectionManager.GetChannelTo(new Destination(server.RemoteUser, server.RemoteDevice), delegate(ConnectionNewChannelArgs nce)
		{	Node.Log("PortForward: GetChannel 1");
			if(localSocket==null)
			{	Node.Log("PortForward: GetChannel 2");
				if(nce.Channel!=null)
				{	nce.Channel.Close();
					}
				}
			else	// localSocket!=null
			{	Node.Log("PortForward: GetChannel 3");
				if(nce.Channel==null)
				{	Node.Log("PortForward: GetChannel 4");
					localSocket.Close();
					Node.Log("'" + server.RemoteDevice + "' is not online.");
					}
				else	// nce!=null
				{	Node.Log("PortForward: GetChannel 5");
					ch = nce.Channel;
					ch.SetFullPacketMode();
					ch.OnInput(ch_onInput);
					
					CmdPortForwardRequest req = new CmdPortForwardRequest();
					req.Service = server.RemoteService;
					ch.Execute("portforward", req);
					
					localSocket.Resume();
					}
				}
			});
		}

	/// <summary>
	/// Data is forwarded and flushed only when a channel exists. It is consumed either way.
	/// </summary>
	void localSocket_onData(object e)
	{	StreamDataArgs sda = (StreamDataArgs)e;
		Node.Log("PortForward: localSocket_onData " + sda.Length.ToString() + "b");
		if(ch!=null)
		{	ch.Write(sda.Data, sda.Offset, sda.Length);
			ch.Flush();
			}
		sda.ConsumeAll();
		}

	/// <summary>
	/// Closing the local side also closes the channel, so the remote end sees it.
	/// </summary>
	void localSocket_onClose(object e)
	{	Node.Log("PortForward: localSocket_onClose");
		localSocket.RemoveListener(this);
		if(ch!=null)
		{	ch.Close();
			ch = null;
			}
		localSocket = null;
		}

	/// <summary>
	/// Ping and pong are ignored. Close or EOF tears down both sides and unhooks the channel.
	/// Binary payloads are copied to the local socket if it is still open.
	/// </summary>
	void ch_onInput(ConnectionInputArgs e)
	{	Node.Log("PortForward: ch_onInput");
		if(e.IsPing || e.IsPong)
			return;

		if(e.IsEOC)
		{	Assert.Fail("Wasn't expecting an EOC - was expecting EOF");
			}

		if(e.IsClosed || e.IsEOF)
		{	// Remote isn't going to send anything else
			if(localSocket!=null)
			{	localSocket.RemoveListener(this);
				localSocket.Close();
				localSocket = null;
				}
			ch.RemoveListener(this);
			ch.OnInput(null);
			ch = null;
			}
		else if(e.IsBinary)
		{	if(localSocket!=null)
			{	localSocket.Write(e.Data, e.Offset, e.Length);
				}
			e.ConsumeAll();
			}
		else
			Assert.Fail("PortForwarderServer.ch_onInput failed to handle PayloadType " + e.PayloadType.ToString());
		}
	}
}
