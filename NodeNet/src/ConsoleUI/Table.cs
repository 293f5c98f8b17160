using System.Collections.Generic;
using System.Text;

namespace NodeNet.ConsoleUI
{
    /// <summary>
    /// The Table object is a full featured table class.  It has multi-line support, works with terminal resizes,
    /// and can figure out column widths to suit its own data
    /// 
    ///  Call AddColumn to add columns
    ///  Call AddRow to add a row
    ///  Call row.SetCell to set a cell value
    /// 
    /// Use Table.Print() to print the table.  To update it - simply issue the cursor controls to go to the 0,0 position
    /// and call Print again.
    /// 
    /// Options
    /// 
    ///  MinColumnWidth = The minimum width for a column.  The table will auto-set this to fit the values, but a value here
    ///  places a limit on this.  Default is 10.  This value is used to determine the maximum number of columns that
    ///  can fit on the screen.  If more columns exist, they'll be hidden from view and the table will horizontally scroll
    ///  to see them.
    /// </summary>
    public class Table
    {
        /// <summary>
        /// Columns are addressed by their Index, which AddColumn sets to the list position at the
        /// time of adding, so removing or reordering entries here breaks GetCellValue lookups.
        /// </summary>
        public List<TableColumn> Columns;
        public List<TableRow> Rows;

        public Table()
        {
            Columns = new List<TableColumn>();
            Rows = new List<TableRow>();
        }

        /// <summary>
        /// Add a new column to the table.  Only call this prior to adding any rows.
        /// </summary>
        public TableColumn AddColumn(string title)
        {
            // The generated ID is "COL" plus the current column count, so the third column added
            // this way gets "COL2".
            return AddColumn("COL" + Columns.Count.ToString(), title, "LEFT");
        }

        /// <summary>
        /// Add a new column to the table.  Only call this prior to adding any rows.
        /// </summary>
        public TableColumn AddColumn(string id, string title)
        {
            return AddColumn(id, title, "LEFT");
        }

        /// <summary>
        /// Add a new column to the table.  Only call this prior to adding any rows.
        /// </summary>
        public TableColumn AddColumn(string id, string title, string align)
        {
            // Rows already created hold cells laid out for the old column count, so adding a
            // column afterwards is refused.
            Assert.AreEqual(0, Rows.Count);
            TableColumn col = new TableColumn();
            col.Index = Columns.Count;
            col.ID = id;
            col.Title = title;
            col.Align = align;
            Columns.Add(col);
            return col;
        }

        /// <summary>
        /// Get a Column object by a Column ID
        /// </summary>
        public TableColumn GetColumnByID(string id)
        {
            foreach (TableColumn col in Columns)
            {
                // IDs are not checked for uniqueness; with duplicates the first matching column
                // wins.
                if (col.ID == id) return col;
            }
            return null;
        }

        /// <summary>
        /// Get a Column index by a Column ID
        /// </summary>
        public int GetColumnIndex(string id)
        {
            foreach (TableColumn col in Columns)
            {
                if (col.ID == id) return col.Index;
            }
            return -1;
        }

        /// <summary>
        /// The row is not added to Rows; use AddRow for that.
        /// </summary>
        public TableRow CreateRow()
        {
            return new TableRow(this);
        }

        /// <summary>
        /// Add a new row to the table
        /// </summary>
        public TableRow AddRow()
        {
            TableRow row = CreateRow();
            Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Get a row by index
        /// </summary>
        public TableRow GetRow(int index)
        {
            // A negative index is not guarded here and will throw from the list indexer.
            if (index < Rows.Count)
                return Rows[index];
            return null;
        }

        /// <summary>
        /// Get a cell value
        /// </summary>
        public string GetCellValue(int row, string columnID)
        {
            int columnIndex = GetColumnIndex(columnID);
            if (columnIndex == -1) return null;
            TableRow row1 = GetRow(row);
            if (row1 == null) return null;
            return row1.GetCellValue(columnIndex);
        }

        /// <summary>
        /// Render as a string
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();

            // Starts at 1 for the left border, then adds each visible column's width plus one for
            // its right divider; two columns of 5 and 8 give 1 + 6 + 9 = 16.
            int totalWidth = 1;
            foreach (TableColumn col in Columns)
            {
                if (col.Visible)
                {
                    // A fixed Width wins; a Width of 0 means fit the widest of the title and every
                    // non-null cell value.
                    col.RenderWidth = col.Width;
                    if (col.RenderWidth == 0)
                    {
                        col.RenderWidth = col.Title.Length;
                        foreach (TableRow row in Rows)
                        {
                            string value = row.GetCellValue(col.Index);
                            if (value != null)
                            {
                                if (value.Length > col.RenderWidth)
                                    col.RenderWidth = value.Length;
                            }
                        }
                    }

                    totalWidth += col.RenderWidth + 1;
                }
            }

            // Top Line
            s.Append("┌");
            foreach (TableColumn col in Columns)
            {
                if (col.Visible)
                {
                    s.Append(new string('─', col.RenderWidth));
                    s.Append("┬");
                }
            }
            // Drops the trailing "┬" written after the last column so the corner "┐" can take its
            // place; with no visible columns this removes the "┌" instead.
            s.Remove(s.Length - 1, 1);
            s.Append("┐\n");


            // Header Line
            s.Append("│");
            foreach (TableColumn col in Columns)
            {
                if (col.Visible)
                {
                    // Only the first line of a wrapped title is shown, so the header is always one
                    // line high.
                    s.Append(FormatCell(col.Align, col.Title, col.RenderWidth)[0]);
                    s.Append("│");
                }
            }
            s.Append("\n");


            // Separator Line
            s.Append("├");
            foreach (TableColumn col in Columns)
            {
                if (col.Visible)
                {
                    s.Append(new string('─', col.RenderWidth));
                    s.Append("┼");
                }
            }
            s.Remove(s.Length - 1, 1);
            s.Append("┤\n");



            foreach (TableRow row in Rows)
            {
                List<List<string>> cells = new List<List<string>>();
                // A row is as tall as its most wrapped cell; shorter cells are padded with blanks
                // below.
                int maxHeight = 1;
                foreach (TableColumn col in Columns)
                {
                    if (col.Visible)
                    {
                        List<string> colStrings = FormatCell(col.Align, row.GetCellValue(col.Index), col.RenderWidth);
                        if (colStrings.Count > maxHeight)
                            maxHeight = colStrings.Count;
                        cells.Add(colStrings);
                    }
                }

                // Row Lines
                for (int i = 0; i < maxHeight; i++)
                {
                    s.Append("│");
                    foreach (List<string> cell in cells)
                    {
                        if (cell.Count > i)
                        {
                            s.Append(cell[i]);
                        }
                        else
                        {
                            // Every formatted line has exactly RenderWidth characters, so the
                            // first line's length gives the blank width.
                            s.Append(new string(' ', cell[0].Length));
                        }
                        s.Append("│");


                    }
                    s.Append("\n");
                }
            }



            // Bottom line

            s.Append("└");
            foreach (TableColumn col in Columns)
            {
                if (col.Visible)
                {
                    s.Append(new string('─', col.RenderWidth));
                    s.Append("┴");
                }
            }
            s.Remove(s.Length - 1, 1);
            s.Append("┘\n");


            return s.ToString();
        }

        /// <summary>
        /// Format a cell's value
        /// </summary>
        public List<string> FormatCell(string align, string value, int length)
        {
            List<string> ret = new List<string>();

            if (value == null) value = "";

            // Wrapping: chunks of at most length characters, trying to break on a space within the
            // last 10 positions. For length 20 the search runs from index 20 down to 11; if no
            // space is found, chop ends at 10 and a 10-character chunk is taken.
            while (value.Length > length)
            {
                int chop = length;
                // With a width of 10 or less, no space is searched for and the value is cut hard
                // at length characters.
                if (chop > 10)
                    while (chop > (length - 10) && value[chop] != ' ')
                        chop--;
                string a = value.Substring(0, chop);
                ret.Add(a);
                // A space found as the break point starts the next chunk, not the end of this one.
                value = value.Substring(a.Length);
            }
            ret.Add(value);


            for (int i = 0; i < ret.Count; i++)
            {
                // An empty trim set removes trailing white space.
                value = ret[i].TrimEnd(new char[] { });
                if (align == "RIGHT")
                {
                    while (value.Length < length)
                        value = " " + value;
                }
                else if (align == "CENTER")
                {
                    // Pads both sides until wide enough, then cuts to length; an odd leftover puts
                    // the extra space on the right.
                    while (value.Length < length)
                        value = " " + value + " ";
                    value = value.Substring(0, length);
                }
                else
                {
                    while (value.Length < length)
                        value += " ";
                }

                ret[i] = value;
                // Every line must come out exactly length wide, because ToString relies on equal
                // widths to line up the borders.
                Assert.AreEqual(length, value.Length);
            }
            return ret;
        }

    }
}
