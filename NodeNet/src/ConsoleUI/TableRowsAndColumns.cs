/*
 * Row and column records for Table. A row's cell array is sized from the table's column count when
 * the row is created, and cells are addressed by TableColumn.Index.
 */
using System;

namespace NodeNet.ConsoleUI {
public class TableRow
{
    public string[] Cells;
    public Object Data;

    public TableRow (Table table)
    {
        Cells = new string[table.Columns.Count];
    }

    public void SetCellValue (int index, string value)
    {
        Cells[index] = value;
    }

    public string GetCellValue (int index)
    {
        return Cells[index];
    }
}

public class TableColumn
{
    public string ID;
    public string Title;
    public string Align;
    public int Index;
    /// <summary>
    /// Width 0 means the column is sized to its content. Grid.Paint and Table.ToString store the
    /// result in RenderWidth.
    /// </summary>
    public int Width;
    public int RenderWidth;
    public bool Visible;

    public TableColumn ()
    {
        Visible = true;
    }
}

}
