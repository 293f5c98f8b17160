/*
 * Holds S3 bucket connection settings read from JSON, mapping the keys url, region, service, name,
 * keyid and key onto fields. TryParse returns null for null or empty text without parsing.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

using NodeNet;
using Newtonsoft.Json;

namespace PriviTro {
	public class S3Bucket {
		private string BucketId;
		[JsonProperty("url")]
		public string Url;
		[JsonProperty("region")]
		public string Region;
		[JsonProperty("service")]
		public string Service;
		[JsonProperty("name")]
		public string Name;
		[JsonProperty("keyid")]
		public string ApplicationKeyId;
		[JsonProperty("key")]
		public string ApplicationKey;

		public static S3Bucket TryParse(string t) {
			if(string.IsNullOrEmpty(t)) return null;
			return Json.TryParse<S3Bucket>(t);
		}
	}
}
