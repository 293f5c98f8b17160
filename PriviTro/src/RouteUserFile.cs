/*
 * Answers HTTP GET requests under /u/ by mapping the path to a local file and streaming it.
 * process resolves the file first through a public link, then through MyDrivePath, forwarding to
 * ForwardRouteUserFile when no local name exists and the destination is not local. Links and
 * public folders are read-only without further checks; other files need a session token whose user
 * ShareModule checks on a background continuation. onCheckPermission then answers 404, resizes an
 * image when a max value is given, or serves the file, using the uri and fileName fields that
 * process set.
 */
using System;
using System.IO;
using NodeNet;

namespace PriviTro
{
	public class RouteUserFile : RouteHandler
	{
		string fileName;
		protected override void Process()
		{
			Node.Log(">> RouteUserFile", "Process");
			// process returns true once a response is sent or scheduled, including the
			// asynchronous permission check, and false when the request is left unanswered.
			Handled = process();
			Node.Log("<< RouteUserFile returned " + Handled.ToString(), "Process");
		}

		Url uri;
		MyDrivePath p;
		Account acc;

		bool process()
		{
			uri = e.Request.Url;

			string path = uri.Path;
			string userName = null;
			string deviceName = null;
			string file = null;

			Node.Log("OnRequest " + e.Request.Method + " [" + e.Request.EncodedUrl + "] range=" + e.Request.FromByte + "-" + e.Request.ToByte, "process");
			Node.Log("Headers:", "process");
			foreach (KeyValue header in e.Request.Headers)
			{
				Node.Log("  " + header.Key + "='" + header.Value + "'", "process");
			}

			if (path.Length == 0)
				return false;

			if (path.EndsWith("/"))
				path = path.Substring(0, path.Length - 1);

			if (!path.ToLower().StartsWith("/u/"))
				return false;

			Node.Log("splitting page: " + path, "process");
			// At most five parts keep the rest of the path in the last element, e.g.
			// "/u/usr/dev/docs/a.txt" gives "", "u", "usr", "dev", "docs/a.txt".
			string[] page = path.Split(new char[] { '/' }, 5);
			for (int i = 0; i <= page.GetUpperBound(0); i++)
				Node.Log("  " + i + "=" + page[i], "process");

			// A path without a file segment after user and device is declined.
			if (page.GetUpperBound(0) <= 1)
			{
				return false;
			}
			else if (page.GetUpperBound(0) == 2)
			{
				return false;
			}
			else if (page.GetUpperBound(0) == 3)
			{
				return false;
			}
			else
			{
				Assert.AreEqual(4, page.GetUpperBound(0));
				userName = page[2];
				deviceName = page[3];
				file = "/" + page[4];

				acc = App.LocalAccount;

				if (e.Request.Method != "GET")
					return false;

				Node.Log("userName=" + userName, "process");
				Node.Log("device=" + deviceName, "process");
				Node.Log("file=" + file, "process");
				Node.Log("page=" + path, "process");

				// Substring(2) drops the leading "/u", so the lookup key is "/usr/dev/docs/a.txt"
				// for the example above.
				PublicLink link = App.Links.FindByFileName(path.Substring(2));

				if (link != null)
				{
					fileName = link.LocalFileName;
					Node.Log("fileName=" + fileName, "process");
					onCheckPermission(null, FilePermission.ReadOnly);
					return true;
				}

				p = new MyDrivePath(path.Substring(2));
				Node.Log("p.User=" + p.User, "process");
				Node.Log("p.Device=" + p.Device, "process");
				Node.Log("p.Share=" + p.Share, "process");
				Node.Log("p.Path=" + p.Path, "process");
				Node.Log("p.File=" + p.File, "process");

				fileName = p.GetLocalName(acc);
				// With no local name, a remote destination is forwarded and a local one gets 404;
				// both count as handled.
				if (fileName == null)
				{
					if (!App.IsLocal(p.GetDestination()))
						RenderUserFile(e, acc, deviceName, file, uri);
					else
						RespondFileNotFound();

					return true;
				}
				Node.Log("fileName=" + fileName, "process");

				if (p.IsPublicFolder)
				{
					onCheckPermission(null, FilePermission.ReadOnly);
					return true;
				}


				string token = uri.GetQueryValue("t");
				// In testing mode a fixed token grants read-write access without a session lookup.
				if (App.Server.IsTesting)
				{
					if (token == "ValidToken")
					{
						onCheckPermission(null, FilePermission.ReadWrite);
						return true;
					}
				}

				HttpUserToken t = HttpSessionTokens.Find(token) as HttpUserToken;

				if (t == null)
				{
					Node.Log("  There is no valid 't' token parameter. Returning false", "process");
					// Without a matching session token the request is declined, not answered with
					// 404.
					return false;
				}
				// The response is completed later, on a background thread, by the Promise overload
				// of onCheckPermission.
				ShareModule.CheckPermission(null, acc, t.UserName, p).ThenOnBackground(onCheckPermission);
				return true;
			}
		}

		void RespondFileNotFound()
		{
			Node.Log("RouteUserFile - 404", "RespondFileNotFound");
			SetStatus(404, "Not Found");
			// The "r" format yields an RFC 1123 date; the 404 has no body.
			SetHeader("Date", DateTime.Now.ToUniversalTime().ToString("r"));
			SetHeader("Content-Type", "application/json; charset=utf-8");
			SetHeader("Cache-Control", "no-store");
			SetHeader("Access-Control-Allow-Origin", "*");

			End();
		}

		object onCheckPermission(Promise p)
		{
			// Unpacks the SharePermission result and applies the same checks as the direct calls.
			SharePermission sp = (SharePermission)p.Result;
			onCheckPermission(sp.Share, sp.Access);
			return null;
		}

		void onCheckPermission(Share share, FilePermission access)
		{
			// Denied access is reported as not found.
			if (access.IsNone)
			{
				RespondFileNotFound();
				return;
			}
			Node.Log("  RouteUserFile serving " + fileName, "onCheckPermission");

			string name = uri.GetQueryValue("name");
			if (name != null)
			{
				SetHeader("Content-Disposition", "attachment; filename=\"" + name + "\"");
			}

			string max = uri.GetQueryValue("max");

			if (max != null)
			{
				// A non-numeric max becomes -1, so it and any value below 1 skip resizing; max=200
				// on "photo.jpg" resizes because "PHOTO.JPG" ends with ".JPG".
				int maxSize = Node.StringToInt32(max, -1);
				if (maxSize > 0)
				{
					string fileNameUp = fileName.ToUpper();
					if (fileNameUp.EndsWith(".PNG") || fileNameUp.EndsWith(".JPG") || fileNameUp.EndsWith(".JPEG") || fileNameUp.EndsWith(".BMP") || fileNameUp.EndsWith(".GIF"))
					{
						ImageResizer resizer = new ImageResizer();
						// The busy mark set here is cleared in onImageResized, which serves the
						// resized temporary file instead of the original.
						App.SetActive("Resize image");
						resizer.OutputFileName = resizer.GetTempFileName(fileName, "max=" + maxSize + ",size=" + "TODO");
						resizer.OnResized(onImageResized);
						resizer.Resize(fileName, maxSize);
						return;
					}
				}
			}

			ServeFile(fileName);
		}

		void onImageResized(ImageResizer r)
		{
			ServeFile(r.OutputFileName);
			App.SetInactive("Resize image");
		}

		void ServeFile(string fileName)
		{
			HttpFileServer fileServer = new MyHttpFileServer();

			// Any value of DOWNLOAD, even an empty one, forces an attachment download.
			if (uri.GetQueryValue("DOWNLOAD") != null)
				fileServer.AddHeader("Content-Disposition", "attachment");

			string fileNameUp = fileName.ToUpper();
			if (fileNameUp.EndsWith(".PL"))
				fileServer.MimeType = "application/json";

			if (fileNameUp.EndsWith(".PNG") || fileNameUp.EndsWith(".JPG") || fileNameUp.EndsWith(".JPEG") || fileNameUp.EndsWith(".BMP") || fileNameUp.EndsWith(".GIF"))
			{
				// 60 * 60 * 24 = 86400 seconds, so images may be cached privately for one day.
				int maxAgeSeconds = 60 * 60 * 24;
				fileServer.CacheControl = "private,max-age=" + maxAgeSeconds;
			}

			fileServer.AllowCache = false;

			fileServer.Serve(e, fileName);
		}

		void RenderUserFile(HttpServerRequestArgs e, Account account, string deviceName, string fileName, Url uri)
		{
			// Constructing ForwardRouteUserFile is all that is done here; the object is not kept.
			new ForwardRouteUserFile(e, account, deviceName, fileName, uri);
			return;
		}
	}
}
