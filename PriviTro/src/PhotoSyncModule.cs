/*
 * Coordinates photo sync on this device through static state: a shared status object that is
 * pushed to the client, and the running PhotoSync held in cur under syncLock. Init subscribes once
 * to devices.ini, and when this device's section lacks the PhotoSync keys it locks the file and
 * writes defaults. Try decides whether a sync may start (logged in, not already active, not
 * paused, autocopy on) and then calls SyncAll. The Paused setter aborts the run or restarts it.
 * SendUpdate merges status notifications into one per tick.
 */
using System;
using NodeNet;

namespace PriviTro
{
	#region PhotoSyncModule
	public class PhotoSyncModule
	{
		/// <summary>
		/// GetUpdateInfo creates this lazily in state "inactive". Try sets it to null so the next
		/// caller gets a fresh one.
		/// </summary>
		private static JsonPhotoSyncUpdateRequest _UpdateInfo;
		public static JsonPhotoSyncUpdateRequest GetUpdateInfo()
		{
			if (_UpdateInfo == null)
			{
				_UpdateInfo = new JsonPhotoSyncUpdateRequest();
				_UpdateInfo.syncstate = "inactive";
			}

			return _UpdateInfo;
		}

		public static void Load()
		{
		}

		internal static object syncLock = new object();
		public static PhotoSync cur;
		private static bool listeningForOptionChange = false;

		public static void Init()
		{
			// The flag makes Init idempotent: only the first call registers the changed listener
			// and requests a refresh.
			if (listeningForOptionChange) return;
			listeningForOptionChange = true;

			CloudIniFile iniFile = CloudIniFiles.Get("/cloud/.private/devices.ini", null, onOptionsChanged);
			// Refresh triggers a load, and onOptionsChanged runs only when the loaded content
			// differs from what was last seen.
			iniFile.Refresh();
		}

		private static void onOptionsChanged(object _e)
		{
			var e = (CloudIniFileChangedEventArgs)_e;
			CloudIniFile iniFile = e.File;
			IniFile ini = iniFile.Ini;

			string sectionName = App.DeviceName;
			// A missing photosyncfromfolder is taken as the sign that the whole default set is
			// absent.
			if (ini.GetValue(sectionName, "photosyncfromfolder", null) == null)
			{
				// This device was not configured for PhotoSync, so add some default properties
				iniFile.Lock().Then(onIniLocked);
			}
		}

		private static object onIniLocked(Promise p)
		{
			CloudIniFile cf = (CloudIniFile)p.GetObjectValue("file");
			IniFile ini = cf.Ini;

			string r = (string)p.Result;
			if (r != "OK")
			{
				Node.Log("initIniFile - err=" + r);
				return null;
			}

			// This device was not configured for PhotoSync, so add some default properties
			IniSection section = ini.GetSection(App.DeviceName);
			// Example: a device named Phone1 gets /Phone1/Camera as its source folder.
			section.SetValue("photosyncfromfolder", "/" + App.DeviceName + "/Camera");
			section.SetValue("photosynctofolder", "/cloud/photo");
			section.SetValue("photosyncwifionly", "1");
			section.SetValue("photosyncdirectonly", "1");
			section.SetValue("photosynclastsynctimestamp", "");
			section.SetValue("photosyncpaused", "0");

			cf.Save();
			return null;
		}

		private static void AbortActive()
		{
			Node.Log("AbortActive 1");
			if (cur == null) return;

			Node.Log("AbortActive 2");
			cur.Abort();
			Node.Log("AbortActive 3");
			cur = null;
			Node.Log("AbortActive 4");
		}

		public static string GetNotificationText()
		{
			JsonPhotoSyncUpdateRequest u = _UpdateInfo;
			if (u != null)
			{
				if (u.syncstate == "active.copy")
				{
					// Only the active.copy state yields text, and every other state returns null.
					// For example, 12345 remaining files reads "Copying 12,345 photos...".
					return "Copying " + u.filesRemaining.ToString("#,##0") + " photos...";
				}
			}

			return null;
		}

		static string Result;

		public static void SetState(string state, string result = null)
		{
			GetUpdateInfo().syncstate = state;
			Result = result;
		}
		
		public static void CountPhotos()
		{
			Init();

			Node.Log("CountPhotos");

			lock (syncLock)
			{
				// Counting is skipped while a sync is held in cur.
				if (cur != null) return;

				Node.Log("Starting PhotoSync");

				JsonPhotoSyncUpdateRequest pu = GetUpdateInfo();
				pu.filesRemaining = 0;
				pu.bytesRemaining = 0;
				pu.SetLastUpdate("Counting files...");
				SendUpdate();

				PhotoSync ps = new PhotoSync();
				ps
				.CountFiles()
				.Then(delegate (Promise pp)
				{
					JsonPhotoSyncUpdateRequest pu2 = GetUpdateInfo();	// Might be a different one by now
					pu2.filesRemaining = ps.FilesRemaining;
					pu2.bytesRemaining = ps.BytesRemaining;
					pu2.SetLastUpdate(null);
					if (PhotoSyncModule.Paused)
						pu2.syncstate = "paused";
					else
						pu2.syncstate = "inactive";

					SendUpdate();
					return null;
				});
			}
		}

		public static void InitMobile()
		{
			Init();
			CountPhotos();
			SendUpdate();
		}

		private static bool updateQueued = false;

		/// <summary>
		/// Several calls in one tick send a single notification, because the flag stays set until
		/// SendUpdateNow runs and clears it.
		/// </summary>
		public static void SendUpdate()
		{
			if (!updateQueued)
			{
				updateQueued = true;
				Node.NextTick(SendUpdateNow);
			}
		}

		private static void SendUpdateNow()
		{
			// The flag is cleared first, so a SendUpdate issued during the notification queues
			// another one.
			updateQueued = false;
			if (_UpdateInfo != null)
				App.TryNotifyClient("photo.update", _UpdateInfo);
		}

		public static bool Paused
		{
			get
			{
				if (_UpdateInfo == null) return false;
				if (_UpdateInfo.syncstate == "paused") return true;
				return false;
			}
			set
			{
				Node.Log("Set Paused to " + value + " from " + GetUpdateInfo().syncstate, "Paused");
				if (value == true)
				{
					// Pausing, in the lock, so that a run on a background thread can't set its
					// state after this one.
					lock (syncLock)
					{
						SetState("paused");
						AbortActive();
					}
				}
				else
				{
					// Unpausing
					JsonPhotoSyncUpdateRequest ui = GetUpdateInfo();
					// Unpausing restarts only from the paused state. The restart is a
					// user-initiated Try, so the pause and autocopy checks are bypassed.
					if (ui.syncstate == "paused")
					{
						SetState("inactive");
						Try(PhotoSyncTryReason.UserInitiated);
					}
				}
				SendUpdate();
			}
		}

		public static bool InProgress
		{
			get
			{
				return IsInProgress(GetUpdateInfo().syncstate);
			}
		}

		public static bool IsInProgress(string state)
		{
			// Any state with the active. prefix counts, for example active.copy.
			if (state.StartsWith("active.")) return true;
			return false;
		}

		/// <summary>
		/// Until devices.ini has been loaded there is no Ini, so the options wait for one load
		/// (the defaults are used if it fails).
		/// </summary>
		public static Promise GetOptions()
		{
			CloudIniFile file = CloudIniFiles.Get("/cloud/.private/devices.ini");
			// Load's own result is ignored: ReadOptions reads file.Ini after the load, whatever
			// the outcome.
			if (file.Ini == null)
				return file.Load().Then(delegate (Promise l) { return ReadOptions(file.Ini); });
			return ReadOptions(file.Ini);
		}

		static Promise ReadOptions(IniFile ini)
		{
			Promise p = new Promise();

			Node.Log("PhotoSyncModule.GetOptions...", "GetOptions");
			PhotoSyncOptions opts = new PhotoSyncOptions();

			// Without the ini or this device's section, every option keeps the PhotoSyncOptions
			// defaults.
			IniSection section = ini == null ? null : ini.FindSection(App.DeviceName);
			if (section != null)
			{
				opts.FromFolderMD = section.GetValue("photosyncfromfolder");
				opts.ToFolderMD = section.GetValue("photosynctofolder");
				opts.WifiOnly = section.GetBoolValue("photosyncwifionly");
				opts.UploadDirectOnly = section.GetBoolValue("photosyncdirectonly");
				opts.LastSyncTimestamp = section.GetValue("photosynclastsynctimestamp");
				opts.PausedByUser = section.GetBoolValue("photosyncpaused");
			}

			Node.Log(Json.Stringify(opts), "GetOptions");
			p.ResolveObject(opts);
			return p;
		}

		public static void Try(PhotoSyncTryReason reason)
		{
			Node.Log("PhotoSync.Try reason=" + reason + ", state=" + GetUpdateInfo().syncstate + " from " + Environment.StackTrace, "Try");

			if (App.Client.UserIsValid == false)
			{
				// Not logged in
				return;
			}
			else if (reason == PhotoSyncTryReason.Init)
			{
				// Init only subscribes and refreshes. It does not start a sync.
				Init();
				return;
			}

			// This is checked before the pause test, so an active run is not restarted even for a
			// user request.
			if (InProgress)
			{
				// Already in progress
				return;
			}
			else if (reason != PhotoSyncTryReason.UserInitiated)
			{
				// Only users can initiate this stuff when paused.
				// Otherwise it will make the pause button flap
				if (Paused)
				{
					// Don't initiate a sync, because the user has Paused
					SendUpdate();
					return;
				}

				// Automatic reasons also need the fileman option fm.photosync.autocopy to be
				// exactly "1". Any other value, including null, stops here.
				string autocopy = App.GetLocalOption("fileman", "fm.photosync.autocopy");
				Node.Log("fm.photosync.autocopy=" + App.V(autocopy), "Try");

				if (autocopy != "1")
				{
					// Disabled in the GUI
					Node.Log("fm.photosync.autocopy=" + App.V(autocopy) + " so not copying for " + reason, "Try");
					SendUpdate();
					return;
				}
			}

			if (App.UserName == null)
			{
				// We still don't know what our user name is (probably because the App just started)
				SetState("inactive");
				return;
			}

			lock (syncLock)
			{
				// NOW, in the lock, we really determine if we are in progress
				if (cur != null)
				{
					Node.Log("cur != null, state=" + GetUpdateInfo().syncstate, "Try");
					Assert.IsNull(cur, "cur != null, state=" + GetUpdateInfo().syncstate);
				}

				Node.Log("Starting PhotoSync", "Try");

				// Dropping the status object makes the next GetUpdateInfo create a fresh one in
				// state inactive for the new run.
				_UpdateInfo = null;

				PhotoSync ps = new PhotoSync();
				// cur is set inside the lock so that Paused and CountPhotos see the new run, and
				// SyncAll is started last.
				cur = ps;
				ps.Reason = reason;
				ps.SyncAll();
			}
		}
	}
	#endregion
}
