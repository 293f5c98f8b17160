/*
 * A table of typed columns and rows of cells held in memory and serialized to and from JSON: each
 * row's cells list is positional, with column.index giving the slot, so adding a column appends a
 * null cell to every existing row. Rows carry exists, dirty and wantDelete flags that are not
 * serialized, so they read false after Load.
 */
using NodeNet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;




namespace PriviTro
{
	public class GalvavoDataSourceColumn
	{
		public string	id;
		[JsonProperty("caption", NullValueHandling = NullValueHandling.Ignore)]
		public string	caption;
		[JsonProperty("dataType", NullValueHandling = NullValueHandling.Ignore)]
		public string	dataType;
		/// <summary>
		/// Position of the column's cell within every row's cells list; set by AddColumn, not
		/// serialized.
		/// </summary>
		[JsonIgnore]
		public int		index;
	}

	public class GalvavoDataSourceRow
	{
		[JsonIgnore]
		public bool		exists;
		[JsonIgnore]
		public bool		dirty;
		[JsonIgnore]
		public bool		wantDelete;
		public List<object>	cells;
	}

	public class GalvavoDataSourceJson
	{
		public List<GalvavoDataSourceRow>		rows;
		public List<GalvavoDataSourceColumn>	columns;
	}

	public class GalvavoDataSource : IGalvavoDataSource
	{
		List<GalvavoDataSourceRow>		rows;
		List<GalvavoDataSourceColumn>	columns;
		
		public GalvavoDataSource()
		{
			rows = new List<GalvavoDataSourceRow>();
			columns = new List<GalvavoDataSourceColumn>();
		}

		public GalvavoDataSourceJson ToJson()
		{
			GalvavoDataSourceJson json = new GalvavoDataSourceJson();
			json.columns = columns;
			json.rows = rows;

			return json;
		}

		public string Stringify()
		{
			return Json.Stringify(ToJson());
		}

		public bool Load(string t)
		{
			if (string.IsNullOrEmpty(t))
				return false;

			GalvavoDataSourceJson json = Json.TryParse<GalvavoDataSourceJson>(t);
			if (json == null)
				return false;

			// Columns are rebuilt through AddColumn so each gets its index and a checked dataType;
			// rows are taken as stored, matching columns by position.
			columns = new List<GalvavoDataSourceColumn>();
			if (json.columns != null)
			{
				for (int i = 0; i < json.columns.Count; i++)
				{
					GalvavoDataSourceColumn c = json.columns[i];
					AddColumn(c.id, c.dataType, c.caption);
				}
			}

			rows = json.rows;
			return true;
		}

		public GalvavoDataSourceColumn AddColumn(string id, string dataType = null, string caption = null)
		{
			if (dataType == null)
				dataType = "string";
			// Pipes on both sides make the check whole-word: "int" passes but "in" or "string|int"
			// does not.
			if ("|string|date|number|int|bool|".Contains("|" + dataType + "|") == false)
			{
				Assert.Fail("Unknown dataType '" + dataType + "' for '" + id + "'");
			}

			// add this column into each existing record
			for (int i = 0; i < rows.Count; i++)
			{
				rows[i].cells.Add(null);
			}

			GalvavoDataSourceColumn col = new GalvavoDataSourceColumn();
			col.id = id;
			col.dataType = dataType;
			col.caption = caption;
			// Columns are only ever appended, so index equals the list position at creation.
			col.index = columns.Count;
			columns.Add(col);
			return col;
		}

		public GalvavoDataSourceColumn AddDateColumn(string id, string caption = null)
		{
			return AddColumn(id, "date", caption);
		}

		public GalvavoDataSourceRow AddRow()
		{
			var row = new GalvavoDataSourceRow();
			row.exists = false;
			row.dirty = false;
			row.cells = new List<object>();
			for (int i = 0; i < columns.Count; i++)
			{
				row.cells.Add(null);
			}

			rows.Add(row);
			return row;
		}

		public GalvavoDataSourceRow InsertRowAt(int index)
		{
			var row = new GalvavoDataSourceRow();
			row.exists = false;
			row.dirty = false;
			row.cells = new List<object>();
			for (int i = 0; i < columns.Count; i++)
			{
				row.cells.Add(null);
			}

			Assert.Fail("NotDone");
			return row;
		}

		public void RemoveAllRows()
		{
			rows = new List<GalvavoDataSourceRow>();
		}

		public void RemoveRow(GalvavoDataSourceRow row)
		{
			// Removing a row shifts the positions of later rows; column indexes are unaffected.
			rows.Remove(row);
		}

		public void SetCell(GalvavoDataSourceRow row, GalvavoDataSourceColumn col, object value)
		{
			// == on object compares references, so only the same instance or null on both sides
			// skips; storing a new boxed 5 over an existing 5 still marks the row dirty.
			if (row.cells[col.index] == value)
				return;
			row.cells[col.index] = value;
			row.dirty = true;
		}

		public void SetCellById(GalvavoDataSourceRow row, string colId, object value)
		{
			SetCell(row, GetColumnByID(colId), value);
		}

		public int RowCount()
		{
			return rows.Count;
		}

		public int ColCount()
		{
			return columns.Count;
		}

		public GalvavoDataSourceColumn GetColumnAt(int index)
		{
			if (index < 0 || index >= columns.Count)
				return null;
			return columns[index];
		}
		public GalvavoDataSourceColumn GetColumnByID(string id)
		{
			// Matching is case-insensitive: "Name" finds a column whose id is "name".
			id = id.ToLower();
			for (int i = 0; i < columns.Count; i++)
			{
				if (columns[i].id.ToLower() == id)
					return columns[i];
			}

			return null;
		}
		public GalvavoDataSourceRow GetRow(int index)
		{
			if (index < 0 || index >= rows.Count)
				return null;
			return rows[index];
		}

		/// <summary>
		/// Compares by reference and returns the row's position, or -1 when it is not in the table.
		/// </summary>
		public int GetRowIndex(GalvavoDataSourceRow row)
		{
			for (int i = 0; i < rows.Count; i++)
			{
				if (rows[i] == row)
					return i;
			}

			return -1;
		}

		public object GetCell(GalvavoDataSourceRow row, GalvavoDataSourceColumn col)
		{
			if (row == null)
				return null;
			if (col == null)
				return null;
			GalvavoDataSourceColumn c = col;
			return row.cells[c.index];
		}
		public object GetCellById(GalvavoDataSourceRow row, string columnID)
		{
			return GetCell(row, GetColumnByID(columnID));
		}

		public string GetString(GalvavoDataSourceRow row, string columnID)
		{
			// A cell holding a non-string value makes the cast throw; a missing row or column
			// gives null.
			return (string)GetCell(row, GetColumnByID(columnID));
		}
	
		public int FindNextRow(int fromIndex, string columnID, string value)
		{
			return FindNextRow(fromIndex, GetColumnByID(columnID), value);
		}
		
		public int FindNextRow(int fromIndex, GalvavoDataSourceColumn col, string value)
		{
			GalvavoDataSourceColumn c = col;
			// Linear scan from fromIndex to the end comparing as strings; with cells "a", "b",
			// "a", FindNextRow(1, col, "a") returns 2, and no match gives -1.
			while (fromIndex < rows.Count)
			{

				if ((string)rows[fromIndex].cells[c.index] == value)
					return fromIndex;
				fromIndex++;
			}

			return -1;
		}
	}
}
