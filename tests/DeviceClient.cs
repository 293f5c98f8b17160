using System.Collections.Generic;
using NodeNet;
using PriviTro;

/// <summary>
/// A client made of the program's own Connection class: it connects to a device's WebSocket,
/// opens one channel and runs the command lines in turn, collecting each reply.
/// </summary>
static class DeviceClient
{
    public const string AliceLogin = "login {\"username\":\"alice@example.com\",\"password\":\"secret\",\"deviceName\":\"Tester\"}";

    public static List<string> Run(int port, params string[] commands)
    {
        var replies = new List<string>();
        Loop.Run(() =>
        {
            var ws = new WebSocket("ws://127.0.0.1:" + port + "/mydrive/ws", 5000);
            ws.ListenOnce(replies, "connect", o =>
            {
                var con = new Connection("TESTER", true);
                con.SetOutgoingClientSocket(ws);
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
}
