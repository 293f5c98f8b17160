// Part of the cloud relay stand-in (see Relay.cs): the shares a user gave to others (kept in
// the [relay] files folder, .shares/<user>.json) and the port-forwards a user offers (from the
// user's /cloud/.private/devices.ini).
using System;
using System.Collections.Generic;
using System.IO;
using NodeNet;
using PriviTro;

namespace CloudRelay
{
    class SharesModule : Module
    {
        public SharesModule()
        {
            ModuleName = "Relay.Shares";
        }

        public override void RegisterCommands()
        {
            AddCommand("share.list", typeof(CmdRelayShareList));
            AddCommand("share.save", typeof(CmdRelayShareSave));
            AddCommand("portforward.query", typeof(CmdRelayPortForwardQuery));
        }

        static string SharesFile(string user)
        {
            return Path.Combine(App.HomeFolder, ".shares", user.ToLower() + ".json");
        }

        /// <summary>
        /// The owner's shares and their version; no shares and no version when none were saved.
        /// </summary>
        public static CmdShareListResponse Load(string owner)
        {
            string file = SharesFile(owner);
            CmdShareListResponse saved = File.Exists(file) ? Json.TryParse<CmdShareListResponse>(File.ReadAllText(file)) : null;
            if (saved == null)
                saved = new CmdShareListResponse();
            if (saved.Shares == null)
                saved.Shares = new List<Share>();
            return saved;
        }

        public static void Save(string owner, List<Share> shares)
        {
            CmdShareListResponse saved = new CmdShareListResponse();
            saved.Shares = shares;
            saved.Version = Relay.NewToken();
            Directory.CreateDirectory(Path.GetDirectoryName(SharesFile(owner)));
            File.WriteAllText(SharesFile(owner), Json.Stringify(saved));
        }
    }

    /// <summary>
    /// share.list {user, ver} on the cloud of the owner (the channel's user). The owner gets all
    /// its shares, or those for "user"; anyone else gets only the shares given to itself. The
    /// list is left out when "ver" is the current version.
    /// </summary>
    class CmdRelayShareList : RelayCmd
    {
        protected override void x_Run()
        {
            CmdShareListRequest req = string.IsNullOrEmpty(Parameters) ? new CmdShareListRequest() : Json.TryParse<CmdShareListRequest>(Parameters);
            if (req == null)
            {
                DenyInvalid();
                return;
            }
            string forUser = req.ForUser;
            if (LocalUserNameUpper != RemoteUserNameUpper)
                forUser = RemoteUserNameUpper;

            CmdShareListResponse saved = SharesModule.Load(LocalUserNameUpper);
            CmdShareListResponse res = new CmdShareListResponse();
            res.Version = saved.Version;
            if (req.Version == null || req.Version != saved.Version)
            {
                res.Shares = new List<Share>();
                foreach (Share s in saved.Shares)
                {
                    if (forUser == null || string.Equals(s.user, forUser, StringComparison.OrdinalIgnoreCase))
                        res.Shares.Add(s);
                }
            }
            Finish("OK", res);
        }
    }

    /// <summary>
    /// share.save {shares}: the owner's whole list of shares, replacing the one before.
    /// </summary>
    class CmdRelayShareSave : RelayCmd
    {
        protected override void x_Run()
        {
            CmdShareSaveRequest req = Json.TryParse<CmdShareSaveRequest>(Parameters);
            if (req == null || req.shares == null)
            {
                DenyInvalid();
                return;
            }
            if (LocalUserNameUpper != RemoteUserNameUpper)
            {
                Deny();
                return;
            }
            SharesModule.Save(LocalUserNameUpper, req.shares);
            Finish("OK", new { });
        }
    }

    /// <summary>
    /// portforward.query: the ports the owner (the channel's user) offers, from [portforwarding]
    /// available in its devices.ini (columns name, active, desc, device, dest, access), as rows
    /// of id (= name), device, desc and active, all strings. Where a port leads (dest) and who may
    /// use it (access) stay out: the device that serves the port checks access itself, and the
    /// asking device asserts when the port it wants has no row.
    /// </summary>
    class CmdRelayPortForwardQuery : RelayCmd
    {
        protected override void x_Run()
        {
            GalvavoDataSource offered = new GalvavoDataSource();
            IniFile ini = new IniFile();
            string file = Path.Combine(App.HomeFolder, LocalUserNameUpper.ToLower(), ".private", "devices.ini");
            if (File.Exists(file) && ini.Load(file))
                offered.Load(ini.GetValue("portforwarding", "available", null));

            GalvavoDataSource res = new GalvavoDataSource();
            string[] columns = new string[] { "id", "device", "desc", "active" };
            foreach (string c in columns)
                res.AddColumn(c);
            for (int i = 0; i < offered.RowCount(); i++)
            {
                GalvavoDataSourceRow row = offered.GetRow(i);
                GalvavoDataSourceRow r = res.AddRow();
                string[] from = new string[] { "name", "device", "desc", "active" };
                for (int c = 0; c < columns.Length; c++)
                    res.SetCellById(r, columns[c], Convert.ToString(offered.GetCellById(row, from[c])));
            }
            Finish("OK", res.Stringify());
        }
    }
}
