/*
 * Single-line text field drawn as an optional label followed by the current value, with keyboard
 * navigation of a caret inside the value. Paint records where the value starts in caretOffset, and
 * MoveCaret adds CaretIndex to that offset to place the Desktop's caret. Focus events repaint the
 * field so its colours and caret follow focus. Keys reach OnKey through the "keypress" listener,
 * which marks the event handled so the Desktop stops walking up the parent chain.
 */
using System;

namespace NodeNet.ConsoleUI {

public class EditBox : Window {

    private string _Label;
    private int _LabelWidth;
    private string _Value;
    /// <summary>
    /// Position between characters of _Value, from 0 to Value.Length as kept by GoLeft, GoRight,
    /// GoHome and GoEnd.
    /// </summary>
    private int _CaretIndex; // caret's index into the text
    /// <summary>
    /// Window column where the value begins, set by Paint while focused; caret moves before the
    /// first focused Paint use its previous value.
    /// </summary>
    private int caretOffset;

    public EditBox ()
        : base()
    {
        _Value = "";

        LoadTheme();

        Listen(this, "setfocus", onSetFocus);
        Listen(this, "killfocus", onKillFocus);
        Listen(this, "keypress", onKeyPress);
    }

    public override bool CanFocus() { return true; }

    /// <summary>
    /// Reads the same theme keys as Grid's base colours, falling back to white text on blue.
    /// </summary>
    private void LoadTheme ()
    {
        Theme t = Theme;

        BackColor = t.GetIntValue("grid.backcolor",
                             (int)ConsoleColor.Blue);
        TextColor = t.GetIntValue("grid.textcolor",
                             (int)ConsoleColor.White);
    }


    public string Label {
        get {
            return _Label;
        }
        set {
            _Label = value;
            Invalidate();
        }
    }

    public int LabelWidth {
        get {
            return _LabelWidth;
        }
        set {
            _LabelWidth = value;
            Invalidate();
        }
    }

    public string Value {
        get {
            return _Value;
        }
        set {
            // A null value is stored as an empty string, so Length can be read without a null
            // check.
            if (value == null) _Value = "";
            else _Value = value;
            Invalidate();
        }
    }

    public int CaretIndex {
        get {
            return _CaretIndex;
        }
        set {
            _CaretIndex = value;
            MoveCaret();
        }
    }
    /// <summary>
    /// The caret position is window-relative. Example: label "Name:" with LabelWidth 0 gives
    /// caretOffset 5, and CaretIndex 3 places the caret at column 8, row 0. A column past Width
    /// hides the caret instead; a column equal to Width still shows it.
    /// </summary>
    private void MoveCaret ()
    {
        // Only draw the caret if it's within bounds
        int realCaretX = caretOffset + _CaretIndex;
        if (realCaretX > Width) {
            GetDesktop().HideCaret();
        } else {
            GetDesktop().ShowCaret(realCaretX, 0);
        }
    }

    private void onKeyPress (object _a)
    {
        WindowKeyEvent a = (WindowKeyEvent)_a;
        // An event already handled by another listener is left alone.
        if (a.Handled) return;
        a.Handled = OnKey(a);
    }

    public bool OnKey (WindowKeyEvent e)
    {
        ConsoleKeyInfo k = e.Key;

        // console doesn't seem to propagate Shift with tab SO WE have to special case it
        // SHIFT+TAB is key.KeyCode == Keys.Tab & e.Shift == true, e.Control == false, e.Alt == false
        // TAB is key.KeyCode == Keys.Tab & e.Shift == false, e.Control == false, e.Alt == false

        if (e.Shift) {
            // Shift with any key other than Tab falls through to the ordinary key handling below.
            bool isHandled = true;
            if (k.Key == ConsoleKey.Tab) GoShiftTab(); else isHandled = false;

            if (isHandled) return true;
        }

        // Only navigation keys are handled here. Any other key returns false, leaving Handled
        // false so the Desktop offers the event to parent windows.
        if (k.Key == ConsoleKey.DownArrow) GoDown();
        else if (k.Key == ConsoleKey.NumPad2) GoDown();
        else if (k.Key == ConsoleKey.UpArrow) GoUp();
        else if (k.Key == ConsoleKey.NumPad8) GoUp();
        else if (k.Key == ConsoleKey.Home) GoHome();
        else if (k.Key == ConsoleKey.End) GoEnd();
        else if (k.Key == ConsoleKey.NumPad7) GoHome();
        else if (k.Key == ConsoleKey.NumPad1) GoEnd();
        else if (k.Key == ConsoleKey.LeftArrow) GoLeft();
        else if (k.Key == ConsoleKey.NumPad4) GoLeft();
        else if (k.Key == ConsoleKey.RightArrow) GoRight();
        else if (k.Key == ConsoleKey.NumPad6) GoRight();
        else if (k.Key == ConsoleKey.Tab || k.Key == ConsoleKey.Enter) GoTab();
        else return false;

        return true;
    }
    public void GoShiftTab ()
    {
        Window w = GetPrev();
        if (w != null) w.SetFocus();
    }
    public void GoTab ()
    {
        Window w = GetNext();
        if (w != null) w.SetFocus();
    }
    /// <summary>
    /// Up and Down have no movement in a single-line field and only request a repaint.
    /// </summary>
    public void GoUp ()
    {
        Invalidate();
    }
    public void GoDown ()
    {
        Invalidate();
    }
    public void GoLeft ()
    {
        if (_CaretIndex > 0) CaretIndex = _CaretIndex -1;
    }
    public void GoRight ()
    {
        int len = Value.Length;
        if (_CaretIndex < len) CaretIndex = _CaretIndex + 1;
    }
    public void GoHome ()
    {
        CaretIndex = 0;
    }
    public void GoEnd ()
    {
        CaretIndex = Value.Length;
    }

    protected override void Paint ()
    {
        // Colours are saved so that the focus inversion below can be undone before Paint returns.
        int RT_TEXTCOLOR = TextColor;
        int RT_BACKCOLOR = BackColor;

        Clear();
        MoveCursor(0, 0);

        int len = 0;
        if (_Label != null) {
            Write(_Label);
            len = _Label.Length;
        }

        // A nonzero LabelWidth fixes the value's start column whatever the label length. Example:
        // label "Host" with LabelWidth 10 writes the value from column 10.
        if (_LabelWidth != 0) {
            len = _LabelWidth;
            MoveCursor(_LabelWidth, 0);
        }

        // Render the text easily noticable as the edit box
        if (HasFocus()) {
            // While focused, text and background colours swap so the active field stands out.
            TextColor = RT_BACKCOLOR;
            BackColor = RT_TEXTCOLOR;
        }

        string val = _Value;
        if (val == null) val = "";
        Write(val);

        // The caret is placed only while focused; onKillFocus hides it when focus leaves.
        if (HasFocus()) {
            caretOffset = len;
            MoveCaret();
        }

        TextColor = RT_TEXTCOLOR;
        BackColor = RT_BACKCOLOR;
    }

    private void onSetFocus (object _a)
    {
        Invalidate();
    }

    private void onKillFocus (object _a)
    {
        GetDesktop().HideCaret();
        Invalidate();
    }
}

}
