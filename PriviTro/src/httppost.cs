/*
 * Sends a POST with optional headers and a string payload; Post builds the request from Url, logs
 * the response details and hands the raw response args to OnComplete, which is also called when no
 * connection was made. The static Post fills the fields from its arguments and sends.
 */
using System;
using NodeNet;
using System.IO;

namespace PriviTro
{
	public class HttpPost
	{
		public bool BufferResponse;
		public string Url;
		HttpHeaders Headers;
		public string Payload;
		public HttpPostCallback OnComplete;

		public HttpPost()
		{
			// Responses are buffered unless a caller turns this off before Post.
			BufferResponse = true;
		}

		public void AddHeader(string name, string value)
		{
			if (Headers == null)
				Headers = new HttpHeaders();
			Headers.Add(name, value);
		}

		public void Post()
		{
			var req = new HttpClientRequest();

			// to keep it simple, don't stream the data we get back
			req.BufferContent = BufferResponse;

			var u = new Url(Url);
			if (Url.ToLower().StartsWith("https:"))
				req.UseHttps = true;
			req.HostName = u.HostName;
			if (u.Port != -1)
				req.Port = u.Port;
			req.Path = u.PathQueryHash(true);
			req.Method = "POST";
			if (Headers != null)
				req.Headers = Headers;
			// The payload is written as ASCII, one byte per character, so the character count is
			// the body length.
			req.Headers.Add("Content-Length", Payload.Length);

			req.Listen(req, "response", delegate (object _e)
			{
				var e = (HttpClientRequest_ResponseArgs)_e;
				Node.Log("HttpPost.Post(response) " + Url);
				
				// print out the details
				if (e.Response == null)
				{
					Node.Log("HttpGet.Post couldn't connect to " + Url);
				}
				else
				{
					Node.Log("STATUS: " + e.Response.StatusCode);
					Node.Log("MESSAGE: " + e.Response.StatusMessage);
					Node.Log("HttpVersion: " + e.Response.HttpVersion);
					Node.Log("HttpVersionMajor: " + e.Response.HttpVersionMajor.ToString());
					Node.Log("HttpVersionMinor: " + e.Response.HttpVersionMinor.ToString());
					foreach (var h in e.Response.Headers)
					{
						Node.Log("  " + h.Key + ": " + h.Value);
					}
				}

				if (OnComplete != null)
					OnComplete(e);
			});
			req.Write(Payload, SocketEncoding.Ascii);
			req.End();
		}

		public static void Post(string url, string payload, HttpPostCallback cb)
		{
			var post = new HttpPost();

			post.Url = url;
			post.Payload = payload;
			post.OnComplete = cb;
			post.Post();
		}

	}
}
