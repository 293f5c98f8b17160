using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using NodeNet;
using Xunit;
using Assert = Xunit.Assert;

public class NodeNetHttpServerTests
{
    /// <summary>
    /// Sends one raw request from a plain TcpClient and returns the whole response text.
    /// </summary>
    internal static string Raw(int port, string request)
    {
        using (var c = new System.Net.Sockets.TcpClient("127.0.0.1", port))
        {
            c.ReceiveTimeout = 5000;
            var s = c.GetStream();
            byte[] b = Encoding.ASCII.GetBytes(request);
            s.Write(b, 0, b.Length);
            var got = new MemoryStream();
            var buf = new byte[4096];
            while (true)
            {
                string t = Encoding.UTF8.GetString(got.ToArray());
                int h = t.IndexOf("\r\n\r\n");
                Match m = Regex.Match(t, "Content-Length: (\\d+)", RegexOptions.IgnoreCase);
                if (h >= 0 && (m.Success ? got.Length >= h + 4 + int.Parse(m.Groups[1].Value) : t.EndsWith("0\r\n\r\n")))
                    return t;
                int n = s.Read(buf, 0, buf.Length);
                if (n <= 0)
                    return t;
                got.Write(buf, 0, n);
            }
        }
    }

    internal static HttpServer Serve(string dir)
    {
        var server = new HttpServer();
        var page = new HttpContentServer { Content = "<p>hello</p>" };
        server.AddRoute("GET", "/page", e => page.Serve(e));
        server.AddRoute("GET", "/files/*", e => new HttpFileServer { AllowCache = false }.Serve(e, Path.Combine(dir, e.Url.Path.Substring(7))));
        server.Listen(IPAddress.Loopback, 0);
        return server;
    }

    [Fact]
    public void ServesRoutesFilesWithETagAndRangeAndContent()
    {
        string dir = Loop.TempDir();
        var sb = new StringBuilder();
        for (int i = 0; i < 100; i++)
            sb.Append("0123456789");
        File.WriteAllText(Path.Combine(dir, "a.txt"), sb.ToString());
        var r = new List<string>();
        Loop.Run(() =>
        {
            HttpServer server = Serve(dir);
            int port = server.Sockets[0].LocalEndPoint.Port;
            Node.OnBackgroundThread(() =>
            {
                string full = Raw(port, "GET /files/a.txt HTTP/1.1\r\nHost: x\r\n\r\n");
                string etag = Regex.Match(full, "ETag: (.*)\r\n").Groups[1].Value;
                r.Add(full);
                r.Add(Raw(port, "GET /files/a.txt HTTP/1.1\r\nIf-None-Match: " + etag + "\r\n\r\n"));
                r.Add(Raw(port, "GET /files/a.txt HTTP/1.1\r\nRange: bytes=13-17\r\n\r\n"));
                r.Add(Raw(port, "GET /page?x=1 HTTP/1.1\r\n\r\n"));
                Node.OnEventThread(() => { server.Close(); Loop.Done(); });
            });
        });
        Assert.StartsWith("HTTP/1.1 200 OK", r[0]);
        Assert.EndsWith("\r\n\r\n" + sb, r[0]);
        Assert.Contains("Content-Type: text/plain", r[0]);
        Assert.StartsWith("HTTP/1.1 304 Not Modified", r[1]);
        Assert.StartsWith("HTTP/1.1 206 Partial Content", r[2]);
        Assert.Contains("Content-Range: bytes 13-17/1000", r[2]);
        Assert.EndsWith("\r\n\r\n34567", r[2]);
        Assert.StartsWith("HTTP/1.1 200 OK", r[3]);
        Assert.EndsWith("\r\n\r\n<p>hello</p>", r[3]);
    }

    [Fact]
    public void RangesPastTheEndAreRefusedAndSuffixRangesServeTheTail()
    {
        string dir = Loop.TempDir();
        File.WriteAllText(Path.Combine(dir, "b.txt"), "0123456789");
        var r = new List<string>();
        Loop.Run(() =>
        {
            HttpServer server = Serve(dir);
            int port = server.Sockets[0].LocalEndPoint.Port;
            Node.OnBackgroundThread(() =>
            {
                r.Add(Raw(port, "GET /files/b.txt HTTP/1.1\r\nRange: bytes=10-20\r\n\r\n"));
                r.Add(Raw(port, "GET /files/b.txt HTTP/1.1\r\nRange: bytes=-3\r\n\r\n"));
                Node.OnEventThread(() => { server.Close(); Loop.Done(); });
            });
        });
        Assert.StartsWith("HTTP/1.1 416 ", r[0]);
        Assert.Contains("Content-Range: bytes 7-9/10", r[1]);
        Assert.EndsWith("\r\n\r\n789", r[1]);
    }

    [Fact]
    public void HttpClientGetsAndPostsToTheServer()
    {
        var r = new List<string>();
        Loop.Run(() =>
        {
            var server = new HttpServer();
            server.AddRoute("GET", "/hello", e => { e.Write("hi " + e.GetQueryValue("name")); e.End(); });
            server.AddRoute("POST", "/echo", e =>
            {
                e.Request.BufferContent = true;
                e.Request.Listen(server, "data", d => { e.Buffer(); e.Write("got " + ((StreamDataArgs)d).Buffer.GetUtf8()); e.End(); });
            });
            server.Listen(IPAddress.Loopback, 0);
            string url = "http://127.0.0.1:" + server.Sockets[0].LocalEndPoint.Port;
            new HttpClientRequest(url + "/hello?name=ann%20b").Execute().Then(p =>
            {
                var get = (HttpClientRequest_ResponseArgs)p.GetObjectValue("res");
                r.Add(get.StatusCode + " " + get.Utf8);
                var post = new HttpClientRequest("POST", url + "/echo");
                post.Write("ping \u00e9");
                post.Execute().Then(p2 =>
                {
                    var res = (HttpClientRequest_ResponseArgs)p2.GetObjectValue("res");
                    r.Add(res.StatusCode + " " + res.Utf8 + " " + res.Response.Headers.GetStringIgnoreCase("content-length"));
                    server.Close();
                    Loop.Done();
                    return null;
                });
                return null;
            });
        });
        Assert.Equal(new[] { "200 hi ann b", "200 got ping \u00e9 11" }, r);
    }
}
