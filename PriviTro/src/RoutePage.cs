/*
 * Serves pages from the configured folder, with "~/mydrive/pages" as the default. A file that
 * exists is sent as is. Otherwise name + ".txt" is loaded as a Template, given a "localtime"
 * value, and its Section fragment is rendered as HTML. Hidden names and misses go to the "404"
 * page, then to a fixed error page.
 */
using System;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.IO;

using NodeNet;

namespace PriviTro {
	public class RoutePage : RouteHandler {
		public string Section;
		private string ContentFolder;

		protected override void Process() {
			ContentFolder= App.ResolveFileName(App.Config.GetValue("http", "pages", "~/mydrive/pages"));
			Node.Log("RoutePage '"+e.Url.Path+"'", "Process", 77);
			string fileName= e.Url.Path;
			int i= fileName.LastIndexOf("/");
			if(i != -1) fileName= fileName.Substring(i+1);
			if(fileName.StartsWith("_")) {
				/* hidden documents */
				RenderNotFound();
			} else if(!RenderPage(fileName)) {
				RenderNotFound();
			}
		}
		/// <summary>
		/// The same containment check as in the help-article route: a trailing separator on the
		/// root, a case-insensitive prefix test, and false on any exception.
		/// </summary>
		private static bool IsInFolder(string folder, string path) {
			try {
				string root= Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
				return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
			} catch(Exception) {
				return false;
			}
		}
		/// <summary>
		/// Returns false only when nothing was served, which leaves the not-found choice to the
		/// caller.
		/// </summary>
		private bool RenderPage(string fileName) {
			fileName= Path.Combine(ContentFolder, fileName);
			if(!IsInFolder(ContentFolder, fileName)) return false;
			if(File.Exists(fileName)) {
				HttpFileServer fileServer= new MyHttpFileServer();
				if(App.Server.IsTesting) fileServer.AllowCache= false;
				Node.Log("  serving "+fileName, "RenderPage", 100);
				fileServer.Serve(this.e, fileName);
				return true;
			}
			// For example, a request for "about" that finds no plain file loads "about.txt" from
			// the same folder as a template.
			fileName= fileName + ".txt";
			
			Template o= new Template();
			if(!o.Load(fileName)) return false;
			o.Set("localtime", Node.GetLocalLogTimeStamp());
			
			HttpContentServer server= new HttpContentServer();
			server.MimeType= "text/html";
			// Section stays null unless set by the caller, in which case the fragment named "page"
			// is rendered.
			if(Section == null) Section= "page";
			server.Content= o.Render(Section);
			server.Serve(this.e);
			return true;
		}
		private void RenderNotFound() {
			// If the "404" page can be served neither as a file nor as a template, the built-in
			// error page is sent.
			if(!RenderPage("404")) RenderNotFound_Fallback();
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
