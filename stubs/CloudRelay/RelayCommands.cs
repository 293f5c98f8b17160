// Part of the cloud relay stand-in (see Relay.cs): the commands that set up direct links.
using System;
using System.Collections.Generic;
using NodeNet;
using PriviTro;

namespace CloudRelay
{
    class RelayModule : Module
    {
        public RelayModule()
        {
            ModuleName = "Relay";
        }

        public override void RegisterCommands()
        {
            AddCommand("service.up", typeof(CmdServiceUp));
            AddCommand("getservicelink", typeof(CmdGetServiceLink));
            AddCommand("wakeup", typeof(CmdWakeUp));
            AddCommand("tokencheck", typeof(CmdTokenCheck));
        }
    }

    abstract class RelayCmd : Cmd
    {
        protected OnlineDevice Caller
        {
            get { return ((RelayConnection)Channel.Connection).Device; }
        }

        /// <summary>
        /// DEVICE, USER/DEVICE or /USER/DEVICE; the user defaults to the caller's.
        /// </summary>
        protected OnlineDevice FindTarget(string device)
        {
            if (device == null)
                return null;
            Destination d = new Destination(device);
            if (d.Service == null)
                return null;
            return Relay.FindDevice(d.User ?? Caller.User, d.Service);
        }
    }

    /// <summary>
    /// A device tells where it can be reached directly.
    /// </summary>
    class CmdServiceUp : RelayCmd
    {
        protected override void x_Run()
        {
            CmdServiceUpRequest_Internal req = Json.TryParse<CmdServiceUpRequest_Internal>(Parameters);
            if (req == null)
            {
                DenyInvalid();
                return;
            }
            Caller.Addresses = req.Addresses ?? new List<ServiceAddress>();
            Finish("OK", new { });
        }
    }

    /// <summary>
    /// The links and a one-time token with which the caller logs in to a device of its user
    /// directly; errOffline when the device is known but not signed in.
    /// </summary>
    class CmdGetServiceLink : RelayCmd
    {
        protected override void x_Run()
        {
            CmdGetServiceLinkRequest req = Json.TryParse<CmdGetServiceLinkRequest>(Parameters);
            if (req == null || req.Destination == null)
            {
                DenyInvalid();
                return;
            }
            Destination d = new Destination(req.Destination);
            if (d.Service != null && d.Service.ToUpper() == "CLOUD")
            {
                CmdGetServiceLinkResponse cloud = new CmdGetServiceLinkResponse();
                cloud.DeviceID = (d.User ?? Caller.User.ToUpper()) + "/CLOUD";
                cloud.Links = new List<CmdGetServiceLinkAddress>();
                Finish("OK", cloud);
                return;
            }
            OnlineDevice target = FindTarget(req.Destination);
            if (target == null)
            {
                Error("errNotFound", "Device '" + req.Destination + "' is not known.");
                return;
            }
            if (target.Connection == null)
            {
                Error("errOffline", "Device '" + req.Destination + "' is offline.");
                return;
            }
            if (target.User.ToUpper() != Caller.User.ToUpper())
            {
                // Another user's device is reached through the relay only.
                CmdGetServiceLinkResponse relayed = new CmdGetServiceLinkResponse();
                relayed.DeviceID = target.User.ToUpper() + "/" + target.Name;
                relayed.Links = new List<CmdGetServiceLinkAddress>();
                Finish("OK", relayed);
                return;
            }

            LinkToken t = new LinkToken();
            t.User = Caller.User;
            t.FromDevice = Caller.Name;
            t.ToDevice = target.Name;
            t.Expires = DateTime.Now.AddSeconds(60);
            string token = Relay.NewToken();
            Relay.LinkTokens[token] = t;

            CmdGetServiceLinkResponse res = new CmdGetServiceLinkResponse();
            res.Token = token;
            res.DeviceID = target.User.ToUpper() + "/" + target.Name;
            res.Links = new List<CmdGetServiceLinkAddress>();
            foreach (ServiceAddress a in target.Addresses)
            {
                if (a.Protocol != "ws" && a.Protocol != "wss")
                    continue;
                CmdGetServiceLinkAddress l = new CmdGetServiceLinkAddress();
                l.Url = a + "/mydrive/ws";
                res.Links.Add(l);
            }
            Finish("OK", res);
        }
    }

    /// <summary>
    /// A signed-in device needs no waking; one that is not connected can't be woken from here.
    /// </summary>
    class CmdWakeUp : RelayCmd
    {
        protected override void x_Run()
        {
            CmdWakeUpRequest req = Json.TryParse<CmdWakeUpRequest>(Parameters);
            OnlineDevice target = req == null ? null : FindTarget(req.device);
            if (target != null && target.Connection != null)
                Finish("OK");
            else
                Error("errOffline", "Device is offline.");
        }
    }

    /// <summary>
    /// A device asks whether a token someone logged in with was issued for a link to it; a
    /// token is good once, for 60 seconds.
    /// </summary>
    class CmdTokenCheck : RelayCmd
    {
        protected override void x_Run()
        {
            CmdTokenCheckRequest req = Json.TryParse<CmdTokenCheckRequest>(Parameters);
            LinkToken t;
            if (req == null || req.Token == null || !Relay.LinkTokens.TryGetValue(req.Token, out t))
            {
                Error("errNotFound", "Unknown token.");
                return;
            }
            Relay.LinkTokens.Remove(req.Token);
            if (t.Expires < DateTime.Now || t.ToDevice.ToUpper() != Caller.Name.ToUpper() || t.User.ToUpper() != Caller.User.ToUpper())
            {
                Deny();
                return;
            }
            CmdTokenCheckResponse res = new CmdTokenCheckResponse();
            res.User = t.User;
            res.Device = t.FromDevice;
            Finish("OK", res);
        }
    }
}
