using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PriviTro
{
    /// <summary>
    /// Current_State Distribution
    /// </summary>
    public class JListItem // Base
    {
        /// <summary>
        /// new
        /// all
        /// var
        /// delete
        /// 
        /// CS
        /// INV CS
        /// 
        /// Password -> mark should we open password input dialog
        /// 
        /// </summary>
        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)]
        public string tags;  

        /// <summary>
        /// Tags form one dash-joined string, so "new" then "delete" gives "new-delete".
        /// </summary>
        public void AddTag(string tag)
        {
            if (tags == null)
            {
                tags = tag;
            }
            else
            {
                tags += "-" + tag;
            }
        }

        public bool HasTag(string tag)
        {
            if (tags == null)
                return false;

            // A plain substring match, so a tag that is part of a longer tag also counts, such as
            // "link" inside "linked".
            if (tags.Contains(tag)) // Utf8String.IsContain performs poorly on .net
                return true;

            return false;
        }

        public string name;
    }
    public class JListFile : JListItem
    {
        public long size;      
        [JsonProperty("modified", NullValueHandling = NullValueHandling.Ignore)]
        public string modified; // ISO-8601 YYYYMMDDHHmmSS 

        /// <summary>
        /// LINUX: ctime :on no file creation property
        /// </summary>
        [JsonProperty("created", NullValueHandling = NullValueHandling.Ignore)]
        public string CreatedUtc; // ISO-8601 YYYYMMDDHHmmSS 
        [JsonProperty("accessed", NullValueHandling = NullValueHandling.Ignore)]
        public string LastAccessedUtc;
        [JsonProperty("attr", NullValueHandling = NullValueHandling.Ignore)]
        public string attr;
        [JsonProperty("permissions", NullValueHandling = NullValueHandling.Ignore)]
        public string permissions; // chmod -rwxr--r--    420
        [JsonProperty("owner", NullValueHandling = NullValueHandling.Ignore)]
        public string owner;
        [JsonProperty("group", NullValueHandling = NullValueHandling.Ignore)]
        public string group;

        // PICTURE ONLY
        [JsonProperty("fullsize", NullValueHandling = NullValueHandling.Ignore)]
        public long? fullsize;

        [JsonProperty("orientation", NullValueHandling = NullValueHandling.Ignore)]
        public int? orientation;
    }
    public class JListPlayList : JListFile
    {
        public string listname;
    }
    public class JListFolder : JListItem
    {
        [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)]
        public string icon;
        [JsonProperty("desc", NullValueHandling = NullValueHandling.Ignore)]
        public string Description;
        /// <summary>
        /// Any non-null value means a password is set; a null value leaves the field out of the
        /// JSON.
        /// </summary>
        [JsonProperty("password", NullValueHandling = NullValueHandling.Ignore)]
        public string HasPassword; // Set with an empty value

        [JsonProperty("urls", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Urls; // News Aggregator

        [JsonProperty("folders", NullValueHandling = NullValueHandling.Ignore)]
        public List<JListFolder> folders;

        // Only for / GET  >List
        [JsonProperty("items", NullValueHandling = NullValueHandling.Ignore)]
        public List<JListFile> items;
        [JsonProperty("devices", NullValueHandling = NullValueHandling.Ignore)]
        public List<JListFolder> devices;

        // Disk-size & Diskfree
        [JsonProperty("disksize", NullValueHandling = NullValueHandling.Ignore)]
        public long? DiskSize; // Alleen disk-size van folder target wordt alleen gegeven
        [JsonProperty("diskfree", NullValueHandling = NullValueHandling.Ignore)]
        public long? DiskFree;

        // PRIVATE/PUBLIC Allen
        [JsonProperty("special", NullValueHandling = NullValueHandling.Ignore)]
        public string Special;

        [JsonProperty("link", NullValueHandling = NullValueHandling.Ignore)]
        public string link;

        [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
        public string ClientVersion;

        /// <summary>
        /// Add new folder struct to list
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public JListFolder AddFolder(string name)
        {
            var ret = new JListFolder();
            ret.name = name;
            if (folders == null)
                folders = new List<JListFolder>();
            folders.Add(ret);
            return ret;

        }
        /// <summary>
        /// Add new device link to Current State list
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public JListFolder AddDevice(string name)
        {
            var ret = new JListFolder();
            ret.name = name;
            if (devices == null)
                devices = new List<JListFolder>();
            devices.Add(ret);
            return ret;
        }
        /// <summary>
        /// Add folder link to Current State list
        /// </summary>
        /// <param name="name"></param>
        /// <param name="link"></param>
        /// <returns></returns>
        public JListFolder AddLink(string name, string link = null)
        {
            // A link is a folder entry tagged "link" that goes into the folders list, not the
            // devices list.
            var ret = new JListFolder();
            ret.tags = "link";
            ret.name = name;
            ret.link = link;
            if (folders == null)
                folders = new List<JListFolder>();
            folders.Add(ret);
            return ret;
        }

        /// <summary>
        /// Search for folder of device
        /// </summary>
        public JListFolder FindFolder(string name)
        {
            // Folders are searched before devices, so a folder wins over a device of the same
            // name.
            if (folders != null)
            {
                foreach (var f in folders)
                    if (f.name == name)
                        return f;
            }

            if (devices != null)
            {
                foreach (var f in devices)
                    if (f.name == name)
                        return f;
            }

            return null;
        }
    }
}
