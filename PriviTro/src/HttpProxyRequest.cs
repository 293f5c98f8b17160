using System.Collections.Generic;
using System.Text;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// The first line of a proxy reply: "OK {...}" and a line feed (as list's "OK file{...}" line
	/// before file data), followed by the body as binary data and EOF.
	/// </summary>
	public class HttpProxyResponse
	{
		public string StatusCode;
		public string StatusMessage;
		public Dictionary<string, string> Headers;
	}

	/// <summary>
	/// Runs the HTTP request of a proxy command from this device (Method and Url; Request, if
	/// given, is sent as the body) and writes the answer back on the command's channel.
	/// </summary>
	public class HttpProxyRequest
	{
		CmdProxy cmd;

		public HttpProxyRequest(CmdProxy cmd)
		{
			this.cmd = cmd;

			Url u = new Url(cmd.arg.Url ?? "");
			if (string.IsNullOrEmpty(u.HostName))
			{
				cmd.DenyInvalid();
				return;
			}

			HttpClientRequest req = new HttpClientRequest();
			req.BufferContent = true;
			if (u.Protocol != null && u.Protocol.ToLower() == "https")
				req.UseHttps = true;
			req.HostName = u.HostName;
			if (u.Port != -1)
				req.Port = u.Port;
			req.Path = u.PathQueryHash(true);
			if (!string.IsNullOrEmpty(cmd.arg.Method))
				req.Method = cmd.arg.Method.ToUpper();

			req.Listen(this, "response", onResponse);
			if (!string.IsNullOrEmpty(cmd.arg.Request))
			{
				byte[] body = Encoding.UTF8.GetBytes(cmd.arg.Request);
				req.Headers.Add("Content-Length", body.Length);
				req.Write(body);
			}
			req.End();
		}

		void onResponse(object _e)
		{
			HttpClientRequest_ResponseArgs e = (HttpClientRequest_ResponseArgs)_e;
			e.Request.RemoveListener(this);
			if (e.Response == null)
			{
				cmd.Error("errCantConnect", "Could not connect to " + cmd.arg.Url);
				return;
			}

			HttpProxyResponse res = new HttpProxyResponse();
			res.StatusCode = e.Response.StatusCode;
			res.StatusMessage = e.Response.StatusMessage;
			res.Headers = new Dictionary<string, string>();
			foreach (KeyValue h in e.Response.Headers)
				res.Headers[h.Key] = h.Value == null ? null : h.Value.ToString();

			cmd.Write("OK " + Json.Stringify(res) + "\n");
			cmd.Flush();
			if (e.Data != null && e.Data.Length > 0)
			{
				byte[] b = e.Data.GetBytes();
				cmd.Write(b, 0, b.Length);
				cmd.Flush();
			}
			cmd.CommandFinished();
		}
	}
}
