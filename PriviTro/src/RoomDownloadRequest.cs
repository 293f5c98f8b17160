/*
 * Carries a file name and size, mapped by Newtonsoft.Json to the keys fileName and fileSize.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using NodeNet;

namespace PriviTro
{
	public class RoomDownloadRequest
	{
		[Newtonsoft.Json.JsonProperty("fileName")]
		public string FileName;

		[Newtonsoft.Json.JsonProperty("fileSize")]
		public long FileSize;
	}
}
