using Newtonsoft.Json;
using PriviTro;
using NodeNet;
using System.Dynamic;

namespace PriviTro
{
    /*!{json}!*/ /* Indicates that these events should be mapped as objects */
    public class AddUserRequest
    {
        /// <summary>
        /// JSON field names are lowercase and must match the client's keys.
        /// </summary>
        [JsonProperty("username")]
        public string UserName;

        [JsonProperty("password")]
        public string Password;
    }

    /*!{json}!*/ /* Indicates that these events should be mapped as objects */
    public class AddUserResponse
    {
        /// <summary>
        /// Token returned to the new user after the account is created.
        /// </summary>
        [JsonProperty("token")]
        public string Token;
    }
}
