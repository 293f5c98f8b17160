using System;
using System.Collections.Generic;
using System.Text;

namespace NodeNet
{
    /// <summary>
    /// A URL split into its parts: a full one (scheme://host:port/path?query#hash) or a bare
    /// request target (/path?query). Path and query values are held decoded; ToString encodes.
    /// </summary>
    public class Url
    {
        public string Protocol;
        public string HostName;
        public int Port = -1;
        public string Path = "";
        public string Hash;
        List<KeyValuePair<string, string>> query = new List<KeyValuePair<string, string>>();

        public Url()
        {
        }

        public Url(string url)
        {
            string s = url ?? "";
            int n = s.IndexOf('#');
            if (n != -1)
            {
                Hash = Uri.UnescapeDataString(s.Substring(n + 1));
                s = s.Substring(0, n);
            }
            n = s.IndexOf('?');
            if (n != -1)
            {
                ParseQuery(s.Substring(n + 1));
                s = s.Substring(0, n);
            }
            n = s.IndexOf("://");
            if (n != -1)
            {
                Protocol = s.Substring(0, n);
                s = s.Substring(n + 3);
                int slash = s.IndexOf('/');
                string host = slash == -1 ? s : s.Substring(0, slash);
                s = slash == -1 ? "" : s.Substring(slash);
                int colon = host.LastIndexOf(':');
                if (colon != -1 && !host.EndsWith("]"))
                {
                    Port = int.Parse(host.Substring(colon + 1));
                    host = host.Substring(0, colon);
                }
                HostName = host;
            }
            Path = Uri.UnescapeDataString(s);
        }

        void ParseQuery(string q)
        {
            foreach (string part in q.Split('&'))
            {
                if (part.Length == 0)
                    continue;
                int n = part.IndexOf('=');
                string key = n == -1 ? part : part.Substring(0, n);
                string value = n == -1 ? "" : part.Substring(n + 1);
                query.Add(new KeyValuePair<string, string>(Decode(key), Decode(value)));
            }
        }

        static string Decode(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        public string GetQueryValue(string key, string defaultValue = null)
        {
            foreach (var kv in query)
            {
                if (kv.Key == key)
                    return kv.Value;
            }
            return defaultValue;
        }

        public void SetQueryValue(string key, string value)
        {
            query.RemoveAll(kv => kv.Key == key);
            query.Add(new KeyValuePair<string, string>(key, value));
        }

        /// <summary>
        /// The path with its query and hash, encoded for a request line or shown as it reads.
        /// </summary>
        public string PathQueryHash(bool encode)
        {
            var sb = new StringBuilder();
            sb.Append(encode ? EncodePath(Path) : Path);
            for (int i = 0; i < query.Count; i++)
            {
                sb.Append(i == 0 ? "?" : "&");
                sb.Append(encode ? Uri.EscapeDataString(query[i].Key) : query[i].Key);
                sb.Append("=");
                sb.Append(encode ? Uri.EscapeDataString(query[i].Value ?? "") : query[i].Value);
            }
            if (Hash != null)
                sb.Append("#").Append(encode ? Uri.EscapeDataString(Hash) : Hash);
            return sb.ToString();
        }

        static string EncodePath(string path)
        {
            string[] parts = path.Split('/');
            for (int i = 0; i < parts.Length; i++)
                parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        string ToString(bool encode)
        {
            var sb = new StringBuilder();
            if (Protocol != null)
                sb.Append(Protocol).Append("://");
            if (HostName != null)
                sb.Append(HostName);
            if (Port != -1)
                sb.Append(":").Append(Port);
            string p = PathQueryHash(encode);
            if (HostName != null && p.Length > 0 && !p.StartsWith("/"))
                sb.Append("/");
            sb.Append(p);
            return sb.ToString();
        }

        public override string ToString()
        {
            return ToString(true);
        }

        public string ToNiceString()
        {
            return ToString(false);
        }
    }
}
