/*
 * Accepts socket connections and turns each one into an HttpServerRequest bound to this server. It
 * also keeps an ordered route table. FindRoute scans the routes in the order they were added and
 * returns the first one whose method equals the request method exactly and whose UrlMatches
 * accepts the URL, or null when none does.
 */
using System.Collections.Generic;

namespace NodeNet
{
    public class HttpServer : SocketServer
    {
        public List<HttpServerRoute> Routes;
        public HttpServer()
        {
            Routes = new List<HttpServerRoute>();
            AddSupportedEvents("request");
        }

        public void AddRoute(string method, string url, HttpRouteCallback callback)
        {
            Node.Log("AddRoute " + method + " " + url);
            HttpServerRoute r = new HttpServerRoute();
            r.Method = method;
            r.Url = url;
            r.Callback = callback;
            Routes.Add(r);
        }

        public HttpServerRoute FindRoute(string method, string url)
        {
            foreach (HttpServerRoute r in Routes)
            {
                if (r.Method == method)
                {
                    if (r.UrlMatches(url))
                    {
                        return r;
                    }
                }
            }
            return null;
        }

        protected override void OnConnect(SocketConnectArgs a)
        {
            new HttpServerRequest(this, a);
        }
    }
}
