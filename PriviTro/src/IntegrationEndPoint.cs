using System;
using NodeNet;

namespace PriviTro
{
    public class IntegrationEndPoint
    {
        /// <summary>
        /// user/device
        /// </summary>
        public string UserDevice;
        /// <summary>
        /// Url van het endpoint
        /// </summary>
        public string Url;
        /// <summary>
        /// token
        /// </summary>
        public string Token;
        /// <summary>
        /// Set default
        /// </summary>
        public bool IsDefault;

        // Eerste deel device
        public string UserName
        {
            get
            {
                if (UserDevice == null)
                    return null;

                // Takes the part before the first slash, so "anna/phone" gives "anna"; with no
                // slash the whole value is the user name.
                int i = UserDevice.IndexOf("/");
                if (i == -1)
                    return UserDevice;

                return UserDevice.Substring(0, i);
            }
        }
    }
}
