using NodeNet;

namespace PriviTro
{
    /// <summary>
    /// What a channel hands its reader: a piece of a text or binary payload (Buffer), or one of
    /// the notices EOF, EOC, closed, timeout, ping and pong.
    /// </summary>
    public class ConnectionInputArgs : StreamDataArgs
    {
        public const int PayloadText = 1;
        public const int PayloadBinary = 2;

        public ApiChannel Channel;
        public int PayloadType;
        public int PayloadSize;
        public int PayloadReceived;
        public bool IsEOF;
        public bool IsEOC;
        public bool IsClosed;
        public bool IsTimeout;
        public bool IsPing;
        public bool IsPong;

        public int PayloadRemaining
        {
            get { return PayloadSize - PayloadReceived; }
        }

        public bool IsText
        {
            get { return Buffer != null && PayloadType == PayloadText; }
        }

        public bool IsBinary
        {
            get { return Buffer != null && PayloadType == PayloadBinary; }
        }

        public string Text
        {
            get { return Buffer == null ? null : Buffer.GetUtf8(); }
        }

        /// <summary>
        /// An input is either data or one notice, never both.
        /// </summary>
        public void AssertIsValid()
        {
            int n = (IsText || IsBinary ? 1 : 0) + (IsClosed ? 1 : 0) + (IsTimeout ? 1 : 0) + (IsPing ? 1 : 0) + (IsPong ? 1 : 0);
            if (IsEOF)
                n++;
            Assert.AreEqual(true, n <= 1, "ConnectionInputArgs carries more than one kind of input");
        }
    }
}
