/*
 * Takes a private copy of one incoming chunk so that it can be handled after the original event
 * arguments are reused. Destroy must be called once the copy is no longer needed.
 */
using NodeNet;
using System;
using System.Text;

namespace PriviTro
{
    /// <summary>
    /// incoming data buffer
    /// </summary>
    public class ForwardBuffer
    {
        public ConnectionInputArgs a;
        NodeByteArray Data;

        public ForwardBuffer(ConnectionInputArgs e)
        {
            // Only the channel, payload type and payload counters are copied, so no other field of
            // the source arguments is carried over.
            this.a = new ConnectionInputArgs();
            a.Channel = e.Channel;
            a.PayloadType = e.PayloadType;
            a.PayloadSize = e.PayloadSize;
            a.PayloadReceived = e.PayloadReceived;
            // At end of stream nothing is copied and Buffer stays null, which also makes Destroy
            // do nothing.
            if (e.IsEOF)
            {
                a.Buffer = null;
                Data = null;
            }
            else
            {
                // The copy comes from NodeByteArrays, and the new buffer views its first e.Length
                // bytes from offset 0.
                Data = NodeByteArrays.GetBytes(e.Data, e.Offset, e.Length);
                a.Buffer = new ByteBuffer(Data.Buffer, 0, e.Length);
            }
        }
        /// <summary>
        /// Hands the copied bytes back with Release. It does nothing when the chunk was end of
        /// stream.
        /// </summary>
        public void Destroy()
        {
            if (Data != null)
                Data.Release();
        }
    }
}
