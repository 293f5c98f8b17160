using System;
using System.Collections.Generic;

namespace NodeNet.ConsoleUI
{
    public class WindowKeyEvent : GCallbackArgs
    {
        /// <summary>
        /// Whether this event has been handled
        /// </summary>
        public bool Handled;

        /// <summary>
        /// Which window this keypress is targeted to
        /// </summary>
        public Window Target;

        /// <summary>
        /// The keypress info
        /// </summary>
        public ConsoleKeyInfo Key;

        /// <summary>
        /// Whether or not shift was pressed
        /// </summary>
        public bool Shift;

        /// <summary>
        /// Whether or not control is pressed
        /// </summary>
        public bool Control;
    }

    /// <summary>
    /// A Window is an in-memory generic thing that draws onto a WindowBuffer
    /// It can have child windows.  A windows cursor position is used with the
    /// Write function.
    /// </summary>
    public class Window : EventEmitter
    {
        /// <summary>
        /// Which desktop owns this window
        /// </summary>
        public Desktop Desktop;

        /// <summary>
        /// The parent window
        /// </summary>
        public Window Parent;

        /// <summary>
        /// All the child windows of this window
        /// </summary>
        public List<Window> Children;

        /// <summary>
        /// The render x-position of this window (from the parent's upper left corner)
        /// </summary>
        public int Left;

        /// <summary>
        /// The render y-position of this window (from the parent's upper left corner)
        /// </summary>
        public int Top;

        /// <summary>
        /// The window buffer contents
        /// </summary>
        public WindowBuffer Buffer;

        /// <summary>
        /// The text color to be used when writing
        /// </summary>
        public int TextColor;

        /// <summary>
        /// The background color used when writing or clearing
        /// </summary>
        public int BackColor;

        /// <summary>
        /// Whether or not this window wants to be re-rendered
        /// </summary>
        public bool Dirty;

        /// <summary>
        /// Whether or not this window has a descendant that is dirty
        /// </summary>
        public bool DirtyChildren;

        /// <summary>
        /// The cursor x-position
        /// </summary>
        public int WriteX;

        /// <summary>
        /// The cursor y-position
        /// </summary>
        public int WriteY;

        /// <summary>
        /// Whether or not this window takes up the entire scree
        /// </summary>
        public bool Maximized;

        /// <summary>
        /// The tab index used to set focus with the tab key
        /// </summary>
        public int TabIndex;

        /// <summary>
        /// Null means inherit; see the Theme property for the lookup order.
        /// </summary>
        private Theme _Theme;

        /// <summary>
        /// Perform unit tests here
        /// </summary>
        public static void Test()
        {
            Window win = new Window();
            Window w2 = new Window();
            Window w3 = new Window();
            Window w4 = new Window();
            Window w5 = new Window();
            Window w6 = new Window();
            Window w7 = new Window();
            Window w8 = new Window();
            Window w9 = new Window();
            Window w10 = new Window();
            win.AddChild(w2);
            win.AddChild(w3);
            win.AddChild(w4);
            w2.AddChild(w5);
            w2.AddChild(w6);
            w2.AddChild(w7);
            w3.AddChild(w8);
            w3.AddChild(w9);
            w3.AddChild(w10);

            // GetNext walks the tree depth first: first child, else next sibling, else the next
            // sibling of the nearest ancestor that has one.
            Assert.AreEqual(w2, win.GetNext());
            Assert.AreEqual(w5, w2.GetNext());
            Assert.AreEqual(w3, w7.GetNext());
            Assert.AreEqual(null, w4.GetNext());

            Assert.AreEqual(null, win.GetPrev());
            Assert.AreEqual(win, w2.GetPrev());
            Assert.AreEqual(w2, w5.GetPrev());
            // GetPrev is the reverse of GetNext: the deepest last descendant of the previous
            // sibling, here w3's last child w10.
            Assert.AreEqual(w10, w4.GetPrev());

            Assert.AreEqual(null, win.GetNextSibling());
            Assert.AreEqual(w3, w2.GetNextSibling());
            Assert.AreEqual(w4, w3.GetNextSibling());
            Assert.AreEqual(null, w4.GetNextSibling());
            Assert.AreEqual(null, win.GetPrevSibling());
            Assert.AreEqual(null, w2.GetPrevSibling());
            Assert.AreEqual(w2, w3.GetPrevSibling());
            Assert.AreEqual(w3, w4.GetPrevSibling());
        }

        /// <summary>
        /// Create a window
        /// </summary>
        public Window()
        {
            // -1 means this window takes no part in tab ordering.
            TabIndex = -1;
            Buffer = new WindowBuffer();
            Children = new List<Window>();
            BackColor = (int)Colors.Black;
            TextColor = (int)Colors.White;

            AddSupportedEvents("keypress");
            AddSupportedEvents("setfocus");
            AddSupportedEvents("killfocus");
            AddSupportedEvents("destroy");
        }


        /// <summary>
        /// When the user presses a key
        /// </summary>
        public virtual void OnKeyPress(WindowKeyEvent e)
        {
            // Listeners run first and can set Handled to stop the Tab handling below.
            Emit("keypress", e);

            if (!e.Handled)
            {
                // Only the target window moves focus, so a keypress passed up through parent
                // windows does not tab twice.
                if (e.Target == this)
                {
                    if (e.Key.Key == ConsoleKey.Tab)
                    {
                        if (e.Shift)
                            TabPrev();
                        else
                            TabNext();
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Set focus to the next tab window
        /// </summary>
        void TabNext()
        {
            Window wNext = GetTabNext();
            if (wNext != null)
                wNext.SetFocus();
        }

        /// <summary>
        /// Set focus to the previous tab window
        /// </summary>
        void TabPrev()
        {
            Window wPrev = GetTabPrev();
            if (wPrev != null)
                wPrev.SetFocus();
        }

        /// <summary>
        /// Get a theme
        /// </summary>
        public Theme Theme
        {
            get
            {
                // Lookup order: own theme, then the parent chain, then the desktop, then
                // Theme.Default.
                if (_Theme != null) return _Theme;
                if (Parent != null) return Parent.Theme;
                Desktop d = GetDesktop();
                if (d != null)
                    return d.Theme;
                return Theme.Default;
            }
            set
            {
                _Theme = value;
            }
        }

        /// <summary>
        /// Check if w is inside me
        /// </summary>
        public bool IsChild(Window w)
        {
            while (w != null)
            {
                if (w == this) return true;
                w = w.Parent;
            }
            return false;
        }

        /// <summary>
        /// Get the window that would get focus when pressing the tab key
        /// </summary>
        public Window GetTabNext()
        {
            // Walks the tree in GetNext order looking for a focusable window with a higher
            // TabIndex than this one. The first window found that way is returned, not the one
            // with the lowest such index.
            Window w = this;
            int already = 0;
            int currentTab = TabIndex;
            while (w != null)
            {
                if (w.TabIndex != -1)
                {
                    if (w.TabIndex > currentTab)
                    {
                        if (w.CanFocus())
                        {
                            return w;
                        }
                    }
                }
                w = w.GetNext();
                if (w == null)
                {
                    // Wraps once from the desktop root with currentTab reset to -1, so any
                    // tab-ordered focusable window can match; the already flag keeps a second pass
                    // from looping forever.
                    if (already == 0)
                    {
                        already = 1;
                        currentTab = -1;
                        // GetDesktop must not be null here, so the window has to be attached to a
                        // desktop.
                        w = GetDesktop().Root;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Get the window that would get focus when pressing shift and the tab key
        /// </summary>
        public Window GetTabPrev()
        {
            Window w = this;
            int already = 0;
            int currentTab = TabIndex;
            while (w != null)
            {
                if (w.TabIndex != -1)
                {
                    if (w.TabIndex < currentTab)
                    {

                        if (w.CanFocus())
                        {
                            return w;
                        }
                    }
                }
                w = w.GetPrev();
                if (w == null)
                {
                    if (already == 0)
                    {
                        already = 1;
                        // The wrap starts from the deepest last window of the tree with no upper
                        // limit, mirroring GetTabNext.
                        currentTab = int.MaxValue;
                        w = GetDesktop().Root.GetLast();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Get the first child of this window, or else the next sibling of this window, or of its parent, or of its parent etc.
        /// </summary>
        public Window GetNext()
        {
            if (Children != null)
                if (Children.Count > 0)
                    return Children[0];
            return GetNextSibling();
        }

        /// <summary>
        /// Get the next sibling of this window, or of its parent, or of its parent etc.
        /// </summary>
        public Window GetNextSibling()
        {
            if (Parent == null) return null;
            int n = Parent.Children.IndexOf(this);
            if (n == -1) return null;
            n++;
            // At the end of the sibling list the search climbs to the parent's next sibling, which
            // gives the depth-first order GetNext depends on.
            if (Parent.Children.Count == n)
                return Parent.GetNextSibling();
            return Parent.Children[n];
        }

        /// <summary>
        /// Get the bottom most window starting from this one
        /// </summary>
        public Window GetLast()
        {
            if (Children == null) return this;
            if (Children.Count == 0) return this;
            return Children[Children.Count - 1].GetLast();
        }

        /// <summary>
        /// Get the previous window if this window
        /// </summary>
        public Window GetPrev()
        {
            if (Parent == null) return null;
            int n = Parent.Children.IndexOf(this);
            if (n == -1) return null;
            // The first child's predecessor is its parent.
            if (n == 0) return Parent;
            return Parent.Children[n - 1].GetLast();
        }

        /// <summary>
        /// Get the previous sibling if this window
        /// </summary>
        public Window GetPrevSibling()
        {
            if (Parent == null) return null;
            int n = Parent.Children.IndexOf(this);
            if (n <= 0) return null;
            n--;
            return Parent.Children[n];
        }

        /// <summary>
        /// Move the window to a new x,y
        /// </summary>
        public void Move(int x, int y)
        {
            Left = x;
            Top = y;
            if (Parent != null)
                Parent.Invalidate();
        }

        /// <summary>
        /// Get the width
        /// </summary>
        public int Width
        {
            get
            {
                return Buffer.Width;
            }
        }

        /// <summary>
        /// Get the height
        /// </summary>
        public int Height
        {
            get
            {
                return Buffer.Height;
            }
        }

        /// <summary>
        /// Clear the window with spaces using the back color
        /// </summary>
        public void Clear()
        {
            Box(0, 0, Width, Height);
        }

        /// <summary>
        /// Clear a chunk of the window with spaces using the back color
        /// </summary>
        public void Box(int x, int y, int w, int h)
        {
            if (x < 0)
            {
                // A negative origin shrinks the box by the overhang, so Box(-2, 0, 5, 1) clears
                // columns 0 to 2.
                w += x;
                x = 0;
            }
            if (y < 0)
            {
                h += y;
                y = 0;
            }

            // From here on w and h hold exclusive end coordinates, not sizes, clipped to the
            // buffer.
            w += x;
            h += y;

            if (w > Width) w = Width;
            if (h > Height) h = Height;

            while (y < h)
            {
                for (int n = x; n < w; n++)
                {
                    Cell c = Buffer.GetCellAt(n, y);
                    Assert.IsNotNull(c);
                    c.Value = ' ';
                    c.TextColor = TextColor;
                    c.BackColor = BackColor;
                }
                y++;
            }
        }

        /// <summary>
        /// Draw a border
        /// </summary>
        public void Border(int x, int y, int w, int h)
        {
            Write(x, y, "┌");
            Write(x + 1, y, new string('─', w - 2));
            Write(x + w - 1, y, "┐");
            // h becomes the y of the bottom edge; with h of 2 or less the loop draws no side bars.
            h = h + y - 1;
            y++;
            while (y < h)
            {
                Write(x, y, "│");
                Write(x + w - 1, y, "│");
                y++;
            }
            Write(x, y, "└");
            Write(x + 1, y, new string('─', w - 2));
            Write(x + w - 1, y, "┘");
        }

        /// <summary>
        /// Draw a horizontal line
        /// </summary>
        public void HLine(int x, int y, int w)
        {
            Write(x, y, new string('─', w));
        }

        /// <summary>
        /// Draw a vertical line
        /// </summary>
        public void VLine(int x, int y, int h)
        {
            // Draws from y+1 to y+h-1, so the end cells are left for corner or junction
            // characters.
            h = h + y;
            y++;
            while (y < h)
            {
                Write(x, y, "│");
                y++;
            }
        }

        /// <summary>
        /// Call this after changing the contents of your window to request a re-render
        /// </summary>
        public void Invalidate()
        {
            // Already dirty means the ancestors and desktop were flagged before, so this stops
            // repeated walks up the tree.
            if (Dirty) return;
            Dirty = true;
            Window w = Parent;
            while (w != null)
            {
                w.DirtyChildren = true;
                w = w.Parent;
            }
            Desktop d = GetDesktop();
            if (d != null)
                d.Invalidated();
        }

        /// <summary>
        /// Set the size of this window (reallocates and clears the buffer)
        /// </summary>
        public void SetSize(int w, int h)
        {
            // An unchanged size keeps the contents; any change discards them.
            if (Buffer.Width == w && Buffer.Height == h) return;
            Buffer.SetSize(w, h);
            Clear();
            if (Parent != null)
                Parent.Invalidate();
        }

        /// <summary>
        /// Add a child window
        /// </summary>
        public void AddChild(Window w)
        {
            Children.Add(w);
            // The child's old parent is not told; remove it there first or it will be listed under
            // two parents.
            w.Parent = this;
            Invalidate();
        }

        /// <summary>
        /// Remove a child window
        /// </summary>
        public void RemoveChild(Window w)
        {
            if (w.Parent != this) return;
            w.Parent = null;
            Children.Remove(w);
            Invalidate();
        }

        /// <summary>
        /// Set the current writing possition
        /// </summary>
        public void MoveCursor(int x, int y)
        {
            WriteX = x;
            WriteY = y;
        }

        /// <summary>
        /// Write a string at the current cursor position, then move the cursor to the end of the string
        /// </summary>
        public void Write(string s)
        {
            Write(WriteX, WriteY, s);
        }

        /// <summary>
        /// Write a string at the x,y position.  The TextColor and BackColor are used to draw the text.
        /// </summary>
        public void Write(int x, int y, string s)
        {
            // Characters outside the buffer are skipped, but the cursor still moves by the full
            // length.
            for (int i = 0; i < s.Length; i++)
            {
                Cell c = Buffer.GetCellAt(x + i, y);
                if (c != null)
                {
                    c.Value = s[i];
                    c.TextColor = TextColor;
                    c.BackColor = BackColor;
                }
            }
            WriteX += s.Length;
        }

        /// <summary>
        /// Override this to paint your window
        /// </summary>
        protected virtual void Paint()
        {

        }

        /// <summary>
        /// Renders the buffer onto the RenderContext buffer onto the given RenderContext.  The top 
        /// left corner will be at the RenderContext's X and Y point.
        /// </summary>
        public void Render(RenderContext rc)
        {
            // Cleared before Paint so that an Invalidate called during painting sets it again and
            // asks for another render.
            Dirty = false;
            Paint();
            Buffer.Render(rc);
            foreach (Window w in Children)
            {
                rc.Render(w);
            }

            DirtyChildren = false;
        }

        /// <summary>
        /// Determine if this window has the capability to have focus
        /// </summary>
        public virtual bool CanFocus()
        {
            return false;
        }

        /// <summary>
        /// Working from the top down, find the first Window that is capable of having focus
        /// </summary>
        public Window WouldFocusTo()
        {
            // Depth first: the first focusable window wins, checking this window before its
            // children.
            if (CanFocus()) return this;
            foreach (Window w in Children)
            {
                Window len = w.WouldFocusTo();
                if (len != null) return len;
            }
            return null;
        }

        /// <summary>
        /// Check if a window is currently focus or contained by the currently focused window
        /// </summary>
        public bool ContainsFocus()
        {
            Window t = GetDesktop().Focus;
            while (t != null)
            {
                if (t == this) return true;
                t = t.Parent;
            }
            return false;
        }

        /// <summary>
        /// Check if a window is currently focus
        /// </summary>
        public bool HasFocus()
        {
            if (GetDesktop().Focus == this) return true;
            return false;
        }

        /// <summary>
        /// Try to set focus to this window
        /// </summary>
        public Window SetFocus()
        {
            Desktop d = GetDesktop();
            Assert.IsNotNull(d, "GetDesktop is null in Window.SetFocus");

            Window w = WouldFocusTo();
            if (w == null)
            {
                return d.Focus;
            }
            if (d.Focus == w) return w;
            // Focus goes to the focusable descendant, re-entering with that window as this.
            if (w != this)
                return w.SetFocus();

            if (d.Focus != null)
            {
                Window oldfocus = d.Focus;
                // Focus is cleared before killfocus is raised so handlers see no focused window.
                d.Focus = null;
                oldfocus.Emit("killfocus");
            }

            // A killfocus handler may have moved focus somewhere else; that choice is kept and
            // this request is dropped.
            if (d.Focus != null)
            {
                return d.Focus;
            }
            d.Focus = w;
            OnGotFocus();
            Emit("setfocus");
            return d.Focus;
        }

        /// <summary>
        /// When the window gets focus
        /// </summary>
        protected virtual void OnGotFocus()
        {
        }

        /// <summary>
        /// Get the desktop for this window
        /// </summary>
        public Desktop GetDesktop()
        {
            if (this.Desktop != null) return this.Desktop;
            if (Parent != null)
                return Parent.GetDesktop();
            return null;
        }

        /// <summary>
        /// Destroy a window and all its children
        /// </summary>
        public void Destroy()
        {
            // The desktop is read before detaching, because after RemoveChild this window can no
            // longer reach it through Parent.
            Desktop d = GetDesktop();
            Emit("destroy");
            // Each child's Destroy removes it from Children, so this loop ends.
            while (Children.Count != 0)
                Children[0].Destroy();
            if (Parent != null)
            {
                Parent.RemoveChild(this);
            }

            // Skipped if the window was never attached to a desktop.
            if (d != null && d.Focus == this)
            {
                d.Focus = null;
            }
        }

        /// <summary>
        /// Convert a point relative to this window to a screen position
        /// </summary>
        public void WindowToScreen(Point p)
        {
            Window w = this;
            while (w != null)
            {
                // Adds every ancestor's offset to p in place; the caller's Point is changed.
                p.X += w.Left;
                p.Y += w.Top;
                w = w.Parent;
            }
        }
    }
}
