using Newtonsoft.Json;
using PriviTro;
using NodeNet;
using System.Dynamic;

namespace PriviTro
{
    /*!{json}!*/  /* Indicates that these events should be mapped as objects */
    public class BrowserSignUpRequest
    {
        public string user;
        public string password;
        /// <summary>
        /// Kept as a string and not a bool.
        /// </summary>
        public string oncloud;
    }
    /// <summary>
    /// Carries no json marker, unlike the request.
    /// </summary>
    public class BrowserSignUpResponse
    {
        public string status;
        public string message;
        public string url;
    }
}
