/*
 * Plain holder for an HTTP method, a URL and a request string.
 */
using NodeNet;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;





namespace PriviTro
{
	public class CmdProxyRequest
	{
		public string Method;
		public string Url;
		public string Request;
	}
}
