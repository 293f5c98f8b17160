using Newtonsoft.Json;
using PriviTro;
using NodeNet;
using System.Dynamic;

namespace PriviTro
{
    /*!{json}!*/ /* Indicates that these events should be mapped as objects */
    public class DeleteUserRequest
    {
        /// <summary>
        /// The account to remove. The response carries no fields.
        /// </summary>
        [JsonProperty("username")]
        public string UserName;
    }

    /*!{json}!*/ /* Indicates that these events should be mapped as objects */
    public class DeleteUserResponse
    {
    }
}
