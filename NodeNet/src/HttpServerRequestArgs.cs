/*
 * Bundles a request with its response for a route callback or a "request" listener, forwarding
 * common calls to one or the other. End and Disconnect drop the references they finish with, so a
 * second End does nothing.
 */
using System;

namespace NodeNet
{
	public class HttpServerRequestArgs : GCallbackArgs
	{
		public HttpServerRequest Request;
		public HttpServerResponse Response;

		/// <summary>
		/// Must come before any write, since the response asserts that its headers are still
		/// unsent.
		/// </summary>
		public void Buffer()
		{
			Response.Buffer();
		}
		// wrappers around Request and Response for ease of use
		public string EncodedUrl
		{
			get
			{
				return Request.EncodedUrl;
			}
		}
		public Url Url
		{
			get
			{
				return Request.Url;
			}
		}
		public string Method
		{
			get
			{
				return Request.Method;
			}
		}	
		public string GetRequestHeader(string key, string defaultValue = null)
		{
			// Header names are matched case-insensitively.
			return Request.Headers.GetStringIgnoreCase (key, defaultValue);
		}
		public string GetQueryValue(string key, string defaultValue = null)
		{
			return Request.Url.GetQueryValue (key, defaultValue);
		}
		public void SetStatus(int statusCode, string phrase)
		{
			Response.SetStatus (statusCode, phrase);
		}
		public void SetHeader(string key, string value)
		{
			Response.SetHeader (key, value);
		}
		public string GetResponseHeader(string key, string defaultValue = null)
		{
			return Response.GetHeader(key, defaultValue);
		}
		public void Write(string chunk, SocketEncoding encoding = SocketEncoding.Utf8)
		{
			Response.Write (chunk, encoding);
		}
		public void Write(byte[] chunk)
		{
			Response.Write (chunk);
		}
		public void Write(byte[] chunk, int offset, int length)
		{
			Response.Write (chunk, offset, length);
		}

		public void End()
		{
			if (Response != null)
			{
				Response.End ();
				Response = null;
			}
		}
		/// <summary>
		/// Closes the socket directly, skipping the response's End, so no terminating chunk or
		/// Request.Clear happens.
		/// </summary>
		public void Disconnect()
		{
			Request.Socket.Close();
			Request = null;
			Response = null;
		}
	}
}
