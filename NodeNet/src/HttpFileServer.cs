/*
 * Serves a file from disk as an HTTP response, with an ETag, 304 replies to If-None-Match, single
 * byte ranges, and a process-wide cache for files under 1 MiB. On a cache miss, a BinaryFile slot
 * is requested, and the file is opened and inspected on a background thread. Small files are read
 * whole and cached, then RenderHeaders runs on the event thread. Bodies are sent in chunks driven
 * by socket "drain" events: onDrain reads from the open file in the background, or slices the
 * cached bytes, and writes each piece. Every finishing path calls NotifyFinished, which asserts it
 * runs once per serve.
 */
using System;
using System.Collections;
using System.IO;

namespace NodeNet
{
    public class FileCacheItem
    {
        public string Name;
        public string Etag;
        public long Size;
        public byte[] Content;
    }

    /// <summary>
    /// The table is keyed by resolved file name, and each access is locked. Add runs on the
    /// background reader thread, while Get runs in Serve.
    /// </summary>
    public class FileCache
    {
        Hashtable ht;
        public FileCache()
        {
            ht = new Hashtable();
        }

        private FileCacheItem getItem(string name)
        {
            lock (ht)
            {
                return (FileCacheItem)ht[name];
            }
        }

        public FileCacheItem Get(string name)
        {
            return getItem(name);
        }

        public void Add(FileCacheItem item)
        {
            lock (ht)
            {
                ht[item.Name] = item;
            }
        }
    }

    public class HttpFileServer
    {
        static public bool UseCache = true;
        static public FileCache Cache = new FileCache();
        /// <summary>
        /// Files strictly smaller than this (1 MiB) are kept in memory. Larger ones stay open and
        /// are streamed from disk.
        /// </summary>
        static long MaximumCacheSize = 1 * 1024 * 1024;
        HttpServerRequestArgs a;
        HttpServerRequest req;
        HttpServerResponse res;
        public string MimeType;
        string fileName;
        long size;
        BinaryFile f;
        int chunkSize;
        long from;
        long length;
        bool isReading;
        public string CacheControl;
        FileCacheItem content;
        public bool AllowCache;
        HttpHeaders headers;
        bool isFinished;
        public bool AutoDeleteFile;

        public HttpFileServer()
        {
            AllowCache = true;
        }

        static public void ClearCache()
        {
            Node.Log("ClearCache");
            Cache = new FileCache();
        }

        /// <summary>
        /// Serves an item supplied by the caller without opening any file. f stays null, so the
        /// body is sliced from item.Content.
        /// </summary>
        public void Serve(HttpServerRequestArgs e, FileCacheItem item)
        {
            Started();
            chunkSize = 1048576;
            req = e.Request;
            res = e.Response;
            content = item;
            fileName = item.Name;
            RenderHeaders();
        }

        public void Serve(HttpServerRequestArgs e, string fileName)
        {
            // The query string is dropped before resolving, so "a.html?v=2" serves "a.html". The
            // resolved name is also the cache key.
            int n = fileName.IndexOf("?");
            if (n != -1)
                fileName = fileName.Substring(0, n);

            Started();
            chunkSize = 1048576;
            a = e;
            req = e.Request;
            res = e.Response;
            fileName = NodeFile.ResolveFileName(fileName);
            this.fileName = fileName;

            if (!UseCache)
                AllowCache = false;
            if (AllowCache)
                content = Cache.Get(fileName);
            if (content != null)
            {
                Log("Serving from cache");
                RenderHeaders();
            }
            else
            {
                Log("cache miss");
                // The slot taken by Request(1) is given back either when the open fails or in
                // CloseFile.
                BinaryFile.Request(1).ThenOnBackground(readFileOnBackgroundThread);
            }
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
        }

        protected virtual void Started()
        {
        }

        protected virtual void Finished()
        {
        }
        
        /// <summary>
        /// Checking for null lets several finishing paths call this without releasing the slot
        /// twice.
        /// </summary>
        private void CloseFile()
        {
            if (f == null)
                return;
            f.Close();
            f = null;
            BinaryFile.Release(1);
        }

        private void NotifyFinished()
        {
            Assert.AreEqual(false, isFinished);
            isFinished = true;
            Finished();
            // An auto-deleted file is removed after the response ends, and any failure to delete
            // is ignored.
            if (AutoDeleteFile && fileName != null)
            {
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception)
                {
                }
            }
        }

        public virtual void RenderFileNotFound(HttpServerRequestArgs e)
        {
            Log("RenderFileNotFound " + fileName);
            SetStatus(404, "Not Found");
            SetHeader("Content-Type", "text/html; charset=UTF-8");
            SetHeader("Cache-Control", "no-cache,no-store");
            SetHeader("Date", System.DateTime.Now.ToUniversalTime().ToString("r"));
            SetHeader("Access-Control-Allow-Origin", "*");
            // Non-GET requests get the 404 headers with no body.
            if (req.Method == "GET")
            {
                res.Write("<html><body>File not found.</body></html>", SocketEncoding.Utf8);
            }
            res.End();
            NotifyFinished();
        }

        private object readFileOnBackgroundThread(Promise p)
        {
            f = new BinaryFile();
            NodeError err = f.OpenForRead(fileName, FileShare.ReadWrite);
            if (err != NodeError.None)
            {
                BinaryFile.Release(1);
                Node.OnEventThread(delegate ()
                {
                    RenderFileNotFound(a);
                });
                return null;
            }

            size = f.Size;

            string etag;
            DateTime dt = File.GetLastWriteTime(fileName);
            // The ETag hashes the last write time together with the size, so it changes whenever
            // either one changes.
            etag = "\"" + Node.Hash(dt.ToString("r") + "size=" + size.ToString()) + "\"";
            Log("caching " + fileName);
            content = new FileCacheItem();
            content.Name = fileName;
            content.Etag = etag;
            content.Size = size;

            // Small files are read whole, closed and cached. Larger files, or any file when
            // caching is off, stay open in f for streaming, and content.Content stays null.
            if (size < MaximumCacheSize && AllowCache)
            {
                Log("readbytes " + size.ToString());
                content.Content = f.ReadBytes((int)size);
                CloseFile();
                Cache.Add(content);
            }

            Node.OnEventThread(RenderHeaders);
            return null;
        }
        private void RenderHeaders()
        {
            size = content.Size;
            
            SetStatus(200, "OK");
            SetHeader("Date", System.DateTime.Now.ToUniversalTime().ToString("r"));
            SetHeader("Accept-Ranges", "bytes");
            
            if (MimeType == null)
            {
                int n = fileName.LastIndexOf(".");
                string ext;
                if (n == -1)
                    ext = "";
                else
                    ext = fileName.Substring(n);
                MimeInfo mimeInfo = Node.Mime.GetByExtension(ext);
                // Only these three upper-case extensions get "; charset=utf-8" appended, and the
                // comparison is case-sensitive.
                if(mimeInfo.Extension == ".JS"
                    || mimeInfo.Extension == ".HTML"
                    || mimeInfo.Extension == ".CSS")
                {
                    SetHeader("Content-Type", mimeInfo.MimeType + "; charset=utf-8");
                }
                else
                {
                    SetHeader("Content-Type", mimeInfo.MimeType);
                }
            }
            else
            {
                SetHeader("Content-Type", MimeType);
            }
            // Headers added with AddHeader are set after Content-Type and before Cache-Control and
            // ETag.
            if (headers != null)
            {
                foreach (KeyValue h in headers)
                {
                    SetHeader(h.Key, (string)h.Value);
                }
            }
            if(CacheControl == null)
            {
                string s = fileName.ToUpper();
                // Paths with a STATIC directory under either kind of slash get a one-year max-age
                // of 31556926 seconds. All other paths get no-cache.
                if (s.Contains("/STATIC/"))
                    SetHeader("Cache-Control", "max-age=31556926"); // one year
                else if (s.Contains("\\STATIC\\"))
                    SetHeader("Cache-Control", "max-age=31556926");
                else
                    SetHeader("Cache-Control", "no-cache");
            }
            else
            {
                SetHeader("Cache-Control", CacheControl);
            }
            SetHeader("ETag", content.Etag);

            string v = req.Headers.GetStringIgnoreCase("if-none-match");
            // The check is a substring test, so the ETag also matches when the client sends a list
            // of tags.
            if (v != null && v.Contains(content.Etag))
            {
                CloseFile();
                SetStatus(304, "Not Modified");
                SetHeader("Content-Length", "0");
                res.End();
                NotifyFinished();
                return;
            }

            if (req.HasRange)
            {
                // FromByte at MinValue means a suffix range. For example, "bytes=-500" on a
                // 2000-byte file becomes 1500-1999.
                if (req.FromByte == long.MinValue)
                {
                    if (req.ToByte != long.MaxValue)
                    {
                        // its actually a trailer
                        req.FromByte = size - req.ToByte;
                        req.ToByte = size - 1;
                    }
                }
                // An open-ended range such as "bytes=100-" runs to the last byte, size - 1.
                if (req.ToByte == long.MaxValue)
                    req.ToByte = size - 1;

                if (!req.IsRangeValid(size))
                {
                    SetStatus(416, "Requested Range Not Satisfiable");
                    res.End();
                    CloseFile();
                    NotifyFinished();
                    return;
                }
                SetStatus(206, "Partial Content");
                // For example, 0-99 of a 2000-byte file gives Content-Length 100 and "bytes
                // 0-99/2000". Non-GET range requests fall through to the header-only ending below.
                long totalLength = req.ToByte - req.FromByte + 1;
                SetHeader("Content-Length", totalLength.ToString());
                SetHeader("Content-Range", "bytes " + req.FromByte.ToString() + "-" + req.ToByte.ToString() + "/" + size.ToString());
                if (req.Method == "GET")
                {
                    stream(req.FromByte, totalLength);
                    return;
                }
            }
            else
            {
                SetHeader("Content-Length", size.ToString());
                if (req.Method == "GET")
                {
                    if (size > 0)
                    {
                        stream(0, size);
                        return;
                    }
                    // An empty file has nothing to stream. Clearing Method sends the request into
                    // the header-only ending below.
                    req.Method = null;
                }
            }
            // HEAD and other non-GET requests end here with headers only.
            if (req.Method != "GET")
            {
                req.Socket.RemoveListener(this);
                res.End();
                CloseFile();
                NotifyFinished();
            }
        }

        private void stream(long from, long length)
        {
            this.from = from;
            this.length = length;
            // Only an open file needs seeking. Cached content is sliced at from instead.
            if (f != null)
            {
                f.SeekFromStart(from);
            }
            isReading = false;

            // The first call passes null to send the first chunk at once. Later chunks follow each
            // drain of the socket.
            req.Socket.Listen(this, "drain", onDrain);
            onDrain(null);
        }

        private void Log(string t)
        {
            string s = "closed";
            if (req != null)
            {
                if(req.Socket != null)
                    s = req.Socket.Handle.ToString();
            }
            Node.Log("HttpFileServer(" + s + "): " + t);
        }

        private void SetStatus(int code, string text)
        {
            Log("SetStatus(" + code.ToString() + ", '" + text + "')");
            res.SetStatus(code, text);
        }

        private void SetHeader(string key, string value)
        {
            Log("SetHeader(" + key + ", " + value + ")");
            res.SetHeader(key, value);
        }
        
        public void AddHeader(string key, string value)
        {
            if (headers == null)
                headers = new HttpHeaders();
            headers.Add(key, value);
        }
        
        private void onDrain(object a)
        {
            SocketDrainArgs e = (SocketDrainArgs)a;
            // While a background read is pending, further drains are ignored, so only one chunk is
            // in flight at a time.
            if (isReading)
                return;
            isReading = true;
            
            // Even if this is a slow connection, we will crank thru up to chunkSize bytes
            // And them post a message back to the event pump
            // If the event pump couldn't drain those bytes fast enough, we don't want to eat more memory

            if (chunkSize > length)
                chunkSize = (int)length;
            // The clamp is permanent, so the last piece is exactly the bytes left. For example,
            // 2.5 MiB is sent as 1 MiB, 1 MiB and 0.5 MiB, and the next drain finds 0 and
            // finishes.
            if (chunkSize < 0)
                Log("error chunkSize = " + chunkSize.ToString());

            // e is null on the first call from stream, so the open-socket check applies only to
            // real drain events.
            if (chunkSize == 0 || (e != null && !e.Socket.IsOpen))
            {
                CloseFile();
                req.Socket.RemoveListener(this);
                res.End();
                NotifyFinished();
                Log("completed");
                return;
            }
            if (f != null)
            {
                Node.OnBackgroundThread(delegate ()
                {
                    byte[] bb = f.ReadBytes(chunkSize);
                    Node.OnEventThread(delegate ()
                    {
                        // The position and remaining length are updated on the event thread after
                        // the read, and isReading is cleared so that the next drain can start
                        // another read.
                        from += chunkSize;
                        length -= chunkSize;
                        isReading = false;
                        if (!res.Request.Socket.CanWrite)
                        {
                            Log("socket closed by other sideA");
                            CloseFile();
                            req.Socket.RemoveListener(this);
                            res.Close();
                            if (!isFinished)
                            {
                                NotifyFinished();
                            }
                            return;
                        }
                        res.Write(bb, 0, bb.Length);
                    });
                });
                return;
            }
            else
            {
                isReading = false;
                if (!res.Request.Socket.CanWrite)
                {
                    Log("socket closed by other sideB");
                    req.Socket.RemoveListener(this);
                    res.Close();
                    if (!isFinished)
                        NotifyFinished();
                    return;
                }
                // The cached path writes a slice of the in-memory bytes at the current offset, and
                // moves on right away with no background step.
                res.Write(content.Content, (int)from, chunkSize);
                from += chunkSize;
                length -= chunkSize;
            }
        }
    }
}
