using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.IO;
using System.Diagnostics;

namespace PriviTro
{
	/// <summary>
	/// Define and manage folder syncs. These abstract away SyncOptions.
	/// </summary>
	public class FolderSync : NodeNet.EventEmitter
	{
		// PER-SYNC USER OPTIONS

		/// <summary>Each sync has a user-friendly name, this one is required. Will be set to a timestamp string by default.</summary>
		public string Name;
		/// <summary>The canonical folder for disambiguating conflicts. Example value: "Bob's Laptop:/Users/Bob/Documents". Required.</summary>
		public string AlphaFolder;
		/// <summary>If true, when a new file is found in AlphaFolder, it will be copied or moved to the PrimeFolder. Recommended default: True.</summary>
		public bool CopyNewAlphaToPrime;
		/// <summary>If true, when a file is modified in AlphaFolder, it will be copied or moved to the PrimeFolder. Recommended default: True.</summary>
		public bool CopyModifiedAlphaToPrime;
		/// <summary>If true, when a file is deleted in AlphaFolder, it will be deleted in the PrimeFolder. Recommended default: True.</summary>
		public bool CopyDeleteAlphaToPrime;
		/// <summary>A copy of AlphaFolder, which changes are merged into (and sometimes mirrored in AlphaFolder). Default: "laptop's name:/Users/laptop's username/Documents/[name of sync]". Example value: "Bob's Laptop:/Users/Bob/Documents/Work".</summary>
		public string PrimeFolder;
		/// <summary>If true, when a new file is found in PrimeFolder, it will be copied or moved to the AlphaFolder. Recommended default: True.</summary>
		public bool CopyNewPrimeToAlpha;
		/// <summary>If true, when a file is modified in PrimeFolder, it will be copied or moved to the AlphaFolder. Recommended default: True.</summary>
		public bool CopyModifiedPrimeToAlpha;
		/// <summary>If true, when a file is deleted in PrimeFolder, it will be deleted in the AlphaFolder. Recommended default: True.</summary>
		public bool CopyDeletePrimeToAlpha;
		/// <summary>How to change by default when both AlphaFolder and PrimeFolder have changed the same file. Options: AlphaWins, PrimeWins, MostRecent, Rename (Conflict file is copied to PrimeFolder, original file to AlphaFolder), Ignore. Recommended default: Rename.</summary>
		public FolderSyncConflictResolution ConflictResolution;
		/// <summary>If true, the sync will only occur when a WiFi connection is available. Defaults to true.</summary>
		public bool WiFiOnly;
		/// <summary>If true, the sync will only occur over a direct connection. Defaults to true.</summary>
		public bool DirectOnly;

		// READ-ONLY STATE
		/// <summary>The timestamp of the last sync, if known. Defaults to null.</summary>
		public string LastSyncTimestamp;

		/// <summary>If true, the sync is temporarily paused. Defaults to false.</summary>
		public bool Paused;

		/// <summary>
		/// Get the local syncs directory.
		/// </summary>
		/// <returns></returns>
		private static string GetPath()
		{
			return App.ResolveFileName("{app.private}/sync");
		}

		/// <summary>
		/// Get the local syncs filename for a sync.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		private static string GetFileName(string name)
		{
			return Path.Combine(GetPath(), "sync." + NodeNet.Node.HashFileName(name.ToLower()));
		}

		/// <summary>
		/// Get a list of all existing syncs.
		/// Note that refreshSyncsFromCloud() should ideally be called before this, unless you know you don't need the latest sync list.
		/// </summary>
		/// <returns></returns>
		public static List<FolderSync> GetAllSyncs()
		{
			var list = new List<FolderSync>();
			if (!Directory.Exists(GetPath())) return list;
			foreach (string f in Directory.GetFiles(GetPath(), "sync.*"))
			{
				var x = NodeNet.Json.TryParse<SyncOptions>(File.ReadAllText(f, Encoding.UTF8));
				if (x != null && x.name != null)
					Load(x.name, (FolderSync sync, string result) => { if (sync != null) list.Add(sync); });
			}
			return list;
		}

		/// <summary>Names of the syncs whose last pass failed; a sync is tried again once it is saved again.</summary>
		static HashSet<string> failed = new HashSet<string>();

		/// <summary>
		/// Get all existing, non-paused syncs that have not failed.
		/// Note that refreshSyncsFromCloud() should ideally be called before this, unless you know you don't need the latest sync list.
		/// </summary>
		/// <returns></returns>
		public static List<FolderSync> GetRunningSyncs()
		{
			lock (failed)
				return GetAllSyncs().FindAll(s => !s.Paused && !failed.Contains(s.Name.ToLower()));
		}

		/// <summary>
		/// Pull any changes from the cloud that form multi-laptop syncs.
		/// No sync definitions are kept in the cloud yet, so the local list is already the latest.
		/// </summary>
		public static void RefreshSyncsFromCloud(NodeNet.GCallbackNoArgs cb = null)
		{
			if (cb != null) cb();
		}

		/// <summary>
		/// Runs a pass of each running sync, one after the other (those for Wi-Fi only, only on
		/// Wi-Fi); each result, such as a failed pass's error, is logged.
		/// </summary>
		public static void ExecuteRunningSyncs()
		{
			// One round at a time: a sign-in during a round adds no second one.
			if (executing) return;
			executing = true;
			var queue = new Queue<FolderSync>(GetRunningSyncs().FindAll(s => !s.WiFiOnly || App.Native.GetConnectionType().StartsWith("WIFI")));
			FolderSyncCallback next = null;
			next = (FolderSync done, string result) =>
			{
				if (done != null)
					NodeNet.Node.Log("Folder sync '" + done.Name + "': " + result, "ExecuteRunningSyncs");
				if (queue.Count > 0)
					queue.Dequeue().Execute(next);
				else
					executing = false;
			};
			next(null, null);
		}
		static bool executing;

		/// <summary>
		/// Load a sync from its name.
		/// The definitions are read from the local machine only.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="cb"></param>
		public static void Load(string name, FolderSyncCallback cb)
		{
			try
			{
				var x = NodeNet.Json.TryParse<SyncOptions>(File.ReadAllText(GetFileName(name), Encoding.UTF8));
				var fs = new FolderSync();
				fs.Name = x.name;
				fs.AlphaFolder = x.alphaFolder;
				fs.CopyNewAlphaToPrime = x.copyNewAlphaToPrime;
				fs.CopyModifiedAlphaToPrime = x.copyModifiedAlphaToPrime;
				fs.CopyDeleteAlphaToPrime = x.copyDeleteAlphaToPrime;
				fs.PrimeFolder = x.primeFolder;
				fs.CopyNewPrimeToAlpha = x.copyNewPrimeToAlpha;
				fs.CopyModifiedPrimeToAlpha = x.copyModifiedPrimeToAlpha;
				fs.CopyDeletePrimeToAlpha = x.copyDeletePrimeToAlpha;
				if (x.conflictResolution == "alphawins") fs.ConflictResolution = FolderSyncConflictResolution.AlphaWins;
				else if (x.conflictResolution == "primewins") fs.ConflictResolution = FolderSyncConflictResolution.PrimeWins;
				else if (x.conflictResolution == "mostrecent") fs.ConflictResolution = FolderSyncConflictResolution.MostRecent;
				else if (x.conflictResolution == "rename") fs.ConflictResolution = FolderSyncConflictResolution.Rename;
				else if (x.conflictResolution == "ignore") fs.ConflictResolution = FolderSyncConflictResolution.Ignore;
				else fs.ConflictResolution = FolderSyncConflictResolution.Rename;
				fs.WiFiOnly = x.wifiOnly;
				fs.DirectOnly = x.directOnly;
				fs.LastSyncTimestamp = x.lastSyncTimestamp;
				fs.Paused = x.paused;
				cb.Invoke(fs, "ok");
			}
			catch (Exception)
			{
				cb.Invoke(null, "errNotFound");
			}
		}

		public FolderSync()
		{

		}

		SyncOptions ToSyncOptions()
		{
			var x = new SyncOptions();
			if (Name == null) Name = NodeNet.Node.GetTimeStamp(); // if not specified, use the timestamp of when created
			x.name = Name;
			x.alphaFolder = AlphaFolder;
			x.copyNewAlphaToPrime = CopyNewAlphaToPrime;
			x.copyModifiedAlphaToPrime = CopyModifiedAlphaToPrime;
			x.copyDeleteAlphaToPrime = CopyDeleteAlphaToPrime;
			x.primeFolder = PrimeFolder;
			x.copyNewPrimeToAlpha = CopyNewPrimeToAlpha;
			x.copyModifiedPrimeToAlpha = CopyModifiedPrimeToAlpha;
			x.copyDeletePrimeToAlpha = CopyDeletePrimeToAlpha;
			if (ConflictResolution == FolderSyncConflictResolution.AlphaWins) x.conflictResolution = "alphawins";
			else if (ConflictResolution == FolderSyncConflictResolution.PrimeWins) x.conflictResolution = "primewins";
			else if (ConflictResolution == FolderSyncConflictResolution.MostRecent) x.conflictResolution = "mostrecent";
			else if (ConflictResolution == FolderSyncConflictResolution.Rename) x.conflictResolution = "rename";
			else if (ConflictResolution == FolderSyncConflictResolution.Ignore) x.conflictResolution = "ignore";
			x.wifiOnly = WiFiOnly;
			x.directOnly = DirectOnly;
			x.lastSyncTimestamp = LastSyncTimestamp;
			x.paused = Paused;
			return x;
		}


		public void Save(FolderSyncCallback cb = null)
		{
			// turn us into a SyncOptions
			var x = ToSyncOptions();

			// save it locally
			App.CreateFolder(GetPath());
			File.WriteAllText(GetFileName(Name), NodeNet.Json.Stringify(x), Encoding.UTF8);
			lock (failed) failed.Remove(Name.ToLower());
			if (cb != null) cb.Invoke(this, "ok");
		}

		public void Execute(FolderSyncCallback cb = null)
		{
			// turn us into a SyncOptions
			var x = ToSyncOptions();

			// sync it
			var engine = new Sync();
			// A finished pass reports "ok" and keeps its time, or reports its first error and
			// counts as failed (unless a device was only offline).
			engine.OnComplete(() =>
			{
				string result = "ok";
				if (engine.Errors != null && engine.Errors.Count > 0)
				{
					result = engine.Errors[0].Code + " " + engine.Errors[0].Text;
					if (engine.Errors[0].Code != "errOffline")
						lock (failed) failed.Add(Name.ToLower());
				}
				else
				{
					LastSyncTimestamp = NodeNet.Node.GetTimeStamp();
					Save();
				}
				if (cb != null) cb.Invoke(this, result);
			});
			engine.Process(x, App.LocalAccount);
		}
	}

	public class SyncError
	{
		[JsonProperty("code")]
		public string Code;
		[JsonProperty("text")]
		public string Text;
	}
}
