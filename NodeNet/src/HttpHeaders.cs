namespace NodeNet
{
    public class HttpHeaders : KeyValueList
    {
        public void Parse(string headers)
        {
            // Accepts CRLF, LF or CR line endings. A CR followed by LF counts as a single
            // line ending.
            string[] array = headers.Replace("\r\n","\r").Replace("\n","\r").Split('\r');

            foreach ( string s in array )
            {
                int colAt = s.IndexOf(":");
                if (colAt == -1)
                {
                    // some headers do not have :
                    Add(s.Trim(), null);
                    continue;
                }
                string name = s.Substring(0, colAt).Trim();
                string value = s.Substring(colAt + 1).Trim();
                Add(name, value);
            }
        }

        public void Add(string key, int value)
        {
            Add(key, value.ToString());
        }

        public string Get(string key, string defaultValue = null)
        {
            return GetStringIgnoreCase(key, defaultValue);
        }
    }
}
