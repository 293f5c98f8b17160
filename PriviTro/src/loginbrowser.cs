using Newtonsoft.Json;
using PriviTro;
using NodeNet;
using System.Dynamic;

namespace PriviTro
{
    /*!{json}!*/  /* Indicates that these events should be mapped as objects */
    public class BrowserLoginRequest
    {
        /// <summary>
        /// Members have no JsonProperty, so the JSON keys are exactly these lowercase member names.
        /// </summary>
        public string user;
        public string password;
        public bool isBrowser;
        public string client;
        public string version;
    }

    /*!{json}!*/  /* Indicates that these events should be mapped as objects */
    public class BrowserLoginResponse
    {
        public string status;
        public string message;
        public string url;
        public string http;
        public string https;
        public string wss;
        public string token;
        /// <summary>
        /// Tells the browser whether to try the login again.
        /// </summary>
        public bool retry;
    }
}
