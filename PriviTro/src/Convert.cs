/*
 * Handles a convert command that turns a local file into an MP3 with ffmpeg and shares the result
 * as a public link. _run checks that the file is on this computer and maps it to a cache name
 * under ~/privitro/temp. If that file exists it answers at once; otherwise it starts ffmpeg and
 * polls it every 500 ms through OnTimeout. SendOK creates a link to the cached file and writes the
 * OK response. A nonzero ffmpeg exit deletes the output and reports an error.
 */
using System;
using System.IO;
using NodeNet;
using Newtonsoft.Json;
using System.Diagnostics;

namespace PriviTro {
	public class CmdConvertRequest {
		[JsonProperty("name")]
		public string Name;
	}
	public class CmdConvertResponse {
		[JsonProperty("name")]
		public string Name;
		[JsonProperty("status")]
		public string Status;
	}
	public class CmdConvert : PriviTroCmd {
		CmdConvertRequest arg;
		Process proc;
		string src;
		string dest;
		PriviTroPath p;

		/// <summary>
		/// The cache name is a hash of the upper-cased path plus its extension. Names that differ
		/// only in case therefore share one temp file, and the ".mp3" extension survives.
		/// </summary>
		public static string GetConvertedName(string name) {
			if (name == null) return null;
			Node.Log("Converting " + name, "GetConvertedName", 45);
			string ext = Path.GetExtension(name);
			if (string.IsNullOrEmpty(ext)) ext = "";
			name = Node.HashFileName(name.ToUpper()) + ext;
			name = "~/privitro/temp/" + name;
			name = App.ResolveFileName(name);
			Node.Log("Converted " + name, "GetConvertedName", 51);
			return name;
		}

		/// <summary>
		/// Any exception becomes a generic error for the client, while the full text goes to the
		/// node error log.
		/// </summary>
		protected override void x_Run() {
			try {
				_run();
			} catch (Exception ex) {
				Error("errError", "An error occurred.");
				Node.Error("CRASH", ex.ToString());
			}
		}

		private void _run() {
			this.arg = NodeNet.Json.TryParse<CmdConvertRequest>(Parameters);
			if (arg == null) {
				Error("errInvalid", "Invalid parameters.");
				return;
			}
			p = new PriviTroPath(arg.Name, LocalUserNameUpper);
			if (App.IsLocal(p.GetDestination()) == false) {
				Error("errInvalid", "Convert must execute on the computer with the file.");
				return;
			}

			// Get the destination file name, which will be a workspace file name, eg: "~/privitro/temp/<hash>.mp3"
			// This caches the disk file, so over time, it will go stale.
			src = p.GetLocalName(LocalAccount);
			// A quote is refused because the name is wrapped in quotes on the ffmpeg command line.
			if (src == null || src.Contains("\"")) {
				Error("errInvalid", "File name is invalid.");
				return;
			}
			App.CreateFolder("~/privitro/temp");
			dest = GetConvertedName(src + ".mp3");
			Node.Log("Checking for " + dest, "_run", 97);
			// A file left from an earlier run is answered at once, without starting ffmpeg.
			if (File.Exists(dest)) {
				Node.Log("  found", "_run", 100);
				SendOK();
				return;
			} else {
				Node.Log("  not found", "_run", 104);
				// Launch ffmpeg here.
				try {
					// [convert] ffmpeg: the ffmpeg program, such as /usr/bin/ffmpeg.
					string cmd = App.Config.GetValue("convert", "ffmpeg", @"c:\ffmpeg\bin\ffmpeg.exe");
					ProcessStartInfo psi = new ProcessStartInfo(cmd);
					psi.WindowStyle = ProcessWindowStyle.Minimized;
					// -nostdin keeps ffmpeg from reading console input.
					psi.Arguments = "-nostdin -i \"" + src + "\" \"" + dest + "\"";
					Node.Log("Executing : " + cmd, "_run", 112);
					Node.Log("          : " + psi.Arguments, "_run", 113);
					this.proc = Process.Start(psi);
					// Starts the polling loop, and the command stays open until OnTimeout sees the
					// process exit.
					OnTimeout();
				} catch (Exception ex) {
					Node.Log("Convert: " + ex.ToString(), "_run", 120);
					Error("errError", "ffmpeg could not be started.");
				}
			}
		}
		private void OnTimeout() {
			if (proc.HasExited) {
				Node.Log("ffmpeg returned " + proc.ExitCode, "OnTimeout", 129);
				if (proc.ExitCode != 0) {
					try { File.Delete(dest); } catch (Exception ex) { Node.Log("Convert: " + ex.ToString(), "OnTimeout", 131); }
					Error("errError", "An error occurred.");
					return;
				}
				SendOK();
			} else
				Node.SetTimeout(500, OnTimeout);
		}
		private void SendOK() {
			// Create the PublicLink entry
			PublicLink pl = App.Links.CreateLinkForLocalFile(RemoteUserNameUpper, src + ".mp3");
			// The response names the source path with ".mp3" appended, while the link serves the
			// cached file in dest.
			pl.SourceFile = p.GetFullPath() + ".mp3";
			pl.LocalFileName = dest;
			// Send response to the client
			var resp = new CmdConvertResponse();
			resp.Name = pl.SourceFile;
			resp.Status = "OK";
			Write("OK " + Helper.ToJson(resp));
			CommandFinished();
		}
	}
}
