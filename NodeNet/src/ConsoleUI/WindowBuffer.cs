using System;

namespace NodeNet.ConsoleUI
{
    /// <summary>
    /// Represents a character placed on the screen with attributes
    /// </summary>
    public class Cell
    {
        /// <summary>
        /// The color the character is rendered in
        /// </summary>
        public int TextColor;

        /// <summary>
        /// The color of the background
        /// </summary>
        public int BackColor;

        /// <summary>
        /// The character to render
        /// </summary>
        public char Value;

        /// <summary>
        /// Create a cell
        /// </summary>
        public Cell()
        {
            Value = ' ';
            BackColor = (int)Colors.Black;

            // Text and background both start black, so a new cell shows nothing until it is
            // written.
            TextColor = (int)Colors.Black;
        }
    }

    /// <summary>
    /// Represents a block of cells.
    /// 
    /// There is no real knowledge of parent/child relationships within the concept of
    /// a cell buffer, though clipping rectangles are kept track of (but not by the buffer)
    /// </summary>
    public class WindowBuffer
    {
        /// <summary>
        /// Width in cells
        /// </summary>
        public int Width;

        /// <summary>
        /// Height in cells
        /// </summary>
        public int Height;

        /// <summary>
        /// The array of cells indexed by Width * y + x
        /// </summary>
        public Cell[] Cells;

        /// <summary>
        /// Create a window buffer.  Call SetSize() next!
        /// </summary>
        public WindowBuffer()
        {
        }

        /// <summary>
        /// Set the size and initialize and clear the cell buffer
        /// </summary>
        public void SetSize(int w, int h)
        {
            Width = w;
            Height = h;
            // Any resize makes new cells, so earlier contents are lost.
            Cells = new Cell[w * h];
            for (int n = 0; n < w * h; n++)
            {
                Cells[n] = new Cell();
            }
        }
        /// <summary>
        /// Check to see if the contents of the two buffers matches for the given row.  Used to determine
        /// if cursor movements need to be synced (slow!)
        /// </summary>
        public bool IsRowSame(WindowBuffer other, int row)
        {
            // Both buffers must have the same Width, since the same index is used for each.
            int a = row * Width;
            int l = a + Width;
            while (a < l)
            {
                Cell me = Cells[a];
                Cell he = other.Cells[a];

                if (me.Value != he.Value) return false;
                if (me.TextColor != he.TextColor) return false;
                if (me.BackColor != he.BackColor) return false;
                a++;
            }
            return true;
        }

        /// <summary>
        /// Copy all cell information from src into this buffer.
        /// </summary>
        public void CopyFrom(WindowBuffer src)
        {
            // Copies Height rows at this buffer's Width; src must be at least this large.
            for (int row = 0; row < Height; row++)
            {
                CopyFrom(src, row);
            }
        }

        /// <summary>
        /// Copy all cell information of the given row from src into this buffer.
        /// </summary>
        public void CopyFrom(WindowBuffer src, int row)
        {
            int a = row * Width;
            int l = a + Width;
            while (a < l)
            {
                Cell c1 = src.Cells[a];
                Cell c2 = Cells[a];
                c2.TextColor = c1.TextColor;
                c2.BackColor = c1.BackColor;
                c2.Value = c1.Value;
                a++;
            }
        }

        /// <summary>
        /// Get an individual cell
        /// </summary>
        public Cell GetCellAt(int x, int y)
        {
            if (x < 0) return null;
            if (y < 0) return null;
            if (x >= Width) return null;
            if (y >= Height) return null;
            return Cells[x + y * Width];
        }

        /// <summary>
        /// Render this buffer onto another buffer.  Typically done with the 
        /// RenderContext.Buffer which is then passed to a terminal renderer for output
        /// </summary>
        public void Render(RenderContext rc)
        {
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // Cells that land outside the target buffer are clipped away.
                    Cell dest = rc.Buffer.GetCellAt(rc.X + x, rc.Y + y);

                    if (dest != null)
                    {
                        Cell src = GetCellAt(x, y);
                        dest.Value = src.Value;
                        dest.TextColor = src.TextColor;
                        dest.BackColor = src.BackColor;
                    }
                }
            }
        }
    }
}
