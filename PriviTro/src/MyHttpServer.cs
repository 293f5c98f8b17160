using System;
using System.IO;
using NodeNet;
using Newtonsoft.Json;

namespace PriviTro {
public class MyHttpServerVerResponse {
	[JsonProperty ("ver")]
	public string Version;
	[JsonProperty ("name")]
	public string Name;
}

public class MyHttpServer : HttpServer {
	public int Port;
	public int SslPort;
	public SocketCertificate Certificate;
	
	private string root;
	
	/// The url of media, eg /mydrive
	public string SitePrefix;
	
	private SslSocket sslSocket;
	private CertificateRenewer certificateRenewer;
	public int id;
	private bool isListening;
	
	/// The root of web folders
	public string RootFolder {
		get {
			return root;
		}
		set {
			root = value;
		}
	}
	
	public MyHttpServer () {
		id = lastID;
		lastID++;
		Log ("MyHttpServer.ctor");
		Port = -1;
		SslPort = -1;
		SitePrefix = "/";
	}

	public void StopHttp () {
		Log ("MyHttpServer.StopHttp");
		isListening = false;
		Close ();
		Node.Events.RemoveListener (this, "shutdown");
		Node.Events.RemoveListener (this, "restart");
	}
	
	Promise pStart;
	
	public Promise Start () {
		if (pStart != null)
			return pStart;

		pStart = new Promise ();
		Node.NextTick (startOnEventThread);
		return pStart;
	}
	
	void startOnEventThread () {
		root = App.WebRoot;
		
		Log ("MyHttpServer.Start");
		Listen (this, "error", onError);
		bool ok = ChangePorts ();
		if (!ok) {
			pStart.ResolveString ("err");
			pStart = null;
			return;
		}
		
		AddRoutes ();
		Listen (this, "request", _onRequest);
		
		Log ("HTTP listening on port " + Port + ", sslport " + SslPort);
		Node.Events.Listen (this, "shutdown", onNodeShutdown);
		Node.Events.Listen (this, "restart", onNodeRestart);

		pStart.ResolveString ("ok");
		pStart = null;
	}
	
	void onNodeShutdown () {
		Log ("MyHttpServer.onNodeShutdown");
		Close ();
		isListening = false;
	}
	
	void onNodeRestart () {
		Log ("MyHttpServer.onNodeRestart isListening=" + isListening);
		Node.NextTick (delegate () {
			Log ("onNodeRestart isListening=" + isListening);
			if (!isListening)
				ChangePorts ();
		});
	}
	
	static int lastID = 1;
	
	public bool ChangePorts () {
		Node.AssertIsEventThread ();
		Log ("ChangePorts Port=" + Port);

		Close ();
		isListening = false;
		if (Port == -1) Port = App.Config.GetIntValue ("http", "port", 1800);
		if (SslPort == -1) SslPort = App.Config.GetIntValue ("http", "ssl.port", -1);
		
		if (Port == -1 && SslPort == -1)
			return false;

		Log ("ssl port is " + SslPort);
		if (!TryListen (Port)) {
			Log ("http can't listen on port " + Port + " - port in use?");
			return false;
		}
		
		Port = Sockets [Sockets.Count - 1].LocalEndPoint.Port;
		Log ("ChangePorts Handle=" + Sockets [Sockets.Count - 1].Handle + ", Port=" + Port);
		
		if (SslPort != -1) {
			Log ("Start listening on ssl port");
			if (Certificate == null) {
				Log ("Loading ssl certificate");
				Certificate = new SocketCertificate ();
				if (Certificate.Load (App.Config.GetValue ("http", "ssl.pfx"),
					App.Config.GetValue ("http", "ssl.pfxpassword")) != 0) {
					Log ("Can't load certificate " +
						App.Config.GetValue ("http", "ssl.pfx"));
					Certificate = null;
					SslPort = -1;
				}
			}
		}
		if (SslPort != -1) {
			sslSocket = new SslSocket ();
			sslSocket.ServerName = App.Config.GetValue("http", "ssl.servername");
			sslSocket.Certificate = Certificate;
			Log ("Ssl '" + sslSocket.ServerName + "' listening on " + SslPort);
			Listen (sslSocket, SslPort);
			
			if (certificateRenewer == null) {
				certificateRenewer = new CertificateRenewer (this);
			}
		}

		isListening = true;
		return true;
	}

	void Log (string t) {
		App.LogToFile ("MyHttpServer(" + id + ").Log: " + t);
	}

	void AddRoutes () {
		string url = App.Config.GetValue("http", "url", "/mydrive");
		
		AddRoute ("GET", url + "/ver", onGetVer);
		AddRoute ("GET", url + "/", onHome);

		AddRoute ("GET", url + "/ws", RouteWebSocket);
		
		// These don't need ports or protocols in the correct names as /mydrive does
		AddRoute ("GET", "/.well-known/*", onLetsEncrypt);
		
		AddRoute ("GET", url + "/webworker", onWebWorker);
		AddRoute ("GET", url + "*", onRequest);
	}
		
	private void onError (object _e) {
		ErrorArgs e = (ErrorArgs) _e;
		if (e.Code == "EADDRINUSE") {
			Log ("Address in use");
			e.Handled = true;
			Node.Exit (1);
		}
	}
	
	private void RouteWebSocket (HttpServerRequestArgs e) {
		Log ("RouteWebSocket:");
		foreach (KeyValue kv in e.Request.Headers) {
			Log ("  " + kv.Key + ": " + kv.Value);
		}
		if (e.Request.Headers.GetIgnoreCase ("Sec-WebSocket-Key") != null) {
			Log ("RouteWebSocket - has Sec-WebSocket-Key");
			WebSocket ws = new WebSocket (e);
			Connection conn = new Connection (App.DeviceName);
			conn.SetIncomingSocket (ws);
		} else
			RenderFileNotFound (e);
	}
		
	public static void RenderFileNotFound (HttpServerRequestArgs e) {
		App.LogToFile ("404 " + e.EncodedUrl);
		
		e.SetStatus (404, "Not Found");
		e.SetHeader ("Content-Type", "text/html; charset=UTF-8");
		
		e.SetHeader ("Cache-Control", "no-cache,no-store");
		e.SetHeader ("Date", DateTime.Now.ToUniversalTime().ToString ("r"));
		e.SetHeader ("Access-Control-Allow-Origin", "*");
		
		if (e.Method == "GET") {
			string body = "<html><body>File not found. " + System.Net.WebUtility.HtmlEncode (e.Url.ToNiceString ()) + "</body></html>";
			e.SetHeader ("Content-Length", body.Length.ToString ());
			e.Write (body);
		}
		e.End ();
	}
	
	void onHome (HttpServerRequestArgs e) {
		HttpServerRequest req = e.Request;
		string userAgent = req.Headers.GetString ("User-Agent");
		string file = "browser.html";
		
		if (userAgent != null) {
			userAgent = userAgent.ToUpper ();
			// Android 4.3: "Mozilla/5.0 (Linux; U; Android 4.3; en-us; t1_1cgo Build/18.1.E.0.0) AppleWebKit/534.30 (KHTML, like Gecko) Version/4.0 Mobile Safari/534.30"
			// IOS 9.3.3 iPad2,5 "Mozilla/5.0 (iPad; CPU OS 9_3_3 like Mac OS X) AppleWebKit/601.1.46 (KHTML, like Gecko) Version/9.0 Mobile/13G34 Safari/601.1" 1536x2048 I'm not sure what url bar is
			// Safari 530.18: "Mozilla/5.0 (iPhone; U; CPU iPhone OS 4_0 like Mac OS X; en-us) AppleWebKit/530.18 (KHTML, like Gecko) Version/4.0 Mobile/7A341 Safari/528.16"
			// nexus6: "Mozilla/5.0 (Linux; Android 7.0; Nexus 6 Build/NBD92F) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/62.0.3202.84 Mobile Safari/537.36"

			if (userAgent.Contains ("ANDROID")) {
				file = "mobile.html";
			} else if (userAgent.Contains ("IPHONE") || userAgent.Contains("IPAD")) {
				// ios7: Mozilla/5.0 (iPad; CPU OS 7_0_3 like Mac OS X) AppleWebKit/537.51.1 (KHTML, like Gecko) Version/7.0 Mobile/11B508 Safari/9537.53
				// ios6: Mozilla/5.0 (iPad; CPU OS 6_0_1 like Mac OS X) AppleWebKit/536.26 (KHTML, like Gecko) Version/6.0 Mobile/10A523 Safari/8536.25
				file = "mobile.html";
			}
		}
		var fileServer = new MyHttpFileServer ();
		file = System.IO.Path.Combine (root, file);
		fileServer.Serve (e, file);
	}
	
	void onLetsEncrypt (HttpServerRequestArgs e) {
		string p = e.Request.Url.Path;
		bool failed = false;
		
		Log ("onLetsEncrypt " + p);
		if (!p.StartsWith ("/.well-known/"))
			failed = true;
		else if (p.Contains (".."))
			failed = true;
		
		if (failed) {
			Log ("onLetsEncrypt not valid");
			RenderFileNotFound (e);
			return;
		}
		
		HttpFileServer fileServer = new MyHttpFileServer ();
		string file = System.IO.Path.Combine (Environment.CurrentDirectory, p.Substring (1));
		Log ("onLetsEncrypt serving " + file);
		Log ("onLetsEncrypt serving " + System.IO.Path.GetFullPath (file));
		fileServer.Serve (e, file);
	}
	
	private void _onRequest (object e) {
		onRequest ((NodeNet.HttpServerRequestArgs) e);
	}

	void onRequest (HttpServerRequestArgs e) {
		if (e.Request.EncodedUrl == null) {
			Log ("Malformed HTTP request - disconnecting client");
			e.Disconnect ();
			return;
		}
		Log ("onRequest " + e.Method + " " + e.Request.EncodedUrl);
		
		foreach (Module m in App.Server.Modules) {
			if (m.OnRequest (e))
				return;
		}
		
		
		Url u = e.Request.Url;
		string page = u.Path;

		if (page == null) {
			RenderFileNotFound (e);
			return;
		}
		
		if (root == null || !page.ToUpper().StartsWith (SitePrefix)) {
			RenderFileNotFound (e);
			return;
		}
		
		page = App.ResolveFileName (page);
		Log ("  page = " + page);
		
		if (page.Contains ("\\\\") || page.Contains ("..") || page.Contains (":")) {
			RenderFileNotFound (e);
			return;
		}
		
		string file = null;
		
		if (page.StartsWith (Path.DirectorySeparatorChar.ToString ()))
			page = page.Substring (1);

		try {
			file = Path.Combine (root, page);
		} catch (Exception) {
			RenderFileNotFound (e);
			return;
		}
		
		if (!file.ToUpper ().StartsWith (root.ToUpper ())) {
			RenderFileNotFound (e);
			return;
		}
		
		MyHttpFileServer fileServer = new MyHttpFileServer ();

		fileServer.AllowCache = false;
		string fileLower = file.ToLower ();
		if (fileLower.Contains (".js") || fileLower.Contains (".html")) {
			fileServer.CacheControl = "no-cache,no-store";
		} else {
			fileServer.CacheControl = "max-age=" + (3600);
		}
		file = App.ResolveFileName (file);
		Log ("  MyHttpServer serving " + file);
		fileServer.Serve (e, file);
	}
	
	private void onWebWorker (HttpServerRequestArgs e) {
		MyHttpServerVerResponse rsp = new MyHttpServerVerResponse ();
		string body =
			"<!DOCTYPE html>\r\n" +
			"<html lang=\"en\"><head><meta name=\"google\" content=\"notranslate\" />\r\n" +
			"	<meta charset=\"UTF-8\" />\r\n" +
			"	<title>MyDrive Worker</title>\r\n" +
			"	<script type=\"text/javascript\">\r\n" +
			"function app_init(){\r\n" +
			"window.setTimeout(function(){\r\n" +
			"console.log(\"webworker is alive\");\r\n" +
			"app_init();\r\n" +
			"}, 1000);\r\n" +
			"}\r\n" +
			"app_init();\r\n" +
			"	</script>\r\n" +
			"</head>\r\n" +
			"<body onload=\"app_init()\">\r\n" +
			"</body>\r\n" +
			"\r\n" +
			"</html>\r\n" +
			"";

		e.SetStatus (200, "OK");
		e.SetHeader ("Date", DateTime.Now.ToUniversalTime().ToString ("r"));
		e.SetHeader ("Content-Type", "text/html; charset=UTF-8");
		e.SetHeader ("Cache-Control", "no-cache,no-store");
		e.SetHeader ("Access-Control-Allow-Origin", "*");
		
		rsp.Version = Globals.BuildDate;
		rsp.Name = App.DeviceName;
		
		e.Write (body);
		e.End ();
	}

	private void onGetVer (HttpServerRequestArgs e) {
		MyHttpServerVerResponse rsp = new MyHttpServerVerResponse ();
		e.SetStatus (200, "OK");
		e.SetHeader ("Date", DateTime.Now.ToUniversalTime().ToString ("r"));
		e.SetHeader ("Content-Type", "application/json; charset=utf-8");
		e.SetHeader ("Cache-Control", "no-store");
		e.SetHeader ("Access-Control-Allow-Origin", "*");
		
		rsp.Version = Globals.BuildDate;
		rsp.Name = App.DeviceName;
		
		e.Write (Helper.ToJson (rsp));
		e.End ();
	}
	
	public void SetSSlCertificate (SocketCertificate cert) {
		Certificate = cert;
		if (sslSocket != null)
			sslSocket.Certificate = cert;
	}
}
}
