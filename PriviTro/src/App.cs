using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// Application-wide state and helpers of the device app. Main fills Args, Config, Events,
	/// Dependencies and the server; sign-in fills the user and device names and LocalAccount.
	/// The members used only by the virtual drive are in App.Drive.cs.
	/// </summary>
	public static partial class App
	{
		#region State
		public static string[] Args;
		public static IniFile Config;
		public static EventEmitter Events;
		public static DependencyController Dependencies;
		public static BaseNativeApp Native;
		/// <summary>The tray that shows SetActive/SetInactive; set by Main.</summary>
		public static BaseTrayIcon Tray;

		public static Server _Server;
		public static Server Server
		{
			get { return _Server; }
		}

		/// <summary>The ClientModule instance, once the server has loaded it.</summary>
		public static ClientModule Client
		{
			get { return ClientModule.Instance; }
		}

		static string userName;
		static string upperUserName;
		/// <summary>Setting it also sets UpperUserName, as Account does.</summary>
		public static string UserName
		{
			get { return userName; }
			set
			{
				userName = value;
				UpperUserName = value;
			}
		}
		public static string UpperUserName
		{
			get { return upperUserName; }
			set { upperUserName = value == null ? null : value.ToUpper(); }
		}

		static string deviceName;
		static string deviceNameUpper;
		/// <summary>Setting it also sets DeviceNameUpper.</summary>
		public static string DeviceName
		{
			get { return deviceName; }
			set
			{
				deviceName = value;
				DeviceNameUpper = value;
			}
		}
		public static string DeviceNameUpper
		{
			get { return deviceNameUpper; }
			set { deviceNameUpper = value == null ? null : value.ToUpper(); }
		}
		/// <summary>The name this device answers to in paths and replies.</summary>
		public static string EffectiveDeviceName
		{
			get { return DeviceName; }
		}
		public static string EffectiveDeviceNameUpper
		{
			get { return DeviceNameUpper; }
		}

		public static Account LocalAccount;
		public static bool IsClient;
		public static bool ForceCloud;
		public static bool EnableBrowserSsl;
		public static bool Debugging = System.Diagnostics.Debugger.IsAttached;

		/// <summary>
		/// What "~" stands for in ResolveFileName. The user's home until [server] home says
		/// otherwise (Server._Start).
		/// </summary>
		public static string HomeFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

		/// <summary>Folder of browser.html and mobile.html.</summary>
		public static string WebRoot
		{
			get { return ResolveFileName("~/mydrive/web"); }
		}
		/// <summary>The %dev% folder of the development tree.</summary>
		public static string DevRoot
		{
			get
			{
				string dev = Environment.GetEnvironmentVariable("dev");
				if (string.IsNullOrEmpty(dev)) return Directory.GetCurrentDirectory();
				return dev;
			}
		}
		public static string FullExeName
		{
			get { return System.Reflection.Assembly.GetEntryAssembly().Location; }
		}

		/// <summary>
		/// Where music from other devices is cached, as a local folder and as a path on this device.
		/// The placeholders are those of BaseNativeApp.ResolvePath.
		/// </summary>
		public static string MusicCacheFS = "{MusicPath}/{fileuser}/{filedevice}/{fileshare}/{filepath}";
		public static string MusicCacheMD = "/{device}/musictemp/{fileuser}/{filedevice}/{fileshare}/{filepath}";

		/// <summary>Public links handed out by this device.</summary>
		public static PublicLinks Links = new PublicLinks();
		#endregion

		#region Forwarders
		public static void Log(string text, [CallerMemberName] string name = "", [CallerLineNumber] int line = 0)
		{
			Node.Log(text, name, line);
		}

		static string logFolder;
		/// <summary>Appends to {app.private}/privitro.log.</summary>
		public static void LogToFile(string text)
		{
			string fileName = ResolveFileName("{app.private}/privitro.log");
			string folder = Path.GetDirectoryName(fileName);
			if (folder != logFolder && CreateFolder(folder))
				logFolder = folder;
			Node.LogToFile(fileName, text);
		}

		public static void AddStat(string name, long value = 0)
		{
			Node.AddStat(name, (int)value);
		}

		/// <summary>
		/// NodeFile.ResolveFileName, with "~" taken as HomeFolder and "{app.private}" as the
		/// app's private folder under it.
		/// </summary>
		public static string ResolveFileName(string fileName)
		{
			if (fileName == null)
				return null;
			fileName = fileName.Replace("{app.private}", "~/mydrive/private");
			if (HomeFolder != null)
			{
				if (fileName == "~")
					fileName = HomeFolder;
				else if (fileName.StartsWith("~/") || fileName.StartsWith("~\\"))
					fileName = Path.Combine(HomeFolder, fileName.Substring(2));
			}
			return NodeFile.ResolveFileName(fileName);
		}

		public static void SetActive(string process)
		{
			if (Tray != null)
				Tray.SetActive(process);
		}
		public static void SetInactive(string process)
		{
			if (Tray != null)
				Tray.SetInactive(process);
		}

		static ErrorReporter errorReporter;
		public static void ReportException(Exception e)
		{
			if (errorReporter == null)
				errorReporter = new ErrorReporter();
			errorReporter.ReportException(e);
		}

		public static void Toast(string msg)
		{
			if (Native != null)
				Native.Toast(msg);
		}

		public static void SaveConfig()
		{
			if (Config != null && Config.Dirty)
				Config.Save();
		}
		#endregion

		#region Helpers
		static bool initDone;
		/// <summary>
		/// Sets up what depends on the loaded config: the home folder ([server] home, which
		/// Server._Start reads again) and the error reporter. Runs once; later calls do nothing.
		/// </summary>
		public static void Init()
		{
			if (initDone)
				return;
			initDone = true;
			if (Config != null)
			{
				HomeFolder = Path.GetFullPath(Config.GetValue("server", "home", HomeFolder));
				ErrorReporter.InitModule(Config);
			}
		}

		/// <summary>Null-safe value for log lines.</summary>
		public static string V(string s)
		{
			if (s == null)
				return "<null>";
			return s;
		}

		/// <summary>Creates the folder and its parents; true if it exists afterwards.</summary>
		public static bool CreateFolder(string path)
		{
			try
			{
				path = ResolveFileName(path);
				Directory.CreateDirectory(path);
				return true;
			}
			catch (Exception e)
			{
				Node.Log("CreateFolder '" + V(path) + "' failed: " + e.Message, "CreateFolder");
				return false;
			}
		}

		public static bool TryDeleteFile(string fileName)
		{
			try
			{
				File.Delete(ResolveFileName(fileName));
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>Returns null if the file can't be read.</summary>
		public static string[] TryReadAllLines(string fileName)
		{
			try
			{
				return File.ReadAllLines(ResolveFileName(fileName));
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>Turns both kinds of slash into this system's separator.</summary>
		public static string FixSlashes(string path)
		{
			if (path == null)
				return null;
			return path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
		}

		/// <summary>For example 512 bytes, 1.5 KB, 12.3 MB.</summary>
		public static string FileSizeToString(long size)
		{
			if (size < 1024)
				return size + " bytes";
			string[] units = { "KB", "MB", "GB", "TB" };
			double v = size / 1024.0;
			int i = 0;
			while (v >= 1024 && i < units.Length - 1)
			{
				v /= 1024;
				i++;
			}
			return v.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[i];
		}

		/// <summary>Month 1 is "Jan".</summary>
		public static string ShortMonthName(int month)
		{
			return CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(month);
		}

		const string randomChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
		/// <summary>20 random letters and digits, good for ids and tokens.</summary>
		public static string GenerateRandomString()
		{
			byte[] b = new byte[20];
			using (var rng = new RNGCryptoServiceProvider())
				rng.GetBytes(b);
			char[] c = new char[b.Length];
			for (int i = 0; i < b.Length; i++)
				c[i] = randomChars[b[i] % randomChars.Length];
			return new string(c);
		}

		/// <summary>Loopback, link-local and the private ranges of IPv4 and IPv6.</summary>
		public static bool IsAddressPrivate(string ip)
		{
			IPAddress a;
			if (ip == null || !IPAddress.TryParse(ip, out a))
				return false;
			if (IPAddress.IsLoopback(a))
				return true;
			byte[] b = a.GetAddressBytes();
			if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
			{
				if (b[0] == 10) return true;
				if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
				if (b[0] == 192 && b[1] == 168) return true;
				if (b[0] == 169 && b[1] == 254) return true;
				return false;
			}
			if (a.IsIPv6LinkLocal || a.IsIPv6SiteLocal) return true;
			return (b[0] & 0xFE) == 0xFC; // fc00::/7
		}

		/// <summary>True if the destination is this user (until a sign-in, the [client] user; none after a sign-out) on this device; a null user or device counts as local.</summary>
		public static bool IsLocal(Destination d)
		{
			if (d == null)
				return true;
			string user = UpperUserName ?? (Client == null || Client.SignedOut ? null : GetLocalOption("client", "user", "").ToUpper());
			if (d.User != null && d.User.ToUpper() != user)
				return false;
			if (d.Service != null && d.Service.ToUpper() != DeviceNameUpper && d.Service.ToUpper() != EffectiveDeviceNameUpper)
				return false;
			return true;
		}

		/// <summary>A cloud host for plain HTTP: a bare host name, with an optional port.</summary>
		public static void AssertIsMydriveHttp(string host)
		{
			Assert.IsNotNull(host);
			Assert.AreEqual(false, host.Contains("://"), "Expected a host name, got " + host);
			Assert.AreEqual(false, host.Contains("/"), "Expected a host name, got " + host);
		}

		/// <summary>A cloud host for HTTPS: a bare host name with its port, such as host:443.</summary>
		public static void AssertIsMydriveHttps(string host)
		{
			AssertIsMydriveHttp(host);
			Assert.AreEqual(true, host.Contains(":"), "Expected host:port, got " + host);
		}

		/// <summary>A WebSocket URL of a PriviTro server, such as wss://host/mydrive/ws.</summary>
		public static void AssertIsMydriveWebSocketUrl(string url)
		{
			Assert.IsNotNull(url);
			string u = url.ToLower();
			Assert.AreEqual(true, u.StartsWith("ws://") || u.StartsWith("wss://"), "Not a WebSocket URL: " + url);
			Assert.AreEqual(true, u.EndsWith("/ws"), "Not a PriviTro WebSocket URL: " + url);
		}

		/// <summary>A value of the local config; missing values give defaultValue.</summary>
		public static string GetLocalOption(string section, string key, string defaultValue = null)
		{
			return Config.GetValue(section, key, defaultValue);
		}

		/// <summary>Changes the local config; it is saved with the next SaveConfig.</summary>
		public static void SetLocalOption(string section, string key, string value)
		{
			Config.SetValue(section, key, value);
		}

		class CacheItem
		{
			public object Value;
			public long Tick;
			public int MS;
		}
		static Dictionary<string, CacheItem> cache = new Dictionary<string, CacheItem>();

		/// <summary>Keeps val under key for ms milliseconds.</summary>
		public static void Cache(string key, object val, int ms)
		{
			lock (cache)
			{
				cache[key] = new CacheItem() { Value = val, Tick = Node.TickCount, MS = ms };
			}
		}

		/// <summary>The cached value if it is younger than ms and than its own lifetime, else null.</summary>
		public static object GetCache(string key, int ms)
		{
			lock (cache)
			{
				CacheItem item;
				if (!cache.TryGetValue(key, out item))
					return null;
				int age = Node.TicksToMs(Node.TickCount - item.Tick);
				if (age > item.MS)
				{
					cache.Remove(key);
					return null;
				}
				if (age > ms)
					return null;
				return item.Value;
			}
		}

		static DownloadQueue downloadQueue;
		public static DownloadQueue GetDownloadQueue()
		{
			if (downloadQueue == null)
				downloadQueue = new DownloadQueue();
			return downloadQueue;
		}

		/// <summary>
		/// Posts an event to the local UI, which listens in this device's room DEVICE-CLIENT
		/// (joined with room.join). Returns false when no UI has joined.
		/// </summary>
		public static bool TryNotifyClient(string evt, object payload)
		{
			if (UpperUserName == null || DeviceName == null)
				return false;
			Room room = Rooms.FindRoom(UpperUserName + "/" + DeviceName + "/" + DeviceName + "-CLIENT");
			if (room == null || room.State != RoomState.Connected)
				return false;
			room.Post(null, evt, payload == null ? null : Json.Stringify(payload));
			return true;
		}

		static object accessLock = new object();
		/// <summary>
		/// Enters the app-wide guard; pairs with AllowAccess on the same thread. Calls may nest.
		/// </summary>
		public static void PreventAccess(string tag)
		{
			Monitor.Enter(accessLock);
		}
		public static void AllowAccess(string tag)
		{
			Monitor.Exit(accessLock);
		}
		#endregion
	}
}
