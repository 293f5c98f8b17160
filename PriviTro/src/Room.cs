/*
 * Runs chat-style rooms over ApiChannel connections. A hosting room keeps a list of joined
 * channels and relays each text post to the others. A joining room holds a single channel to the
 * host. Rooms.OnJoin answers a join request: it builds an upper-cased user/device/name key, finds
 * or creates the Room, and calls CreateRoom and then Add for the channel. Join, on the other side,
 * opens a channel and sends room.join. Whether Listeners or ch is set decides the role; assertions
 * in CreateRoom and Join stop a room from becoming both. The connect, input, closed, userjoined
 * and userleft events report changes to subscribers.
 */
using NodeNet;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using PriviTro;

namespace PriviTro
{
    /// <summary>
    /// One room message. Room.onInput sets Sender and TimeStamp on receipt, replacing any sent
    /// values, and a hosting room's Post sets them itself.
    /// </summary>
    public class RoomPost
    {
        [JsonProperty(PropertyName = "sender")]
        public string Sender;
        [JsonProperty(PropertyName = "timestamp")]
        public string TimeStamp;
        [JsonProperty(PropertyName = "toUser")]
        public string ToUser;
        [JsonProperty(PropertyName = "name")]
        public string Name;
        [JsonProperty(PropertyName = "content")]
        public string Content;
    }

    /// <summary>
    /// Event payloads given to Room subscribers; each carries the Room plus the channel or post
    /// involved.
    /// </summary>
    public class RoomClosedArgs : GCallbackArgs
    {
        public Room Room;
    }

    public class RoomConnectArgs : GCallbackArgs
    {
        public Room Room;
    }

    public class RoomInputArgs : GCallbackArgs
    {
        public Room Room;
        public ApiChannel Sender;
        public RoomPost Post;
    }

    public class RoomUserJoinedArgs : GCallbackArgs
    {
        public Room Room;
        public ApiChannel Channel;
    }
    public class RoomUserLeftArgs : GCallbackArgs
    {
        public Room Room;
        public ApiChannel Channel;

    }


    public class Room : EventEmitter
    {
        /// <summary>
        /// Extra users, upper-cased, who may join besides the owner User. Null admits only the
        /// owner, and an entry "*" admits anyone.
        /// </summary>
        private List<string> AllowList;
        public string User;
        public string Device;
        public string Name; // for channel listeners
        public RoomState State;
        private ApiChannel ch; // for channel connectors
        /// <summary>
        /// Channels joined to this room on the hosting side; non-null only after CreateRoom.
        /// </summary>
        private List<ApiChannel> Listeners;

        public Room()
        {
            // Registers the five event names that the Emit calls below use.
            State = RoomState.Disconnected;
            AddSupportedEvents("connect");
            AddSupportedEvents("input");
            AddSupportedEvents("closed");
            AddSupportedEvents("userjoined");
            AddSupportedEvents("userleft");
        }
        private void EmitClosed()
        {
            // The state guard makes "closed" fire once per connection even if Close and the
            // channel's close callback both reach here.
            if (State == RoomState.Disconnected)
                return;

            State = RoomState.Disconnected;

            RoomClosedArgs a = new RoomClosedArgs();
            a.Room = this;

            Emit("closed", a);
            RemoveAllListeners(null);
        }

        private void EmitConnect()
        {
            // Guarded like EmitClosed, so a repeated OK reply does not emit "connect" twice.
            if (State == RoomState.Connected)
                return;

            State = RoomState.Connected;

            RoomConnectArgs a = new RoomConnectArgs();
            a.Room = this;

            Emit("connect", a);
        }

        /// <summary>
        /// Every post is first emitted as "input". A control post "info" then gets a private reply
        /// to its sender: the room name and one line per joined channel. A control post "allow ..."
        /// from the owner replaces the allow list. Neither is relayed; any other post, including
        /// other control posts, is broadcast to the other listeners.
        /// </summary>
        private void EmitInput(ApiChannel sender, RoomPost post)
        {
            RoomInputArgs a = new RoomInputArgs();
            a.Room = this;
            a.Sender = sender;
            a.Post = post;

            Emit("input", a);

            // send channel listing
            if (post.Name == "control")
            {
                if (post.Content == "info")
                {
                    string reply = "Room name: '" + Name + "'";
                    foreach (ApiChannel l in Listeners)
                    {
                        reply += "\n  " + l.RemoteDestination.ToString();
                    }
                    sender.Write(reply);
                    sender.EOF();
                    return;
                }

                // Matches both bare "allow" and "allow a,b". The owner check ignores case, and an
                // allow post from anyone else is dropped without reply or broadcast.
                if (post.Content != null && (post.Content.StartsWith("allow ") || post.Content=="allow"))
                {
                    if (!string.Equals(sender.RemoteDestination.User, User, StringComparison.OrdinalIgnoreCase))
                        return;
                    // Drops the 6-character "allow " prefix: "allow a@x, b@y" passes "a@x, b@y",
                    // while bare "allow" clears the list.
                    if (post.Content.Length > 6)
                    {
                        SetAllowList(post.Content.Substring(6));
                    }
                    else
                    {
                        SetAllowList("");
                    }
                    return;
                }
            }

            Broadcast(post, sender);
        }

        private void SetAllowList(string list)
        {
            // Upper-cases the list, splits it on commas and drops blank entries: "a@x, ,b@y" gives
            // [A@X, B@Y], and an all-blank list becomes null.
            string[] allowed = list.ToUpper().Split(new char[] { ',' });
            AllowList = new List<string>();
            for (int i = 0; i <= allowed.GetUpperBound(0); i++)
            {
                string a1 = allowed[i].Trim();
                if (a1.Length == 0)
                    continue;
                AllowList.Add(a1);
            }
            if (AllowList.Count == 0)
                AllowList = null;

            Node.Log("Set AllowList=" + GetAllowed(), "SetAllowList");
            // Each listener no longer allowed gets a "bye" line and EOF, is removed, and is
            // reported as userleft. i advances only when nothing was removed, because RemoveAt
            // shifts the next channel into slot i.
            for (int i = 0; i < Listeners.Count; )
            {
                var channel = Listeners[i];
                Node.Log("  IsUserAllowed('" + channel.RemoteDestination.User + "') == " + IsUserAllowed(channel.RemoteDestination.User), "SetAllowList");
                if (!IsUserAllowed(channel.RemoteDestination.User))
                {
                    channel.Write("bye " + channel.RemoteDestination.User + ", allowed=" + GetAllowed());
                    channel.EOF();
                    Listeners.RemoveAt(i);
                    channel.RemoveListener(this);
                    EmitUserLeft(channel);
                }
                else
                {
                    i++;
                }
            }
        }

        private string GetAllowed()
        {
            // Owner first, then each allow entry, comma-separated, for use in log and error text.
            string rtn = User;
            if (AllowList != null)
            {
                foreach (string user in AllowList)
                {
                    rtn += "," + user;
                }
            }
            return rtn;
        }

        private bool IsUserAllowed(string upperUser)
        {
            // The owner always passes; otherwise a "*" entry or an exact, case-sensitive match is
            // needed, and every list entry is upper-case.
            if (upperUser == User)
                return true;
            if (AllowList == null)
                return false;
            foreach (string user in AllowList)
            {
                if (user == "*")
                    return true;
                if (user == upperUser)
                    return true;
            }
            return false;
        }


        private void EmitUserJoined(ApiChannel ch)
        {
            RoomUserJoinedArgs a = new RoomUserJoinedArgs();
            a.Room = this;
            a.Channel = ch;

            Emit("userjoined", a);
        }

        private void EmitUserLeft(ApiChannel ch)
        {
            RoomUserLeftArgs a = new RoomUserLeftArgs();
            a.Room = this;
            a.Channel = ch;

            Emit("userleft", a);
        }

        // SERVER ONLY
        public void CreateRoom()
        {
            // A room that has started a join as a client cannot become a host.
            Assert.IsNull(ch, "Join has been called on this room");

            // Later joins reach this through Rooms.OnJoin with the list already made, so existing
            // listeners are kept.
            if (Listeners != null)
                return;

            Listeners = new List<ApiChannel>();
            State = RoomState.Connected;
        }

        // SERVER ONLY
        public void Add(ApiChannel ch)
        {
            Assert.IsNotNull(Listeners);
            // A refused channel gets an errNotAllowed line and EOF and is never stored. An
            // admitted one is listed, watched for close and set to buffered input before the
            // reply.
            if (!IsUserAllowed(ch.RemoteDestination.User))
            {
                ch.Write("errNotAllowed " + ch.RemoteDestination.User + ", allow=" + GetAllowed());
                ch.EOF();
            }
            else
            {
                Listeners.Add(ch);
                ch.Listen(this, "close", ch_onClose);
                ch.SetBufferedMode();
                ch.OnInput(onInput);
                EmitUserJoined(ch);

                RoomJoinResponse a = new RoomJoinResponse();
                // The joining side's onInput treats a reply starting with "OK " as a successful
                // join.
                ch.Write("OK " + Json.Stringify(a));
                ch.EOF();
            }
        }

        // CLIENT ONLY
        public void Join(IConnectionManager con)
        {
            // A hosting room cannot also join as a client.
            Assert.IsNull(Listeners, "Create has been called on this room");

            // Only a Disconnected room starts a join; a Connecting or Connected room returns at
            // once.
            if (State != RoomState.Disconnected)
                return;

            State = RoomState.Connecting;

            // Asks for a channel to /User/Device. Getting no channel closes the room. Otherwise
            // handlers are attached before room.join is sent, and the host's reply reaches onInput
            // while State is still Connecting.
            con.GetChannelTo(new Destination("/" + User + "/" + Device), delegate(ConnectionNewChannelArgs e)
            {
                this.ch = e.Channel;
                if (ch == null)
                {
                    Node.Log("Cannot join room '" + Name + "' - offline");
                    EmitClosed();
                    return;
                }
                ch.Listen(this, "close", ch_onClose);
                ch.SetBufferedMode();
                ch.OnInput(onInput);

                RoomJoinRequest a = new RoomJoinRequest();
                a.Room = this.Name;

                ch.Execute("room.join", a);
            });
        }

        public void Close()
        {
            // Only the joining side holds ch, so Close does nothing on a hosting room.
            if (ch != null)
            {
                ch.Close();
                ch = null;
                EmitClosed();
            }
        }

        private void ch_onClose(object a)
        {
            ChannelClosedArgs cce = (ChannelClosedArgs)a;
            Node.Log("room.channel closed " + cce.Channel.RemoteDestination.ToString(), "ch_onClose");

            // On the hosting side the channel leaves Listeners and is reported as userleft. On the
            // joining side, losing the one channel closes the room.
            if (Listeners != null)
            {
                Node.Log("before Listeners.Count=" + Listeners.Count, "ch_onClose");
                Listeners.Remove(cce.Channel);
                Node.Log("after Listeners.Count=" + Listeners.Count, "ch_onClose");
                cce.Channel.RemoveListener(this);
                EmitUserLeft(cce.Channel);
            }
            else
            {
                ch = null;
                EmitClosed();
            }
        }

        private void onInput(ConnectionInputArgs e)
        {
            // While Connecting, the first text reply decides the join: "OK " emits connect, and
            // anything else closes the channel and the room. Non-text input is ignored in both
            // states.
            if (State == RoomState.Connecting)
            {
                // we haven't joined yet

                if (e.IsText)
                {
                    if (e.Text.StartsWith("OK "))
                    {
                        EmitConnect();
                    }
                    else
                    {
                        ch.Close();
                        EmitClosed();
                    }
                }
            }
            else
            {
                // we're already joined
                if (e.IsText)
                {
                    // Text that does not parse as a RoomPost is wrapped as plain Content. Sender
                    // and TimeStamp are then set here, replacing any values in the JSON.
                    RoomPost post = Json.TryParse<RoomPost>(e.Text);
                    if (post == null)
                    {
                        post = new RoomPost();
                        post.Content = e.Text;
                    }
                    post.Sender = e.Channel.RemoteDestination.ToString();
                    post.TimeStamp = Node.GetTimeStamp();
                    EmitInput(e.Channel, post);
                }
            }
        }

        // SERVER ONLY
        private void Broadcast(RoomPost post, ApiChannel ignoreChannel)
        {
            // A joining room has no listeners, so nothing is relayed from it.
            if (Listeners == null)
                return;

            if (post == null)
                return;

            // Serializes once and writes to each listener on the event thread, skipping the
            // sender. A post with ToUser goes only to a channel whose remote destination string
            // equals it exactly.
            Node.OnEventThread(delegate()
            {
                string s = Json.Stringify(post);
                foreach (ApiChannel channel in Listeners)
                {
                    if (channel == ignoreChannel)
                        continue;

                    // is this post directed to a specific user
                    if (post.ToUser != null)
                    {
                        if (post.ToUser != channel.RemoteDestination.ToString())
                            continue;
                    }
                    channel.Write(s);
                    channel.EOF();
                }
            });
        }

        public void Post(string toUser, string name, string content)
        {
            Node.Log("Room.Post room='" + Name + "', msg='" + name +"', '"+content+"'");

            // A hosting room stamps the post with its own user/device and time and sends it to
            // every listener; with no listeners the post is dropped.
            if (Listeners != null)
            {
                // We are SERVER
                if (Listeners.Count == 0)
                    return;

                RoomPost post = new RoomPost();
                post.Sender = User + "/" + Device;
                post.TimeStamp = Node.GetTimeStamp();
                post.ToUser = toUser;
                post.Name = name;
                post.Content = content;

                Broadcast(post, null);
                return;
            }

            // the others are CLIENT

            RoomPost send = new RoomPost();
            // A joining room sends only ToUser, Name and Content, because the host's onInput fills
            // in Sender and TimeStamp.
            send.ToUser = toUser;
            send.Name = name;
            send.Content = content;

            string s = Json.Stringify(send);
            // ch is read when the queued delegate runs; if it is not set by then the post is dropped.
            Node.OnEventThread(delegate()
            {
                if (ch == null)
                    return;
                ch.Write(s);
                ch.EOF();
            });
        }
    }


    /// <summary>
    /// Splits "user@/device/name", with an optional leading '/', into three upper-cased parts.
    /// </summary>
    public class RoomName
    {
        public string User;
        public string Device;
        public string Name;

        /// <summary>
        /// The '@' test makes "/device/name/of/room" fail even though it has three segments.
        /// </summary>
        public static void Test()
        {
            Assert.AreEqual(true, Test("/user@/device/name/of/room", 
                "USER@", 
                "DEVICE", 
                "NAME/OF/ROOM"));
            Assert.AreEqual(true, Test("user@/device/name/of/room", 
                "USER@", 
                "DEVICE", 
                "NAME/OF/ROOM"));
            Assert.AreEqual(false, Test("/device/name/of/room", null, null, null));
            Assert.AreEqual(false, Test("device/name/of/room", null, null, null));
            Assert.AreEqual(false, Test("/user@/room", null, null, null));
            Assert.AreEqual(false, Test("user@/room", null, null, null));
        }
        public static bool Test(string full, string expectedUser = null, string expectedDevice = null, string expectedName =null)
        {
            RoomName r = new RoomName();
            if (!r.Parse(full))
                return false;
            Assert.AreEqual(expectedUser, r.User);
            Assert.AreEqual(expectedDevice, r.Device);
            Assert.AreEqual(expectedName, r.Name);
            return true;
        }

        public bool Parse(string name)
        {
            if (name == null)
                return false;
            name = name.ToUpper();
            if (name.StartsWith("/"))
                name = name.Substring(1);
            // A limit of three keeps further slashes in the name: "/a@x/dev/room/one" gives A@X,
            // DEV and ROOM/ONE. Null, fewer than three segments, or no '@' in the first segment
            // returns false.
            string[] parts = name.Split(new char[] { '/' }, 3);
            if (parts.Length != 3)
                return false;
            if (!parts[0].Contains("@"))
                return false;

            User = parts[0].ToUpper();
            Device = parts[1].ToUpper();
            Name = parts[2].ToUpper();
            return true;
        }
    }

    /// <summary>
    /// One user's rooms, held in a list searched in order.
    /// </summary>
    class UserRooms
    {
        public string User;
        public List<Room> Rooms;

        public UserRooms()
        {
            Rooms = new List<Room>();
        }

        public Room FindRoom(string device, string name)
        {
            // Matches on the upper-cased name alone; device is not part of the lookup, so one name
            // under two devices resolves to the same Room.
            device = device.ToUpper();
            name = name.ToUpper();
            foreach (Room r in Rooms)
            {
                if (r.Name == name)
                {
                    return r;
                }
            }
            return null;
        }

        public Room GetRoom(string device, string name)
        {
            // Find-or-create: a new Room takes this user and the device and name as given.
            Room r = FindRoom(device, name);
            if (r != null)
                return r;
            r = new Room();
            r.User = User;
            r.Device = device;
            r.Name = name;
            Rooms.Add(r);
            return r;
        }
    }
    /// <summary>
    /// Process-wide map from upper-cased user to that user's rooms; the list is created on the
    /// first GetRoom.
    /// </summary>
    public static class Rooms
    {
        static List<UserRooms> Users;

        static UserRooms FindUser(string upperUser)
        {
            if (Users == null)
                return null;

            foreach (UserRooms r in Users)
            {
                if (r.User == upperUser)
                    return r;
            }
            return null;
        }

        static UserRooms GetUser(string upperUser)
        {
            if (Users == null)
                Users = new List<UserRooms>();

            UserRooms r = FindUser(upperUser);
            if (r == null)
            {
                r = new UserRooms();
                r.User = upperUser;
                Users.Add(r);
            }
            return r;
        }

        /// <summary>
        /// Lookup only: returns null for a malformed name or an unknown user, and creates nothing.
        /// </summary>
        public static Room FindRoom(string name)
        {
            Node.Log("Looking for room " + name, "FindRoom");

            RoomName n = new RoomName();
            if (!n.Parse(name))
                return null;

            UserRooms user = FindUser(n.User);
            if (user == null)
                return null;
            return user.FindRoom(n.Device, n.Name);
        }

        /// <summary>
        /// Creates the user entry and the room as needed; returns null only when the name fails
        /// RoomName.Parse.
        /// </summary>
        public static Room GetRoom(string name)
        {
            Node.Log("Looking for room " + name, "GetRoom");

            RoomName n = new RoomName();
            if (!n.Parse(name))
                return null;

            return GetUser(n.User).GetRoom(n.Device, n.Name);
        }

        public static void OnJoin(ApiChannel channel, RoomJoinRequest req)
        {
            // Refuses a room name whose '@' comes before the first '/': "a@x/dev/room" is refused,
            // while "room@1" and "room/a@x" pass.
            int skip = req.Room.IndexOf("@");
            if (skip != -1)
            {
                if( skip < req.Room.IndexOf("/"))
                {
                    channel.Write("errInvalid Room name should not include user/device.");
                    channel.EOC();
                    return;
                }
            }

            // The key always uses this channel's local user and device. errInvalid below is sent
            // only if that key fails RoomName.Parse, for example when the local user name has no
            // '@'.
            Room room = GetRoom(channel.LocalUserNameUpper + "/" + channel.Connection.LocalDeviceName + "/" + req.Room);
            if (room == null)
            {
                channel.Write("errInvalid");
                channel.EOC();
                return;
            }

            room.CreateRoom();
            room.Add(channel);
        }


    }


    public class ServiceAddress
    {
        [JsonProperty(PropertyName = "protocol")]
        public string Protocol;
        [JsonProperty(PropertyName = "ip")]
        public string IPAddress;
        [JsonProperty(PropertyName = "port")]
        public int Port;

        public override string ToString()
        {
            return Protocol + "://" + IPAddress + ":" + Port;
        }
    }
}
