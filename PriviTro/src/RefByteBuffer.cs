/*
 * Pools reference-counted byte buffers in a static queue: GetBuffer reuses a queued buffer or
 * creates a new one, and returns it with one reference taken.
 */
using System.Collections.Generic;

namespace PriviTro
{
    public class RefByteBuffer : NodeNet.ByteBuffer
    {
        private static Queue<RefByteBuffer> buffers;
        public int RefCount = 0;
        public long ObjectID = 0;

        public static RefByteBuffer GetBuffer()
        {
            if (buffers == null)
                buffers = new Queue<RefByteBuffer>();

            RefByteBuffer b;
            if (buffers.Count > 0)
            {
                b = buffers.Dequeue();
            }
            else
            {
                b = new RefByteBuffer();
                b.ObjectID = NodeNet.Node.GetObjectID();
            }
            b.AddRef();
            return b;
        }

        public void AddRef()
        {
            RefCount++;
        }

        public void Release()
        {
            RefCount--;
            // Each Release pairs with a GetBuffer or AddRef; when the count reaches zero the
            // buffer is cleared and queued for reuse, so holders must stop using it.
            if (RefCount == 0)
            {
                base.Clear();
                buffers.Enqueue(this);
            }
        }
        public RefByteBuffer() : base(10000) { }
    }
}
