/*
 * Data shapes for a permissions query: the request names a user and a permission, and the response
 * holds a list of user and access entries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PriviTro
{
    public class PermissionsGetRequest
    {
        public string user;
        public string permission;
    }


        public class PermissionsGet_Permission
    {
        /// <summary>
        /// When serialized, a null user or access is left out of the JSON.
        /// </summary>
        [JsonProperty(PropertyName = "user", NullValueHandling = NullValueHandling.Ignore)]
        public string user;
        [JsonProperty(PropertyName = "access", NullValueHandling = NullValueHandling.Ignore)]
        public string access;
    }
    public class PermissionsGetResponse
    {
        public List<PermissionsGet_Permission> permissions;
    }
}
