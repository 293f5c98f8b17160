/*
 * Delegate for handling a routed HTTP request, given its request arguments.
 */
namespace NodeNet {
	public delegate void HttpRouteCallback(HttpServerRequestArgs e);
}
