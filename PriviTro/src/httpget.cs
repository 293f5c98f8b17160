/*
 * Fetches a URL with a buffered GET and reports through a single HttpDownloadEventArg that is
 * reused for every callback: progress events carry a null Status, the final response carries "ok"
 * or an error status. Download builds on Get, creating the target folder first and writing the
 * whole buffered body to the file only when the status is "ok".
 */
using System;
using NodeNet;
using System.IO;




namespace PriviTro
{
	public class HttpDownloadEventArg
	{
		public string Status;
		public int ExpectedLength;
		public int Received;
		public HttpClientRequest_ResponseArgs req;
	}

	public class HttpGet
	{
		public static void Download(string url, string toFile, HttpGetDownloadCallback cb = null, bool wantProgress = false)
		{
			Node.Log("HttpGet.Download " + url);

			string dirName = Path.GetDirectoryName(toFile);
			App.CreateFolder(dirName);

			Get(url, (HttpDownloadEventArg e) =>
			{
				if (e.Status == null)
				{
					cb(e);
					return;
				}

				if (e.Status == "ok")
				{
					try
					{
						var fs = new FileStream(toFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
						var bw = new BinaryWriter(fs);
						bw.Write(e.req.Data.Data, e.req.Data.Offset, e.req.Data.Length);
						bw.Close();
						fs.Close();
					}
					catch (Exception ex)
					{
						Node.Log("HttpGet.Download exception: " + ex.ToString());
						// A failed write turns an "ok" result into errException before the
						// callback sees it.
						e.Status = "errException";
					}
				}

				if (cb != null)
					cb(e);
			},
			wantProgress);
		}

		public static void Get(string url, HttpGetDownloadCallback cb, bool wantProgress = false)
		{
			Node.Log("HttpGet.Get " + url);
			var req = new HttpClientRequest();
			
			// to keep it simple, don't stream the data we get back
			req.BufferContent = true;

			var u = new Url(url);
			if (url.ToLower().StartsWith("https:"))
				req.UseHttps = true;
			req.HostName = u.HostName;
			// Port -1 from Url means none was given, so req.Port is left untouched.
			if (u.Port != -1)
				req.Port = u.Port;
			req.Path = u.PathQueryHash(true);
			req.Method = "GET";

			var ee = new HttpDownloadEventArg();

			if (wantProgress)
			{
				req.EmitProgress = true;
				req.Listen(req, "progress", delegate(object _e)
				{
					var e = (HttpClientRequest_ResponseArgs)_e;
					ee.req = e;
					// Status is cleared so a callback can tell progress from the final response.
					ee.Status = null;
					ee.ExpectedLength = e.ExpectedLength;
					ee.Received = e.ActualLength;
					cb(ee);
				});
			}

			req.Listen(req, "response", delegate (object _e)
			{
				var e = (HttpClientRequest_ResponseArgs)_e;
				ee.req = e;
				Node.Log("HttpGet.Get(response) " + url);
				ee.ExpectedLength = e.ExpectedLength;
				ee.Received = e.ActualLength;
				ee.Status = "ok";

				// Status precedence: no response gives errCantConnect, then a body length
				// differing from the announced length gives errFailed, then any code other than
				// "200" gives the code and message, such as "404 Not Found".
				if (e.Response == null)
					ee.Status = "errCantConnect";
				else if (e.ExpectedLength != e.Data.Length)
					ee.Status = "errFailed";
				else if (e.Response.StatusCode != "200")
					ee.Status = e.Response.StatusCode + " " + e.Response.StatusMessage;

				// print out the details
				if (e.Response == null)
				{
					Node.Log("HttpGet.Get couldn't connect to " + url);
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

				if (cb != null)
					cb(ee);
			});
			req.End();
		}
	}
}
