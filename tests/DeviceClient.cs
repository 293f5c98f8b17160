using System.Collections.Generic;
using System.IO;
using System.Text;
using NodeNet;
using PriviTro;

/// <summary>
/// A client made of the program's own Connection class: it connects to a device's WebSocket,
/// opens one channel and runs the command lines in turn, collecting each reply.
/// </summary>
static class DeviceClient
{
    public const string AliceLogin = "login {\"username\":\"alice@example.com\",\"password\":\"secret\",\"deviceName\":\"Tester\"}";
    /// <summary>A sign-in without a device name, as the shell's verbs sign in.</summary>
    public const string AliceLoginWithoutDevice = "login {\"username\":\"alice@example.com\",\"password\":\"secret\"}";

    public static List<string> Run(int port, params string[] commands)
    {
        var replies = new List<string>();
        Loop.Run(() =>
        {
            Connect(port, "TESTER", (ws, con) =>
            {
                con.GetControlChannel(e =>
                {
                    var steps = new Queue<string>(commands);
                    PromiseResolvedCallback next = null;
                    next = p =>
                    {
                        if (p != null)
                            replies.Add((string)p.Result);
                        if (steps.Count == 0)
                        {
                            ws.Close();
                            Loop.Done();
                            return null;
                        }
                        e.Channel.ExecuteCommand(steps.Dequeue()).ThenOnEvent(next);
                        return null;
                    };
                    next(null);
                });
            });
        }, 60000);
        return replies;
    }

    /// <summary>
    /// Opens the program's own Connection on a device's WebSocket and runs body once it is up.
    /// </summary>
    public static void Connect(int port, string localDeviceName, System.Action<WebSocket, Connection> body)
    {
        var ws = new WebSocket("ws://127.0.0.1:" + port + "/mydrive/ws", 5000);
        ws.ListenOnce(ws, "connect", o =>
        {
            var con = new Connection(localDeviceName, true);
            con.SetOutgoingClientSocket(ws);
            body(ws, con);
        });
    }

    /// <summary>
    /// Reads each reply on the channel up to its EOF, text and binary apart, and calls next after
    /// each one.
    /// </summary>
    public static void ReadReplies(ApiChannel ch, List<Reply> replies, System.Action next)
    {
        var text = new StringBuilder();
        var data = new MemoryStream();
        ch.SetFullPacketMode();
        ch.OnInput(input =>
        {
            if (input.IsEOF)
            {
                replies.Add(new Reply { Text = text.ToString(), Data = data.ToArray() });
                text.Clear();
                data.SetLength(0);
                next();
            }
            else if (input.IsText)
                text.Append(input.Text);
            else if (input.IsBinary)
                data.Write(input.Data, input.Offset, input.Length);
            input.ConsumeAll();
        });
    }

    /// <summary>
    /// One reply read off a channel up to its EOF: its text frames and its binary frames apart.
    /// </summary>
    public class Reply
    {
        public string Text = "";
        public byte[] Data = new byte[0];

        public override string ToString()
        {
            return Text + (Data.Length > 0 ? "[" + Data.Length + " bytes]" : "");
        }
    }

    /// <summary>
    /// Like Run, but each step is a command line (string) or data to send (byte[], in frames of
    /// at most 64 KB, then EOF); after each step the reply up to its EOF is read, text and binary
    /// kept apart, so file contents and a put's data go through as they do for a user's client.
    /// </summary>
    public static List<Reply> RunRaw(int port, params object[] steps)
    {
        return RunRawOn(port, null, steps);
    }

    /// <summary>
    /// RunRaw through a peer: the first step (a login) runs on the channel to the peer at port,
    /// the others on a channel the peer opens to the destination "to" (e.g. a device of the user
    /// at the relay).
    /// </summary>
    public static List<Reply> RunRawOn(int port, string to, params object[] steps)
    {
        var replies = new List<Reply>();
        Loop.Run(() =>
        {
            Connect(port, "TESTER", (ws, con) =>
            {
                Connection_OnGetChannel run = e =>
                {
                    ApiChannel ch = e.Channel;
                    var queue = new Queue<object>(steps);
                    GCallbackNoArgs next = null;
                    next = () =>
                    {
                        if (queue.Count == 0)
                        {
                            ws.Close();
                            Loop.Done();
                            return;
                        }
                        object step = queue.Dequeue();
                        if (step is string)
                        {
                            ch.Write(">" + (string)step);
                        }
                        else
                        {
                            byte[] b = (byte[])step;
                            for (int i = 0; i < b.Length; i += 65536)
                            {
                                ch.Write(b, i, System.Math.Min(65536, b.Length - i));
                                ch.Flush();
                            }
                        }
                        ch.EOF();
                    };
                    if (ch == null)
                    {
                        replies.Add(new Reply { Text = "no channel to " + to });
                        queue.Clear();
                        next();
                        return;
                    }
                    ReadReplies(ch, replies, () => next());
                    next();
                };
                var login = new Queue<object>(steps);
                con.GetControlChannel(e =>
                {
                    if (to == null)
                    {
                        run(e);
                        return;
                    }
                    e.Channel.ExecuteCommand((string)login.Dequeue()).ThenOnEvent(p =>
                    {
                        replies.Add(new Reply { Text = (string)p.Result });
                        steps = login.ToArray();
                        con.GetChannelTo(new Destination(to), run);
                        return null;
                    });
                });
            });
        }, 60000);
        return replies;
    }
}
