using System;
using System.IO;
using System.Threading;
using NodeNet;

namespace PriviTro
{
	public class ArchiveDeploy
	{
		public string ArchiveRoot;

		public static bool DeployLatest(string package, string toFolder)
		{
			ArchiveDeploy ad = new ArchiveDeploy();
			// A null revision picks the highest archive, and an empty starting folder copies from
			// its root.
			return ad.Deploy(package, null, "", toFolder);
		}

		public ArchiveDeploy()
		{
			ArchiveRoot = "~/mydrive/archive";
			// Tests read archives from the development tree.
			if (App.Server.IsTesting)
				ArchiveRoot = Path.Combine(App.DevRoot, "archive");
		}

		public string GetRevFolder(string project, string rev)
		{
			if (rev == null)
				rev = GetLastArchiveForProject(project);
			// Null when the project has no archive folders.
			if (rev == null)
				return null;

			string fold = Path.Combine(App.ResolveFileName(ArchiveRoot), project.ToLower());
			return Path.Combine(fold, rev);
		}

		private string GetRev(string name)
		{
			// For some reason "xyz.2" > "xyz.10"  and "xyz.2.0" > "xyz.10.0".  So sad..
			// So we just pad it out
			int i = name.LastIndexOf(".");
			// Pads a single last digit: "xyz.2" becomes "xyz.02", so it sorts before "xyz.10".
			// Other parts are not padded.
			if (i > 0 && i == name.Length - 2)
			{
				name = name.Substring(0, i + 1) + "0" + name.Substring(name.Length - 1);
			}

			return name;
		}

		public string GetLastArchiveForProject(string project)
		{
			string fold = Path.Combine(App.ResolveFileName(ArchiveRoot), project.ToLower());

			DirectoryInfo di;
			DirectoryInfo[] directories;

			try
			{
				di = new DirectoryInfo(fold);
				directories = di.GetDirectories();
				string max = "";
				foreach (DirectoryInfo dist in directories)
				{
					string name = dist.Name.ToLower();
					// Folders whose names start with "x" are never chosen.
					if (name.StartsWith("x")) continue;
					if (string.Compare(GetRev(name), GetRev(max)) > 0)
					{
						max = dist.Name;
					}
				}
				// Any error, such as a missing folder, gives null, the same as having no archives.
				return (max == "" ? null : max);
			}
			catch (Exception)
			{
				// ignored
			}
			return null;
		}

		/// <summary>
		/// ArchiveRoot/{project}/{rev}
		/// {root}/main/file.txt  -->  /{startingFolder}/main
		///
		/// project              - Example: "main"   (also the archive folder, also the destination folder)
		/// startingFolder       - Example: "main"   (yeah, we can drill into sub-projects)
		/// rev                  - Example: "3.1.2"  or null for the greatest one available
		/// </summary>
		/// <param name="project">Project name - also the first folder in an archive</param>
		/// <param name="rev">Revision to copy or null for the greatest one available</param>
		/// <param name="startingFolder">Sub folder within the revision to copy from</param>
		/// <param name="toFolder">Destination</param>
		/// <returns></returns>
		public bool Deploy(string project, string rev, string startingFolder, string toFolder)
		{
			string frm = GetRevFolder(project, rev);
			if (frm == null) return false;
			if (!string.IsNullOrEmpty(startingFolder))
				frm = Path.Combine(frm, startingFolder);
			return CopyFiles(frm, App.ResolveFileName(toFolder));
		}

		/// <summary>
		/// Copies files from fromFolder to toFolder, including sub folders.
		/// </summary>
		/// <param name="fromFolder"></param>
		/// <param name="toFolder"></param>
		/// <returns></returns>
		private bool CopyFiles(string fromFolder, string toFolder)
		{
			Node.Log("CopyFiles '" + fromFolder + "' --> '" + toFolder + "'");

			if (!App.CreateFolder(toFolder)) return false;

			try
			{
				DirectoryInfo di = new DirectoryInfo(fromFolder);

				DirectoryInfo[] directories = di.GetDirectories();
				// Subfolders are copied first; the first failure stops the copy and leaves it
				// partly done.
				foreach (DirectoryInfo dist in directories)
				{
					if (!CopyFiles(Path.Combine(fromFolder, dist.Name), Path.Combine(toFolder, dist.Name)))
						return false;
				}

				FileInfo[] files = di.GetFiles("*", SearchOption.TopDirectoryOnly);
				foreach (FileInfo f in files)
				{
					bool retry = true;
					int tries = 0;
					while (retry)
					{
						retry = false;

						try
						{
							// Existing files are overwritten.
							File.Copy(Path.Combine(fromFolder, f.Name), Path.Combine(toFolder, f.Name), true);
						}
						catch (IOException) when (++tries < 500)
						{
							// If they use wget, it lags behind a little bit, and we get a "file is in use" exception here
							retry = true;
							Thread.Sleep(10);
						}
					}
				}
			}
			catch (Exception x)
			{
				Node.Log(x.ToString());
				return false;
			}
			return true;
		}
	}
}
