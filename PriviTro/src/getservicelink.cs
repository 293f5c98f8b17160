/*
 * Request and response for a service link to a device. The request names the device, optional
 * local and remote users and optional specific addresses. The response returns a token, the device
 * ID and links, each with a URL and public key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using PriviTro;

namespace PriviTro
{
    /*!{json:"Request"}!*/
    public class CmdGetServiceLinkRequest
    {
        /// <summary>
        /// The JSON property "device" maps to the field Destination.
        /// </summary>
        [JsonProperty("device")]
        public string Destination;

        /// <summary>
        /// Optional fields are left out of the serialized JSON when null.
        /// </summary>
        [JsonProperty("localUser", NullValueHandling=NullValueHandling.Ignore)]
        public string LocalUser;

        [JsonProperty("remoteUser", NullValueHandling = NullValueHandling.Ignore)]
        public string RemoteUser;

        /// <summary>
        /// Specific addresses requested
        /// </summary>
        [JsonProperty("ips", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> IPs;
    }

    /*!{json}!*/
    public class CmdGetServiceLinkAddress
    {
        [JsonProperty("url")]
        public string Url;

        [JsonProperty("publickey")]
        public string PublicKey;
    }

    /*!{json}!*/
    public class CmdGetServiceLinkResponse
    {
        [JsonProperty("token")]
        public string Token;

        [JsonProperty("deviceID")]
        public string DeviceID;

        /// <summary>
        /// Each entry pairs a URL with its public key.
        /// </summary>
        [JsonProperty("links")]
        public List<CmdGetServiceLinkAddress> Links;
    }
}
