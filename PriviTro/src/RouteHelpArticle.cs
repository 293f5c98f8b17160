/*
 * Serves help articles from a local cache folder. A missing article is downloaded from the cloud
 * address on first request and then served from the saved file. Names starting with "_" and paths
 * that resolve outside the folder get the "404" article, which is fetched the same way; if that
 * fails too, a fixed HTML error page is sent. The cache folder is emptied at most once an hour.
 */
using System;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.IO;

using NodeNet;

namespace PriviTro {
	public class RouteHelpArticle : RouteHandler {
		/// <summary>
		/// Static, so the hourly cleanup throttle is shared by every instance of this handler.
		/// </summary>
		private static long tcCleanUp;
		public string Section;
		private string ContentFolder;
	
		private void CleanUp() {
			long tc= Node.TickCount;
			int ms= Node.TicksToMs(tc-tcCleanUp);
			// 3600*1000 ms is one hour; any call sooner than that after the last cleanup returns
			// without deleting anything.
			if(ms < 3600*1000) return;
			tcCleanUp= tc;
			if(!Directory.Exists(ContentFolder)) return;
			string[] fileNames= Directory.GetFiles(ContentFolder);
			foreach(string fileName in fileNames) {
				// A file that cannot be deleted is skipped without error, and the loop continues
				// with the rest.
				try {
					File.Delete(fileName);
				} catch(Exception) {
				}
			}
		}

		protected override void Process() {
			ContentFolder= App.ResolveFileName("~/mydrive/articles");
			CleanUp();
			Node.Log("RoutePage '"+e.Url.Path+"'", "Process", 52);
			string fileName= e.Url.Path;
			// Only the last path segment is kept, so "/help/a/b.html" becomes "b.html".
			int i= fileName.LastIndexOf("/");
			if(i != -1) fileName= fileName.Substring(i+1);
			if(fileName.StartsWith("_")) {
				/* hidden documents */
				RenderNotFound();
			} else RenderPage(fileName);
		}
		
		/// <summary>
		/// The root gets exactly one trailing separator, so a sibling such as ".../articles2" does
		/// not count as inside ".../articles". The comparison ignores case, and any path that
		/// GetFullPath rejects yields false.
		/// </summary>
		private static bool IsInFolder(string folder, string path) {
			try {
				string root= Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
				return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
			} catch(Exception) {
				return false;
			}
		}

		private void RenderPage(string fileName) {
			string filePath= Path.Combine(ContentFolder, fileName);
			// When the "404" page itself fails this check, the fixed fallback is used instead of
			// recursing through RenderNotFound again.
			if(!IsInFolder(ContentFolder, filePath)) {
				if(fileName == "404") {
					RenderNotFound_Fallback();
				} else {
					RenderNotFound();
				}
				return;
			}
			if(File.Exists(filePath)) {
				HttpFileServer fileServer= new MyHttpFileServer();
				if(App.Server.IsTesting) fileServer.AllowCache= false;
				Node.Log("  serving "+filePath, "RenderPage", 73);
				fileServer.Serve(e, filePath);
				return;
			}
			// Download it!
			string downloadUrl= null;
			// The relay's HTTPS address is used when it has one.
			string cloudUrl= App.Client.CloudHttpsUrl ?? App.Client.CloudHttpUrl;
			Assert.AreEqual(true, cloudUrl.StartsWith("http://") || cloudUrl.StartsWith("https://"));
			downloadUrl= cloudUrl+"/mydrive/help/"+fileName;
			// After a successful download, RenderPage runs again and now finds the file on disk.
			// On failure the "404" article is tried, and if the failing name was "404" the chain
			// ends at the fixed fallback page.
			HttpGet.Download(downloadUrl, filePath, delegate(HttpDownloadEventArg e) {
				if(e.Status == "ok") {
					/* success! */
					RenderPage(fileName);
				} else {
					if(fileName == "404") {
						RenderNotFound_Fallback();
					} else {
						RenderNotFound();
					}
				}
			}, false);
		}
	
		private void RenderNotFound() {
			RenderPage("404");
		}

		private void RenderNotFound_Fallback() {
			HttpContentServer fileServer= new HttpContentServer();
			e.SetStatus(404, "Not Found");
			fileServer.MimeType= "text/html";
			fileServer.Content= "<html><body>Error loading page...</body></html>";
			fileServer.Serve(e);
		}
	}
}
