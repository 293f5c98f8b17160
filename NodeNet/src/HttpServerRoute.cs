/*
 * Pairs an HTTP method and URL pattern with a callback. Both setters uppercase their value, so
 * matching ignores case.
 */
namespace NodeNet
{
	public class HttpServerRoute
	{
		string _Method;
		string _Url;
		public HttpRouteCallback Callback;

		public string Method
		{
			get
			{
				return _Method;
			}
			set
			{
				if (value != null)
					value = value.ToUpper ();
				_Method = value;
			}
		}
		public string Url
		{
			get
			{
				return _Url;
			}
			set
			{
				if (value != null)
					value = value.ToUpper ();
				_Url = value;
			}
		}

		public bool UrlMatches(string url)
		{
			url = url.ToUpper ();
			if (_Url == url)
				return true;
			if (_Url.EndsWith("*"))
			{
				if (url.StartsWith(_Url.Substring(0, _Url.Length - 1)))
					return true;
			}
			return false;
		}
	}
}
