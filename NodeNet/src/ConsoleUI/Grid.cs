/*
 * Scrollable, bordered list view over a Table, drawn with box-drawing characters and highlighting
 * CurrentRow. TopRow is the first row shown, and the Go methods move CurrentRow while keeping it
 * inside the window of NumberOfVisibleRows rows starting at TopRow. Theme colours are read lazily
 * on the first Paint, guarded by a -1 marker in ActiveColors. Paint sizes each visible column,
 * then writes the top border, an optional header, the data rows, blank filler rows and the bottom
 * border, in that order.
 */
using System;

namespace NodeNet.ConsoleUI {
internal class RowInfo {
    public int MaxLines;
}

/// <summary>
/// Highlight colours for the current row. Grid uses ActiveColors while it has focus and
/// InactiveColors otherwise.
/// </summary>
public class GridColors {
    public int HighBackColor;
    public int HighTextColor;
}

public class Grid : Window
{
    private Table _Data;
    private int _TopRow;
    /// <summary>
    /// Index into Data.Rows of the highlighted row. Callers that set it directly must keep TopRow
    /// consistent themselves.
    /// </summary>
    public int CurrentRow;
    private bool _DrawHeaders;
    private bool _DrawGridLines;

    public GridColors ActiveColors;
    public GridColors InactiveColors;

    public Grid ()
        : base()
    {
        ActiveColors = new GridColors();
        InactiveColors = new GridColors();
        Data = new Table();
        TopRow = 0;
        CurrentRow = 0;
        _DrawHeaders = false;
        _DrawGridLines = false;

        Listen(this, "keypress", onKeyPress);
        // -1 makes LoadTheme run once, on the first Paint, after which the colours are never
        // reloaded.
        ActiveColors.HighTextColor = -1; // use this as a Theme loaded flag
    }

    public int TopRow {
        get {
            return _TopRow;
        }
        set {
            // Negative values are clamped to 0; there is no upper clamp here, see SetTopRow for
            // that.
            if (value < 0) value = 0;
            _TopRow = value;
        }
    }

    public override bool CanFocus()
    {
        return true;
    }

    private void LoadTheme ()
    {
        if (ActiveColors.HighTextColor != -1) return;

        Theme t = Theme;

        // default colors in case not supplied by the Theme
        int gridBackColor = ((int)ConsoleColor.Blue);
        int gridTextColor = ((int)ConsoleColor.White);

        int gridHighBackColor = ((int)ConsoleColor.White);
        int gridHighTextColor = ((int)ConsoleColor.Blue);

        BackColor = t.GetIntValue("grid.backcolor", gridBackColor);
        TextColor = t.GetIntValue("grid.textcolor", gridTextColor);

        ActiveColors.HighBackColor = t.GetIntValue("grid.highbackcolor", gridHighBackColor);
        ActiveColors.HighTextColor = t.GetIntValue("grid.hightextcolor", gridHighTextColor);

        // Inactive highlight colours fall back to the active ones, so they only differ when the
        // theme defines the ".inactive" keys.
        InactiveColors.HighBackColor = t.GetIntValue("grid.highbackcolor.inactive", ActiveColors.HighBackColor);
        InactiveColors.HighTextColor = t.GetIntValue("grid.hightextcolor.inactive", ActiveColors.HighTextColor);
    }

    public Table Data {
        get {
            return _Data;
        }
        set {
            _Data = value;
        }
    }

    public bool DrawHeaders {
        get {
            return _DrawHeaders;
        }
        set {
            if (_DrawHeaders == value) return;

            _DrawHeaders = value;
            Invalidate();
        }
    }

    protected override void OnGotFocus ()
    {
        Invalidate();
    }

    public bool DrawGridLines {
        get {
            return _DrawGridLines;
        }
        set {
            if (_DrawGridLines == value) return;

            _DrawGridLines = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Adds a one-column row. The first call creates an untitled column, because TableRow sizes its
    /// cell array from the column count when it is created.
    /// </summary>
    public void AddString (string text)
    {
        if (Data.Columns.Count == 0) {
            Data.AddColumn("");
        }
        TableRow row = Data.AddRow();

        row.SetCellValue(0, text);
        Invalidate();
    }

    private void onKeyPress (object _a)
    {
        WindowKeyEvent a = (WindowKeyEvent)_a;
        if (a.Handled) return;
        a.Handled = OnKey(a.Key);
    }
    /// <summary>
    /// Returns false for non-navigation keys so the event stays unhandled.
    /// </summary>
    public bool OnKey (ConsoleKeyInfo c)
    {
        // https://msdn.microsoft.com/en-us/library/system.consolekey(v=vs.110).aspx

        if (c.Key == ConsoleKey.DownArrow) GoDown();
        else if (c.Key == ConsoleKey.NumPad2) GoDown();
        else if (c.Key == ConsoleKey.UpArrow) GoUp();
        else if (c.Key == ConsoleKey.NumPad8) GoUp();
        else if (c.Key == ConsoleKey.Home) GoHome();
        else if (c.Key == ConsoleKey.End) GoEnd();
        else if (c.Key == ConsoleKey.NumPad7) GoHome();
        else if (c.Key == ConsoleKey.NumPad1) GoEnd();
        else return false;

        return true;
    }

    /// <summary>
    /// Number of rows before we need to scroll
    /// </summary>
    public int NumberOfVisibleRows {
        // Example: Height 10 gives 8 rows, or 6 rows when headers are drawn.
        get {
            // minus 1 for top border, minus 1 for bottom border
            int rows = Height - 2;
            // minus 2 for header and header line and trailing line
            if (DrawHeaders) rows -= 2;
            return rows;
        }
    }

    public void GoUp ()
    {
        if (CurrentRow <= 0) return;
        CurrentRow--;
        // Scrolls up just far enough for the new current row to become the first visible row.
        if (CurrentRow < TopRow) TopRow = CurrentRow;
        Invalidate();
    }

    public void GoDown ()
    {
        int nVisible = NumberOfVisibleRows;

        // Moves down and clamps to the last row, then scrolls so the current row is the bottom
        // visible row. Example: 8 visible rows, TopRow 0, CurrentRow going from 7 to 8 gives 8 - 0
        // >= 8, so TopRow becomes 1.
        CurrentRow++;
        if (CurrentRow >= Data.Rows.Count) {
            CurrentRow = Data.Rows.Count - 1;
        }
        if (CurrentRow - TopRow >= nVisible) TopRow = CurrentRow - nVisible + 1;
        Invalidate();
    }

    public void GoHome ()
    {
        if (CurrentRow == 0) return;
        CurrentRow = 0;
        TopRow = 0;
        Invalidate();
    }

    public void GoEnd ()
    {
        int lastRow = Data.Rows.Count - 1;
        if (CurrentRow == lastRow) return;
        CurrentRow = lastRow;
        // Shows the last page. Example: 20 rows with 8 visible gives CurrentRow 19 and TopRow 12;
        // short lists clamp TopRow to 0.
        TopRow = lastRow - NumberOfVisibleRows + 1;
        if (TopRow < 0) TopRow = 0;
        Invalidate();
    }

    /// <summary>
    /// Clamps v to the range 0 to Rows.Count - 1 and repaints only when TopRow actually changes.
    /// </summary>
    public void SetTopRow (int v)
    {
        if (v >= Data.Rows.Count) v = Data.Rows.Count - 1;
        if (v < 0) v = 0;
        if (v == TopRow) return;
        TopRow = v;
        Invalidate();
    }

    public TableRow GetRow ()
    {
        return GetRow(CurrentRow);
    }
    public TableRow GetRow (int row)
    {
        return Data.GetRow(row);
    }

    public string GetCellValue (string columnID)
    {
        return GetCellValue(CurrentRow, columnID);
    }
    public string GetCellValue (int row, string columnID)
    {
        return GetCellValue(row, Data.GetColumnIndex(columnID));
    }

    public string GetCellValue (int columnIndex)
    {
        return GetCellValue(CurrentRow, columnIndex);
    }
    public string GetCellValue (int row, int columnIndex)
    {
        // An unknown column ID resolves to -1 here and yields null. A row at or past Rows.Count
        // also yields null, through Table.GetRow.
        if (columnIndex < 0) return null;
        TableRow r = GetRow(row);
        if (r == null) return null;
        return r.GetCellValue(columnIndex);
    }

    // a string of specified char and length
    private string GetRun(char c, int len)
    {
        // Returns "" for zero or negative lengths. These occur when earlier writes already reach
        // the right edge, and new string would throw on a negative count.
        if (len <= 0) return "";
        return new string(c, len);
    }

    protected override void Paint ()
    {
        LoadTheme();

        // Column separator for the section being drawn: a line character when DrawGridLines is
        // set, otherwise a space or a dash.
        string rvsep;
        foreach (TableColumn tc in Data.Columns) {
            if (!tc.Visible) continue;
            // A fixed Width wins. Width 0 sizes the column to the longest of its title and every
            // cell value across all rows, not only the visible ones.
            tc.RenderWidth = tc.Width;
            if (tc.RenderWidth == 0) {
                tc.RenderWidth = tc.Title.Length;
                foreach (TableRow row in Data.Rows) {
                    string cellValue = row.GetCellValue(tc.Index);
                    if (cellValue != null) {
                        if (cellValue.Length > tc.RenderWidth) tc.RenderWidth = cellValue.Length;
                    }
                }
            }
        }

        // now render

        int y = 0;

        // render top row
        MoveCursor(0, y);
        Write("┌");

        if (DrawGridLines) {
            foreach (TableColumn tc in Data.Columns) {
                if (!tc.Visible) continue;
                Write(GetRun('─', tc.RenderWidth));
                Write("┬");
            }
        }
        // WriteX is the column after the last write, so this pads up to one column before the
        // right edge, leaving room for the corner.
        Write(GetRun('─', Width - WriteX - 1));
        Write("┐");
        y++;

        // render header
        if (DrawHeaders) {
            // render text titles
            MoveCursor(0, y);
            Write("│"); // left border
            if (DrawGridLines) rvsep = "│"; else rvsep = " ";
            foreach (TableColumn tc in Data.Columns) {
                if (!tc.Visible) continue;
                // Only the first line of FormatCell's wrapped output is shown, so long values are
                // cut at the column width rather than spread over several lines.
                Write(Data.FormatCell(tc.Align, tc.Title, tc.RenderWidth)[0]);
                Write(rvsep);
            }
            Write(GetRun(' ', Width - WriteX - 1));
            Write("│"); // right border
            y++;

            // render line under header
            MoveCursor(0, y);
            Write("├");
            if (DrawGridLines) rvsep = "┼"; else rvsep = "─";
            foreach (TableColumn tc in Data.Columns) {
                if (!tc.Visible) continue;
                Write(GetRun('─', tc.RenderWidth));
                Write(rvsep);
            }
            Write(GetRun('─', Width - WriteX - 1));
            Write("┤");
            y++;
        }

        // render data
        int actualEndRow = TopRow + Height - y - 1;
        if (actualEndRow > Data.Rows.Count) actualEndRow = Data.Rows.Count;
        if (DrawGridLines) rvsep = "│"; else rvsep = " ";
        int RT_BACKCOLOR = BackColor;
        int RT_TEXTCOLOR = TextColor;
        for (int row = TopRow; row < actualEndRow; row++) {
            TableRow r = Data.Rows[row];
            MoveCursor(0, y);

            Write("│"); // left border

            var gc = ActiveColors;
            // Highlight colours depend on focus; OnGotFocus repaints the grid so the change shows.
            if (!HasFocus()) gc = InactiveColors;

            if (CurrentRow == row) {
                BackColor = gc.HighBackColor;
                TextColor = gc.HighTextColor;
            }

            foreach (TableColumn tc in Data.Columns) {
                if (!tc.Visible) continue;
                Write(Data.FormatCell(tc.Align, r.GetCellValue(tc.Index), tc.RenderWidth)[0]);
                Write(rvsep);
            }
            Write(GetRun(' ', Width - WriteX - 1));

            if (CurrentRow == row) {
                // Normal colours return before the right border, so the highlight covers the cells
                // and padding but not the frame.
                BackColor = RT_BACKCOLOR;
                TextColor = RT_TEXTCOLOR;
            }

            Write("│"); // right border

            y++;
        }

        // render fill for rest of rows
        while (y < Height-1) {
            MoveCursor(0, y);
            Write("│"); // left border
            if (DrawGridLines) {
                foreach (TableColumn tc in Data.Columns) {
                    if (!tc.Visible) continue;
                    Write(GetRun(' ', tc.RenderWidth));
                    Write(rvsep);
                }
            }
            Write(GetRun(' ', Width - WriteX - 1));
            Write("│"); // right  border
            y++;
        }

        // render bottom line
        y = Height - 1;
        MoveCursor(0, y);
        Write("└");
        // Column junctions are always written on the bottom line. Without grid lines they are
        // plain dashes, so the line looks unbroken.
        if (DrawGridLines) rvsep = "┴"; else rvsep = "─";
        foreach (TableColumn tc in Data.Columns) {
            if (!tc.Visible) continue;
            Write(GetRun('─', tc.RenderWidth));
            Write(rvsep);
        }
        Write(GetRun('─', Width - WriteX - 1));
        Write("┘");
    }
}

}
