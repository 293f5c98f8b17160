// A small console program over NodeNet's ConsoleUI: a window holding a Grid and an EditBox.
// Not part of Tests.dll: NodeNetConsoleUiTests compiles it with mcs and runs it in a pseudo
// terminal. By hand, in the test output folder (tests/bin/Debug/net48):
//   mcs -r:NodeNet.dll ConsoleDemo.cs && tmux new 'mono ConsoleDemo.exe'
// Arrows move in the grid, Tab moves to the edit box, Esc quits.
using System;
using NodeNet;
using NodeNet.ConsoleUI;

static class ConsoleDemo
{
    static int Main()
    {
        Node.InitConsole();
        Console.CursorVisible = false; // sets the terminal up before the loop, outside any callback
        return Node.Start(o =>
        {
            Theme.LoadBlueTheme();
            var desktop = new Desktop();
            var w = new Window();
            w.SetSize(40, 12);
            w.Border(0, 0, 40, 12);
            w.Write(2, 0, " Songs ");
            desktop.Root.AddChild(w);
            var grid = new Grid { DrawHeaders = true, TabIndex = 1 };
            grid.SetSize(36, 6);
            grid.Move(2, 1);
            grid.Data.AddColumn("title", "Title");
            grid.Data.AddColumn("len", "Length");
            foreach (string s in new[] { "one", "two", "three" })
            {
                TableRow row = grid.Data.AddRow();
                row.SetCellValue(0, s);
                row.SetCellValue(1, s.Length + ":00");
            }
            w.AddChild(grid);
            var edit = new EditBox { Label = "Find: ", Value = "abc", TabIndex = 2 };
            edit.SetSize(36, 1);
            edit.Move(2, 9);
            w.AddChild(edit);
            grid.SetFocus();
            desktop.Listen(desktop, "keypress", k =>
            {
                var e = (WindowKeyEvent)k;
                if (e.Key.Key == ConsoleKey.Escape)
                {
                    desktop.Destroy();
                    Node.Exit(0);
                    return;
                }
                w.Write(2, 11, "[row " + grid.CurrentRow + ", " + (edit.HasFocus() ? "edit" : "grid") + "]");
                w.Invalidate();
            });
        });
    }
}
