/*
 * JSON shapes for setting one INI value and for reading an INI file as lines together with an
 * etag.
 */
using Newtonsoft.Json;

namespace PriviTro
{
    public class CmdIniSetRequest
    {
        [JsonProperty("ini")]
        public string Ini;

        [JsonProperty("section")]
        public string Section;

        [JsonProperty("key")]
        public string Key;

        [JsonProperty("value")]
        public string Value;


    }

    public class CmdIniGetRequest
    {
        [JsonProperty("ini")]
        public string Ini;

        [JsonProperty("etag")]
        public string ETag;
    }

    public class CmdIniGetResponse
    {
        [JsonProperty("etag")]
        public string ETag;

        [JsonProperty("lines")]
        public string[] Lines;
    }
}
