using System;

namespace NodeNet.ConsoleUI {

/// <summary>
/// A ConsoleUI Desktop
/// Internally, we use the term Desktop
/// but this object is known as the TextUI object
/// in other documentation, where a TextUI object is like
/// a visual HTML document or Desktopish thing.
/// </summary>
public class Desktop : EventEmitter
{
    // root window
    public Window Root;

    // window to receive timer and key events
    public Window Focus;  

    private bool RenderRequired;
    private RenderContext rc;
    public Caret Caret;

    private bool forceUpdate;
    private Theme _Theme;

    public Desktop ()
        : base()
    {
        AddSupportedEvents("keypress.before");
        AddSupportedEvents("keypress");
        AddSupportedEvents("keypress.after");
        AddSupportedEvents("destroy");
        AddSupportedEvents("destroyed");
        Caret = new Caret(this);
        rc = new RenderContext(this);
        
        Root = new Window();
        Root.Desktop = this;
        Root.SetSize(Console.WindowWidth, Console.WindowHeight);

        Node.StdIn.Listen(this, "data", onKey, null);
    }

    public Theme Theme {
        get {
            if (_Theme == null) return NodeNet.ConsoleUI.Theme.Default;
            else return _Theme;
        }
        set {
            _Theme = value;
        }
    }

    /// <summary>
    /// Turn mono's caret on and make it follow the current focused window
    /// </summary>
    public void ShowCaret ()
    {
        Caret.Visible = true;
        Caret.Update();
    }
    public void ShowCaret (int x, int y)
    {
        Caret.Visible = true;
        Caret.X = x;
        Caret.Y = y;
        Caret.Update();
    }

    /// <summary>
    /// Turn mono's caret off.
    /// </summary>
    public void HideCaret ()
    {
        Caret.Visible = false;
        Caret.Update();
    }


    /// <summary>
    /// Set the RenderRequired flag
    /// Queue an asynchronous Render() call
    /// This is normally called by children that need a repaint
    /// </summary>
    public void Invalidated ()
    {
        // Coalesces many invalidations into one render on the next tick.
        if (RenderRequired) return;
        RenderRequired = true;
        Node.NextTick(RenderIfRequired);
    }

    public void ForceUpdate ()
    {
        forceUpdate = true;
    }

    private void RenderIfRequired ()
    {
        // Render may already have run directly, clearing the flag.
        if (!RenderRequired) return;
        Render();
    }

    // scribble the desktop's root window to the desktop

    public void Render ()
    {
        RenderRequired = false;

        // window is at the top left of panel
        rc.Render(Root);

        // Composing the root into the buffer comes before flushing it to the console; forceUpdate
        // is cleared only after a full redraw.
        rc.Render(forceUpdate);
        forceUpdate = false;
    }

    /// <summary>
    /// stop everything and prepare to exit the program
    /// </summary>
    public void Destroy ()
    {
        Emit("destroy", null);
        Node.StdIn.RemoveListener(this);

        Console.ResetColor();
        Console.Clear();
        Focus = null;
        // Leaves the cursor visible at the top-left for the shell.
        ShowCaret(0,0);

        Emit("destroyed", null);
    }

    private void onKey (object _e)
    {
        ConsoleDataArgs e = (ConsoleDataArgs)_e;

        WindowKeyEvent e2 = new WindowKeyEvent();
        e2.Handled = false;
        e2.Target = Focus;
        e2.Key = e.KeyInfo;

        if ((e2.Key.Modifiers & ConsoleModifiers.Shift) != 0) e2.Shift = true;
        if ((e2.Key.Modifiers & ConsoleModifiers.Control) != 0) e2.Control = true;

        Emit("keypress.before", e2);
        // Bubbles the key from the focused window up through its parents until one marks it
        // handled.
        for (Window w = Focus; w != null; w = w.Parent) {
            w.OnKeyPress(e2);
            if (e2.Handled) {
                break;
            }
        }
        Emit("keypress", e2);
        Emit("keypress.after", e2);
    }
}

}
