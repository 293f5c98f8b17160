using Newtonsoft.Json;
using PriviTro;
using NodeNet;
using System.Dynamic;

namespace PriviTro
{
    /*!{json}!*/ /* Indicates that these events should be mapped as objects */
    public class CmdSignUpRequest
    {
        [JsonProperty("username")]
        public string UserName;

        [JsonProperty("password")]
        public string Password;
    }

    /*!{json}!*/ /* Indicates that these events should be mapped as objects */
    public class CmdSignUpResponse
    {
        /// <summary>
        /// Sent under the short key "ws".
        /// </summary>
        [JsonProperty("ws")]
        public string WebSocketUrl;
    }
}
