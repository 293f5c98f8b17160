using System;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// Serves a /u/USER/DEVICE/... request for a file on another of the user's devices: the
	/// file is fetched from that device with "list" and streamed into the HTTP response. The
	/// query's t (token) and max (picture size) go with the request.
	/// </summary>
	public class ForwardRouteUserFile : RouteHandler
	{
		Url uri;
		string mdPath;
		ApiChannel ch;

		public ForwardRouteUserFile(HttpServerRequestArgs e, Account account, string deviceName, string fileName, Url uri)
		{
			this.e = e;
			this.uri = uri;

			if (account == null || App.UpperUserName == null)
			{
				RespondFileNotFound();
				return;
			}
			mdPath = "/" + account.UserName + "/" + deviceName + fileName;
			Node.Log("ForwardRouteUserFile " + mdPath, "ForwardRouteUserFile");

			e.Request.Socket.Listen(this, "close", onSocketClosed);
			// The request is the browser's, not this device's: it goes as the front end, which
			// gets a file only by its token, a public link or a public folder.
			ConnectionManager.GetChannelFromTo(new Destination("FRONTEND@SERVICES.EXAMPLE", "FRONTEND"),
				new Destination(account.UserName, deviceName), onGotChannel);
		}

		void onGotChannel(ConnectionNewChannelArgs a)
		{
			if (a.Channel == null)
			{
				Node.Log("ForwardRouteUserFile - " + mdPath + " is offline", "onGotChannel");
				RespondFileNotFound();
				return;
			}
			ch = a.Channel;

			CmdListRequest req = new CmdListRequest();
			req.name = mdPath;
			req.token = uri.GetQueryValue("t");
			string max = uri.GetQueryValue("max");
			if (max != null)
				req.AddOption("max", max);

			ch.SetLineMode();
			ch.OnInput(onHeader, 0);
			ch.Execute("list", req);
		}

		void onHeader(ConnectionInputArgs ia)
		{
			string text = ia.IsText ? ia.Text : null;
			if (text == null || !text.StartsWith("OK file"))
			{
				Node.Log("ForwardRouteUserFile - " + mdPath + ": " + App.V(text), "onHeader");
				if (ia.Buffer != null)
					ia.ConsumeAll();
				RespondFileNotFound();
				return;
			}
			CmdListFileResponse r = Json.TryParse<CmdListFileResponse>(text.Substring(7));
			ia.ConsumeAll();
			if (r == null || r.Size < 0 || r.Size > int.MaxValue)
			{
				RespondFileNotFound();
				return;
			}

			SetStatus(200, "OK");
			SetHeader("Date", DateTime.Now.ToUniversalTime().ToString("r"));
			SetContentType(r.MimeType ?? "application/octet-stream");
			SetHeader("Cache-Control", "private");
			SetHeader("Access-Control-Allow-Origin", "*");
			string name = uri.GetQueryValue("name");
			if (name != null)
				SetHeader("Content-Disposition", "attachment; filename=\"" + name + "\"");
			else if (uri.GetQueryValue("DOWNLOAD") != null)
				SetHeader("Content-Disposition", "attachment");
			SetContentLength((int)r.Size);

			ch.SetPacketMode();
			ch.OnInput(onData, 0);
		}

		void onData(ConnectionInputArgs ia)
		{
			if (ia.IsEOF)
			{
				release();
				End();
				return;
			}
			if (ia.IsClosed)
			{
				ch = null;
				e.Disconnect();
				return;
			}
			if (ia.Buffer != null)
			{
				byte[] b = ia.Buffer.GetBytes();
				Write(b, 0, b.Length);
				ia.ConsumeAll();
			}
		}

		void RespondFileNotFound()
		{
			release();
			SetStatus(404, "Not Found");
			SetHeader("Date", DateTime.Now.ToUniversalTime().ToString("r"));
			SetContentType_Json();
			SetHeader("Cache-Control", "no-store");
			SetHeader("Access-Control-Allow-Origin", "*");
			End();
		}

		void onSocketClosed(object a)
		{
			e.Request.Socket.RemoveListener(this);
			if (ch != null)
			{
				ch.OnInput(null);
				ch.Close();
				ch = null;
			}
		}

		void release()
		{
			if (ch != null)
			{
				ch.OnInput(null);
				ch.Release();
				ch = null;
			}
		}
	}
}
