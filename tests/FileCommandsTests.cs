using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;
using Assert = Xunit.Assert;

/// <summary>
/// The file commands of a device as a user runs them: on the WebSocket of device A, for files on
/// A and on B (which has no direct link, so its traffic goes through the relay), or on a channel
/// to B opened at the relay; links and pages with HTTP GETs.
/// </summary>
public class FileCommandsTests : IClassFixture<FileCommandsTests.Devices>
{
    const string DA = "/alice@example.com/DeviceA/docs";
    const string DB = "/alice@example.com/DeviceB/docs";

    /// <summary>The relay, A and B, and C of another user, started once for the tests here.</summary>
    public class Devices : IDisposable
    {
        internal readonly RelayProcess Relay;
        internal readonly DeviceProcess A;
        internal readonly DeviceProcess B;
        internal readonly DeviceProcess C;

        public Devices()
        {
            try
            {
                Relay = new RelayProcess();
                A = new DeviceProcess("DeviceA", Relay);
                B = new DeviceProcess("DeviceB", Relay, ip: "");
                C = new DeviceProcess("DeviceC", Relay, user: "bob@example.com", password: "bobpw");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            foreach (StartedProgram p in new StartedProgram[] { C, B, A, Relay })
                if (p != null)
                    p.Dispose();
        }
    }

    readonly Devices d;

    public FileCommandsTests(Devices devices)
    {
        d = devices;
    }

    /// <summary>Steps on A's WebSocket after the login; the replies to them.</summary>
    List<DeviceClient.Reply> OnA(params object[] steps)
    {
        var r = DeviceClient.RunRaw(d.A.Port, new object[] { DeviceClient.AliceLogin }.Concat(steps).ToArray());
        Assert.StartsWith("OK ", r[0].Text);
        return r.Skip(1).ToList();
    }

    /// <summary>Steps on a channel to B that the relay opens for another device of Alice.</summary>
    List<DeviceClient.Reply> OnBThroughTheRelay(params object[] steps)
    {
        var r = DeviceClient.RunRawOn(d.Relay.Port, "alice@example.com/DeviceB", new object[] { DeviceClient.AliceLogin }.Concat(steps).ToArray());
        Assert.StartsWith("OK ", r[0].Text);
        return r.Skip(1).ToList();
    }

    static string Folder(DeviceProcess device, string name)
    {
        string f = Path.Combine(device.Docs, name);
        Directory.CreateDirectory(f);
        return f;
    }

    static string Dir(params string[] parts)
    {
        string f = Path.Combine(parts);
        Directory.CreateDirectory(f);
        return f;
    }

    static byte[] Bytes(int n, int seed)
    {
        return Enumerable.Range(0, n).Select(i => (byte)(i * 7 + seed)).ToArray();
    }

    static void Png(string file, int width, int height)
    {
        using (var b = new System.Drawing.Bitmap(width, height))
            b.Save(file, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>The width and height in a PNG's header.</summary>
    static int[] PngSize(byte[] png)
    {
        Assert.Equal(0x89, png[0]);
        Func<int, int> at = i => (png[i] << 24) | (png[i + 1] << 16) | (png[i + 2] << 8) | png[i + 3];
        return new[] { at(16), at(20) };
    }

    /// <summary>A JPEG with an EXIF orientation of 6 (turn right).</summary>
    static void TurnedJpeg(string file)
    {
        var ms = new MemoryStream();
        using (var b = new System.Drawing.Bitmap(30, 20))
            b.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        byte[] jpeg = ms.ToArray();
        byte[] app1 = { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8,
            0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0 };
        File.WriteAllBytes(file, jpeg.Take(2).Concat(app1).Concat(jpeg.Skip(2)).ToArray());
    }

    class Response
    {
        public int Status;
        public WebHeaderCollection Headers;
        public byte[] Body;
        public string Text { get { return Encoding.UTF8.GetString(Body); } }
    }

    static Response Get(int port, string pathAndQuery, string userAgent = null)
    {
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + pathAndQuery);
        req.Timeout = 20000;
        if (userAgent != null)
            req.UserAgent = userAgent;
        HttpWebResponse res;
        try
        {
            res = (HttpWebResponse)req.GetResponse();
        }
        catch (WebException e) when (e.Response != null)
        {
            res = (HttpWebResponse)e.Response;
        }
        using (res)
        using (var ms = new MemoryStream())
        {
            res.GetResponseStream().CopyTo(ms);
            return new Response { Status = (int)res.StatusCode, Headers = res.Headers, Body = ms.ToArray() };
        }
    }

    [Fact]
    public void ListFoldersFilesPicturesAndShares()
    {
        string fa = Folder(d.A, "list");
        File.WriteAllText(Path.Combine(fa, "a.txt"), "text on A");
        File.WriteAllText(Path.Combine(fa, "at 12:30.txt"), "a colon is a name's part on Linux");
        byte[] big = Bytes(2500000, 1);
        File.WriteAllBytes(Path.Combine(fa, "big.bin"), big);
        Png(Path.Combine(fa, "pic.png"), 400, 200);
        TurnedJpeg(Path.Combine(fa, "turned.jpg"));
        byte[] bigB = Bytes(1500000, 2);
        File.WriteAllBytes(Path.Combine(Folder(d.B, "list"), "big.bin"), bigB);

        var r = OnA(
            "list {\"name\":\"" + DA + "/list\",\"options\":\"orientation=true\"}",
            "list {\"name\":\"" + DA + "/list/big.bin\"}",
            "list {\"name\":\"" + DA + "/list/a.txt\",\"textMode\":true}",
            "list {\"name\":\"" + DA + "/list/pic.png\",\"options\":\"max=100\"}",
            "list {\"name\":\"/alice@example.com/DeviceA\"}",
            "list {\"name\":\"" + DB + "/list/big.bin\"}",
            "list {\"name\":\"" + DA + "/list/missing.txt\"}",
            "list {\"name\":\"" + DA + "/../config.ini\"}",
            "list {\"name\":\"" + DA + "/list/at 12:30.txt\"}");

        Assert.Contains("{\"size\":9,", r[0].Text);
        Assert.Contains("\"name\":\"a.txt\"", r[0].Text);
        Assert.Contains("\"size\":2500000,", r[0].Text);
        Assert.Contains("\"orientation\":6,\"name\":\"turned.jpg\"", r[0].Text);
        Assert.StartsWith("OK file{\"size\":2500000,", r[1].Text);
        Assert.Equal(big, r[1].Data);
        Assert.EndsWith("\ntext on A", r[2].Text);
        Assert.Empty(r[2].Data);
        Assert.Equal(new[] { 100, 50 }, PngSize(r[3].Data));
        Assert.Contains("{\"name\":\"docs\"}", r[4].Text);
        Assert.Equal(bigB, r[5].Data);
        Assert.StartsWith("errNotFound", r[6].Text);
        Assert.StartsWith("errNotFound", r[7].Text);
        Assert.Empty(r[7].Data);
        Assert.Equal("a colon is a name's part on Linux", Encoding.UTF8.GetString(r[8].Data));

        // A byte range, and a download resumed with the eTag of the first list.
        string eTag = r[1].Text.Substring(r[1].Text.IndexOf("\"eTag\":\"") + 8);
        eTag = eTag.Substring(0, eTag.IndexOf('"'));
        var part = OnA(
            "list {\"name\":\"" + DA + "/list/big.bin\",\"fromByte\":1000,\"toByte\":1999}",
            "list {\"name\":\"" + DA + "/list/big.bin\",\"resumeFrom\":2000000,\"eTag\":\"" + eTag + "\"}");
        Assert.Equal(big.Skip(1000).Take(1000).ToArray(), part[0].Data);
        Assert.Contains("\"resuming\":\"resume\"", part[1].Text);
        Assert.Equal(big.Skip(2000000).ToArray(), part[1].Data);

        // Bob, from his device C, sees of A only what Alice shares with him.
        File.WriteAllText(Path.Combine(Folder(d.A, "forbob"), "s.txt"), "shared with Bob");
        Assert.Equal("OK {}", DeviceClient.RunRaw(d.Relay.Port, DeviceClient.AliceLogin,
            "share.save {\"shares\":[{\"path\":\"" + DA + "/forbob\",\"user\":\"bob@example.com\",\"permission\":\"r\"}]}")[1].Text);
        var bob = DeviceClient.RunRaw(d.C.Port, "login {\"username\":\"bob@example.com\",\"password\":\"bobpw\",\"deviceName\":\"Tester\"}",
            "list {\"name\":\"/alice@example.com/DeviceA\"}",
            "list {\"name\":\"" + DA + "\"}",
            "list {\"name\":\"" + DA + "/forbob/s.txt\"}",
            "list {\"name\":\"" + DA + "/list/a.txt\"}");
        Assert.Equal("OK {\"folders\":[{\"name\":\"docs\"}],\"name\":\"/alice@example.com/DeviceA\"}", bob[1].Text);
        Assert.Equal("OK {\"folders\":[{\"name\":\"forbob\"}],\"name\":\"" + DA + "\"}", bob[2].Text);
        Assert.Equal("shared with Bob", Encoding.UTF8.GetString(bob[3].Data));
        Assert.StartsWith("errNotFound", bob[4].Text);
        Assert.Empty(bob[4].Data);
    }

    [Fact]
    public void PutWritesTheDataThatFollowsOnThisDeviceAndOnAnother()
    {
        byte[] local = Bytes(200000, 3);
        byte[] remote = Bytes(150000, 4);
        var r = OnA(
            "put {\"name\":\"" + DA + "/put/local.bin\",\"size\":200000}", local,
            "put {\"name\":\"" + DB + "/put/remote.bin\",\"size\":150000}", remote);

        Assert.Equal("OK Send data", r[0].Text);
        Assert.StartsWith("OK {\"size\":200000,", r[1].Text);
        Assert.Equal(local, File.ReadAllBytes(Path.Combine(d.A.Docs, "put", "local.bin")));
        Assert.Equal("OK Send data", r[2].Text);
        Assert.StartsWith("OK {\"size\":150000,", r[3].Text);
        Assert.Equal(remote, File.ReadAllBytes(Path.Combine(d.B.Docs, "put", "remote.bin")));
    }

    [Fact]
    public void CopyBetweenDevicesWithProgressOverwriteRulesAndAToken()
    {
        byte[] one = Bytes(300000, 5);
        File.WriteAllBytes(Path.Combine(Folder(d.A, "copysrc"), "one.bin"), one);
        Folder(d.B, "copyto");
        File.WriteAllText(Path.Combine(Folder(d.B, Path.Combine("tree", "inner")), "deep.txt"), "deep on B");
        File.WriteAllText(Path.Combine(Folder(d.A, Path.Combine("copyback", "tree", "inner")), "deep.txt"), "old on A");
        // A conflict that folder sync left: resolved with B's copy, which the copier fetches.
        File.WriteAllText(Path.Combine(Folder(d.B, "sync"), "x.txt"), "theirs");
        File.WriteAllText(Path.Combine(d.B.Docs, "sync", "x (conflict - deleted on DeviceA).txt"), "c");
        File.WriteAllText(Path.Combine(Folder(d.A, "sync"), "x (conflict - modified on DeviceB, deleted locally).txt"), "ours");

        var r = OnA(
            "copy {\"files\":[{\"name\":\"" + DA + "/copysrc/one.bin\"}],\"to\":\"" + DB + "/copyto\",\"reportProgress\":\"true\"}",
            "copy {\"files\":[{\"name\":\"tree\"}],\"sourceFolder\":\"" + DB + "\",\"to\":\"" + DA + "/copyback\",\"overwrite\":\"replace\"}",
            "copy {\"files\":[{\"name\":\"one.bin\"}],\"sourceFolder\":\"" + DA + "/copysrc\",\"to\":\"" + DB + "\",\"token\":\"create\"}",
            "sync.resolve {\"target\":\"" + DA + "/sync/x (conflict - modified on DeviceB, deleted locally).txt\",\"remoteFolder\":\"" + DB + "/sync\",\"winner\":\"theirs\"}");

        // Run on B, which fetches the file from A and reports each step.
        Assert.Contains("+ADD {\"name\":\"" + DA + "/copysrc/one.bin\",\"size\":300000}\n", r[0].Text);
        Assert.Contains("\n+ {\"name\":\"" + DA + "/copysrc/one.bin\",\"size\":", r[0].Text);
        Assert.EndsWith("\nOK", r[0].Text);
        Assert.Equal(one, File.ReadAllBytes(Path.Combine(d.B.Docs, "copyto", "one.bin")));
        // A folder of B copied to A, with its subfolder; "replace" overwrites the file there.
        Assert.Equal("OK", r[1].Text);
        Assert.Equal("deep on B", File.ReadAllText(Path.Combine(d.A.Docs, "copyback", "tree", "inner", "deep.txt")));
        // "skip" leaves the file that is there and says so with size -2.
        File.WriteAllText(Path.Combine(d.B.Docs, "copyto", "one.bin"), "changed on B");
        Assert.Contains("+ {\"name\":\"" + DA + "/copysrc/one.bin\",\"size\":-2}\n", OnA(
            "copy {\"files\":[{\"name\":\"" + DA + "/copysrc/one.bin\"}],\"to\":\"" + DB + "/copyto\",\"overwrite\":\"skip\",\"reportProgress\":\"true\"}")[0].Text);
        Assert.Equal("changed on B", File.ReadAllText(Path.Combine(d.B.Docs, "copyto", "one.bin")));

        // A copy token gives the files it names, and only those.
        Assert.StartsWith("OK {\"token\":\"", r[2].Text);
        string token = r[2].Text.Substring(13, 28);
        var t = OnA(
            "list {\"name\":\"" + DA + "/copysrc/one.bin\",\"token\":\"" + token + "\"}",
            "list {\"name\":\"" + DA + "/list/a.txt\",\"token\":\"" + token + "\"}");
        Assert.Equal(one, t[0].Data);
        Assert.StartsWith("errNotFound", t[1].Text);

        // To another user's device, which fetches the files with the token A gives it.
        var share = DeviceClient.RunRaw(d.Relay.Port, "login {\"username\":\"bob@example.com\",\"password\":\"bobpw\",\"deviceName\":\"Tester\"}",
            "share.save {\"shares\":[{\"path\":\"/bob@example.com/DeviceC/docs\",\"user\":\"alice@example.com\",\"permission\":\"rw\"}]}");
        Assert.Equal("OK {}", share[1].Text);
        Assert.EndsWith("\nOK", OnA("copy {\"files\":[{\"name\":\"one.bin\"}],\"sourceFolder\":\"" + DA + "/copysrc\",\"to\":\"/bob@example.com/DeviceC/docs\",\"reportProgress\":\"true\"}")[0].Text);
        Assert.Equal(one, File.ReadAllBytes(Path.Combine(d.C.Docs, "one.bin")));

        // Into a folder that is not there yet, which is made; a folder of A into the cloud.
        var n = OnA(
            "copy {\"files\":[{\"name\":\"one.bin\"}],\"sourceFolder\":\"" + DA + "/copysrc\",\"to\":\"" + DB + "/copynew\"}",
            "copy {\"files\":[{\"name\":\"copyback\"}],\"sourceFolder\":\"/DeviceA/docs\",\"to\":\"/cloud/x\",\"reportProgress\":\"true\"}");
        Assert.Equal("OK", n[0].Text);
        Assert.Equal(one, File.ReadAllBytes(Path.Combine(d.B.Docs, "copynew", "one.bin")));
        Assert.Contains("+ADD {\"name\":\"/ALICE@EXAMPLE.COM/DeviceA/docs/copyback/tree/inner/deep.txt\",\"size\":9}\n", n[1].Text);
        Assert.EndsWith("\nOK", n[1].Text);
        Assert.Equal("deep on B", File.ReadAllText(Path.Combine(d.Relay.Folder, "files", "alice@example.com", "x", "copyback", "tree", "inner", "deep.txt")));

        Assert.Equal("OK {}", r[3].Text);
        Assert.Equal("theirs", File.ReadAllText(Path.Combine(d.A.Docs, "sync", "x.txt")));
        Assert.False(File.Exists(Path.Combine(d.B.Docs, "sync", "x (conflict - deleted on DeviceA).txt")));
    }

    /// <summary>
    /// A device played by the test on the program's own Connection: each channel that the other
    /// side opens to it is taken, and each command on it goes to Answer.
    /// </summary>
    class SourceDevice : PriviTro.Connection
    {
        public Action<PriviTro.Channel, PriviTro.GCommand> Answer;

        public SourceDevice() : base("Camera", true)
        {
        }

        protected override void X_OpenChannel(PriviTro.OpenChannelPacket pkt, PriviTro.Destination to, PriviTro.Destination from)
        {
            AcceptChannel(pkt, to, from, true, pkt.HopCount);
        }

        protected override void X_RunCommand(PriviTro.Channel ch, PriviTro.GCommand command)
        {
            Answer(ch, command);
        }
    }

    [Fact]
    public void ACopyCancelledWhileItClosesAFileWritesNothingAfterItsAnswerAndTheDeviceGoesOn()
    {
        // A copies files of the device "Camera" (the test, on the same WebSocket); the cancel comes
        // right after a file's EOF, while A still closes that file: first of two files, then of
        // the last one, in a second copy on the same channel.
        var text = new StringBuilder();
        Func<int, string> file = n => "{\"name\":\"/alice@example.com/Camera/docs/p" + n + ".jpg\",\"size\":3,\"modified\":\"2024050110000000\"}";
        var copies = new Queue<string>(new[] { file(1) + "," + file(2), file(3) });
        Loop.Run(() =>
        {
            var ws = new NodeNet.WebSocket("ws://127.0.0.1:" + d.A.Port + "/mydrive/ws", 5000);
            ws.ListenOnce(ws, "connect", o =>
            {
                var source = new SourceDevice();
                source.SetOutgoingClientSocket(ws);
                source.GetControlChannel(e => e.Channel.ExecuteCommand(DeviceClient.AliceLogin.Replace("Tester", "Camera")).ThenOnEvent(p =>
                {
                    PriviTro.ApiChannel client = e.Channel;
                    NodeNet.GCallbackNoArgs next = () =>
                    {
                        if (copies.Count == 0)
                        {
                            ws.Close();
                            Loop.Done();
                        }
                        else
                            client.Execute("copy {\"files\":[" + copies.Dequeue() + "],\"to\":\"" + DA + "/late\",\"reportProgress\":\"true\"}");
                    };
                    source.Answer = (ch, command) =>
                    {
                        ch.Write("OK file{\"size\":3,\"modified\":\"2024050110000000\"}\n");
                        ch.Flush();
                        ch.Write(new byte[] { 1, 2, 3 });
                        ch.EOF();
                        client.Write("cancel");
                        client.EOF();
                    };
                    client.SetFullPacketMode();
                    client.OnInput(input =>
                    {
                        text.Append(input.IsEOF ? "<EOF>" : input.IsText ? input.Text : "");
                        input.ConsumeAll();
                        if (input.IsEOF)
                            NodeNet.Node.SetTimeout(1500, next);
                    });
                    next();
                    return null;
                }));
            });
        }, 30000);
        string[] replies = text.ToString().Split(new[] { "<EOF>" }, StringSplitOptions.None);
        Assert.Equal(3, replies.Length);
        Assert.EndsWith("\nerrAbort", replies[0]);
        Assert.DoesNotContain("p2.jpg", replies[1]);
        Assert.EndsWith("\nerrAbort", replies[1]);
        Assert.Equal("", replies[2]);
        Assert.Contains("DeviceA", d.A.Get("/mydrive/ver"));
    }

    [Fact]
    public void DeleteRenameAndCreateFolderHereAndOnTheOtherDevice()
    {
        foreach (DeviceProcess dev in new[] { d.A, d.B })
        {
            string f = Folder(dev, "drc");
            File.WriteAllText(Path.Combine(f, "gone.txt"), "x");
            File.WriteAllText(Path.Combine(f, "old.txt"), "renamed");
        }
        var r = OnA(
            "delete {\"files\":[\"" + DA + "/drc/gone.txt\"]}",
            "delete {\"files\":[\"" + DB + "/drc/gone.txt\"]}",
            "rename {\"sourceFile\":\"" + DA + "/drc/old.txt\",\"name\":\"new.txt\"}",
            "rename {\"sourceFile\":\"" + DB + "/drc/old.txt\",\"name\":\"new.txt\"}",
            "createfolder {\"name\":\"" + DA + "/drc/made\"}",
            "createfolder {\"name\":\"" + DB + "/drc/made\"}",
            "delete {\"files\":[\"" + DA + "/drc/gone.txt\"],\"reportProgress\":\"true\"}",
            "rename {\"sourceFile\":\"" + DA + "/drc/new.txt\",\"name\":\"../out.txt\"}",
            "delete {\"files\":[\"" + DA + "/drc/gone.txt\"]}");

        Assert.All(r.Take(6), x => Assert.Equal("OK", x.Text));
        foreach (DeviceProcess dev in new[] { d.A, d.B })
        {
            string f = Path.Combine(dev.Docs, "drc");
            Assert.False(File.Exists(Path.Combine(f, "gone.txt")));
            Assert.False(File.Exists(Path.Combine(f, "old.txt")));
            Assert.Equal("renamed", File.ReadAllText(Path.Combine(f, "new.txt")));
            Assert.True(Directory.Exists(Path.Combine(f, "made")));
        }
        Assert.StartsWith("+{\"name\":\"" + DA + "/drc/gone.txt\",\"status\":\"errNotFound File does not exist.\"}", r[6].Text);
        Assert.StartsWith("errInvalid", r[7].Text);
        Assert.StartsWith("errNotFound", r[8].Text);
    }

    [Fact]
    public void IniGetSetAndSubscribeHereAndOnTheOtherDevice()
    {
        string set = "ini.set {\"ini\":\"test.ini\",\"section\":\"colors\",\"key\":\"sky\",\"value\":\"{0}\"}";
        var a = OnA(set.Replace("{0}", "blue"), "ini.get {\"ini\":\"test.ini\"}", "ini.get {\"ini\":\"none.ini\"}", "ini.subscribe {\"ini\":\"none.ini\"}");
        var b = OnBThroughTheRelay(set.Replace("{0}", "grey"), "ini.get {\"ini\":\"test.ini\"}");

        Assert.Equal("OK {}", a[0].Text);
        Assert.Contains("\"lines\":[\"[colors]\",\"sky=blue\"]", a[1].Text);
        Assert.StartsWith("errNotFound", a[2].Text);
        Assert.Equal(a[2].Text, a[3].Text);
        Assert.Contains("sky=blue", File.ReadAllText(Path.Combine(d.A.Folder, "test.ini")));
        Assert.Equal("OK {}", b[0].Text);
        Assert.Contains("\"lines\":[\"[colors]\",\"sky=grey\"]", b[1].Text);
        Assert.Contains("sky=grey", File.ReadAllText(Path.Combine(d.B.Folder, "test.ini")));
    }

    [Fact]
    public void IniSubscriberIsToldOfEachSetAndDeleteOfItsOwnIniFromAnotherChannel()
    {
        File.WriteAllText(Path.Combine(d.A.Folder, "watched.ini"), "");
        // other.ini is set first: a post of it would come before those of watched.ini.
        string set = "ini.set {\"ini\":\"{0}\",\"section\":\"s\",\"key\":\"k\"{1}}";
        var sets = new Queue<string>(new[] { DeviceClient.AliceLogin, set.Replace("{0}", "other.ini").Replace("{1}", ",\"value\":\"1\""),
            set.Replace("{0}", "watched.ini").Replace("{1}", ",\"value\":\"1\""), set.Replace("{0}", "watched.ini").Replace("{1}", "") });
        var told = new List<string>();
        Loop.Run(() => DeviceClient.Connect(d.A.Port, "TESTER", (ws, con) => con.GetControlChannel(sub =>
            sub.Channel.ExecuteCommand(DeviceClient.AliceLoginWithoutDevice).ThenOnEvent(p =>
            {
                sub.Channel.SetBufferedMode();
                sub.Channel.OnInput(input =>
                {
                    if (!input.IsText)
                        return;
                    told.Add(input.Text);
                    if (told.Count == 1)
                        con.GetControlChannel(other =>
                        {
                            NodeNet.PromiseResolvedCallback next = null;
                            next = q => sets.Count == 0 ? null : other.Channel.ExecuteCommand(sets.Dequeue()).ThenOnEvent(next);
                            next(null);
                        });
                    if (told.Count == 3)
                    {
                        ws.Close();
                        Loop.Done();
                    }
                });
                sub.Channel.Execute("ini.subscribe {\"ini\":\"watched.ini\"}");
                return null;
            }))), 30000);

        Assert.Equal("OK {}", told[0]);
        Assert.All(told.Skip(1), t => Assert.Contains("\"name\":\"modify\",\"content\":\"watched.ini\"", t));
    }

    [Fact]
    public void WhoIdManAndGroupHasUserOnTheOtherDevice()
    {
        var b = OnBThroughTheRelay("who", "id", "man", "grouphasuser {\"group\":\"family\",\"user\":\"bob@example.com\"}", "list help");

        Assert.Equal("OK {\"device\":\"ALICE@EXAMPLE.COM/DeviceB\",\"asUser\":\"ALICE@EXAMPLE.COM\",\"deviceReal\":\"DeviceB\"}", b[0].Text);
        Assert.Equal("OK DeviceB", b[1].Text);
        Assert.Contains("  COPY\n", b[2].Text);
        Assert.Equal("OK {\"result\":\"true\"}", b[3].Text);
        Assert.StartsWith("Lists a folder or the contents of a file.", b[4].Text);
    }

    [Fact]
    public void PrivateAndPublicLinksOpenOverHttpAndAreForwardedToTheDeviceThatHasTheFile()
    {
        File.WriteAllText(Path.Combine(Folder(d.A, "links"), "a.txt"), "linked on A");
        Png(Path.Combine(d.A.Docs, "links", "pic.png"), 300, 600);
        File.WriteAllText(Path.Combine(Folder(d.B, "links"), "b.txt"), "linked on B");
        var a = OnA("getlink {\"file\":\"" + DA + "/links/a.txt\"}", "getpubliclink {\"file\":\"" + DA + "/links/a.txt\"}",
            "getlink {\"file\":\"" + DA + "/links/pic.png\"}");
        var b = OnBThroughTheRelay("getlink {\"file\":\"" + DB + "/links/b.txt\"}", "getpubliclink {\"file\":\"" + DB + "/links/b.txt\"}");

        string direct = "http://127.0.0.1:" + d.A.Port;
        string link = a[0].Text.Substring(a[0].Text.IndexOf(direct) + direct.Length);
        link = link.Substring(0, link.IndexOf('"'));
        Assert.StartsWith("/u/alice@example.com/DeviceA/docs/links/a.txt?t=", link);
        var got = Get(d.A.Port, link + "&name=saved.txt");
        Assert.Equal("linked on A", got.Text);
        Assert.Equal("attachment; filename=\"saved.txt\"", got.Headers["Content-Disposition"]);
        Assert.Equal("attachment", Get(d.A.Port, link + "&DOWNLOAD=1").Headers["Content-Disposition"]);
        Assert.Equal(404, Get(d.A.Port, "/u/alice@example.com/DeviceA/docs/links/a.txt").Status);
        Assert.Equal(404, Get(d.A.Port, "/u/alice@example.com/DeviceA/docs/links/a.txt?t=wrong").Status);
        Assert.Equal(404, Get(d.A.Port, link.Replace("a.txt", "missing.txt")).Status);

        string pic = a[2].Text.Substring(a[2].Text.IndexOf("?t=", a[2].Text.IndexOf(direct)));
        pic = pic.Substring(0, pic.IndexOf('"'));
        Assert.Equal(new[] { 50, 100 }, PngSize(Get(d.A.Port, "/u/alice@example.com/DeviceA/docs/links/pic.png" + pic + "&max=100").Body));

        string publicA = new Uri(a[1].Text.Substring(a[1].Text.IndexOf("http"), a[1].Text.Length - a[1].Text.IndexOf("http") - 2)).AbsolutePath;
        Assert.Equal("linked on A", Get(d.A.Port, publicA).Text);

        // B's links, opened on A: A passes the request on to B.
        string tokenB = b[0].Text.Substring(b[0].Text.IndexOf("\"token\":\"") + 9, 20);
        Assert.Equal("linked on B", Get(d.A.Port, "/u/alice@example.com/DeviceB/docs/links/b.txt?t=" + tokenB).Text);
        Assert.Equal(404, Get(d.A.Port, "/u/alice@example.com/DeviceB/docs/links/b.txt").Status);
        string publicB = new Uri(b[1].Text.Substring(b[1].Text.IndexOf("http"), b[1].Text.Length - b[1].Text.IndexOf("http") - 2)).AbsolutePath;
        Assert.Equal("linked on B", Get(d.A.Port, publicB).Text);
    }

    [Fact]
    public void PagesHelpArticlesAndTheOtherRoutes()
    {
        string pages = Dir(d.A.Folder, "mydrive", "pages");
        File.WriteAllText(Path.Combine(pages, "hello.txt"), "--page--\n<h1>{title}</h1> at {localtime}\n--\n--title--\nHello pages\n--\n");
        string web = Dir(d.A.Folder, "mydrive", "web");
        File.WriteAllText(Path.Combine(web, "browser.html"), "browser page");
        File.WriteAllText(Path.Combine(web, "mobile.html"), "mobile page");
        File.WriteAllText(Path.Combine(Dir(d.A.Folder, ".well-known"), "check.txt"), "well known");
        File.WriteAllText(Path.Combine(Dir(d.Relay.Folder, "help"), "intro.html"), "<p>help from the relay</p>");

        var page = Get(d.A.Port, "/mydrive/page/hello");
        Assert.StartsWith("<h1>Hello pages</h1> at 20", page.Text);
        Assert.Equal(404, Get(d.A.Port, "/mydrive/page/nothere").Status);
        Assert.Equal("<p>help from the relay</p>", Get(d.A.Port, "/mydrive/help/intro.html").Text);
        Assert.True(File.Exists(Path.Combine(d.A.Folder, "mydrive", "articles", "intro.html")));
        Assert.Contains("\"name\":\"DeviceA\"", Get(d.A.Port, "/mydrive/ver").Text);
        Assert.Equal("browser page", Get(d.A.Port, "/mydrive/").Text);
        Assert.Equal("mobile page", Get(d.A.Port, "/mydrive/", "Mozilla/5.0 (Linux; Android 7.0)").Text);
        Assert.Equal("well known", Get(d.A.Port, "/.well-known/check.txt").Text);
    }
}
