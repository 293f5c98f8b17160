/*
 * Base class for HTTP route handlers. Process(args) stores the request, fills a Date header, runs
 * the subclass's Process hook and, while Handled is still true, listens for the socket closing so
 * this handler's listeners can be removed. The helper methods set the status and headers, write
 * body data and finish the response. End() checks the required headers, while End(status, ...)
 * sets them itself; both then call OnAfterEnd to detach this handler from the socket.
 */
using System;
using System.Security.AccessControl;
using System.Security.Authentication;

using NodeNet;

namespace PriviTro {
	public class RouteHandler {
		public bool Handled;
		public Socket Socket {
			get {
				return e.Request.Socket;
			}
		}
		protected HttpServerRequestArgs e;

		public void Process(HttpServerRequestArgs e) {
			// Set to true before the hook runs; a subclass may clear it in Process so that no
			// close listener is attached.
			Handled= true;
			this.e= e;
			if(e.GetResponseHeader("Date") == null) e.SetHeader("Date", DateTime.Now.ToUniversalTime().ToString("r"));
			Process();
			if(Handled) {
				e.Request.Socket.Listen(this, "close", socket_onClose);
			}
		}
		/// <summary>
		/// Drops any drain listener this handler already holds, so at most one is active; passing
		/// null only unsubscribes.
		/// </summary>
		protected void OnDrain(GCallback cb) {
			e.Request.Socket.RemoveListener(this, "drain");
			if(cb != null) e.Request.Socket.Listen(this, "drain", cb);
		}
	
		private void socket_onClose(object a) {
			SocketCloseArgs o= a as SocketCloseArgs;
			OnSocketClosed(o.Socket);
		}
		protected virtual void OnSocketClosed(Socket socket) {
			socket.RemoveListener(this);
		}
		protected virtual void Process() {
		}
		protected virtual void OnAfterEnd() {
			e.Request.Socket.RemoveListener(this);
		}
	
		public string GetQueryValue(string key, string defaultValue = null) {
			return e.Request.Url.GetQueryValue(key, defaultValue);
		}
		public void SetStatus(int statusCode, string phrase) {
			e.SetStatus(statusCode, phrase);
		}
		public void SetHeader(string key, string value) {
			e.SetHeader(key, value);
		}
		public void SetCache(string t) {
			SetHeader("Cache-Control", t);
		}
		public void SetContentType(string type) {
			SetHeader("Content-Type", type);
		}
		public void SetContentType_Html() {
			SetHeader("Content-Type", "text/html; charset=utf-8");
		}
		public void SetContentType_Text() {
			SetHeader("Content-Type", "text/plain; charset=utf-8");
		}
		public void SetContentType_Json() {
			SetHeader("Content-Type", "application/json; charset=utf-8");
		}
		
		public void SetContentType_Binary() {
			SetHeader("Content-Type", "application/octet-stream");
		}

		public void SetContentLength(int length) {
			e.Response.SetContentLength(length);
		}
	
		/// <summary>
		/// For a 304 response it asserts that no Content-Type is set; for any other status it
		/// asserts that one is. Date and Cache-Control are always required. These checks are
		/// skipped when there is no Response object.
		/// </summary>
		public void End() {
			if(e.Response != null) {
				if(e.Response.StatusCode == 304) {
					NodeNet.Assert.IsNull(e.GetResponseHeader("Content-Type"), "Content-Type header should not be set for 304 Not Modified");
				} else {
					NodeNet.Assert.IsNotNull(e.GetResponseHeader("Content-Type"), "Content-Type header not set for "+e.Response.StatusCode);
				}
				NodeNet.Assert.IsNotNull(e.GetResponseHeader("Date"), "Date header not set");
				NodeNet.Assert.IsNotNull(e.GetResponseHeader("Cache-Control"), "Cache-Control header not set");
			}
			e.End();
			OnAfterEnd();
		}
	
		/// <summary>
		/// The string overload fills in Date and Cache-Control (no-store) when they are missing, so
		/// a later End() passes its header checks. The byte overloads write straight to the
		/// response without these defaults.
		/// </summary>
		public void Write(string t) {
			if(e.GetResponseHeader("Date") == null) e.SetHeader("Date", DateTime.Now.ToUniversalTime().ToString("r"));
			if(e.GetResponseHeader("Cache-Control") == null) e.SetHeader("Cache-Control", "no-store");
			e.Write(t);
		}
	
		public void Write(byte[] chunk) {
			Write(chunk, 0, chunk.Length);
		}
		public void Write(byte[] chunk, int offset, int length) {
			e.Response.Write(chunk, offset, length);
		}

		public void End200(string message=null) {
			End(200, "OK", message);
		}
		public void End404(string message=null) {
			End(404, "Not Found", message);
		}
		/// <summary>
		/// Unlike End(), this overwrites the content type, Date and Cache-Control instead of
		/// asserting them. It buffers the response before the optional message is written and
		/// ended.
		/// </summary>
		public void End(int statusCode, string phrase, string message=null) {
			SetContentType_Text();
			e.SetHeader("Date", DateTime.Now.ToUniversalTime().ToString("r"));
			e.SetHeader("Cache-Control", "no-store");
			e.SetStatus(statusCode, phrase);
			e.Buffer();
			if(message != null) e.Write(message);
			e.End();
			OnAfterEnd();
		}
	
		/// <summary>
		/// The content type and status are set first. Write then supplies Date and Cache-Control,
		/// so End's assertions hold. A Cache-Control set earlier, for example through SetCache, is
		/// kept.
		/// </summary>
		public void EndJson(int statusCode, string phrase, object json) {
			SetContentType_Json();
			SetStatus(statusCode, phrase);
			e.Buffer();
			Write(Json.Stringify(json));
			End();
		}
		public void EndJson(object json) {
			EndJson(200, "OK", json);
		}
		
		public void EndHtml(int statusCode, string phrase, string html) {
			SetContentType_Html();
			SetStatus(statusCode, phrase);
			e.Buffer();
			Write(html);
			End();
		}
		public void EndHtml(string html) {
			EndHtml(200, "OK", html);
		}
	}
}
