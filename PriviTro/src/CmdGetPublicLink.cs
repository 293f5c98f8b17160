/*
 * Builds a public web link for a file the requesting user owns on this device. After the account,
 * request, ownership and locality checks, missing user and device parts are filled in and a cloud
 * base URL is chosen. The URL path is either the public folder path itself or a link source
 * created through App.Links for the local file.
 */
using System;
using System.IO;

using NodeNet;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriviTro {

public class CmdGetPublicLink : MyDriveCmd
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

    private CmdGetPublicLinkRequest req;
    private CmdGetPublicLinkResult res;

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

        req = Json.TryParse<CmdGetPublicLinkRequest>(Parameters);
        if (req == null) {
            Error("errInvalid", "Invalid parameters.");
            return;
        }

        p = new MyDrivePath(req.File);
        // Only the owner may publish a link, and only from the device holding the file.
        if (!IsMe()) {
            Error("errNotAllowed", "Only the file owner can request a public link.");
            return;
        }

        if (!App.IsLocal(new Destination(p.User, p.Device))) {
            Error("errInvalid", "File is not on this device (" + App.EffectiveDeviceName + ").");
            return;
        }

        if (p.User == null)
            p.User = account.UserNameUpper;

        if (p.Device == null)
            p.Device = App.EffectiveDeviceName;

        res = new CmdGetPublicLinkResult();

        Url u;
        // HTTPS is used only when a cloud HTTPS URL exists and browser SSL is enabled; the
        // explicit ':443' default port is stripped from it.
        if (App.Client.CloudHttpsUrl != null && App.EnableBrowserSsl) {
            u = new Url(App.Client.CloudHttpsUrl.Replace(":443", ""));
            u.Protocol = "https";
        }
        else {
            u = new Url(App.Client.CloudHttpUrl);
            u.Protocol = "http";
        }

        if (p.IsPublicFolder) {
            u.Path = "/u" + p.GetFullPath();
        }
        else {
            if (string.IsNullOrEmpty(p.Share)) {
                Error("errInvalid", "Invalid parameters.");
                return;
            }

            // The link source is prefixed with the lower-cased user and device, which is why both
            // were defaulted above: user 'U', device 'PC' and source '/docs/a.txt' give
            // '/u/pc/docs/a.txt', and the URL path '/u/u/pc/docs/a.txt'.
            var s = App.Links.CreateLinkForLocalFile(account.UserNameUpper, p.GetLocalName(account));
            s.SourceFile = "/" + p.User.ToLower() + "/" + p.Device.ToLower() + s.SourceFile;
            u.Path = "/u" + s.SourceFile;
        }

        res.Link = u.ToString();

        Finish("OK", res);
    }
}

}
