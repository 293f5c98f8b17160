using System.Text;

namespace NodeNet.ConsoleUI
{
    /// <summary>
    /// Represents a theme for the UI
    /// </summary>
    public class Theme
    {
        /// <summary>
        /// The default theme to use by all windows if not specifically set
        /// </summary>
        public static Theme Default;
        /// <summary>
        /// Theme values are stored as strings; integer values go through SetIntValue and
        /// GetIntValue.
        /// </summary>
        KeyValueList kv;
        public Theme()
        {
            // The first Theme ever constructed becomes the global default, including the ones
            // built by LoadBlueTheme and LoadGreenTheme.
            if (Default == null) Default = this;
            kv = new KeyValueList();
        }

        /// <summary>
        /// Get the value stored on a theme most specific to the window
        /// </summary>
        public string GetValue(string name, string defaultValue = null)
        {
            return kv.GetString(name, defaultValue);
        }

        /// <summary>
        /// Set the value on a theme
        /// </summary>
        public void SetValue(string name, string value)
        {
            kv.Set(name, value);
        }

        /// <summary>
        /// Get the value stored on a theme most specific to the window
        /// </summary>
        public int GetIntValue(string name, int defaultValue = 0)
        {
            string s = GetValue(name);
            // A missing key gives defaultValue; a value that is present but does not parse is left
            // to Node.StringToInt32 with the same default.
            if (s == null) return defaultValue;
            return Node.StringToInt32(s, defaultValue);
        }

        /// <summary>
        /// Set the value on a theme
        /// </summary>
        public void SetIntValue(string name, int value)
        {
            SetValue(name, value.ToString());
        }


        /// <summary>
        /// Create a theme that is a standard blue theme
        /// </summary>
        public static Theme LoadBlueTheme()
        {
            Theme t = new Theme();
            // Colours are stored as their int enum value under "grid." keys that the grid drawing
            // code reads back.
            t.SetIntValue("grid.backcolor", (int)Colors.Blue);
            t.SetIntValue("grid.textcolor", (int)Colors.White);
            t.SetIntValue("grid.highbackcolor", (int)Colors.White);
            t.SetIntValue("grid.hightextcolor", (int)Colors.Blue);
            // Only the highlight background has an inactive variant; other keys have no
            // ".inactive" form here.
            t.SetIntValue("grid.highbackcolor.inactive", (int)Colors.Gray);
            return t;
        }

        /// <summary>
        /// Create a theme that is a standard green theme
        /// </summary>
        public static Theme LoadGreenTheme()
        {
            Theme t = new Theme();
            t.SetIntValue("grid.backcolor", (int)Colors.Black);
            t.SetIntValue("grid.textcolor", (int)Colors.BrightGreen);
            t.SetIntValue("grid.highbackcolor", (int)Colors.BrightGreen);
            t.SetIntValue("grid.hightextcolor", (int)Colors.Black);
            t.SetIntValue("grid.highbackcolor.inactive", (int)Colors.Gray);
            return t;
        }
    }
}
