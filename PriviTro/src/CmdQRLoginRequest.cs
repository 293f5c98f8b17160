/*
 * Request and empty response shapes for a QR-code login; when serialized, a null user or token is
 * left out of the JSON.
 */
using Newtonsoft.Json;

namespace PriviTro
{
    public class CmdQRLoginRequest
    {
        public string qrcode;
        [JsonProperty(PropertyName = "user", NullValueHandling = NullValueHandling.Ignore)]
        public string user;
        [JsonProperty(PropertyName = "token", NullValueHandling = NullValueHandling.Ignore)]
        public string token;
    }
    public class CmdQRLoginResponse
    {
    }
}
