using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// A list of folders with methods to find folders, add folders, etc.
	/// </summary>
	public class Folders : List<Folder>
	{
		// Folder drive paths separated by a vertical bar: "|C:\|D:\|E:\|"
		// This gets built up as the app knows that a drive is a dokan drive.
		static string dokanFolders = "|";

		// This list is built up just so that a drive is checked only once.
		static string notDokanFolders = "|";

		/// <summary>
		/// Load list of local drives. Remove folders that are no longer there.
		/// </summary>
		public void LoadLocalDrives()
		{
			DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
			string newList = "|";
			foreach(DriveInfo di in drives)
			{
				try
				{
					bool addDrive = true;

					// Strips the colon and backslash from the drive name, so "C:\" becomes the
					// folder name "C". The Dokan caches below use the full "C:\" form instead.
					string name = di.Name.Replace(":", "").Replace("\\", "");
					// Listed before any check, so a drive that is skipped or throws below still
					// keeps its existing folder during the removal pass.
					newList += name + "|";

					Node.Log("Adding " + di.Name, "LoadLocalDrives");

					if(FindByName(name) != null)
					{
						addDrive = false;
					}

					if(dokanFolders.Contains("|" + di.Name + "|"))
					{
						addDrive = false;
					}
					else if(notDokanFolders.Contains("|" + di.Name + "|"))
					{
						// don't check this again because it was verified already
					}
					else
					{
						// The drive format tells whether the drive is a virtual drive created by Dokan.
						Node.Log("Checking IsReady", "LoadLocalDrives");
						// A drive that is not ready goes into neither cache, so it is checked
						// again on the next call.
						if(di.IsReady)
						{
							Node.Log("  IsReady=true", "LoadLocalDrives");

							bool isDokanDrive = false;
							if(di.DriveFormat == "MYDRIVE")
							{
								isDokanDrive = true;
							}

							if(isDokanDrive)
							{
								// The caches are static, so a verdict holds for every Folders
								// instance for the life of the process.
								dokanFolders += di.Name + "|";
								addDrive = false;
							}
							else
							{
								// Prevent the app from wasting time checking a drive that is not a dokan drive.
								notDokanFolders += di.Name + "|";
							}
						}
						else
							Node.Log("  IsReady=false", "LoadLocalDrives");
					}

					if(addDrive)
					{
						Folder folder = Add(name, di.Name);
						folder.Icon = "drive";
						newList += folder.Name + "|";

						Node.Log("Drive name: " + di.Name, "LoadLocalDrives");
						Node.Log("Folder name: " + folder.Name, "LoadLocalDrives");
						Node.Log("  Drive type: " + di.DriveType.ToString(), "LoadLocalDrives");
						if(di.IsReady)
						{
							Node.Log("  Volume label: " + di.VolumeLabel, "LoadLocalDrives");
							Node.Log("  File system: " + di.DriveFormat, "LoadLocalDrives");
							Node.Log("  Available space to current user:" + di.AvailableFreeSpace.ToString(), "LoadLocalDrives");
							Node.Log("  Total available space:          " + di.TotalFreeSpace.ToString(), "LoadLocalDrives");
							Node.Log("  Total size of drive:            " + di.TotalSize.ToString(), "LoadLocalDrives");	
						}
						else
						{
							Node.Log("  Drive not ready", "LoadLocalDrives");
						}
					}
				}
				catch(Exception)
				{
					// Ignore this
				}
			}

			// Remove folders for drives that were removed.
			for(int i = 0; i < this.Count; i++)
			{
				Folder folder = this[i];
				if(folder.Icon == "drive")
				{
					// Only folders with the "drive" icon are pruned. Folders loaded from the ini
					// file or config are kept. The match is case-sensitive.
					if(newList.Contains("|" + folder.Name + "|") == false)
					{
						RemoveAt(i);
						// Steps back so the element that shifted into slot i is not skipped.
						i--;
					}
				}
			}

			SortByName();
		}

		/// <summary>
		/// Load from the ini file, which contains more data than the database.
		/// </summary>
		/// <param name="ini"></param>
		public void Load(IniFile ini)
		{
			IniSection section = ini.FindSection("FOLDERS");
			if(section == null)
			    return;

			foreach(IniValue value in section.Values)
			{
				// Entries without a value are skipped.
				if(value.Value != null)
					Add(value.Name, value.Value);
			}
		}

		/// <summary>
		/// Sort the folders by name.
		/// </summary>
		void SortByName()
		{
			this.Sort(delegate (Folder x, Folder y)
			{
				// This is a culture-sensitive string comparison.
				return x.Name.CompareTo(y.Name);
			});
		}

		string FixName(string name)
		{
			if(name == "/")
				return "root";
			else
				return name;
		}

		public Folder Add(string name, string path)
		{
			name = FixName(name);

			// Adding an existing name updates that folder in place, overwriting its Type and Path,
			// so names never repeat.
			Folder folder = FindByName(name);
			if(folder == null)
			{
				folder = new Folder();
				base.Add(folder);
			}

			folder.Type = FolderType.Folder;
            folder.Name = name;
			folder.Path = App.ResolveFileName(path);

			if(Path.IsPathRooted(folder.Path) == false)
			{
				// A relative path is made absolute against the current directory at the time of
				// this call.
				folder.Path = Path.Combine(Directory.GetCurrentDirectory(), folder.Path);
			}

			return folder;
		}
        
		public bool Remove(string name)
		{
			Folder folder = FindByName(name);
			if(folder == null) return false;

			base.Remove(folder);
			return true;
		}

		public Folder FindByName(string name)
		{
			if(name == null)
				return null;

			// The match ignores case, and "/" is treated as "root".
			name = FixName(name).ToUpper();
			foreach(Folder folder in this)
			{
				if(folder.Name.ToUpper() == name)
					return folder;
			}
			return null;
		}

		public void AddToDatabase(Folder folder)
		{
			App.Config.SetValue("Folders", folder.Name, folder.Path);
		}


		public void RemoveFromDatabase(Folder folder)
		{
			// Deletes the config entry, then drops the folder from this list.
			App.Config.DeleteValue("Folders", folder.Name);
			base.Remove(folder);
		}
	}
}
