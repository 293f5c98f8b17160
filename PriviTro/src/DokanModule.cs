using System;
using System.Collections.Generic;
using DokanNetMirror;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// The device side of the virtual drive: answers the dokan.* commands that a drive
	/// (DokanNetMirror.Mirror) sends, against this device's files. A file that a drive handle
	/// opens stays open on the channel the handle uses, until dokan.cleanup or the channel closes.
	/// Where the Dokan driver is (Windows), it also mounts this device's own drive once signed in.
	/// </summary>
	public class DokanModule : Module
	{
		/// <summary>
		/// The Dokan library while the drive is mounted; null where it is not.
		/// </summary>
		public static DokanNet.Dokan Dokan;

		static Dictionary<ApiChannel, DokanOpenFile> openFiles = new Dictionary<ApiChannel, DokanOpenFile>();
		/// <summary>
		/// The mounted drive, kept for as long as the process runs.
		/// </summary>
		static DokanNet.DokanInstance instance;

		public DokanModule()
		{
			ModuleName = "MyDrive.Dokan";
			// Only Windows has the driver; on Mono even constructing Dokan ends the process.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				App.Events.ListenOnce("login.completed", Mount);
		}

		/// <summary>
		/// Mounts Mirror at [MyDrive.Dokan] mountpoint (default p:\). Without the driver the
		/// drive is simply not there.
		/// </summary>
		void Mount()
		{
			string mountPoint = GetIniString("mountpoint", "p:\\");
			Mirror mirror = new Mirror();
			Node.OnBackgroundThread(delegate()
			{
				try
				{
					Dokan = new DokanNet.Dokan(new DokanNet.Logging.NullLogger());
					instance = new DokanNet.DokanInstanceBuilder(Dokan)
						.ConfigureOptions(delegate(DokanNet.Native.DOKAN_OPTIONS options)
						{
							options.MountPoint = mountPoint;
							options.Options = DokanNet.DokanOptions.FixedDrive;
						})
						.Build(mirror);
					Log("Dokan drive mounted at " + mountPoint);
				}
				catch (Exception e)
				{
					Log("Dokan drive not mounted: " + e.Message);
					Dokan = null;
				}
			});
		}

		public override void RegisterCommands()
		{
			AddCommand("dokan.createfile", typeof(CmdDokanCreateFile));
			AddCommand("dokan.getfileinfo", typeof(CmdDokanGetFileInfo));
			AddCommand("dokan.readfile", typeof(CmdDokanReadFile));
			AddCommand("dokan.writefile", typeof(CmdDokanWriteFile));
			AddCommand("dokan.setattr", typeof(CmdDokanSetAttr));
			AddCommand("dokan.setfiletime", typeof(CmdDokanSetFileTime));
			AddCommand("dokan.delfile", typeof(CmdDokanDelFile));
			AddCommand("dokan.deldir", typeof(CmdDokanDelDir));
			AddCommand("dokan.movefile", typeof(CmdDokanMoveFile));
			AddCommand("dokan.setfilelength", typeof(CmdDokanSetFileLength));
			AddCommand("dokan.cleanup", typeof(CmdDokanCleanup));
		}

		/// <summary>
		/// The file open on the channel, or null.
		/// </summary>
		public static DokanOpenFile GetOpenFile(ApiChannel ch)
		{
			lock (openFiles)
			{
				DokanOpenFile f;
				openFiles.TryGetValue(ch, out f);
				return f;
			}
		}

		/// <summary>
		/// Keeps f open on the channel in place of any earlier file; it is closed when the channel
		/// closes.
		/// </summary>
		public static void SetOpenFile(ApiChannel ch, DokanOpenFile f)
		{
			CloseOpenFile(ch);
			lock (openFiles)
			{
				openFiles[ch] = f;
			}
			Node.OnEventThread(delegate()
			{
				ch.RemoveListener(openFiles, "close");
				ch.Listen(openFiles, "close", delegate(object a)
				{
					CloseOpenFile(ch);
				});
			});
		}

		public static void CloseOpenFile(ApiChannel ch)
		{
			DokanOpenFile f;
			lock (openFiles)
			{
				if (!openFiles.TryGetValue(ch, out f))
					return;
				openFiles.Remove(ch);
			}
			f.Stream.Dispose();
		}
	}
}
