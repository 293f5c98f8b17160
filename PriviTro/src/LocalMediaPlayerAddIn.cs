/*
 * Creates the single device player when the module is built and tracks which player, local or
 * remote, is current. It also maps drive paths to local cache locations by filling placeholders in
 * the configured templates. A resolved file name is kept inside the music folder, or an exception
 * is thrown.
 */
using System;
using System.IO;
using NodeNet;

namespace PriviTro
{
	public class LocalMediaPlayerAddIn : Module
	{
		/// <summary>
		/// CurrentPlayer is whichever player the switch methods selected, and DevicePlayer is
		/// always the local instance.
		/// </summary>
		public static IRemoteMediaPlayer CurrentPlayer = null;
		public static LocalMediaPlayer DevicePlayer = null;

		public LocalMediaPlayerAddIn()
		{
			ModuleName = "MyDrive.Media";
			// Only one module instance may exist at a time; Destroy clears DevicePlayer so that
			// another can be built.
			Assert.IsNull(DevicePlayer);
			DevicePlayer = new LocalMediaPlayer();
			CurrentPlayer = DevicePlayer;
		}

		public override void Destroy()
		{
			CurrentPlayer = null;
			DevicePlayer = null;
			base.Destroy();
		}

		public static IRemoteMediaPlayer SwitchToLocalPlayer()
		{
			App.LogToFile("LocalMediaPlayerAddIn.SwitchToLocalPlayer 1");
			CurrentPlayer = DevicePlayer;
			App.LogToFile("LocalMediaPlayerAddIn.SwitchToLocalPlayer 4");

			return CurrentPlayer;
		}

		public static IRemoteMediaPlayer SwitchToRemotePlayer(IRemoteMediaPlayer p)
		{
			CurrentPlayer = p;
			return CurrentPlayer;
		}

		public override void RegisterCommands()
		{
		}

		/// <summary>
		/// Fills the template's placeholders, lowercasing the file's parts and using this app's
		/// user name when the path names no user. Trailing slashes are stripped.
		/// </summary>
		public static string GetLocalMusicPathMD(string filename)
		{
			var file = new MyDrivePath(filename);
			string MusicCacheMD = App.MusicCacheMD;
			MusicCacheMD = MusicCacheMD.Replace("{device}", App.DeviceName);
			if (file.User == null)
			{
				MusicCacheMD = MusicCacheMD.Replace("{fileuser}", App.UserName.ToLower());
			}
			else
			{
				MusicCacheMD = MusicCacheMD.Replace("{fileuser}", file.User.ToLower());
			}
			MusicCacheMD = MusicCacheMD.Replace("{filedevice}", file.Device.ToLower());
			MusicCacheMD = MusicCacheMD.Replace("{fileshare}", file.Share.ToLower());
			MusicCacheMD = MusicCacheMD.Replace("{filepath}", file.Path.ToLower());
			while(MusicCacheMD.EndsWith("/"))
				MusicCacheMD = Helper.substring(MusicCacheMD, 0, MusicCacheMD.Length - 1);
			return MusicCacheMD;
		}

		/// <summary>
		/// Files on this device return their own path; all others map into the cache.
		/// </summary>
		public static string GetLocalMusicPathMD(PlayListFileItem item)
		{
			string canonicalName = item.GetCanonicalName();
			var dest = new Destination(canonicalName);
			if (App.IsLocal(dest))
			{
				return MyDrivePath.GetPath(canonicalName);
			}
			return GetLocalMusicPathMD(canonicalName);
		}

		/// <summary>
		/// Same substitution as GetLocalMusicPathMD, applied to the MusicCacheFS template.
		/// </summary>
		public static string GetLocalMusicPathFS(string filename)
		{
			var file = new MyDrivePath(filename);
			string MusicCacheFS = App.MusicCacheFS;
			MusicCacheFS = MusicCacheFS.Replace("{device}", App.DeviceName);
			if (file.User == null)
			{
				MusicCacheFS = MusicCacheFS.Replace("{fileuser}", App.UserName.ToLower());
			}
			else
			{
				MusicCacheFS = MusicCacheFS.Replace("{fileuser}", file.User.ToLower());
			}
			MusicCacheFS = MusicCacheFS.Replace("{filedevice}", file.Device.ToLower());
			MusicCacheFS = MusicCacheFS.Replace("{fileshare}", file.Share.ToLower());
			MusicCacheFS = MusicCacheFS.Replace("{filepath}", file.Path.ToLower());
			while(MusicCacheFS.EndsWith("/"))
				MusicCacheFS = Helper.substring(MusicCacheFS, 0, MusicCacheFS.Length - 1);
			return MusicCacheFS;
		}

		//test against MyDrive/user/device coming in from the app
		public static string GetLocalMusicFileName(MyDrivePath file)
		{
			string toFileName = null;
			if (file.Device != null && file.Device.ToUpper() == App.DeviceNameUpper)
			{
				if (file.User == null || file.UserUpper == App.UpperUserName)
				{
					toFileName = file.GetLocalName();
					Node.Log("GetLocalMusicFileName1=" + toFileName);
				}
			}
			string fullMusicCacheFS = App.Native.ResolvePath(App.MusicCacheFS,file);
			Node.Log("GetLocalMusicFileName2=" + App.MusicCacheFS);
			Node.Log("GetLocalMusicFileName3=" + fullMusicCacheFS);
			Node.Log("GetLocalMusicFileName4=" + file.File);
			Assert.IsNotNull(fullMusicCacheFS);
			if(toFileName == null)
			{
				string musicFolder = App.ResolveFileName(fullMusicCacheFS);
				toFileName = Path.Combine(musicFolder,file.File);
				// If file.File climbs out of the folder, for example "../../x.mp3", only its file
				// name "x.mp3" is kept; if that is still outside, an exception is thrown.
				if (!IsInsideFolder(toFileName, musicFolder))
				{
					toFileName = Path.Combine(musicFolder, Path.GetFileName(file.File));
					if (!IsInsideFolder(toFileName, musicFolder))
						throw new ArgumentException("Invalid file name: " + file.File);
				}
			}
			Node.Log("GetLocalMusicFileName('" + file.GetFullPath() + "') --> " + toFileName);
			return toFileName;
		}

		/// <summary>
		/// Compares full paths, ignoring case. The folder ends with exactly one separator, so
		/// "music2/a" is not counted as inside "music", and an empty folder means the current
		/// directory.
		/// </summary>
		private static bool IsInsideFolder(string path, string folder)
		{
			string fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
		}

		public static string GetLocalMusicFileName(PlayListFileItem item)
		{
			string canonicalName = item.GetCanonicalName();
			var dest = new Destination(canonicalName);
			// Local items are parsed and mapped straight to their own local name.
			if (App.IsLocal(dest))
			{
				MyDrivePath mdFile = new MyDrivePath();
				mdFile.Parse(canonicalName);
				return mdFile.GetLocalName();
			}
			return GetLocalMusicFileName(new MyDrivePath(item.FileName));
		}
	}
}
