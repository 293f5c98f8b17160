/*
 * Holds bytes as a window (Offset, Length) over a backing array, used both to append outgoing data
 * and to consume incoming data from the front. Add and its wrappers write just past the window,
 * growing or compacting the array as needed. The Get methods peek relative to Offset without
 * moving it, while the Read methods and Move consume bytes by advancing Offset and shrinking
 * Length. Multi-byte values go through BitConverter and are reversed when the chosen byte order
 * differs from the machine's. The backing array can be a private one, one taken from
 * NodeByteArrays and returned by Release, a caller's array, or a parent buffer's array.
 */
using System;
using System.Linq;
using System.Text;

namespace NodeNet
{
    public class ByteBuffer
    {
        /// <summary>
        /// Set only by the parent-view constructor; Add refuses to append to such a view because
        /// its array belongs to the parent.
        /// </summary>
        private bool isCopy;

        private byte[] _Data;
        public int Offset;
        public int Length;
        /// <summary>
        /// Capacity Add may fill before it reallocates. It stays 0 for the byte[] and parent-view
        /// constructors, and Add's first assertion requires it to be non-zero.
        /// </summary>
        private int len;
        /// <summary>
        /// Pool handle behind _Data when the array came from NodeByteArrays; Add swaps it for a
        /// larger one and Release hands it back.
        /// </summary>
        private NodeByteArray ba;

        private bool _LittleEndian;

        /// <summary>
        /// True when LittleEndian differs from BitConverter.IsLittleEndian, which makes every
        /// multi-byte add and get reverse its bytes.
        /// </summary>
        private bool storeBackwards;
        private bool storeSet;

        public static ByteBuffer FromNodeByteArray(int len)
        {
            NodeByteArray nba = NodeByteArrays.GetBytes(len);
            return new ByteBuffer(nba);
        }

        /// <summary>
        /// Starts empty with a private array of len bytes (10000 by default) that Add fills and
        /// regrows.
        /// </summary>
        public ByteBuffer(int len= 10000)
        {
            LittleEndian = BitConverter.IsLittleEndian;
            _Data = new byte[len];
            Offset = 0;
            Length = 0;
            this.len = len;
            init();
        }

        /// <summary>
        /// Uses the pooled array's full size as capacity; the buffer holds the array until Release
        /// returns it to the pool.
        /// </summary>
        public ByteBuffer(NodeByteArray byteArray)
        {
            LittleEndian = BitConverter.IsLittleEndian;
            ba = byteArray;
            _Data = ba.Buffer;
            Offset = 0;
            Length = 0;
            len = _Data.Length;
            init();
        }

        /// <summary>
        /// Wraps the caller's array without copying it. A length of -1 means the whole array, and
        /// the window starts full, so this form is for reading.
        /// </summary>
        public ByteBuffer(byte[] data, int offset=0, int length = -1)
        {
            LittleEndian = BitConverter.IsLittleEndian;
            _Data = data;
            Offset = offset;
            if (length == -1) length = data.Length;
            Length = length;
            len = 0;
            init();
        }

        /// <summary>
        /// Views length bytes starting offset bytes past the parent's current Offset, sharing the
        /// parent's array rather than copying it. For example, parent Offset 4 and offset 2 give
        /// Offset 6.
        /// </summary>
        public ByteBuffer(ByteBuffer parent, int offset, int length)
        {
            LittleEndian = BitConverter.IsLittleEndian;
            isCopy = true;
            _Data = parent.Data;
            Offset = parent.Offset+offset;
            Length = length;
            init();
        }

        private void init()
        {
            storeBackwards = false;
            storeSet = false;
            storeSet = true;
        }

        /// <summary>
        /// Setting the byte order recomputes storeBackwards; for example, LittleEndian = false on a
        /// little-endian machine makes every read and write big-endian.
        /// </summary>
        public bool LittleEndian
        {
            get { return _LittleEndian; }
            set
            {
                _LittleEndian = value;
                if (_LittleEndian == BitConverter.IsLittleEndian) storeBackwards = false;
                else storeBackwards= true;
                storeSet = true;
            }
        }

        /// <summary>
        /// Gives a pooled array back to NodeByteArrays and empties the buffer; afterwards Data is
        /// null.
        /// </summary>
        public void Release()
        {
            if (ba != null)
            {
                ba.Release();
                ba = null;
            }
            _Data = null;
            Offset = 0;
            Length = 0;
            len = 0;
        }

        public byte[] Data
        {
            get
            {
                return _Data;
            }
        }

        /// <summary>
        /// Empties the window but keeps the array and its capacity for reuse.
        /// </summary>
        public void Clear()
        {
            Offset = 0;
            Length = 0;
        }

        public void AddByte(byte b)
        {
            byte[] bb = new byte[1];
            bb[0] = b;
            Add(bb, 0, 1);
        }

        /// <summary>
        /// Writes the four bytes of value in the buffer's chosen byte order.
        /// </summary>
        public void AddInt32(int value)
        {
            Assert.AreEqual(true, storeSet);
            byte[] bb = BitConverter.GetBytes(value);
            if (storeBackwards) Array.Reverse(bb);
            Add(bb, 0, 4);
        }

        public void AddAscii(string value)
        {
            Add(Encoding.ASCII.GetBytes(value));
        }

        public void AddUtf8(string value)
        {
            Add(Encoding.UTF8.GetBytes(value));
        }

        public void Add(ByteBuffer b)
        {
            Add(b.Data, b.Offset ,b.Length);
        }

        public void Add(ByteBuffer b, int length)
        {
            Add(b.Data, b.Offset, length);
        }

        public void Add(byte[] b)
        {
            Add(b, 0, b.Length);
        }

        public void Add(byte[] b, int length)
        {
            Add(b, 0, length);
        }

        public void Add(byte[] b, int offset, int count)
        {
            Assert.AreNotEqual((object)0, len, "ByteBuffer is read only");
            if (isCopy)
            {
                Assert.Fail("Can't call ByteBuffer.Add when using ByteBuffer(ByteBuffer, ...)");
                return;
            }
            // Not enough capacity: reallocate to Length + count (the pool may hand back more) and
            // copy the live bytes to the front. E.g. capacity 10, Offset 3, Length 6, count 5: 11
            // > 10, so the six bytes move to index 0 of an 11-byte array and the new five land at
            // index 6.
            if (Length + count > len)
            {
                if (ba != null)
                {
                    NodeByteArray oldBa = ba;
                    byte[] oldData = _Data;
                    ba = NodeByteArrays.GetBytes(Length + count);
                    len = ba.Buffer.Length;
                    _Data = ba.Buffer;
                    Array.Copy(oldData, Offset, _Data, 0, Length);
                    // The old pooled array is released only after its bytes have been copied out.
                    oldBa.Release();
                    Offset = 0;
                }
                else
                {
                    byte[] oldData = _Data;
                    len = Length + count;
                    _Data = new byte[len];
                    Array.Copy(oldData, Offset, _Data, 0, Length);
                    Offset = 0;
                }
                Node.AddStat("ByteBuffer.resize", len);
            }
            else
            {
                // Enough capacity but no room after the window: slide the live bytes to the front.
                // E.g. capacity 10, Offset 6, Length 3, count 2: 5 fits, but 6+3+2 = 11 does not,
                // so the three bytes move to index 0 and the new two go at index 3.
                if (Offset + Length + count > len)
                {
                    Array.Copy(Data, Offset, Data, 0, Length);
                    Offset = 0;
                }
            }
            Array.Copy(b, offset, Data, Offset + Length, count);
            Length += count;
        }

        public byte[] GetBytes()
        {
            // When the window covers the whole array, the array itself is returned rather than a
            // copy.
            if (Offset == 0 && Length == Data.Length) return Data;
            return GetBytes(0, Length);
        }

        /// <summary>
        /// offset is relative to the window start, not to the array.
        /// </summary>
        public byte[] GetBytes(int offset, int count)
        {
            byte[] b = new byte[count];
            Array.Copy(Data, Offset + offset, b, 0, count);
            return b;
        }

        public byte GetByte(int offset)
        {
            // Short reads return a sentinel instead of throwing: 0 here, MaxValue for the wider
            // getters. The check compares offset against the live Length.
            if (Length - offset < 1) return 0;
            return Data[Offset + offset];
        }

        /// <summary>
        /// Reads two bytes at offset from the window start. When swapping, the bytes are handed to
        /// BitConverter in reverse: bytes 0x01 0x02 give 0x0102 (258) when big-endian data is read
        /// on a little-endian machine.
        /// </summary>
        public UInt16 GetUInt16(int offset)
        {
            Assert.AreEqual(true, storeSet);
            if (Length - offset < 2) return UInt16.MaxValue;
            offset = offset + Offset;
            if (storeBackwards)
            {
                return BitConverter.ToUInt16(new byte[] { Data[offset + 1], Data[offset] }, 0);
            }
            else
            {
                return BitConverter.ToUInt16(Data, offset);
            }
        }

        public Int32 GetInt32(int offset)
        {
            Assert.AreEqual(true, storeSet);
            if (Length - offset < 4) return Int32.MaxValue;
            // The four bytes are copied out so they can be reversed without altering the buffer.
            byte[] b = new byte[4];
            Array.Copy(Data, Offset + offset, b, 0, 4);
            if (storeBackwards) Array.Reverse(b);
            return BitConverter.ToInt32(b, 0);
        }

        public UInt32 GetUInt32(int offset)
        {
            Assert.AreEqual(true, storeSet);
            if (Length - offset < 4) return UInt32.MaxValue;
            offset = offset + Offset;
            if (storeBackwards == true)
            {
                return BitConverter.ToUInt32(new byte[] { Data[offset + 3], Data[offset + 2], Data[offset + 1], Data[offset] }, 0);
            }
            else
            {
                return BitConverter.ToUInt32(Data, offset);
            }
        }

        /// <summary>
        /// The Read methods peek with the matching Get at position 0, then advance by the value's
        /// size regardless of how many bytes remained.
        /// </summary>
        public byte ReadByte()
        {
            byte result = GetByte(0);
            Offset++; Length--;
            return result;
        }

        public UInt16 ReadUInt16()
        {
            UInt16 result = GetUInt16(0);
            Offset += 2; Length -= 2;
            return result;
        }

        public UInt32 ReadUInt32()
        {
            UInt32 result = GetUInt32(0);
            Offset += 4; Length -= 4;
            return result;
        }

        public UInt64 ReadUInt64()
        {
            Assert.AreEqual(true, storeSet);
            UInt64 result;
            if (storeBackwards == true)
            {
                result = BitConverter.ToUInt64(new byte[] { Data[Offset + 7], Data[Offset + 6], Data[Offset + 5], Data[Offset + 4], Data[Offset + 3], Data[Offset + 2], Data[Offset + 1], Data[Offset] }, 0);
            }
            else
            {
                result = BitConverter.ToUInt64(Data, Offset);
            }
            Offset += 8; Length -= 8;
            return result;
        }

        public byte[] ReadBytes(int count)
        {
            // These overloads clip count to the live Length, advance Offset and reduce Length.
            if (count > Length) count = Length;
            byte[] b = new byte[count];
            Array.Copy(Data, Offset, b, 0, count);
            Offset += count; Length -= count;
            return b;
        }
        /// <summary>
        /// Fills as much of dest as the window allows and returns the count copied; for example, a
        /// 10-byte dest with 4 bytes left receives 4 and returns 4.
        /// </summary>
        public int ReadBytes(byte[] dest)
        {
            return ReadBytes(dest, 0, dest.Length);
        }
        public int ReadBytes(byte[] dest, int destOffset, int count)
        {
            if (count > Length) count = Length;
            Array.Copy(Data, Offset, dest, destOffset, count);
            Offset += count; Length -= count;
            return count;
        }

        /// <summary>
        /// Skips count bytes. Once the window is empty, Offset goes back to 0, so the next Add
        /// starts at the front of the array without compacting.
        /// </summary>
        public void Move(int count)
        {
            Offset += count; Length -= count;
            if (Length < 0) Assert.Fail("ByteBuffer.Length is " + Length.ToString() + " after Move(" + count.ToString() + ")");
            if (Length == 0) Offset = 0;
        }

        /// <summary>
        /// Looks for a CR LF pair and returns the index of the CR relative to the window start, or
        /// -1.
        /// </summary>
        public int FindEOL(int from = 0)
        {
            return FindMarker(13, 10, from);
        }

        /// <summary>
        /// Both from and the result are relative to Offset; the scan stops at the window end.
        /// </summary>
        public int FindMarker(byte b1, int from)
        {
            int upperBound = Offset + Length;
            from += Offset;
            while (from < upperBound)
            {
                if (Data[from] == b1) return from - Offset;
                from++;
            }
            return -1;
        }

        public int FindMarker(byte b1, byte b2, int from)
        {
            // Stops one byte early so Data[from + 1] stays inside the window; a b1 in the last
            // byte is therefore not a match.
            int upperBound = Offset + Length - 1;
            from += Offset;
            while (from < upperBound)
            {
                if (Data[from] == b1) 
                {
                    if (Data[from + 1] == b2) return from - Offset;
                }
                from++;
            }
            return -1;
        }

        /// <summary>
        /// The string getters decode without consuming anything; lengths are used as given, not
        /// clipped to Length.
        /// </summary>
        public string GetUtf8()
        {
            return Encoding.UTF8.GetString(Data, Offset, Length);
        }

        public string GetUtf8(int length)
        {
            return Encoding.UTF8.GetString(Data, Offset, length);
        }

        public string GetUtf8(int offset, int length)
        {
            return Encoding.UTF8.GetString(Data, Offset + offset, length);
        }

        public string GetAscii()
        {
            return Encoding.ASCII.GetString(Data, Offset, Length);
        }

        public string GetAscii(int length)
        {
            return Encoding.ASCII.GetString(Data, Offset, length);
        }

        public string GetAscii(int offset, int length)
        {
            return Encoding.ASCII.GetString(Data, Offset + offset, length);
        }
    }
}
