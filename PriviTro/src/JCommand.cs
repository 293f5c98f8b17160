/*
 * JSON request and response shapes for listing folders, reading file content and uploading.
 * CmdListRequest also keeps its options as "key=value" pairs joined by "&".
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace PriviTro
{
    /// <summary>
    /// Generic request answer structure
    /// used for currentState
    /// </summary>
    public class CmdListRequest
    {
        public string name;
        public string options;

        /// <summary>
        /// Matches the key regardless of case and returns the value with its original case.
        /// Example: options "a=1&amp;Bb=2" and option "bb" give x "&amp;A=1&amp;BB=2&amp;" and a
        /// match at 4, so i becomes 8. The leading "&amp;" shifts x by one, so Substring(7, 9-8)
        /// returns "2".
        /// </summary>
        public string GetOption(string option, string defaultValue = null)
        {
            if (options == null)
                return defaultValue;

            string x = "&" + options.ToUpper() + "&";
            int i = x.IndexOf("&" + option.ToUpper() + "=");
            if (i == -1)
                return defaultValue;

            i += option.Length + 2;
            return options.Substring(i - 1, x.IndexOf("&", i) - i);
        }
        /// <summary>
        /// Appends without looking for an existing key. If a key is added twice, GetOption returns
        /// the first value.
        /// </summary>
        public void AddOption(string option, string value)
        {
            if (options == null)
            {
                options = option + "=" + value;
            }
            else
            {
                options += "&" + option + "=" + value;
            }
        }

        public string token; // To view user private area

        // For folder
        public string filter;

        public bool content = true; // Get Folder Content?
        public long resumeFrom;
        public string resumeIfHash;

        /// <summary>
        /// The key is left out of the JSON when the value is null.
        /// </summary>
        [JsonProperty("eTag", NullValueHandling = NullValueHandling.Ignore)]
        public string eTag;

        public bool includeItems = true;
        /// <summary>
        /// By default the range spans every long value.
        /// </summary>
        public long fromByte = long.MinValue;
        public long toByte = long.MaxValue;
        public bool ackRequired = false;
        public bool textMode = false; // Encoding = cmdlist. Testing only!
        [JsonProperty("lock", NullValueHandling = NullValueHandling.Ignore)]
        public string Lock;
    }

    /// <summary>
    /// Simple structure to contain Response for Current State
    /// This content is parsed
    /// </summary>
    public class CmdListResult : JListFolder
    {
    }

    /// <summary>
    /// Get Binary
    /// </summary>
    public class CmdListFileResponse
    {
        [JsonProperty("size")]
        public long Size;
        [JsonProperty("mimeType")]
        public string MimeType;
        [JsonProperty("modified")]
        public string ModifiedUtc;
        [JsonProperty("resuming")]
        public string Resuming;

        public string eTag;
    }

    public class CmdPutRequest
    {
        public string name;
        public long size;
        public string modified;
        public bool ack;
        public string id;
    }
}
