/*
 * Parses and rebuilds slash-separated paths of the form /user/device/share/path/file. The first
 * segment is taken as the user only if it contains '@'; otherwise User stays null and that segment
 * is the device. A device named cloud, in any case, has no share level: Share becomes an empty
 * string and the next segment starts the path. Parse fills the five public fields, which the
 * Get... builders and properties read back, and Test runs a table of cases through Parse. Static
 * helpers split and join strings on the last '/'.
 */
using NodeNet;
using System;
using System.Linq;
using System.Text;

namespace PriviTro
{
    public class PriviTroPath
    {
        public string User;
        public string Device;
        public string Share;
        public string Path;
        public string File;

        /// <summary>
        /// Each row gives an input and the expected User, Device, Share, Path and File. A trailing
        /// '/' yields a null File, and a file directly under a share yields Path "" rather than
        /// null.
        /// </summary>
        public static void Test()
        {
            PriviTroPath p = new PriviTroPath();
            p.Test("/user@company.com/device/share/path/to/file.txt", "user@company.com", "device", "share", "path/to", "file.txt");
            p.Test("/user@company.com/device/share/path/to/", "user@company.com", "device", "share", "path/to", null);
            p.Test("/user@company.com/device/share/path/file.txt", "user@company.com", "device", "share", "path", "file.txt");
            p.Test("/user@company.com/device/share/file.txt", "user@company.com", "device", "share", "", "file.txt");
            p.Test("/user@company.com/device/share/", "user@company.com", "device", "share", null, null);
            p.Test("/user@company.com/device/share", "user@company.com", "device", "share", null, null);
            p.Test("/user@company.com/device/", "user@company.com", "device", null, null, null);
            p.Test("/user@company.com/device", "user@company.com", "device", null, null, null);
            p.Test("/user@company.com", "user@company.com", null, null, null, null);
            p.Test("/", null, null, null, null, null);
            p.Test("user@company.com/device", "user@company.com", "device", null, null, null);
            p.Test("user@company.com", "user@company.com", null, null, null, null);

            p.Test("/device/share/path/to/file.txt", null, "device", "share", "path/to", "file.txt");
            p.Test("/device/share/path/file.txt", null, "device", "share", "path", "file.txt");
            p.Test("/device/share/file.txt", null, "device", "share", "", "file.txt");
            p.Test("/device/share", null, "device", "share", null, null);
            p.Test("/device", null, "device", null, null, null);
            p.Test("/cloud", null, "cloud", "", null, null);

            p.Test("/cloud/path/to/file.txt", null, "cloud", "", "path/to", "file.txt");
            p.Test("/user@company.com/cloud/path/to/file.txt", "user@company.com", "cloud", "", "path/to", "file.txt");
            p.Test("/user@company.com/cloud/.private", "user@company.com", "cloud", "", "", ".private");

            p.Test("/cloud/.private/folder/file.txt", null, "cloud", "", ".private/folder", "file.txt");
        }

        /// <summary>
        /// One instance is reused across cases because Parse clears every field first.
        /// </summary>
        private void Test(string s, string expectedUser, string expectedDevice = null, string expectedShare = null, string expectedPath = null, string expectedFile = null)
        {
            Parse(s);
            Assert.AreEqual(expectedUser, User);
            Assert.AreEqual(expectedDevice, Device);
            Assert.AreEqual(expectedShare, Share);
            Assert.AreEqual(expectedPath, Path);
            Assert.AreEqual(expectedFile, File);
        }

        /// <summary>
        /// Adds a '/' only if folder lacks one, and a null side returns the other: Combine("a",
        /// "b") and Combine("a/", "b") both give "a/b".
        /// </summary>
        public static string Combine(string folder, string name)
        {
            if (folder == null)
                return name;
            if (name == null)
                return folder;
            if (folder.EndsWith("/"))
                return folder + name;
            return folder + "/" + name;
        }

        /// <summary>
        /// Returns everything before the last '/', or the whole string when there is none:
        /// "a/b/c.txt" gives "a/b", but "c.txt" gives "c.txt".
        /// </summary>
        public static string GetPath(string n)
        {
            int pos = n.LastIndexOf("/");
            if (pos == -1)
                return n;
            return n.Substring(0, pos);
        }

        /// <summary>
        /// Returns everything after the last '/': "a/b/c.txt" gives "c.txt", and "a/b/" gives an
        /// empty string.
        /// </summary>
        public static string GetFileName(string n)
        {
            int pos = n.LastIndexOf("/");
            if (pos == -1)
                return n;
            return n.Substring(pos + 1);
        }

        public PriviTroPath()
        {
        }

        public PriviTroPath(string path)
        {
            Parse(path);
        }

        /// <summary>
        /// After parsing, defaultUser fills User only when the path named no user.
        /// </summary>
        public PriviTroPath(string path, string defaultUser)
        {
            Parse(path, defaultUser);
        }

        public string DeviceUpper
        {
            get
            {
                if (Device == null)
                    return null;
                return Device.ToUpper();
            }
        }

        public void SetUserIfRequired(string user)
        {
            if (User == null)
                User = user;
        }

        /// <summary>
        /// Joins User and Device with '/', returns whichever one is set, or returns null when both
        /// are null.
        /// </summary>
        public string UserDevice
        {
            get
            {
                if (User != null && Device != null)
                    return User + "/" + Device;
                if (User != null)
                    return User;
                return Device;
            }
        }

        public string UserUpper
        {
            get
            {
                if (User == null)
                    return null;
                return User.ToUpper();
            }
        }

        private void Reset()
        {
            User = null;
            Device = null;
            Share = null;
            Path = null;
            File = null;
        }

        public bool Parse(string path, string defaultUser)
        {
            // Passes on Parse's result; the default user is applied whether or not the path held
            // one.
            bool b = Parse(path);
            SetUserIfRequired(defaultUser);
            return b;
        }

        /// <summary>
        /// Returns true on every input; a null or empty path leaves all five fields null.
        /// </summary>
        public bool Parse(string path)
        {
            Reset();

            if (string.IsNullOrEmpty(path))
                return true;

            // Adding a leading '/' makes Split's first element empty, so real segments start at
            // index 1.
            if (path[0] != '/')
                path = "/" + path;

            string[] parts = path.Split(new char[] { '/' });

            int pos = 1;
            // end is one past the last segment: "/" splits into two empty elements, giving end 2,
            // and the empty device then becomes null.
            int end = parts.GetUpperBound(0) + 1;

            if (end <= pos)
                return true;

            // "/device/share" has no '@' in its first segment, so it has no user and "device" is
            // read as the device.
            if (parts[pos].Contains("@"))
            {
                User = parts[pos];
                pos++;
            }

            if (end <= pos)
                return true;

            Device = parts[pos];
            // An empty segment, as from the trailing '/' in "/user@x/", gives a null device rather
            // than an empty name.
            if (Device.Length == 0)
                Device = null;
            pos++;
            if (Device != null)
            {
                // Setting Share to "" skips the share block below, so "/cloud/path/to/file.txt"
                // sends "path/to" to Path and "file.txt" to File.
                if (Device.ToLower() == "cloud")
                {
                    Share = "";
                }
            }

            if (Share == null)
            {
                if (end <= pos)
                    return true;

                Share = parts[pos];
                if (Share.Length == 0)
                    Share = null;
                pos++;
            }

            if (end <= pos)
                return true;

            // The last segment is always File, and those in between are joined into Path. For
            // "/device/share/path/to/file.txt", pos is 3 and end is 6, so Path is "path/to".
            Path = "";
            File = parts[end - 1];
            if (File.Length == 0)
                File = null;

            while (pos < end - 1)
            {
                if (Path.Length > 0)
                    Path += "/";
                Path += parts[pos];
                pos++;
            }
            // With no file, an empty Path becomes null: "/device/share/" gives Path null, while
            // "/device/share/file.txt" keeps Path "".
            if (File == null)
            {
                if (Path.Length == 0)
                    Path = null;
            }
            return true;
        }

        /// <summary>
        /// Skips a null user and an empty share or path. A "$" device is appended with no slash, so
        /// user "u@x" with device "$" gives "/u@x$".
        /// </summary>
        public string GetFullFolder()
        {
            StringBuilder sb = new StringBuilder();
            if (User != null)
            {
                sb.Append("/");
                sb.Append(User);
            }

            if (Device == "$")
                sb.Append("$");
            else
                sb.Append("/" + Device);

            if (!string.IsNullOrEmpty(Share))
            {
                sb.Append("/");
                sb.Append(Share);
            }

            if (!string.IsNullOrEmpty(Path))
            {
                sb.Append("/");
                sb.Append(Path);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same as GetFullFolder, plus "/" and File when File is set. "/u@x/cloud/path/to/f.txt"
        /// parses and rebuilds to the same string, since the empty cloud share is skipped.
        /// </summary>
        public string GetFullPath()
        {
            StringBuilder sb = new StringBuilder();
            if (User != null)
            {
                sb.Append("/");
                sb.Append(User);
            }

            if (Device == "$")
                sb.Append("$");
            else
                sb.Append("/" + Device);

            if (!string.IsNullOrEmpty(Share))
            {
                sb.Append("/");
                sb.Append(Share);
            }

            if (!string.IsNullOrEmpty(Path))
            {
                sb.Append("/");
                sb.Append(Path);
            }

            if (File != null)
            {
                sb.Append("/");
                sb.Append(File);
            }

            return sb.ToString();
        }

        public string GetFullPathUrlEncoded()
        {
            // Hands the full path to the Url type and returns that type's string form.
            Url u = new Url();
            u.Path = GetFullPath();
            return u.ToString();
        }

        public string PathAndFile
        {
            get
            {
                // Path "" with File "f" gives "f"; Path "p" with no file gives "p".
                if (string.IsNullOrEmpty(Path))
                    return File;
                if (File == null)
                    return Path;
                return Path + "/" + File;
            }
        }

        public bool IsPublicFolder
        {
            get
            {
                // A non-empty share decides alone: the folder is public only if the share is
                // "public", in any case.
                if (!string.IsNullOrEmpty(Share))
                {
                    if (Share.ToUpper() == "PUBLIC")
                        return true;
                    return false;
                }


                if (DeviceUpper == "CLOUD")
                {
                    if (!string.IsNullOrEmpty(Path))
                    {
                        // For cloud paths, the first path segment is checked, or the file name
                        // when there is no path. Adding '/' before StartsWith matches "public" and
                        // "public/x" but not "publicity".
                        if ((Path.ToUpper() + "/").StartsWith("PUBLIC/"))
                            return true;
                    }
                    else if (File!=null)
                    {
                        if ((File.ToUpper() + "/").StartsWith("PUBLIC/"))
                            return true;
                    }
                }
                return false;
            }
        }
    }
}
