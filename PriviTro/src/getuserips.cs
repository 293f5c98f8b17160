/*
 * Asks for the client IPs of a device and receives them as a list of strings.
 */
using Newtonsoft.Json;
using PriviTro;
using NodeNet;
using System.Collections.Generic;
using System.Dynamic;

namespace PriviTro
{
    /*!{json: "Request" }!*/
    public class GetUserIPsRequest
    {
        [JsonProperty("device")]
        public string Device;
    }

    /*!{json: "Response"}!*/
    public class GetUserIPsResponse
    {
        /// <summary>
        /// Serialized under the JSON property name "clientips".
        /// </summary>
        [JsonProperty("clientips")]
        public List<string> ClientIPs;
    }
}
