using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using DokanNet;
using NodeNet;
using PriviTro;
using Xunit;
using Assert = Xunit.Assert;

/// <summary>
/// The virtual drive: Mirror on device A, driven by the Dokan driver stand-in (stubs/DokanHost),
/// works on device B's files over the dokan.* commands; and those commands on a device's own
/// WebSocket.
/// </summary>
public class DriveTests
{
    [Fact]
    public void TheDriveOnAListsReadsAndChangesTheFilesOfB()
    {
        using (var relay = new RelayProcess())
        using (var b = new DeviceProcess("DeviceB", relay, ip: ""))
        {
            // Over 2 MiB, so the read goes through several 1 MiB blocks and the read-ahead.
            byte[] big = new byte[2500000];
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(b.Docs, "big.bin"), big);
            string folder = Loop.TempDir();
            File.WriteAllText(Path.Combine(folder, "in.txt"), "written through the drive");

            string[] r = RunHost(relay, folder,
                @"list \", @"list \DeviceB\docs", @"read \DeviceB\docs\big.bin " + Path.Combine(folder, "big.bin"),
                @"write \DeviceB\docs\new.txt " + Path.Combine(folder, "in.txt"), @"list \DeviceB\docs",
                @"rename \DeviceB\docs\new.txt \DeviceB\docs\renamed.txt", @"list \DeviceB\docs",
                @"delete \DeviceB\docs\renamed.txt", @"mkdir \DeviceB\docs\folder", @"list \DeviceB\docs",
                @"rmdir \DeviceB\docs\folder", @"list \DeviceB\docs", @"read \DeviceB\docs\nothere.txt");

            Assert.Contains("  D DeviceB\nOK", r[0]);
            Assert.Equal("  F big.bin 2500000\nOK", r[1]);
            Assert.EndsWith("OK", r[2]);
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(folder, "big.bin")));
            Assert.Equal("OK", r[3]);
            Assert.Equal("  F big.bin 2500000\n  F new.txt 25\nOK", r[4]);
            Assert.Equal("OK", r[5]);
            Assert.Equal("  F big.bin 2500000\n  F renamed.txt 25\nOK", r[6]);
            Assert.Equal("OK", r[7]);
            Assert.Equal("OK", r[8]);
            Assert.Equal("  F big.bin 2500000\n  D folder\nOK", r[9]);
            Assert.Equal("OK", r[10]);
            Assert.Equal("  F big.bin 2500000\nOK", r[11]);
            Assert.EndsWith("ERR ObjectNameNotFound", r[12]);
            Assert.Equal(new[] { "big.bin" }, Array.ConvertAll(Directory.GetFileSystemEntries(b.Docs), Path.GetFileName));
        }
    }

    [Fact]
    public void AFileOfBRemovedAfterTheDriveListedItFailsToReadInsteadOfHanging()
    {
        using (var relay = new RelayProcess())
        using (var b = new DeviceProcess("DeviceB", relay, ip: ""))
        {
            // A .zip the listing cached is opened on B only when its first block is read.
            File.WriteAllBytes(Path.Combine(b.Docs, "a.zip"), new byte[1000]);
            using (var p = StartHost(relay, Loop.TempDir(), new string[0]))
            {
                p.StandardInput.WriteLine(@"list \DeviceB\docs");
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null && line != "OK")
                {
                }
                File.Delete(Path.Combine(b.Docs, "a.zip"));
                p.StandardInput.WriteLine(@"read \DeviceB\docs\a.zip");
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The open on B fails, so the read ends with no data instead of waiting for it.
                Assert.EndsWith("ERR EndOfFile", output.Replace("\r", "").TrimEnd('\n'));
            }
        }
    }

    [Fact]
    public void DokanCommandsOpenReadWriteAndCloseFilesOfTheDevice()
    {
        using (var a = new DeviceProcess("DeviceA"))
        {
            File.WriteAllText(Path.Combine(a.Docs, "a.txt"), "hello drive");
            var r = RunDokan(a.Port, DeviceClient.AliceLogin,
                "dokan.createfile {\"FileName\":\"\\\\DeviceA\\\\docs\\\\a.txt\",\"Access\":1,\"Mode\":3,\"Length\":65536}", null,
                "dokan.readfile {\"Offset\":6,\"Length\":100}",
                "dokan.cleanup {\"Op\":\"closefile\"}",
                "dokan.createfile {\"FileName\":\"/DeviceA/docs/n.txt\",\"Access\":2,\"Mode\":1}",
                "dokan.writefile {\"Offset\":0,\"Length\":5}", Encoding.ASCII.GetBytes("12345"),
                "dokan.cleanup {\"Op\":\"closefile\"}",
                "dokan.getfileinfo {\"FileName\":\"/DeviceA/docs/none.txt\"}",
                "dokan.createfile {\"FileName\":\"/DeviceA/nothere/x.txt\",\"Access\":1,\"Mode\":3}");

            var open = Json.TryParse<CmdDokanCreateFileResponse>(r[1].Text.Substring(3));
            Assert.Equal(NtStatus.Success, open.Result);
            Assert.Equal(11, open.Length);
            Assert.Equal("hello drive", Encoding.ASCII.GetString(r[2].Data));
            Assert.Equal("drive", Encoding.ASCII.GetString(r[3].Data));
            Assert.Equal("OK", r[4].Text);
            Assert.Equal(NtStatus.Success, Json.TryParse<CmdDokanCreateFileResponse>(r[5].Text.Substring(3)).Result);
            Assert.Equal(NtStatus.Success, Json.TryParse<CmdDokanWriteFileResponse>(r[6].Text.Substring(3)).Result);
            Assert.Equal("OK", r[7].Text);
            Assert.Equal("12345", File.ReadAllText(Path.Combine(a.Docs, "n.txt")));
            Assert.Equal(NtStatus.ObjectNameNotFound, Json.TryParse<CmdDokanGetFileInfoResponse>(r[8].Text.Substring(3)).Result);
            Assert.Equal(NtStatus.ObjectNameNotFound, Json.TryParse<CmdDokanCreateFileResponse>(r[9].Text.Substring(3)).Result);
        }
    }

    /// <summary>
    /// Runs the Dokan driver stand-in as device A of alice, signed in to the relay, with the verbs;
    /// returns what each verb printed after its "> verb" line.
    /// </summary>
    static string[] RunHost(RelayProcess relay, string folder, params string[] verbs)
    {
        using (var p = StartHost(relay, folder, verbs))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            string[] parts = ("\n" + output.Replace("\r", "")).Split(new[] { "\n> " }, StringSplitOptions.None);
            Assert.True(parts.Length == verbs.Length + 1, output);
            var results = new string[verbs.Length];
            for (int i = 0; i < verbs.Length; i++)
            {
                int n = parts[i + 1].IndexOf('\n');
                results[i] = n == -1 ? "" : parts[i + 1].Substring(n + 1).TrimEnd('\n');
            }
            return results;
        }
    }

    /// <summary>Starts the driver stand-in as device A; without verbs it reads them from its input.</summary>
    static Process StartHost(RelayProcess relay, string folder, string[] verbs)
    {
        string config = Path.Combine(folder, "config.ini");
        File.WriteAllText(config, "[server]\nhome=" + folder + "\n[http]\nport=" + StartedProgram.FreePort()
            + "\n[client]\ndevice=DeviceA\nuser=alice@example.com\npassword=secret\nip=\ncloud=ws://127.0.0.1:" + relay.Port
            + "/mydrive/ws\nhttp=http://127.0.0.1:" + relay.Port + "\n");
        var args = new StringBuilder("\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DokanHost.exe") + "\" --config=\"" + config + "\"");
        // A trailing backslash is doubled, so it does not take the closing quote as a character.
        foreach (string verb in verbs)
            args.Append(" \"" + (verb.EndsWith("\\") ? verb + "\\" : verb) + "\"");
        var psi = new ProcessStartInfo("mono", args.ToString())
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = folder,
        };
        return Process.Start(psi);
    }

    /// <summary>
    /// Sends command lines on one channel to the device, a byte[] step right after the command
    /// before it (as the drive sends a write's data), and reads each reply up to its EOF, text and
    /// binary apart; a null step reads one more reply part (an open's data follows its reply).
    /// </summary>
    static List<DeviceClient.Reply> RunDokan(int port, params object[] steps)
    {
        var replies = new List<DeviceClient.Reply>();
        Loop.Run(() =>
        {
            DeviceClient.Connect(port, "TESTER", (ws, con) =>
            {
                con.GetControlChannel(e =>
                {
                    ApiChannel ch = e.Channel;
                    var queue = new Queue<object>(steps);
                    GCallbackNoArgs next = () =>
                    {
                        if (queue.Count == 0)
                        {
                            ws.Close();
                            Loop.Done();
                            return;
                        }
                        string command = (string)queue.Dequeue();
                        if (command != null)
                            ch.Execute(command);
                        if (queue.Count > 0 && queue.Peek() is byte[])
                        {
                            ch.Write((byte[])queue.Dequeue());
                            ch.Flush();
                        }
                    };
                    DeviceClient.ReadReplies(ch, replies, () => next());
                    next();
                });
            });
        }, 60000);
        return replies;
    }
}
