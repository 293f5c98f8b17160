// Part of the cloud relay stand-in (see Relay.cs): its web pages. /mydrive/help/<name> serves
// the help articles of the [relay] help folder; /u/<user>/<device>/<path>[?t=token] (the links
// devices hand out) gets the file from the device that has it and passes it on.
using System;
using System.IO;
using NodeNet;
using PriviTro;

namespace CloudRelay
{
    static class RelayHttp
    {
        /// <summary>
        /// Who asks a device for a /u/ file: a front end with no shares of its own, so the
        /// device gives out only public files, public links and files of a link token.
        /// </summary>
        const string Frontend = "FRONTEND@SERVICES.EXAMPLE";

        public static void AddRoutes(HttpServer http)
        {
            http.AddRoute("GET", "/mydrive/help/*", onHelp);
            http.AddRoute("GET", "/u/*", onUserFile);
        }

        static void onHelp(HttpServerRequestArgs e)
        {
            string folder = Path.GetFullPath(App.Config.GetValue("relay", "help", "help")).TrimEnd('/') + "/";
            string file = Path.GetFullPath(Path.Combine(folder, e.Url.Path.Substring("/mydrive/help/".Length)));
            if (!file.StartsWith(folder))
            {
                NotFound(e);
                return;
            }
            new HttpFileServer().Serve(e, file);
        }

        static void NotFound(HttpServerRequestArgs e)
        {
            string body = "<html><body>File not found.</body></html>";
            e.SetStatus(404, "Not Found");
            e.SetHeader("Content-Type", "text/html; charset=UTF-8");
            e.SetHeader("Content-Length", body.Length.ToString());
            e.Write(body);
            e.End();
        }

        static void onUserFile(HttpServerRequestArgs e)
        {
            string name = e.Url.Path.Substring("/u".Length);
            RelayPath p = RelayPath.Parse(name, null);
            OnlineDevice target = p == null || p.User == null || p.Device == null ? null : Relay.FindDevice(p.User, p.Device);
            if (target == null || target.Connection == null)
            {
                NotFound(e);
                return;
            }

            CmdListRequest req = new CmdListRequest();
            req.name = name;
            req.content = true;
            req.token = e.GetQueryValue("t");

            GetChannelRequest gcr = new GetChannelRequest();
            gcr.FromDestination = new Destination(Frontend, "FRONTEND");
            gcr.ToDestination = new Destination(target.User, target.Name);
            gcr.HopCount = 1 | 256;
            gcr.cb = delegate (ConnectionNewChannelArgs c)
            {
                if (c.Channel == null)
                {
                    NotFound(e);
                    return;
                }
                ApiChannel ch = c.Channel;
                bool started = false, done = false;
                ch.SetFullPacketMode();
                ch.OnInput(delegate (ConnectionInputArgs i)
                {
                    if (done)
                    {
                        i.ConsumeAll();
                        return;
                    }
                    if (i.IsClosed || i.IsEOF)
                    {
                        done = true;
                        if (!i.IsClosed)
                            ch.Close();
                        if (started)
                            e.End();
                        else
                            NotFound(e);
                        return;
                    }
                    if (started && (i.IsText || i.IsBinary))
                        e.Write(i.Data, i.Offset, i.Length);
                    else if (i.IsText)
                    {
                        started = Start(e, i.Text);
                        if (!started)
                        {
                            done = true;
                            ch.Close();
                            NotFound(e);
                        }
                    }
                    i.ConsumeAll();
                });
                ch.Execute("list", req);
            };
            target.Connection.GetChannel(gcr);
        }

        /// <summary>
        /// The device's "OK file{size,mimeType,...}\n" begins the answer; false for anything
        /// else (an error).
        /// </summary>
        static bool Start(HttpServerRequestArgs e, string text)
        {
            int n = text.IndexOf('\n');
            CmdListFileResponse file = text.StartsWith("OK file{") && n != -1 ? Json.TryParse<CmdListFileResponse>(text.Substring(7, n - 7)) : null;
            if (file == null)
                return false;
            e.SetStatus(200, "OK");
            e.SetHeader("Content-Type", file.MimeType ?? "application/octet-stream");
            e.SetHeader("Content-Length", file.Size.ToString());
            if (n + 1 < text.Length)
                e.Write(text.Substring(n + 1));
            else
                e.Response.WriteHeaders();
            return true;
        }
    }
}
