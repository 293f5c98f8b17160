/*
 * Carries the name for a create-folder request in the JSON "name" property.
 */
using Newtonsoft.Json;
using PriviTro;
using NodeNet;
using System.Dynamic;

namespace PriviTro
{
	/*!{json: "Request" }!*/
	public class CmdCreateFolderRequest
	{
		[JsonProperty("name")]
		public string Name;
	}
}
