using Newtonsoft.Json;
using PriviTro;
using NodeNet;
using System.Dynamic;

namespace PriviTro
{
    /*!{json}!*/ /* Indicates that these events should be mapped as objects */
    public class CmdLoginRequest
    {
        [JsonProperty("username")]
        public string UserName;

        [JsonProperty("password")]
        public string Password;

        /// <summary>
        /// IP address that the client reports for itself.
        /// </summary>
        [JsonProperty("ip")]
        public string IP;

        [JsonProperty("token")]
        public string Token;

        /// <summary>
        /// No attribute, so these travel as "client" and "version".
        /// </summary>
        public string client;
        public string version;

        [JsonProperty("appID")]
        public string AppID;

        [JsonProperty("deviceName")]
        public string DeviceName;

        /// <summary>
        /// A bool serialises as false when absent, as does Priority as 0.
        /// </summary>
        [JsonProperty("tokenless")]
        public bool Tokenless;

        [JsonProperty("priority")]
        public int Priority;
    }

    /*!{json}!*/ /* Indicates that these events should be mapped as objects */
    public class CmdLoginResponse
    {
        /// <summary>
        /// Echoes the identity that was logged in.
        /// </summary>
        [JsonProperty("token")]
        public string Token;

        [JsonProperty("username")]
        public string UserName;

        [JsonProperty("deviceName")]
        public string DeviceName;

        //the recieved IP address of the device
        [JsonProperty("ip")]
        public string IPAddress;
    }
}
