// Stand-in for the cloud relay, which is an outside server and not part of this tree. It does
// the relay's work for the calls the device code makes, on the project's own NodeNet and
// protocol classes: accounts from a plain file, sign-in, the map of online devices, direct
// links and their tokens, the relay of channels between devices, the users' /cloud/ files with
// their change room, shares and port-forward lists, and /u/ links and help pages over HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using NodeNet;
using PriviTro;

namespace CloudRelay
{
    /// <summary>
    /// A device that signed in: its connection and the addresses it reported (service.up).
    /// </summary>
    class OnlineDevice
    {
        public string User;
        public string Name;
        public RelayConnection Connection;
        public List<ServiceAddress> Addresses = new List<ServiceAddress>();
        public string Version;
    }

    /// <summary>
    /// A direct-link token: who may log in with it, to which device, until when.
    /// </summary>
    class LinkToken
    {
        public string User;
        public string FromDevice;
        public string ToDevice;
        public DateTime Expires;
    }

    static class Relay
    {
        /// <summary>Upper-case user name to password, from the accounts file ("user password" lines).</summary>
        public static Dictionary<string, string> Passwords = new Dictionary<string, string>();
        /// <summary>Upper-case user name to the name as written in the accounts file.</summary>
        public static Dictionary<string, string> UserNames = new Dictionary<string, string>();
        /// <summary>Session tokens handed out at sign-in: token to upper-case user.</summary>
        public static Dictionary<string, string> SessionTokens = new Dictionary<string, string>();
        public static Dictionary<string, LinkToken> LinkTokens = new Dictionary<string, LinkToken>();
        /// <summary>Every device a user ever signed in, by upper-case user, then upper-case device.</summary>
        public static Dictionary<string, Dictionary<string, OnlineDevice>> Devices = new Dictionary<string, Dictionary<string, OnlineDevice>>();

        public static void LoadAccounts(string fileName)
        {
            foreach (string line in File.ReadAllLines(fileName))
            {
                string[] parts = line.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts[0].StartsWith("#"))
                    continue;
                Passwords[parts[0].ToUpper()] = parts[1];
                UserNames[parts[0].ToUpper()] = parts[0];
            }
        }

        static Dictionary<string, Account> accounts = new Dictionary<string, Account>();

        /// <summary>
        /// The account of a user of the accounts file; null for anyone else.
        /// </summary>
        public static Account GetAccount(string user)
        {
            if (user == null || !UserNames.ContainsKey(user.ToUpper()))
                return null;
            Account a;
            if (!accounts.TryGetValue(user.ToUpper(), out a))
            {
                a = new Account();
                a.UserName = UserNames[user.ToUpper()];
                accounts[user.ToUpper()] = a;
            }
            return a;
        }

        public static Dictionary<string, OnlineDevice> GetDevices(string user)
        {
            Dictionary<string, OnlineDevice> d;
            if (!Devices.TryGetValue(user.ToUpper(), out d))
            {
                d = new Dictionary<string, OnlineDevice>();
                Devices[user.ToUpper()] = d;
            }
            return d;
        }

        /// <summary>
        /// The device that serves a service: DEVICE itself, or DEVICE-TYPE.
        /// </summary>
        public static OnlineDevice FindDevice(string user, string service)
        {
            if (user == null || service == null)
                return null;
            Dictionary<string, OnlineDevice> devices = GetDevices(user);
            string s = service.ToUpper();
            OnlineDevice d;
            if (devices.TryGetValue(s, out d))
                return d;
            foreach (OnlineDevice od in devices.Values)
            {
                if (s.StartsWith(od.Name.ToUpper() + "-"))
                    return od;
            }
            return null;
        }

        public static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
