using NodeNet;

namespace PriviTro
{
	/// <summary>Called by HttpPost with the response; Response is null if the connection failed.</summary>
	public delegate void HttpPostCallback(HttpClientRequest_ResponseArgs e);
}
