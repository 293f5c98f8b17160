/*
 * SyncFolder builds a tree that mirrors one folder on two sides, Alpha and Prime. For each side it
 * records whether the folder exists now and whether it existed at the last Clean. Paths are
 * derived from the parent chain the first time they are read and then cached. Clean copies current
 * existence into the serialized Existed fields and prunes entries. SyncState is a cursor over the
 * tree with a parent link, and EachFolder visits children even when the callback removes them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using NodeNet;

namespace PriviTro
{
	public class SyncFolder
	{	[JsonIgnore] public SyncFolder Parent;
		[JsonIgnore] private string _AlphaPath;
		[JsonIgnore] private string _PrimePath;
		[JsonIgnore] private string _Name;
		public List<SyncFolder> Folders;
		public List<SyncFile> Files;
		public bool AlphaExisted;
		/// <summary>
		/// Not serialized, so after a reload only AlphaExisted carries the old state until this
		/// flag is set again.
		/// </summary>
		[JsonIgnore] public bool AlphaExists;
		public bool PrimeExisted;
		[JsonIgnore] public bool PrimeExists;

		public SyncFolder()
		{	Folders = new List<SyncFolder>();
			Files = new List<SyncFile>();
			}

		/// <summary>
		/// The setter asserts that the name holds no backslash and no colon.
		/// </summary>
		public string Name
		{	get { return _Name; }
			set
			{	_Name = value;
				Assert.AreEqual(false, value.Contains("\\"));
				Assert.AreEqual(false, value.Contains(":"));
				if(_Name.Contains("/") && _Name.Contains("\\"))
					Assert.Fail("Name is invalid for SyncFolder: " + value);
				}
			}

		[JsonIgnore] public int PrimeFolderCount
		{	get
			{	int count = 0;
				foreach(SyncFolder folder in Folders)
					if(folder.PrimeExists)
						count++;
				return count;
				}
			}

		[JsonIgnore] public int PrimeFileCount
		{	get
			{	int count = 0;
				foreach(SyncFile file in Files)
					if(file.Prime.DoesExist)
						count++;
				return count;
				}
			}

		[JsonIgnore] public int AlphaFolderCount
		{	get
			{	int count = 0;
				foreach(SyncFolder folder in Folders)
					if(folder.AlphaExists)
						count++;
				return count;
				}
			}

		[JsonIgnore] public int AlphaFileCount
		{	get
			{	int count = 0;
				foreach(SyncFile file in Files)
					if(file.Alpha.DoesExist)
						count++;
				return count;
				}
			}

		/// <summary>
		/// Built once as the parent's path plus "/" plus Name and then cached, so a later rename is
		/// not reflected. For example, a parent path of "/a" and a name of "b" give "/a/b". A root
		/// with no parent and no value set returns null.
		/// </summary>
		public string AlphaPath
		{	get
			{	if(_AlphaPath==null && Parent!=null)
					_AlphaPath = Parent.AlphaPath + "/" + Name;
				return _AlphaPath;
				}
			set
			{	Assert.AreEqual(false, value.Contains("\\"), value);
				Assert.AreEqual(false, value.Contains(":"), value);
				_AlphaPath = value;
				}
			}

		public string PrimePath
		{	get
			{	if(_PrimePath==null && Parent!=null)
					_PrimePath = Parent.PrimePath + "/" + Name;
				return _PrimePath;
				}
			set
			{	Assert.AreEqual(false, value.Contains("\\"), value);
				Assert.AreEqual(false, value.Contains(":"), value);
				_PrimePath = value;
				}
			}

		/// <summary>
		/// Matches names exactly (case-sensitive) and never creates a folder. GetFolder below
		/// creates one with Parent set when nothing matches.
		/// </summary>
		public SyncFolder FindFolder(string name)
		{	if(Folders==null)
				return null;
			foreach(SyncFolder folder in Folders)
				if(folder.Name==name)
					return folder;
			return null;
			}

		public SyncFolder GetFolder(string name)
		{	if(Folders==null)
				Folders = new List<SyncFolder>();
			foreach(SyncFolder folder in Folders)
				if(folder.Name==name)
					return folder;
			SyncFolder created = new SyncFolder();
			created.Parent = this;
			created.Name = name;
			Folders.Add(created);
			return created;
			}

		public SyncFile FindFile(string name)
		{	if(Files==null)
				return null;
			foreach(SyncFile file in Files)
				if(file.Name==name)
					return file;
			return null;
			}

		public SyncFile GetFileByName(string name)
		{	SyncFile file = FindFile(name);
			if(file==null)
			{	file = new SyncFile();
				file.Name = name;
				Files.Add(file);
				}
			return file;
			}

		/// <summary>
		/// Unlike GetFolder, this adds the folder even when a folder with that name already exists.
		/// </summary>
		public SyncFolder AddFolder(string name)
		{	SyncFolder folder = new SyncFolder();
			folder.Parent = this;
			folder.Name = name;
			Folders.Add(folder);
			return folder;
			}

		/// <summary>
		/// Removes only the first folder with that name, and does nothing if there is none.
		/// </summary>
		public void RemoveFolder(string name)
		{	for(int i=0; i<Folders.Count; i++)
				if(Folders[i].Name==name)
				{	Folders.RemoveAt(i);
					return;
					}
			}

		/// <summary>
		/// Works recursively. The i-- after each RemoveAt keeps the index on the item that shifted
		/// into place. A folder is pruned only after its own children have been cleaned and neither
		/// side exists.
		/// </summary>
		public void Clean()
		{	AlphaExisted = AlphaExists;
			PrimeExisted = PrimeExists;
			for(int i=0; i<Files.Count; i++)
				if(Files[i].DontPersist)
				{	Files.RemoveAt(i);
					i--;
					}
			for(int i=0; i<Folders.Count; i++)
			{	SyncFolder folder = Folders[i];
				folder.Clean();
				if(!folder.AlphaExists && !folder.PrimeExists)
				{	Folders.RemoveAt(i);
					i--;
					}
				}
			}
		}

	public class SyncState
	{	public SyncState Parent;
		public SyncFolder Folder;

		public SyncState(SyncFolder folder)
		{	Folder = folder;
			}

		public SyncFile FindFile(string name)
		{	if(Folder==null)
				return null;
			return Folder.FindFile(name);
			}

		public SyncFolder FindFolder(string name)
		{	return Folder.FindFolder(name);
			}

		public void RemoveFolder(SyncFolder folder)
		{	if(Folder==null)
				Assert.IsNull(folder);
			else
			{	Assert.AreNotEqual(-1, Folder.Folders.IndexOf(folder));
				Folder.Folders.Remove(folder);
				}
			}

		/// <summary>
		/// The new state's Folder is null when no child has that name.
		/// </summary>
		public SyncState GoDown(string folderName)
		{	SyncState state = new SyncState(FindFolder(folderName));
			state.Parent = this;
			return state;
			}

		/// <summary>
		/// The callback may remove the current folder. For example, with three folders, removing
		/// the one at index 1 shifts the third into index 1. The i-- then makes the loop visit that
		/// index again instead of skipping the shifted folder.
		/// </summary>
		public void EachFolder(SyncCallback cb)
		{	for(int i=0; i<Folder.Folders.Count; i++)
			{	SyncFolder folder = Folder.Folders[i];
				cb(GoDown(folder.Name));
				if(Folder.Folders.Count<=i || Folder.Folders[i]!=folder)
					i--;
				}
			}
		}
	}
