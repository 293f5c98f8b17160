/*
 * Asks for a link to an app by name and returns the URL.
 */
using Newtonsoft.Json;
using PriviTro;

namespace PriviTro
{
    /*!{json: "Request"}!*/
    public class CmdGetAppLinkRequest
    {
        [JsonProperty("app")]
        public string App;
    }

    /*!{json: "Response"}!*/
    public class CmdGetAppLinkResponse
    {
        [JsonProperty("url")]
        public string Url;
    }
}
