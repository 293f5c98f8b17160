/*
 * Issues a session token for a shared drive path and returns it with browser links that carry it.
 * The request must name a share unless its device is CLOUD, and paths on another user or device
 * are forwarded. Locally, an HttpUserToken binding the requester to the upper-cased share path is
 * registered. Then one cloud link and direct links to this machine's private IPv4 HTTP addresses
 * are added, each with the token as the 't' query value.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NodeNet;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriviTro {

/// <summary>
/// Session token tying the requesting user's upper-case name to the share path it was issued for,
/// in the form '/USER/DEVICE/SHARE'.
/// </summary>
public class HttpUserToken : HttpSessionToken
{
    public string UserName;
    public string UpperShare;
}

public class CmdGetLinkArguments
{
    [JsonProperty("file")]
    public string File;
}

public class CmdGetLinkLink
{
    [JsonProperty("type")]
    public string Type;

    [JsonProperty("url")]
    public string Url;
}

public class CmdGetLinkResult
{
    [JsonProperty("links")]
    public List<CmdGetLinkLink> Links;

    [JsonProperty("token")]
    public string Token;
}

public class CmdGetLink : MyDriveCmd
{
    protected override void x_Run()
    {
        try {
            _run();
        }
        catch (Exception ex) {
            Error("errError", "An error occurred.");

            Node.Error("CRASH", ex.ToString());
        }
    }

    private CmdGetLinkArguments arg;
    private CmdGetLinkResult res;

    private MyDrivePath p;
    private Account account;

    private void _run()
    {
        account = ((Connection)Connection).LocalAccount;

        Assert.IsNotNull(account);
        if (account == null) {
            // I don't think this should happen
            Deny();
            return;
        }

        arg = Json.TryParse<CmdGetLinkArguments>(Parameters);
        if (arg == null) {
            Node.Log("Parameters='" + this.Parameters + "'");
            Error("errInvalid", "Invalid parameters.");
            return;
        }

        res = new CmdGetLinkResult();
        res.Links = new List<CmdGetLinkLink>();

        p = new MyDrivePath(arg.File);
        // Without a share only the CLOUD device is accepted; otherwise the parsed parts are logged
        // before the request is rejected.
        if (string.IsNullOrEmpty(p.Share)) {
            if (p.DeviceUpper != "CLOUD") {
                Node.Log("arg.file=" + arg.File);
                Node.Log("p.User=" + App.V(p.User));
                Node.Log("p.Device=" + App.V(p.Device));
                Node.Log("p.Share=" + App.V(p.Share));
                Node.Log("p.Path=" + App.V(p.Path));
                Node.Log("p.File=" + App.V(p.File));
                Error("errInvalid", "Invalid parameters.");
                return;
            }
        }

        if (App.IsLocal(new Destination(p.User, p.Device)))
            DoLocal();
        else
            DoRemote();
    }

    private void DoRemote()
    {
        ForwardTo(p.GetDestination());
    }

    private void DoLocal()
    {
        _DoLocal();
    }

    private void _DoLocal()
    {
        if (p.User == null)
            p.User = account.UserName;
        AnswerWithToken();
    }

    private void AnswerWithToken()
    {
        var t = new HttpUserToken();

        // The token belongs to the remote requester, not the local owner; for user 'u', device
        // 'pc' and share 'docs', UpperShare is '/U/PC/DOCS'.
        t.UserName = RemoteUserNameUpper;
        t.UpperShare = ("/" + p.User + "/" + p.Device + "/" + p.Share).ToUpper();

        HttpSessionTokens.Add(t);

        // The token must be in res before the links are built, since both link builders append it
        // as the 't' query value.
        res.Token = t.Token;

        AddCloudLink(res.Links);
        AddDirectLinks(res.Links);

        Finish("OK", res);
    }

    private void AddCloudLink(List<CmdGetLinkLink> links)
    {
        var l = new CmdGetLinkLink();

        l.Type = "private";

        Url u;
        // Same HTTPS choice as the public link command, but the ':443' port is kept here.
        if (App.Client.CloudHttpsUrl != null && App.EnableBrowserSsl) {
            u = new Url(App.Client.CloudHttpsUrl);
            u.Protocol = "https";
        }
        else {
            u = new Url(App.Client.CloudHttpUrl);
            u.Protocol = "http";
        }
        u.Path = "/u" + p.GetFullPath();
        u.SetQueryValue("t", res.Token);

        l.Url = u.ToString();

        links.Add(l);
    }

    private void AddDirectLinks(List<CmdGetLinkLink> links)
    {
        // create a direct link
        var ips = new List<ServiceAddress>();
        bool wantPrivateAddress = false;

        Assert.IsNotNull(App.Client, "App.Client is null");
        ips = App.Client.IPs;
        // With wantPrivateAddress set, only addresses App.IsAddressPrivate accepts become links.
        wantPrivateAddress = true;

        // When the client reports no addresses, a single localhost link on the local HTTP server's
        // port is returned instead.
        if (ips == null) {
            Assert.IsNotNull(App.Server, "App.Server is null");
            Assert.IsNotNull(App.Server.http, "App.Server.http is null");
            var l = new CmdGetLinkLink();

            l.Type = "direct";
            l.Url = "http://localhost" + ":" + App.Server.http.Port + "/u" + Uri.EscapeUriString(p.GetFullPath());
            l.Url = l.Url + "?t=" + res.Token;

            links.Add(l);
            return;
        }

        foreach (ServiceAddress a in ips) {
            // Protocols starting with 'http' cover both http and https.
            if (!a.Protocol.StartsWith("http"))
                continue;

            CmdGetLinkLink l = null;

            if (a.IPAddress.IndexOf(".") == -1)
                continue; // IPv6 addresses have lots of problems

            if (wantPrivateAddress) {
                if (App.IsAddressPrivate(a.IPAddress))
                    l = new CmdGetLinkLink();
            }
            else {
                if (!App.IsAddressPrivate(a.IPAddress))
                    l = new CmdGetLinkLink();
            }

            if (l != null) {
                l.Type = "direct";
                // Unlike the cloud link, the path is escaped here with Uri.EscapeUriString because
                // it is joined to the address as plain text.
                l.Url = a + "/u" + Uri.EscapeUriString(p.GetFullPath());
                l.Url = l.Url + "?t=" + res.Token;

                links.Add(l);
            }
        }
    }
}

}
