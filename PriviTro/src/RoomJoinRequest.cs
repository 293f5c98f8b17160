/*
 * JSON shapes for room.join: the requested room name, and an empty reply.
 */
using Newtonsoft.Json;

namespace PriviTro
{
    public class RoomJoinRequest
    {
        [JsonProperty(PropertyName = "room")]
        public string Room;
    }
    public class RoomJoinResponse
    {
    }
}
