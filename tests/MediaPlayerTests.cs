using System.Collections.Generic;
using System.IO;
using System.Linq;
using NodeNet;
using PriviTro;
using Xunit;
using Assert = Xunit.Assert;

public class MediaPlayerTests
{
    const string A = "/DeviceA/docs/";
    const string B = "/DeviceB/docs/";

    const string Log = "[server]\nlog=Y\n";

    /// <summary>
    /// Waits until the device has signed in and its player has made its room, so a join
    /// doesn't make the room first, where nobody would hear the posts.
    /// </summary>
    static void SignedIn(DeviceProcess device)
    {
        Assert.True(DeviceProcess.Until(() => device.Log.Contains("LocalMediaPlayer.onUserOrPasswordChanged")));
    }

    static string Last(List<RoomPost> posts, string name)
    {
        return posts.Last(p => p.Name == name).Content;
    }

    /// <summary>
    /// A client of alice's on B in B's media room: query, setplaylist (stored in B's config),
    /// playlist.edit, repeat and volume, each change posted; a repeat mode the player doesn't know
    /// is ignored. Then a RemoteMediaPlayer on A (this process as alice's DeviceA, linked to B)
    /// drives the same player.
    /// </summary>
    [Fact]
    public void AClientInTheRoomAndARemotePlayerOnAControlBsPlayer()
    {
        using (var relay = new RelayProcess())
        using (var b = new DeviceProcess("DeviceB", relay, Log))
        {
            File.WriteAllText(Path.Combine(b.Docs, "b.mp3"), "track b");
            SignedIn(b);
            string list = "{\"items\":[{\"id\":\"1\",\"filename\":\"" + A + "a.mp3\"},{\"id\":\"2\",\"filename\":\"" + B + "b.mp3\"}]}";
            string add = "{\"op\":\"add\",\"index\":2,\"item\":{\"id\":\"3\",\"filename\":\"" + B + "b.mp3\"}}";
            var rc = RoomClient.Run(b.Port, "DeviceB-MEDIA",
                RoomClient.Post("query", "playlist,state", RoomClient.Has("state")),
                RoomClient.Post("setplaylist", list, RoomClient.Has("state")),
                RoomClient.Post("playlist.edit", add),
                RoomClient.Post("query", "playlist", RoomClient.Has("playlist")),
                RoomClient.Post("repeat", "all", RoomClient.Has("state", "\"Repeat\":\"all\"")),
                RoomClient.Post("repeat", "shuffle", 1000),
                RoomClient.Post("volume", "40", RoomClient.Has("state", "\"Volume\":40.0")),
                RoomClient.Post("volume", "-1", RoomClient.Has("state", "\"Muted\":true")));
            Assert.Equal("OK {}", rc.JoinReply);
            Assert.Contains("\"items\":[]", Last(rc.Posts[0], "playlist"));
            Assert.Contains("\"State\":\"ready\"", Last(rc.Posts[0], "state"));
            // Not on B and not in its cache (2), on B (1).
            Assert.Contains("a.mp3\",\"size\":0,\"localStatus\":2", Last(rc.Posts[1], "playlist"));
            Assert.Contains("b.mp3\",\"size\":0,\"localStatus\":1", Last(rc.Posts[1], "playlist"));
            Assert.Contains("{\"id\":\"3\"", Last(rc.Posts[3], "playlist"));
            Assert.Empty(rc.Posts[5]);
            Assert.Contains("\"Repeat\":\"all\"", Last(rc.Posts[6], "state"));
            Assert.Contains("\"Volume\":40.0", Last(rc.Posts[7], "state"));
            string config = Path.Combine(b.Folder, "config.ini");
            Assert.True(DeviceProcess.Until(() => File.ReadAllText(config).Contains("playlist={\"filename\":null,\"items\":[{\"id\":\"1\"")));

            Assert.Equal(RealMediaPlayerStatus.Paused, DriveWithARemotePlayer(b.Port));
        }
    }

    /// <summary>
    /// This process as alice's DeviceA with a link to B: a RemoteMediaPlayer joins B's media room,
    /// sets a playlist, repeat and volume, plays B's track and pauses it, each step once B has
    /// posted the previous change. Returns the play state the remote player mirrors.
    /// </summary>
    static RealMediaPlayerStatus DriveWithARemotePlayer(int port)
    {
        App.UserName = "alice@example.com";
        App.DeviceName = "DeviceA";
        RemoteMediaPlayer player = null;
        try
        {
            Loop.Run(() =>
            {
                DeviceClient.Connect(port, "DeviceA", (ws, con) =>
                {
                    con.GetControlChannel(e => e.Channel.ExecuteCommand(DeviceClient.AliceLogin).ThenOnEvent(p =>
                    {
                        con.RemoteDevice.Destination = new Destination("alice@example.com", "DeviceB");
                        ConnectionManager.AddConnection("alice@example.com", con);
                        player = new RemoteMediaPlayer();
                        player.Init("alice@example.com/DeviceB/DeviceB-MEDIA");
                        var pl = new PlayListFile();
                        pl.Deserialize("{\"items\":[{\"id\":\"9\",\"filename\":\"" + B + "b.mp3\"}]}");
                        var steps = new Queue<KeyValuePair<string, GCallbackNoArgs>>();
                        steps.Enqueue(new KeyValuePair<string, GCallbackNoArgs>("\"State\"", () => player.SetPlayList(pl)));
                        steps.Enqueue(new KeyValuePair<string, GCallbackNoArgs>("{\"id\":\"9\"", () => player.SetRepeat("one")));
                        steps.Enqueue(new KeyValuePair<string, GCallbackNoArgs>("\"Repeat\":\"one\"", () => player.SetVolume(60)));
                        steps.Enqueue(new KeyValuePair<string, GCallbackNoArgs>("\"Volume\":60.0", () => player.Play("9", 0)));
                        steps.Enqueue(new KeyValuePair<string, GCallbackNoArgs>("\"State\":\"playing\"", () => player.Pause()));
                        steps.Enqueue(new KeyValuePair<string, GCallbackNoArgs>("\"State\":\"paused\"", () => Loop.Done()));
                        Room room = Rooms.FindRoom("alice@example.com/DeviceB/DeviceB-MEDIA");
                        room.Listen(steps, "input", a =>
                        {
                            string content = ((RoomInputArgs)a).Post.Content ?? "";
                            if (steps.Count > 0 && content.Contains(steps.Peek().Key))
                                steps.Dequeue().Value();
                        });
                        return null;
                    }));
                });
            }, 30000);
            return player.GetPlayState();
        }
        finally
        {
            Room room = Rooms.FindRoom("alice@example.com/DeviceB/DeviceB-MEDIA");
            if (room != null)
            {
                room.RemoveAllListeners();
                room.Close();
            }
            ConnectionManager.GetUser("alice@example.com").Connections.Clear();
            App.UserName = null;
            App.DeviceName = null;
        }
    }

    /// <summary>
    /// play of a track on A makes B download it into its music cache (.partial and .partial.info,
    /// then renamed), progress posted as playlist.edit, then play it; download and abort of a
    /// second file queued behind it abort it, and a download of it alone brings it.
    /// </summary>
    [Fact]
    public void PlayOfATrackOnADownloadsItIntoBsMusicCache()
    {
        using (var relay = new RelayProcess())
        using (var a = new DeviceProcess("DeviceA", relay))
        using (var b = new DeviceProcess("DeviceB", relay, Log))
        {
            SignedIn(b);
            File.WriteAllBytes(Path.Combine(a.Docs, "a.mp3"), new byte[20000000]);
            File.WriteAllText(Path.Combine(a.Docs, "c.mp3"), "track c");
            string cache = Path.Combine(b.Folder, "privitro", "musictemp", "alice@example.com", "devicea", "docs");
            string list = "{\"items\":[{\"id\":\"1\",\"filename\":\"" + A + "a.mp3\",\"size\":20000000},{\"id\":\"2\",\"filename\":\"" + A + "c.mp3\",\"size\":7}]}";
            string downloadC = "{\"fileName\":\"" + A + "c.mp3\",\"fileSize\":7}";
            bool partial = false, cArrived = true;
            var rc = RoomClient.Run(b.Port, "DeviceB-MEDIA",
                RoomClient.Post("setplaylist", list, RoomClient.Has("playlist")),
                RoomClient.Post("play", "1 0", posts =>
                {
                    if (!posts.Exists(p => p.Name == "playlist.edit" && p.Content.Contains("\"localStatus\":3") && !p.Content.Contains("\"bytesReceived\":0}")))
                        return false;
                    partial = File.Exists(Path.Combine(cache, "a.mp3.partial")) && File.Exists(Path.Combine(cache, "a.mp3.partial.info"));
                    return true;
                }),
                RoomClient.Post("download", downloadC),
                RoomClient.Post("abort", A + "c.mp3", posts =>
                {
                    if (!RoomClient.Has("playlist.edit", "c.mp3", "\"localStatus\":2")(posts) || !RoomClient.Has("state", "\"State\":\"playing\"")(posts))
                        return false;
                    cArrived = File.Exists(Path.Combine(cache, "c.mp3"));
                    return true;
                }),
                RoomClient.Post("download", downloadC, RoomClient.Has("playlist.edit", "c.mp3", "\"localStatus\":1")));
            Assert.True(partial);
            Assert.True(RoomClient.Has("playlist.edit", "a.mp3", "\"localStatus\":1", "\"bytesReceived\":20000000")(rc.Posts[3]));
            // Queued (4) behind a.mp3, then aborted (2) before it ran.
            Assert.True(RoomClient.Has("playlist.edit", "c.mp3", "\"localStatus\":4")(rc.Posts[3]));
            Assert.False(cArrived);
            Assert.Equal(20000000, new FileInfo(Path.Combine(cache, "a.mp3")).Length);
            Assert.Equal("track c", File.ReadAllText(Path.Combine(cache, "c.mp3")));
            Assert.Empty(Directory.GetFiles(cache, "*.partial*"));
        }
    }
}
