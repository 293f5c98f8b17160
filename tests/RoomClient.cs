using System;
using System.Collections.Generic;
using NodeNet;
using PriviTro;

/// <summary>
/// A client in alice's account in one of a device's rooms: it signs in (without a device name) on a channel of the
/// program's own Connection class and joins with room.join. Then each step posts to the room and
/// collects the posts the room sends until the step's condition holds on them (a step without
/// one goes on after WaitMs).
/// </summary>
class RoomClient
{
    public class Step
    {
        public string Name;
        public string Content;
        public Func<List<RoomPost>, bool> Until;
        public int WaitMs;
    }

    public string JoinReply;
    /// <summary>The posts that came back, one list per step.</summary>
    public List<List<RoomPost>> Posts = new List<List<RoomPost>>();

    public static Step Post(string name, string content, Func<List<RoomPost>, bool> until)
    {
        return new Step { Name = name, Content = content, Until = until };
    }

    public static Step Post(string name, string content, int waitMs = 0)
    {
        return new Step { Name = name, Content = content, WaitMs = waitMs };
    }

    /// <summary>A condition: a post of that name whose content contains each of the texts.</summary>
    public static Func<List<RoomPost>, bool> Has(string name, params string[] texts)
    {
        return posts => posts.Exists(p => p.Name == name && Array.TrueForAll(texts, t => (p.Content ?? "").Contains(t)));
    }

    public static RoomClient Run(int port, string room, params Step[] steps)
    {
        var rc = new RoomClient();
        Loop.Run(() =>
        {
            DeviceClient.Connect(port, "TESTER", (ws, con) =>
            {
                con.GetControlChannel(e =>
                {
                    ApiChannel ch = e.Channel;
                    int n = 0;
                    List<RoomPost> got = null;
                    GCallbackNoArgs next = null;
                    next = () =>
                    {
                        if (n == steps.Length)
                        {
                            ws.Close();
                            Loop.Done();
                            return;
                        }
                        Step step = steps[n++];
                        got = new List<RoomPost>();
                        rc.Posts.Add(got);
                        ch.Write(Json.Stringify(new RoomPost { Name = step.Name, Content = step.Content }));
                        ch.EOF();
                        if (step.Until == null)
                            Node.SetTimeout(step.WaitMs, next);
                    };
                    ch.ExecuteCommand(DeviceClient.AliceLoginWithoutDevice).ThenOnEvent(p =>
                    {
                        ch.SetBufferedMode();
                        ch.OnInput(input =>
                        {
                            if (!input.IsText)
                                return;
                            if (rc.JoinReply == null)
                            {
                                rc.JoinReply = input.Text;
                                if (input.Text.StartsWith("OK"))
                                    next();
                                else
                                    Loop.Done();
                                return;
                            }
                            got.Add(Json.TryParse<RoomPost>(input.Text));
                            Step step = steps[n - 1];
                            if (step.Until != null && step.Until(got))
                                next();
                        });
                        ch.Execute("room.join " + room);
                        return null;
                    });
                });
            });
        }, 30000);
        return rc;
    }
}
