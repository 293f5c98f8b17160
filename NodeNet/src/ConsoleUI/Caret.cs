using System;

namespace NodeNet.ConsoleUI {

/// <summary>
/// Caret class
/// This is meant to mimic the C# Caret class which doesn't seem
/// to be supported under mono
/// </summary>
public class Caret
{
    public Desktop Desktop;
    public int X;
    public int Y;
    public bool Visible;

    private Caret () {
    }
    public Caret (Desktop desktop) {
        this.Desktop = desktop;
    }

    /// <summary>
    /// Coordinates are relative to the focused window and are converted to screen space before
    /// moving the console cursor.
    /// </summary>
    public void Update ()
    {
        if (Visible) {
            Console.CursorVisible = true;
            Point p = new Point(X, Y);
            if (Desktop.Focus != null) Desktop.Focus.WindowToScreen(p);

            Console.SetCursorPosition(p.X, p.Y);
        } else {
            Console.CursorVisible = false;
            // A hidden caret is parked at the origin.
            Console.SetCursorPosition(0, 0);
        }
    }
}

}
