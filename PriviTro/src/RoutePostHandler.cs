/*
 * Base class for POST routes. It logs the request headers, asks for the body to be buffered and,
 * on the request's data event, decodes the buffer as UTF-8 and passes it to the Process(string)
 * override.
 */
using System;
using System.Security.AccessControl;
using System.Security.Authentication;

using NodeNet;

namespace PriviTro {
	public class RoutePostHandler : RouteHandler {
		protected override void Process() {
			foreach(KeyValue kv in e.Request.Headers) {
				Node.Log(kv.Key+": '"+kv.Value+"'", "Process", 248);
			}
			e.Request.BufferContent= true;
			e.Request.Listen(this, "data", onData);
		}
		private void onData(object _sda) {
			Node.AddCrumb("Calling "+this.GetType().FullName+":Process()");
			StreamDataArgs sda= _sda as StreamDataArgs;
			string payload= sda.Buffer.GetUtf8();
			Process(payload);
		}
		protected virtual void Process(string payload) {
		}
	}
}
