/*
 * Looks up a user by name and returns names and server addresses.
 */
using Newtonsoft.Json;
using PriviTro;

namespace PriviTro
{
    /*!{json:"Request"}!*/
    public class GetUserRequest
    {
        [JsonProperty("username")]
        public string UserName;
    }

    /*!{json:"Response"}!*/
    public class GetUserResponse
    {
        [JsonProperty("name")]
        public string Name;

        [JsonProperty("displayName")]
        public string DisplayName;

        /// <summary>
        /// The JSON property "server" maps to the field WebSocketUrl.
        /// </summary>
        [JsonProperty("server")]
        public string WebSocketUrl;

        [JsonProperty("http")]
        public string Http;
    }
}
