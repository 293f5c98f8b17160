/*
 * Parses an HTTP request arriving on a socket, then passes its body on as "data" events. The
 * constructor subscribes to the socket's "data" and "idle" events. onData reads CRLF-terminated
 * lines (the request line, then headers) until it sees the blank line. It then calls a matching
 * route's callback, or emits "request" on the server, handing over a request/response pair. Later
 * body bytes are either forwarded as they arrive, capped at Content-Length, or collected and
 * emitted once. Clear resets the per-request state so the same object can parse the next request
 * on the connection, and Pause/Resume keep a count so Clear can undo pauses still outstanding.
 */
using System;

namespace NodeNet
{
	public class HttpServerRequest : ReadableStream
	{
		public string Method;
		public string EncodedUrl;
		Url url;

		/// <summary>
		/// Idle timeout handed to the socket. onIdle closes the socket only while the socket's
		/// timeout still equals this value, so code that changes the timeout keeps the connection
		/// open.
		/// </summary>
		static int idleTimeAllowed = 30001;
		/// <summary>
		/// Shared across all requests: counts request lines that had a method but no second space.
		/// </summary>
		static int nHacks = 0;
		public int StatusCode;
		public string StatusMessage;
		public string HttpVersion;
		public int HttpVersionMajor;
		public int HttpVersionMinor;
		public HttpHeaders Headers;
		bool hasHeaders;
		public Socket Socket;
		/// <summary>
		/// Bounds from a "bytes=from-to" Range header; Int64.MinValue and Int64.MaxValue mean the
		/// bound was not given.
		/// </summary>
		public long FromByte;
		public long ToByte;
		HttpServer httpServer;

		/// <summary>
		/// Set from the Content-Length header. When it is 0, onData forwards unbuffered body data
		/// with no cap and never emits the end-of-body null.
		/// </summary>
		public int ContentLength;
		public int ContentReceived;
		/// <summary>
		/// When a handler sets this, the whole body is collected and delivered as a single "data"
		/// event.
		/// </summary>
		public bool BufferContent;
		NodeMemoryStream bufferedContent;
		/// <summary>
		/// Number of Pause calls not yet matched by Resume.
		/// </summary>
		int nPause;

		public HttpServerRequest (HttpServer server, SocketConnectArgs e)
		{
			httpServer = server;
			// Clear runs before Socket is assigned, so its logging and its resume loop see no
			// socket here.
			Clear ();
			Socket = e.Socket;
			Log ("ctor");
			Socket.IdleTimeAllowed = idleTimeAllowed;
			// Writes also restart the idle timer, so a long response is not cut off while it is
			// still being sent.
			Socket.ResetIdleOnWrite = true;
			Socket.Listen(this, "data", onData);
			Socket.Listen(this, "idle", onIdle);
		}
		public Url Url
		{
			get
			{
				// Parsed lazily on first access and cached until Clear resets it.
				if (url == null)
					url = new Url(EncodedUrl);
				return url;
			}
		}
		public bool IsClosed
		{
			get
			{
				// A null socket means the response's Close already ran.
				if (Socket == null)
					return true;
				if (!Socket.CanWrite)
					return true;
				return false;
			}
		}
		public void Pause()
		{
			// Counted so that Clear can undo every outstanding pause.
			nPause++;
			Socket.Pause();
		}
		public void Resume()
		{
			nPause--;
			Socket.Resume();
		}
		/// <summary>
		/// Resets per-request state so the next request on the same socket starts parsing from its
		/// request line.
		/// </summary>
		public void Clear ()
		{
			Log ("Clear");
			Method = null;
			EncodedUrl = null;
			url = null;
			StatusCode = 0;
			HttpVersion = null;
			HttpVersionMajor = 0;
			HttpVersionMinor = 0;
			// A fresh collection rather than a cleared one, so a finished request's handler keeps
			// its own headers.
			Headers = new HttpHeaders();
			hasHeaders = false;
			FromByte = Int64.MinValue;
			ToByte = Int64.MaxValue;
			BufferContent = false;
			bufferedContent = null;
			// Drops the previous request's body listeners so they don't receive the next request's
			// bytes.
			RemoveAllListeners ("data");
			if (Socket != null)
			{
				// Undoes each pause still outstanding so the socket reads again.
				while (nPause > 0)
					Resume();
			}
		}
		void Log(string t)
		{
			if (Socket != null)
				Node.Log ("HttpServerRequest(socket=" + Socket.Handle + "): " + t);
			else
				Node.Log ("HttpServerRequest: " + t);
		}

		void onIdle(object _e)
		{
			SocketIdleArgs e = (SocketIdleArgs)_e;
			Log ("Socket is idle. Socket.IdleTimeAllowed=" + e.Socket.IdleTimeAllowed + ", idleTimeAllowed=" + idleTimeAllowed);
			// The listener is removed before the check, so this handler runs at most once per
			// request object.
			e.Socket.RemoveListener(this, "idle");
			if (e.Socket.IdleTimeAllowed == idleTimeAllowed)
			{
				Log("  Closing idle socket");
				e.Socket.Close();
			}
		}

		void onData(object e)
		{
			StreamDataArgs sda = (StreamDataArgs)e;
			// Once the socket can't be written, incoming bytes are consumed and discarded.
			if (!Socket.CanWrite)
			{
				sda.ConsumeAll();
				return;
			}

			if (hasHeaders)
			{
				Node.AddCrumb ("hasHeaders=true, BufferContent=" + BufferContent);
				Node.AddCrumb ("ContentReceived=" + ContentReceived + ", ContentLength=" + ContentLength + ", sda.Length=" + sda.Length);

				if (BufferContent)
				{
					if (bufferedContent == null)
					{
						bufferedContent = new NodeMemoryStream (ContentLength);
					}
					// Copies at most the bytes still expected. Example: ContentLength 10,
					// ContentReceived 6, 8 bytes arriving gives n = 4; ContentReceived becomes 10
					// and one event carries all 10 bytes. The other 4 bytes stay unconsumed in
					// sda.
					int n = sda.Length;
					if (ContentReceived + sda.Length > ContentLength)
						n = ContentLength - ContentReceived;
					bufferedContent.Write (sda.Data, sda.Offset, n);
					sda.Consume (n);
					ContentReceived += n;
					if (ContentReceived >= ContentLength)
					{
						StreamDataArgs a = new StreamDataArgs();
						a.Buffer = new ByteBuffer (bufferedContent.ReadBytes(bufferedContent.Length), 0, -1);
						Emit ("data", a);
						return;
					}
				}
				else
				{
					StreamDataArgs pastContentLength = null;
					if (ContentLength != 0)
					{
						// Example: ContentLength 100, ContentReceived 90, 30 bytes arriving.
						// Listeners get a 10-byte view instead, and whatever they consume from it
						// is then consumed from the original args.
						if (ContentReceived + sda.Length > ContentLength)
						{
							pastContentLength = sda;
							sda = new StreamDataArgs ();
							sda.Buffer = new ByteBuffer (pastContentLength.Buffer, 0, ContentLength - ContentReceived);
						}
					}

					Emit ("data", sda);
					// Advances by what the listeners consumed, not by what arrived.
					ContentReceived += sda.Consumed;
					if (pastContentLength != null)
						pastContentLength.Consume (sda.Consumed);

					if (ContentLength != 0)
					{
						if (ContentReceived > ContentLength)
							Assert.Fail ("Too much data consumed");
						if (ContentReceived >= ContentLength)
						{
							// A null "data" event marks the end of the body.
							Emit ("data", null);
						}
					}
				}
				return;
			}

			Node.AddCrumb ("hasHeaders=false");
			while (true)
			{
				// Each pass handles one complete line. Without a full CRLF-terminated line it
				// returns and waits for more data.
				int nEOL = sda.Buffer.FindEOL(0);
				if (nEOL == -1)
				{
					return;
				}
				string str;
				// An empty line ends the headers; the CRLF is consumed before dispatch.
				if (nEOL == 0)
				{
					sda.Consume (2);
					string url = EncodedUrl;
					// No request line was parsed, so there is nothing to dispatch.
					if (url == null)
					{
						if (Socket != null)
							Socket.Close();
						return;
					}
					hasHeaders = true;

					HttpServerRequestArgs a = new HttpServerRequestArgs ();
					a.Request = this;
					a.Response = new HttpServerResponse ();
					a.Response.Request = this;
					// The query string is cut before route lookup, e.g. "/a?b=1" is matched as
					// "/a".
					int i = url.IndexOf ("?");
					if (i != -1)
						url = url.Substring (0, i);

					// A matching route takes precedence; the server's "request" event fires only
					// when no route matches.
					HttpServerRoute route = httpServer.FindRoute(Method, url);
					if (route != null)
					{
						try
						{
							route.Callback (a);
						}
						catch (Exception e2)
						{
							// A throwing callback still ends the response before the error is
							// logged.
							a.End();
							Node.Error(e2.ToString()); 
						}
						return;
					}

					httpServer.Emit ("request", a);
					return;
				}
				str = sda.Buffer.GetAscii (nEOL);
				// Consumes the line plus its CRLF.
				sda.Consume (nEOL + 2);

				// First line of 'get /asf sdf/1.0'
				if (Method == null)
				{
					Log("first line: [" + str.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n") + "]");
					// Splits at the first two spaces: "GET /x HTTP/1.1" gives Method "GET",
					// EncodedUrl "/x" and version "HTTP/1.1". A line with no space leaves Method
					// null, so the next line is again read as a request line.
					int nStart = 0;
					int nFound = str.IndexOf (" ", nStart);
					if (nFound != -1)
					{
						Method = str.Substring (nStart, nFound - nStart).ToUpper ();
						nStart = nFound + 1;
						nFound = str.IndexOf (" ", nStart);
						// A method with nothing after it closes the connection and ends parsing.
						if (nFound == -1)
						{
							nHacks++;
							Node.Log ("HttpServerRequest: hack attack " + nHacks);
							Socket.Close ();
							Node.LogMemoryStats ();
							return;
						}
						EncodedUrl = str.Substring (nStart, nFound - nStart);
						nStart = nFound + 1;
						if (!SetHttpVersion (str.Substring (nStart)))
						{
							return;
						}
					}
				}
				else // Subsequent lines of 'abc:def'
				{
					// Name and value are split at the first colon and both trimmed; a line without
					// a colon is stored as a name with a null value.
					int i = str.IndexOf (":");
					if (i == -1 || i > nEOL)
					{
						Headers.Add(str.Trim(), null);
					}
					else
					{
						string key = str.Substring (0, i).Trim ();
						string val = str.Substring (i + 1).Trim ();
						Headers.Add (key, val);
						key = key.ToLower ();
						// The name matches case-insensitively and the value is lowercased.
						// "bytes=100-199" gives 100 and 199. "bytes=500-" leaves ToByte at
						// Int64.MaxValue because the empty part fails to parse.
						if (key == "range")
						{
							string v = val.ToLower ();
							if (v.StartsWith ("bytes=") && v.IndexOf ("-") != -1)
							{
								int nDash = v.IndexOf ("-");
								if (!Int64.TryParse (v.Substring (6, nDash - 6), out FromByte))
									FromByte = Int64.MinValue;
								if (!Int64.TryParse (v.Substring (nDash + 1, v.Length - nDash - 1), out ToByte))
									ToByte = Int64.MaxValue;
							}
						}
						else if (key == "content-length")
						{
							// A value that is not a number parses to -1, which is treated like a
							// negative length: the socket is closed.
							ContentLength = Node.StringToInt32(val, -1);
							ContentReceived = 0;
							if (ContentLength < 0)
							{
								Log("invalid content-length: [" + val.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n") + "]");
								ContentLength = 0;
								Socket.Close ();
								return;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The three encoding setters pass straight through to the socket.
		/// </summary>
		public void SetUtf8()
		{
			Socket.SetUtf8();
		}
		public void SetAscii()
		{
			Socket.SetAscii();
		}
		public void SetBinary()
		{
			Socket.SetBinary();
		}

		/// <summary>
		/// "HTTP/1.1" gives major 1 and minor 1. Without a slash or dot both stay 0. A non-numeric
		/// part throws, which closes the socket and returns false so onData stops parsing.
		/// </summary>
		bool SetHttpVersion(string v)
		{
			try
			{
				HttpVersion = v.ToUpper ();
				int i = HttpVersion.IndexOf ("/");
				if (i != -1)
				{
					i++;
					int i2 = HttpVersion.IndexOf (".", i);
					if (i2 != -1)
					{
						HttpVersionMajor = Int32.Parse (HttpVersion.Substring (i, i2 - i));
						HttpVersionMinor = Int32.Parse (HttpVersion.Substring (i2 + 1));
					}
				}
				return true;
			}
			catch (Exception e)
			{
				Node.Log ("Error in SetHttpVersion('" + v + "')");
				Node.Log (e.ToString ());
				Socket.Close ();
				return false;
			}
		}

		public bool HasRange
		{
			get
			{
				// True when either bound came from a Range header.
				if (FromByte != Int64.MinValue)
					return true;
				if (ToByte != Int64.MaxValue)
					return true;
				return false;
			}
		}

		/// <summary>
		/// With size 1000, "bytes=0-999" is valid. "bytes=500-" is not (ToByte stays
		/// Int64.MaxValue), and neither is "bytes=-500" (FromByte stays Int64.MinValue).
		/// </summary>
		public bool IsRangeValid(long size)
		{
			if (FromByte < 0)
				return false;
			if (ToByte >= size)
				return false;
			if (FromByte > ToByte)
				return false;
			return true;
		}
	}
}
