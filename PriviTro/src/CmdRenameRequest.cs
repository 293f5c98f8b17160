/*
 * Holds a rename request: the source file and the new name, as JSON.
 */
using Newtonsoft.Json;
using PriviTro;
using NodeNet;
using System.Dynamic;

namespace PriviTro
{
	/*!{json: "Request" }!*/
	public class CmdRenameRequest
	{
		[JsonProperty("sourceFile")]
		public string SourceFile;

		[JsonProperty("name")]
		public string Name;
	}
}
