using System;

namespace NodeNet.ConsoleUI {
/// <summary>
/// RenderContext - used to hold the state of a ConsoleUI desktop render job
/// </summary>
public class RenderContext
{
    /// <summary>
    /// Rendering context origin in screen position
    /// All rendering location calculations apply to this.
    /// </summary>
    public int X;
    public int Y;
    public int Width;
    public int Height;

    /// <summary>
    /// Rendering buffer
    /// </summary>
    public WindowBuffer Buffer;
    /// <summary>
    /// Copy of what is on screen; rows equal to it are skipped on the next flush.
    /// </summary>
    private WindowBuffer LastBuffer;

    private Desktop Desktop;

    private RenderContext ()
    {
    }

    public RenderContext (Desktop desktop)
    {
        this.Desktop = desktop;
        LastBuffer = new WindowBuffer();
        // The 1x1 size forces a full redraw on the first render because it differs from the buffer
        // size.
        LastBuffer.SetSize(1,1);

        Buffer = new WindowBuffer();
        Buffer.SetSize(Console.WindowWidth, Console.WindowHeight);
    }

    public void Render (Window w)
    {
        // Offsets accumulate as windows nest and are undone afterwards, so the origin stays
        // absolute for children.
        X += w.Left;
        Y += w.Top;

        w.Render(this);

        X -= w.Left;
        Y -= w.Top;
    }

    public void Render (bool forceUpdate = false)
    {
        Cell myCell;  // cached allocation

        int currTextColor = -1;
        int currBackColor = -1;

        string buffered = "";

        // Move cursor back to the home position
        Console.SetCursorPosition(0,0);

        // Render the image

        // Temporary fix to console bg color bug in MacOS
        myCell = Buffer.GetCellAt(0,0);
        // An all-zero origin cell is changed so its text color differs from its background.
        if (myCell.TextColor == 0 && myCell.BackColor == 0) {
            myCell.Value = ' ';
            myCell.TextColor = (int)ConsoleColor.DarkBlue;
        }

        bool incremementalMode = true;

        // detect a buffer size change
        if (forceUpdate) incremementalMode = false;
        if (LastBuffer.Height != Buffer.Height || LastBuffer.Width != Buffer.Width) {
            incremementalMode = false;
            LastBuffer.SetSize(Buffer.Width, Buffer.Height);
        }

        bool moveCursor = false;

        // render each row
        for (int cy = 0; cy < Buffer.Height; cy++) {
            bool hasChanged = true;

            if (incremementalMode) {
                if (LastBuffer.IsRowSame(Buffer, cy)) hasChanged = false;
            }

            if (!hasChanged) {
                // A skipped row means the console cursor is no longer where the next changed row
                // starts, so it must be repositioned.
                moveCursor = true;
                continue;
            }

            // LastBuffer is updated before output, so it records what this pass writes.
            LastBuffer.CopyFrom(Buffer, cy);

            if (moveCursor) {
                if (buffered.Length > 0) {
                    Console.Write(buffered);
                    buffered = "";
                }
                Console.SetCursorPosition(0,cy);
                moveCursor = false;
            }

            // render each character on row
            for (int cx = 0; cx < Buffer.Width; cx++) {
                myCell = Buffer.GetCellAt(cx,cy);
                if (myCell.TextColor != currTextColor) {
                    // Pending text is flushed before each color change so it is drawn in the color
                    // it was buffered under.
                    if (buffered.Length > 0) {
                        Console.Write(buffered);
                        buffered = "";
                    }
                    currTextColor = myCell.TextColor;
                    Console.ForegroundColor = (ConsoleColor)currTextColor;
                }
                if (myCell.BackColor != currBackColor) {
                    if (buffered.Length > 0) {
                        Console.Write(buffered);
                        buffered = "";
                    }
                    currBackColor = myCell.BackColor;
                    Console.BackgroundColor = (ConsoleColor)currBackColor;
                }
                buffered += myCell.Value.ToString();
            }
        }

        Console.Write(buffered);

        // restore caret
        Desktop.Caret.Update();
    }
}

}
