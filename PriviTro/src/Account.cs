/*
 * Holds one user's account state: a name kept alongside an upper-cased copy for case-insensitive
 * lookups, a table of named variables that is created lazily, a delimiter-wrapped string of
 * permitted IP addresses, and a set of resource names used as a blocking per-account lock. The
 * address methods call SaveAccount after they change the string. Lock and Unlock share
 * lockedResources under a monitor on the account object itself, so they must be paired by resource
 * name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PriviTro
{
    public class Account
    {
        private string userName;
        private string userNameUpper;

        public string Email;

        /// <summary>
        /// Created on the first SetVariable call; until then the getters return their defaults or
        /// false.
        /// </summary>
        private Hashtable var;

        public string UserNameUpper
        {
            get => userNameUpper;
            set
            {
                if (value != null)
                    value = value.ToUpper();

                userNameUpper = value;
            }
        }

        public string UserName
        {
            get => userName;
            set
            {
                userName = value;
                // Routing the value through UserNameUpper keeps both fields in step, so setting
                // UserName to null also clears the upper copy.
                this.UserNameUpper = value;
            }
        }

        /// <summary>
        /// Stored as ";A;B;", with each address wrapped in semicolons, so a search for ";A;" cannot
        /// match a longer address that merely ends with A.
        /// </summary>
        private string ValidIPs;

        private String lockedResources = null;
        public int RateLimitCount;
        public FileLocks Locks;
        public System.Collections.Generic.List<ChunkList> ChunkLists;

        public Account()
        {
            Locks = new FileLocks();
        }

        public void SaveAccount()
        {
        }

        public Hashtable GetVariables()
        {
            return var;
        }

        public object GetVariable(string name, object defaultValue = null)
        {
            if (var == null)
                return defaultValue;

            // A missing key and a key stored with null both return defaultValue here, while
            // HasVariable reports true for the second case.
            object val = var[name];

            if (val == null)
                return defaultValue;

            return val;
        }

        public void SetVariable(string name, object value)
        {
            if (var == null)
                var = new Hashtable();

            var[name] = value;
        }

        public bool HasVariable(string name)
        {
            if (var == null)
                return false;

            return var.Contains(name);
        }

        public bool IsAddressValid(string ip)
        {
            if (ValidIPs == null)
                return false;

            if (ValidIPs.Contains(";" + ip + ";"))
                return true;

            return false;
        }

        public void AddValidAddress(string ip)
        {
            if (IsAddressValid(ip))
                return;

            if (ValidIPs == null)
                ValidIPs = ";" + ip + ";";
            else
                ValidIPs += ip + ";";

            SaveAccount();
        }

        public void RemoveValidAddress(string ip)
        {
            if (!IsAddressValid(ip))
                return;

            // Replacing ";A;" with ";" keeps the neighbouring delimiters, so ";A;B;" becomes
            // ";B;".
            ValidIPs = ValidIPs.Replace(";" + ip + ";", ";");

            SaveAccount();
        }

        /// <summary>
        /// Waits until the resource name is absent from the pipe-delimited set, then adds it. The
        /// monitor is released between 50 ms sleeps so that Unlock can get in. The
        /// background-thread assertion keeps this blocking wait off the event thread.
        /// </summary>
        public void Lock(string resource)
        {
            NodeNet.Node.AssertIsBackgroundThread();

            while (true)
            {
                lock (this)
                {
                    if (lockedResources == null)
                        lockedResources = "|";

                    if (!lockedResources.Contains("|" + resource + "|"))
                    {
                        lockedResources += resource + "|";
                        break;
                    }
                }

                System.Threading.Thread.Sleep(50);
            }
        }

        public void Unlock(string resource)
        {
            lock (this)
            {
                lockedResources = lockedResources.Replace("|" + resource + "|", "|");

            }
        }
    }
}
