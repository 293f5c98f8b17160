/*
 * Encodes and decodes channel-control packets as text: one leading type character ('N', 'n' or
 * 'C') followed by fixed-width Base62 numbers and length-prefixed strings. Each Deserialize sets
 * the shared cursor pos to 1 and reads fields in the same order and widths its Serialize writes
 * them. It returns the cursor after the last field, or 0 as soon as a read fails. A null string or
 * an int.MaxValue number counts as a failed read. GetChannelRequest holds a pending channel
 * request and the callback that receives its result.
 */
using NodeNet;

namespace PriviTro
{
    public class BasePacket
    {
        /// <summary>
        /// Read cursor shared by the Get helpers; each successful read moves it past the characters
        /// consumed.
        /// </summary>
        public int pos;

        /// <summary>
        /// Reads a two-digit Base62 length and then that many UTF-8 bytes from offset. It returns
        /// null if the header or body would run past the buffer or the length reads as
        /// int.MaxValue. pos moves by 2 + n only on success, so callers pass pos as offset to read
        /// fields in sequence.
        /// </summary>
        public string GetString(ByteBuffer b, int offset)
        {
            if (offset + 2 > b.Length)
                return null;

            int n = Base62.ToInt(b, offset, 2);
            if (n == int.MaxValue)
                return null;

            if (offset + 2 + n > b.Length)
                return null;

            pos += 2 + n;
            return b.GetUtf8(offset + 2, n);
        }

        /// <summary>
        /// pos always advances by 2, even when the digits are invalid; the caller checks for
        /// int.MaxValue.
        /// </summary>
        public int GetInt16(ByteBuffer b)
        {
            int n = Base62.ToInt(b, pos, 2);
            pos += 2;
            return n;
        }

        public int GetInt32(ByteBuffer b)
        {
            int n = Base62.ToInt(b, pos, 4);
            pos += 4;
            return n;
        }

        public string SerializeString(string t)
        {
            // Null is written as a zero length, so GetString later sees n = 0 rather than failing.
            if (t == null)
                return "00";
            // The prefix holds the UTF-8 byte count, which is what GetString reads.
            return Base62.ToString(System.Text.Encoding.UTF8.GetByteCount(t), 2) + t;
        }
    }

    public class OpenChannelPacket : BasePacket
    {
        public int HopCount;
        public int ChannelID;
        public string DestinationTo;
        public string DestinationFrom;
        public int TheirNetworkID;

        public int Deserialize(ByteBuffer b)
        {
            // Position 0 holds the type character, so field reading starts at 1.
            pos = 1;
            HopCount = GetInt16(b);
            if (HopCount == int.MaxValue)
                return 0;
            // In component apps the decoded hop count gets the 256 bit set, and Serialize writes
            // HopCount as it stands.
            if (ApiConnection.AppType == AppType.Component)
            {
                HopCount = HopCount | 256;
            }
            ChannelID = GetInt32(b);
            if (ChannelID == int.MaxValue)
                return 0;           
            DestinationTo = GetString(b, pos);
            if (DestinationTo == null)
                return 0;
            DestinationFrom = GetString(b, pos);
            if (DestinationFrom == null)
                return 0;
            TheirNetworkID = GetInt32(b);
            if (TheirNetworkID == int.MaxValue)
                return 0;
            return pos;
        }

        public string Serialize()
        {
            string s = "N";
            s += Base62.ToString(HopCount, 2);
            s += Base62.ToString(ChannelID, 4);
            s += SerializeString(DestinationTo);
            s += SerializeString(DestinationFrom);
            s += Base62.ToString(TheirNetworkID, 4);
            return s;
        }

        public string Debug()
        {
            string s = "";
            s += "HopCount=" + HopCount;
            s += ", ChannelID=" + ChannelID;
            s += ", DestinationTo=" + DestinationTo;
            s += ", DestinationFrom=" + DestinationFrom;
            s += ", TheirNetworkID=" + TheirNetworkID;
            return s;
        }
    }

    public class ChannelOpenedPacket : BasePacket
    {
        public int ChannelID;
        public int Status;
        public int HopCount;
        public int TheirNetworkID;
        
        /// <summary>
        /// After the 'n' come the channel ID (4 digits), status (4), hop count (2) and network ID
        /// (4), so a complete packet returns 1 + 14 = 15.
        /// </summary>
        public int Deserialize(ByteBuffer b)
        {
            pos = 1;
            ChannelID = GetInt32(b);
            if (ChannelID == int.MaxValue)
                return 0;
            Status = GetInt32(b);
            if (Status == int.MaxValue)
                return 0;
            HopCount = GetInt16(b);
            if (HopCount == int.MaxValue)
                return 0;
            TheirNetworkID = GetInt32(b);
            if (TheirNetworkID == int.MaxValue)
                return 0;
            return pos;
        }

        public string Serialize()
        {
            string s = "n" + Base62.ToString(ChannelID, 4);
            s += Base62.ToString(Status, 4);
            s += Base62.ToString(HopCount, 2);
            s += Base62.ToString(TheirNetworkID, 4);
            return s;
        }
    }

    public class ChannelClosedPacket : BasePacket
    {
        public int ChannelID;

        public int Deserialize(ByteBuffer b)
        {
            pos = 1;
            ChannelID = GetInt32(b);
            if (ChannelID == int.MaxValue)
                return 0;
            return pos;
        }

        public string Serialize()
        {
            // The assertion requires a non-zero channel ID before encoding 'C' plus four digits,
            // five characters in all.
            Assert.AreNotEqual(0, ChannelID);
            return "C" + Base62.ToString(ChannelID, 4);
        }
    }

    /// <summary>
    /// Carries the two endpoints, routing options and the callback; Resolve hands the channel
    /// result straight to cb.
    /// </summary>
    public class GetChannelRequest
    {
        public Destination FromDestination;
        public Destination ToDestination;
        public Connection_OnGetChannel cb;
        public int HopCount;
        public int NetworkID;
        public bool ForceCloudRouting;

        public void Resolve(ConnectionNewChannelArgs res)
        {
            cb(res);
        }
    }
}
