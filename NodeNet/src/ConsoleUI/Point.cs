namespace NodeNet.ConsoleUI
{
    /// <summary>
    /// A screen or window position; a class, so WindowToScreen changes the caller's point.
    /// </summary>
    public class Point
    {
        public int X;
        public int Y;

        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// The console's colours in the classic text-mode order, so each casts to ConsoleColor.
    /// </summary>
    public enum Colors
    {
        Black = 0,
        Blue = 1,
        Gray = 7,
        BrightGreen = 10,
        White = 15
    }
}
