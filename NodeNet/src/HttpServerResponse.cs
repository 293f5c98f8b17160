/*
 * Writes an HTTP/1.1 response to the request's socket. Headers are collected until the first write
 * or End. Then WriteHeaders sends the status line and headers and moves stage from 0 to 1, after
 * which header changes fail an assertion. The body uses chunked framing unless a Content-Length
 * header was set. After Buffer, string writes collect in memory and End sends them in one piece
 * with a computed Content-Length. End finishes the body and clears the request so the connection
 * can read the next one; Close closes the socket instead.
 */
using System;
using System.Text;

namespace NodeNet
{
	public class HttpServerResponse : EventEmitter
	{
		public HttpServerRequest Request;

		HttpHeaders Headers;
		public int StatusCode;
		public string Phrase;
		/// <summary>
		/// 0 while headers are unsent, 1 after WriteHeaders.
		/// </summary>
		int stage;
		/// <summary>
		/// Starts true and is cleared by WriteHeaders when a content-length header is present, or
		/// by End before the final chunk.
		/// </summary>
		bool isChunked;
		/// <summary>
		/// Non-null only between Buffer and End; only string writes go into it.
		/// </summary>
		StringBuilder buffer;

		public HttpServerResponse()
		{
			StatusCode = 200;
			stage = 0;
			isChunked = true;
		}
		public void Buffer()
		{
			Assert.AreEqual (0, stage, "Can't call Buffer once headers are written");
			buffer = new StringBuilder();
		}
		public void SetStatus(int statusCode, string phrase)
		{
			StatusCode = statusCode;
			Phrase = phrase;
		}
		public void SetHeader(string key, string value)
		{
			Assert.AreEqual (0, stage, "Can't SetHeader after calling Write");
			// The first header is added; later ones go through Set, which replaces an entry only
			// when the key matches with exact case.
			if (Headers == null)
			{
				Headers = new HttpHeaders();
				Headers.Add (key, value);
			}
			else
				Headers.Set (key, value);
		}
		public string GetHeader(string key, string defaultValue = null)
		{
			if (Headers == null)
				return defaultValue;
			return Headers.GetStringIgnoreCase (key, defaultValue);
		}
		public void RemoveHeader(string key)
		{
			Assert.AreEqual (0, stage, "Can't RemoveHeader after calling Write");
			if (Headers == null)
				return;
			Headers.Remove (key);
		}
		public void Write(string chunk, SocketEncoding encoding = SocketEncoding.Utf8)
		{
			if (Request.IsClosed)
				return;
			if (buffer != null)
				buffer.Append (chunk);
			else
			{
				WriteHeaders();
				Socket s = Request.Socket;
				if (isChunked)
				{
					// The chunk size is the encoded byte count in hex, not the string length:
					// "héllo" in UTF-8 is 6 bytes, giving "6\r\n" before the data.
					byte[] buf = s.Encode(chunk, encoding);
					s.Write(buf.Length.ToString("x"), SocketEncoding.Default);
					s.Write("\r\n", SocketEncoding.Default);
					s.Write(chunk, encoding);
					s.Write("\r\n", SocketEncoding.Default);
				}
				else
				{
					s.Write(chunk, encoding);
				}
			}
		}
		public void Write(byte[] chunk)
		{
			Write (chunk, 0, chunk.Length);
		}
		public void Write(byte[] chunk, int offset, int length)
		{
			if (Request.IsClosed)
				return;
			WriteHeaders();
			Socket s = Request.Socket;
			if (isChunked)
			{
				// The same framing for bytes: a length of 255 is sent as "ff".
				s.Write(length.ToString("x"), SocketEncoding.Default);
				s.Write("\r\n", SocketEncoding.Default);
				s.Write(chunk, offset, length);
				s.Write("\r\n", SocketEncoding.Default);
			}
			else
			{
				s.Write (chunk, offset, length);
			}
		}

		public void WriteHeaders()
		{
			if (Request.IsClosed)
				return;
			// Headers go out only once, however many writes follow.
			if (stage != 0)
				return;
			StringBuilder s = new StringBuilder();
			s.Append ("HTTP/1.1 ");
			s.Append (StatusCode);
			s.Append (" "); // the status line keeps this space even when the phrase is empty
			if (Phrase != null)
			{
				s.Append (Phrase);
			}
			s.Append ("\r\n");
			if (Headers != null)
			{
				foreach (KeyValue kv in Headers)
				{
					s.Append (kv.Key);
					s.Append (": ");
					s.Append (kv.Value);
					s.Append ("\r\n");
					// A content-length header in any case turns off chunked framing for the rest
					// of the body.
					if (kv.Key.ToLower () == "content-length")
						isChunked = false;
				}
			}
			if (isChunked)
			{
				s.Append ("Transfer-Encoding: chunked\r\n");
			}
			s.Append ("\r\n");
			Request.Socket.Write (s.ToString(), SocketEncoding.Utf8);
			stage = 1;
		}

		public void SetContentLength(int length)
		{
			SetHeader ("content-length", "" + length);
		}

		public void End()
		{
			if (Request == null)
				return;

			if (!Request.IsClosed)
			{
				if (buffer != null)
				{
					// The Content-Length counts encoded bytes. The buffer is cleared before Write,
					// so the encoded bytes go to the socket.
					byte[] buf = Request.Socket.Encode(buffer.ToString(), SocketEncoding.Utf8); // as Write's default
					SetHeader ("Content-Length", "" + buf.Length);
					buffer = null;
					Write (buf);
				}
				else
				{
					WriteHeaders();
					if (isChunked)
					{
						// Chunking is switched off first so the terminator "0\r\n\r\n" is sent raw
						// instead of being wrapped in another chunk.
						isChunked = false;
						Write ("0\r\n\r\n", SocketEncoding.Utf8);
					}
				}
			}
			// Resets the request for the next one on this socket; nulling Request makes later End
			// or Close calls do nothing.
			Request.Clear ();
			Request = null;
		}
		public void Close()
		{
			if (Request == null)
				return;
			if (Request.Socket != null)
			{
				Request.Socket.Close();
				// Leaving Socket null makes the request report IsClosed from now on.
				Request.Socket = null;
			}
			Request.Clear ();
			Request = null;
		}
	}
}
