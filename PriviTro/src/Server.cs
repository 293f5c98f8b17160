/*
 * Starts and runs the application. Start registers events, creates the HTTP server, declares its
 * dependencies, loads the fixed modules plus any named in server.modules, and starts the
 * background event loop. Once the loop runs, dependencies execute, "eventloop" is resolved, and
 * two self-rescheduling timers begin: a 60-second heartbeat that detects sleep, and a 5-second
 * check that saves changed config and exits when kill.txt appears. HTTP startup retries every
 * second until it succeeds, then emits http.up and resolves "http". Destroy and Quit tear down
 * modules and HTTP.
 */
using System;
using System.Data;
using System.Net;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using NodeNet;

namespace PriviTro {
	/// <summary>
	/// Orders files by name using culture-sensitive string.Compare.
	/// </summary>
	internal class FileInfoComparer : IComparer<FileInfo> {
		public int Compare(FileInfo x, FileInfo y) {
			return string.Compare(x.Name, y.Name);
		}
	}
	public class Server : EventEmitter {
		public MyHttpServer http;
		public List<Module> Modules;
		public long StartTime;
		public string StartedAt;
		public bool IsTesting;

		/// <summary>
		/// -1 means there is no counter yet, and -2 means a counter search ran without result or is
		/// running. Any other value is the last "% Processor Time" reading.
		/// </summary>
		private float _Cpu= -1;
		private PerformanceCounter CpuCounter;
		private long cpuTimerID;
		private long tc;
		private bool wantExit;
		private int nFailed;
		
		
		private void Reset() {
			string privateFolder= App.ResolveFileName("{app.private}");
			if(!Directory.Exists(privateFolder)) return;
			try {
				Directory.Delete(privateFolder, true);
			} catch(Exception e) {
				Assert.Fail(e.ToString());
			}
		}
		/// <summary>
		/// Fields are set to null as each part is torn down, so a repeated call skips those parts.
		/// App's server reference is cleared only when it points at this instance.
		/// </summary>
		public void Destroy() {
			App.Log("Server.Destroy", "Destroy", 59);
			if(Modules != null) {
				foreach(Module m in Modules) {
					m.Destroy();
				}
				Modules= null;
			}
			if(http != null) {
				http.StopHttp();
				http= null;
			}
			if(App.Server == this) App._Server= null;
			Node.Events.RemoveListener(this);
		}
		/// <summary>
		/// Returns 0 after a normal start. If _Start throws, it logs the exception, calls Destroy
		/// and returns 1.
		/// </summary>
		public int Start(string[] args) {
			try {
				App.Log("Server.Start", "Start", 81);
				int n= _Start(args);
				App.Log("Server.Start returning "+n.ToString(), "Start", 83);
				return n;
			} catch(Exception e) {
				App.Log("Server.Start threw exception:", "Start", 89);
				App.Log(e.ToString(), "Start", 90);
				Destroy();
				return 1; // error code
			}
		}
		private int _Start(string[] args) {
			// While this local switch is false, neither the CPU counter nor its 5-second timer is
			// set up, and CpuUsage stays -1.
			bool HAVE_CPU= false;
			cpuTimerID= 0;
			
			base.AddSupportedEvents("http.up");
			base.AddSupportedEvents("wakefromsleep");
			base.AddSupportedEvents("DatabaseReady");
			base.AddSupportedEvents("ini.loaded");

			if(HAVE_CPU) InitCpuCounter();
			
			StartTime= Node.TickCount;
			StartedAt= Node.GetTimeStamp();
			
			if(App.GetLocalOption("server", "testing", "N") == "Y") {
				IsTesting= true;
			}

			// A repeated Start destroys the previous run's modules before creating a fresh list.
			if(Modules != null) {
				foreach(Module m in Modules) {
					m.Destroy();
				}
			}
			Modules= new List<Module>();
			
			App.Config.Log();
			App.LogToFile("Server._Start");


			http= new MyHttpServer();

			nFailed= 0;
			// The first "http" registration runs httpDependenciesMet once "eventloop" is resolved.
			// The second, with no callback, adds a "client.port" requirement and is marked for
			// manual resolution; onHttpStarted later calls Resolve("http").
			App.Dependencies.CreateModule("http", httpDependenciesMet).Requires("eventloop");
			App.Dependencies.CreateModule("http", null).Requires("client.port").MustManuallyResolve();

			// The home folder is made absolute before "~/mydrive" is created beneath it.
			App.HomeFolder= Path.GetFullPath(App.Config.GetValue("server", "home", App.HomeFolder));
			App.CreateFolder("~/mydrive");


			if(HAVE_CPU) cpuTimerID= Node.SetInterval(5000, CpuTimer);

			startupApp();

			// Progress markers are appended to shutdown.txt at each stage; SetFileContent drops a
			// marker it cannot write.
			SetFileContent("shutdown.txt", "1\r\n");
			SetFileContent("shutdown.txt", "1a\r\n");
			Node.StartBackground(onEventLoopStarted);
			Node.Events.Listen(this, "restart", onNodeRestart);

			SetFileContent("shutdown.txt", "2 - node quit\r\n");
			return 0;
		}
		private void onNodeRestart() {
			App.LogToFile("onNodeRestart Node.IsRunning="+Node.IsRunning);
			if(!Node.IsRunning) {
				Node.Log("Restarting node event loop", "onNodeRestart", 217);
				Node.SetTimeout(1000, new GCallbackNoArgs(onNoOp));
				/// because node.exe won't exit if 'restart' fires
				/// synchronously after the first swipeout. We queue a no-op
				/// timer then call StartBackground(null) to bring
				/// node.exe back to life
				Node.StartBackground((GCallback)null); 
			}
		}
		private void onNoOp() {
		}
		private void startupApp() {
			GCommand.Test();

			LoadModule(new MyDriveModule());
			LoadModule(new DokanModule());
			LoadModule(new CallModule());

			App.IsClient= true;
			LoadModule(new ClientModule());

			// The setting is upper-cased and split on commas without trimming. For example,
			// "mydrive.ci," yields "MYDRIVE.CI" and "", which loads the CI module and skips the
			// empty entry. An entry with a space, or any other name, fails the assertion.
			string[] v= App.Config.GetValue("server", "modules", "").ToUpper().Split(',');
			foreach(string t in v) {
				if(t == "" || t == "MYDRIVE.CLIENT") {
					/// empty entries come from an empty setting or a trailing ','; the client module is already loaded
					continue;
				}
				if(t == "MYDRIVE.CI") {
					LoadModule(new CIModule());

				} else Assert.Fail("Module '"+t+"' doesn't exist.");
			}

			LoadModule(new LocalMediaPlayerAddIn());
			
			LoadModule(new PortForwarderModule());
			LoadModule(new ShareModule());
			LoadModule(new OptionsModule());
			LoadModule(new RoomsModule());
		}
	
		/// <summary>
		/// On a write error it pauses 100 ms and discards the text rather than retrying.
		/// </summary>
		private void SetFileContent(string fileName, string content) {
			try {
				File.AppendAllText(fileName, content);
			} catch(Exception) {
				/// probably being accessed by CheckForRestart, so wait a bit and move on
				Thread.Sleep(100);
			}
		}

		public float CpuUsage {
			get {
				return _Cpu;
			}
		}
	
		private void CpuTimer() {
			if(CpuCounter == null) {
				_Cpu= -1;
				InitCpuCounter();
			} else {
				_Cpu= CpuCounter.NextValue();
				Node.Log("cpu="+_Cpu, "CpuTimer", 364);
			}
		}
		/// <summary>
		/// Scans the "Process" category for instance names containing the lower-cased process name.
		/// An instance counts as this process if its name contains the pid or its "ID Process" raw
		/// value equals the pid. On a match it creates a "% Processor Time" counter and takes a
		/// first reading at once; the first NextValue of such a rate counter returns 0. If nothing
		/// matches, _Cpu stays -2.
		/// </summary>
		private void InitCpuCounter() {
			_Cpu= -2;
			int pid= Process.GetCurrentProcess().Id;
			string name= Process.GetCurrentProcess().ProcessName.ToLower();

			string spid= pid.ToString();
			Node.Log("InitCpuCounter 1", "InitCpuCounter", 383);
			PerformanceCounterCategory cat= new PerformanceCounterCategory("Process");
			Node.Log("InitCpuCounter 2", "InitCpuCounter", 386);

			string[] instances= cat.GetInstanceNames();
			Node.Log("InitCpuCounter("+pid.ToString()+"/"+name+"):", "InitCpuCounter", 388);
			foreach(string inst in instances) {
				if(inst.ToLower().Contains(name)) {
					bool isit= false;
					if(inst.Contains(spid)) isit= true; // quick win
					using(PerformanceCounter cnt= new PerformanceCounter("Process", "ID Process", inst, true)) {
						try {
							int h= (int)cnt.RawValue;
							Node.Log("  InitCpuCounter.instance="+inst+", pid="+h.ToString(), "InitCpuCounter", 407);
							if(h == pid) isit= true;
						} catch(Exception) {}
					}
					if(isit) {
						Node.Log("Using "+inst, "InitCpuCounter", 418);
						PerformanceCounter[] counters= cat.GetCounters(inst);
						foreach(PerformanceCounter cnt in counters) {
							Node.Log("  Process."+cnt.CounterName, "InitCpuCounter", 454);
						}
						this.CpuCounter= new PerformanceCounter("Process", "% Processor Time", inst);
						CpuTimer();
						return;
					}
				}
			}
			Node.Log("InitCpuCounter process '"+name+"' not found", "InitCpuCounter", 464);
		}
		/// <summary>
		/// The instance returned by CreateInstance is what gets stored. It is added to Modules
		/// before Init runs, so HasModule already finds it during Init.
		/// </summary>
		public void LoadModule(Module m) {
			m= m.CreateInstance();
			Assert.IsNotNull(m.ModuleName, "ModuleName is not set");
			Modules.Add(m);
			m.Init();
		}

		public bool HasModule(string name) {
			name= name.ToUpper();
			foreach(Module m in Modules) {
				if(m.ModuleName.ToUpper() == name) return true;
			}
			return false;
		}
	
		/// <summary>
		/// Heartbeat that reschedules itself every 60 s. If more than 120000 ms passed since the
		/// previous tick, the machine is taken to have slept; for example, a 300000 ms gap emits
		/// "wakefromsleep". The first call only records the tick, because tc is still 0.
		/// </summary>
		private void onTimeout() {
			long tc2= Node.TickCount;
			if(tc != 0) {
				int ms= Node.TicksToMs(tc2-tc);
				if(ms > 120000) {
					Node.Log(App.DeviceName+" woke from sleep after "+Node.MsToTime(ms), "onTimeout", 589);
					Emit("wakefromsleep");
				}
			}
			tc= tc2;
			Node.Log(App.DeviceName+" is alive", "onTimeout", 595);
			Node.SetTimeout(60*1000, onTimeout);
		}
		/// <summary>
		/// Runs on a background thread. When kill.txt exists, on5seconds is scheduled after 1 ms
		/// with wantExit set; otherwise after 5000 ms. on5seconds saves changed config, then either
		/// exits or queues this check again, which forms the 5-second loop.
		/// </summary>
		private void CheckForTerminate_Background() {
			if(File.Exists(App.ResolveFileName("%dev%/kill.txt"))) {
				wantExit= true;
				Node.SetTimeout(1, on5seconds);
			} else {
				Node.SetTimeout(5000, on5seconds);
			}
		}
		private void on5seconds() {
			if(App.Config.Dirty) App.SaveConfig();
			if(wantExit) {
				Node.Exit(0);
			} else Node.OnBackgroundThread(CheckForTerminate_Background);
		}
	
		/// <summary>
		/// Resolving "eventloop" after Execute triggers httpDependenciesMet. The heartbeat and the
		/// kill-file loop are then started once each.
		/// </summary>
		private void onEventLoopStarted(object unused) {
			Node.Log(">> App.Dependencies.Execute", "onEventLoopStarted", 634);
			App.Dependencies.Execute();
			App.Dependencies.Resolve("eventloop");
			Node.Log("<< App.Dependencies.Execute", "onEventLoopStarted", 637);
			onTimeout();
			Node.Log("onEventLoopStarted 1", "onEventLoopStarted", 639);
			on5seconds(); /// timer
			Node.Log("onEventLoopStarted 2", "onEventLoopStarted", 641);
		}
		private void httpDependenciesMet() {
			App.LogToFile("Server.httpDependenciesMet - start http");
			http.Start().Then(onHttpStarted);
		}
		/// <summary>
		/// nFailed counts failed attempts since the last success, and each failure schedules a new
		/// attempt after 1000 ms. The first success after any failures shows a toast and resets the
		/// count, then emits "http.up" and resolves the manually resolved "http" dependency.
		/// </summary>
		private object onHttpStarted(Promise p) {
			App.LogToFile("Server.onHttpStarted");
			if((string)p.Result != "ok") {
				/* retry */
				nFailed++;
				App.LogToFile("Failed("+nFailed+") to start App.Server.http");
				App.Toast("Failed("+nFailed+") to start HTTP");
				Node.SetTimeout(1000, httpDependenciesMet);
				return null;
			}

			if(nFailed > 0) {
				App.Toast("Started HTTP");
				nFailed= 0;
			}
			
			App.LogToFile("App.Server.http started");
			App.LogToFile("Server.onHttpStarted - emit http.up");
			Emit("http.up");
			App.Dependencies.Resolve("http");
			return null;
		}
		private void PrintStats() {
			Node.Log("", "PrintStats", 726);
			Node.Log(Globals.BuildDate, "PrintStats", 727);
			if(App.Config != null) Node.Log("Using ini: "+App.Config.FileName, "PrintStats", 728);
			
			if(http != null) {
				// The address shown for both HTTP and HTTPS is taken from the first listening
				// socket.
				if(http.Port != -1) Node.Log("HTTP listening on port "+http.Sockets[0].LocalEndPoint.Address.ToString()+":"+http.Port, "PrintStats", 731);
				if(http.SslPort != -1) Node.Log("HTTPS listening on port "+http.Sockets[0].LocalEndPoint.Address.ToString()+":"+http.SslPort, "PrintStats", 732);
			}
			IPHostEntry entry= Dns.GetHostEntry(Dns.GetHostName());
			foreach(IPAddress address in entry.AddressList) {
				Node.Log("  "+address.ToString(), "PrintStats", 738);
			}
		}
		private void Clear() {
			for(int i=0;i<20;i++) Console.WriteLine("");
		}
	
		public void Quit() {
			/// QuitOnEventThread will run AFTER any PromiseDone callbacks
			
			/// Cancel the CPU timer, so it stops keeping the event loop going:
			Node.ClearTimeout(this.cpuTimerID);
			cpuTimerID= 0;
			
			Node.Log("Quitting...", "Quit", 750);
			Node.NextTick(QuitOnEventThread);
		}
		/// <summary>
		/// HTTP is stopped before Node.Exit, so the listener is closed when the process leaves.
		/// </summary>
		private void QuitOnEventThread() {
			if(this.http != null) {
				http.StopHttp();
				http= null;
			}

			Node.Exit(0);
		}
	}
}
