using System.Collections.Generic;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// A playlist: its items in order and the current item, kept by id. Its JSON form is
	/// JsonPlayList; edits arrive as PlayListOp.
	/// </summary>
	public class PlayListFile
	{
		public List<PlayListFileItem> Items = new List<PlayListFileItem>();
		public string CurrentItemID;
		/// <summary>
		/// Where the playlist is saved, or null when it is not saved.
		/// </summary>
		public string FileName;

		bool dirty;

		public PlayListFileItem FindCurrentItem()
		{
			int n = IndexOf(CurrentItemID);
			if (n == -1)
				return null;
			return Items[n];
		}

		/// <summary>
		/// An id that is not in the list leaves no current item.
		/// </summary>
		public void SetCurrentItemById(string id)
		{
			if (IndexOf(id) == -1)
				CurrentItemID = null;
			else
				CurrentItemID = id;
		}

		public int IndexOf(string id)
		{
			if (id == null)
				return -1;
			for (int i = 0; i < Items.Count; i++)
			{
				if (Items[i].ID == id)
					return i;
			}
			return -1;
		}

		public int IndexOf(PlayListFileItem item)
		{
			return Items.IndexOf(item);
		}

		public PlayListFileItem GetItemAt(int index)
		{
			if (index < 0 || index >= Items.Count)
				return null;
			return Items[index];
		}

		public int GetItemCount()
		{
			return Items.Count;
		}

		public void LoadJson(JsonPlayList json)
		{
			Items.Clear();
			FileName = json.filename;
			CurrentItemID = json.currentItemID;
			if (json.items == null)
				return;
			foreach (JsonPlayListItem j in json.items)
			{
				var item = new PlayListFileItem();
				LoadItem(item, j);
				Items.Add(item);
			}
		}

		/// <summary>
		/// Text that does not parse leaves the playlist as it was.
		/// </summary>
		public void Deserialize(string s)
		{
			var json = Json.TryParse<JsonPlayList>(s);
			if (json != null)
				LoadJson(json);
		}

		/// <summary>
		/// withStatus adds each item's local status, error and bytes received, which belong to this
		/// device; without it only the list itself is written.
		/// </summary>
		public JsonPlayList ToJson(bool withStatus)
		{
			var json = new JsonPlayList();
			json.filename = FileName;
			json.currentItemID = CurrentItemID;
			json.items = new List<JsonPlayListItem>();
			foreach (PlayListFileItem item in Items)
			{
				JsonPlayListItem j = item.ToNotifyJson();
				if (!withStatus)
				{
					j.localStatus = 0;
					j.error = null;
					j.bytesReceived = 0;
				}
				json.items.Add(j);
			}
			return json;
		}

		public string SerializeToJson(bool withStatus)
		{
			return Json.Stringify(ToJson(withStatus));
		}

		/// <summary>
		/// The saved form: [playlist] current, then one [item.N] section per item.
		/// </summary>
		public string SerializeToIni()
		{
			var ini = new IniFile();
			ini.SetValue("playlist", "current", CurrentItemID);
			for (int i = 0; i < Items.Count; i++)
			{
				string section = "item." + i;
				ini.SetValue(section, "id", Items[i].ID);
				ini.SetValue(section, "filename", Items[i].FileName);
				ini.SetValue(section, "size", Items[i].Size.ToString());
			}
			return ini.ToString();
		}

		/// <summary>
		/// "add" inserts op.item at op.index (at the end when the index is outside the list),
		/// "update" overwrites the item at op.index, "delete" removes it, and "move" moves it to
		/// op.toIndex. Other ops, and ops naming no item where one is needed, change nothing.
		/// </summary>
		public void EditList(PlayListOp op)
		{
			if (op == null)
				return;
			if (op.op == "add")
			{
				if (op.item == null)
					return;
				var item = new PlayListFileItem();
				LoadItem(item, op.item);
				int index = op.index;
				if (index < 0 || index > Items.Count)
					index = Items.Count;
				Items.Insert(index, item);
			}
			else if (op.op == "update")
			{
				PlayListFileItem item = GetItemAt(op.index);
				if (item == null || op.item == null)
					return;
				LoadItem(item, op.item);
			}
			else if (op.op == "delete")
			{
				if (GetItemAt(op.index) == null)
					return;
				Items.RemoveAt(op.index);
			}
			else if (op.op == "move")
			{
				PlayListFileItem item = GetItemAt(op.index);
				if (item == null || op.toIndex < 0 || op.toIndex >= Items.Count)
					return;
				Items.RemoveAt(op.index);
				Items.Insert(op.toIndex, item);
			}
		}

		public void SetDirty()
		{
			dirty = true;
		}

		public void ClearDirty()
		{
			dirty = false;
		}

		static void LoadItem(PlayListFileItem item, JsonPlayListItem j)
		{
			item.ID = j.id;
			item.FileName = j.filename;
			item.Size = j.size;
			item.LocalStatus = j.localStatus;
			item.Error = j.error;
			item.BytesReceived = j.bytesReceived;
		}
	}
}
