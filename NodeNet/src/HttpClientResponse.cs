/*
 * Holds the status line, headers and declared length that HttpClientRequest parses, and delivers
 * the body as "data" and "end" events. The encoding setters forward to the underlying socket.
 */
namespace NodeNet
{
    public class HttpClientResponse : ReadableStream
    {
        public string Method;
        public string Url;
        public string StatusCode;
        public string StatusMessage;
        public string HttpVersion;
        public int HttpVersionMajor;
        public int HttpVersionMinor;
        public HttpHeaders Headers;
        public Socket Socket;
        public int ContentLength;

        public HttpClientResponse()
        {
            AddSupportedEvents("data|end");
        }

        public void SetUtf8()
        {
            this.Socket.SetUtf8();
        }

        public void SetAscii()
        {
            this.Socket.SetAscii();
        }

        public void SetBinary()
        {
            this.Socket.SetBinary();
        }

        /// <summary>
        /// For example, "http/1.1" is stored as "HTTP/1.1", with major 1 and minor 1. Without a
        /// slash, or a dot after it, only HttpVersion is set. Non-numeric parts make int.Parse
        /// throw.
        /// </summary>
        public void SetHttpVersion(string v)
        {
            HttpVersion = v.ToUpper();
            int slashAt = HttpVersion.IndexOf("/");
            if (slashAt == -1)
                return;
            slashAt++;
            int dotAt = HttpVersion.IndexOf(".", slashAt);
            if (dotAt == -1)
                return;
            HttpVersionMajor = int.Parse(HttpVersion.Substring(slashAt, dotAt - slashAt));
            HttpVersionMinor = int.Parse(HttpVersion.Substring(dotAt + 1));
        }
    }
}
