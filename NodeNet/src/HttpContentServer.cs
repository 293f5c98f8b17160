/*
 * Serves one in-memory string as an HTTP response. On each read of Content, the optional
 * ContentRequired callback may supply new text, and the encoded bytes in b are cached until the
 * content changes. Serve moves itself onto the event thread, then sets the status, Date,
 * Cache-Control, Content-Type and Content-Length headers, and writes the body only for GET.
 */
namespace NodeNet
{
    public class ContentRequiredArgs : GCallbackArgs
    {
        string _Content;
        public HttpContentServer Server;
        public bool ContentChanged;
        public string Content
        {
            get
            {
                return _Content;
            }
            set
            {
                _Content = value;
                ContentChanged = true;
            }
        }
    }

    public class HttpContentServer
    {
        byte[] b;
        string _content;
        public string MimeType;
        public string CacheControl;
        public ContentRequiredCallback ContentRequired;

        public HttpContentServer()
        {
            MimeType = "text/html";
        }

        public string Content
        {
            get
            {
                if (ContentRequired != null)
                {
                    ContentRequiredArgs e = new ContentRequiredArgs();
                    e.Server = this;
                    // Assigning e.Content sets ContentChanged as a side effect. The flag is
                    // cleared right afterwards, so only an assignment made by the callback counts
                    // as a change.
                    e.Content = _content;
                    e.ContentChanged = false;
                    ContentRequired(e);
                    if (e.ContentChanged)
                    {
                        _content = e.Content;
                        b = null;
                    }
                }
                return _content;
            }
            set
            {
                _content = value;
                b = null;
            }
        }

        public void Serve(HttpServerRequestArgs e)
        {
            if (!Node.IsEventThread())
            {
                Node.OnEventThread(delegate ()
                {
                    Serve(e);
                });
                return;
            }

            // A status still at 200 is set again with "OK" as its text. Any other status set
            // earlier is kept.
            if (e.Response.StatusCode == 200)
                e.SetStatus(200, "OK");
            e.SetHeader("Date", System.DateTime.Now.ToUniversalTime().ToString("r"));
            if (CacheControl == null)
            {
                e.SetHeader("Cache-Control", "no-store");
            }
            else
            {
                e.SetHeader("Cache-Control", CacheControl);
            }
            e.SetHeader("Content-Type", MimeType);

            string s = Content;
            // The bytes are encoded once, with the socket of the first request that needs them.
            // They are reused until Content is replaced.
            if (b == null)
                b = e.Request.Socket.Encode(s, SocketEncoding.Default);
            int n = b.Length;
            e.SetHeader("Content-Length", n.ToString());
            // Other methods, such as HEAD, get the same headers, Content-Length included, but no
            // body.
            if (e.Method == "GET")
            {
                if (n > 0)
                {
                    e.Write(b);
                }
            }
            e.End();
        }

    }
}
