/*
 * A request that carries a name, and a response that returns an S3Bucket.
 */
using NodeNet;
using PriviTro;

namespace PriviTro
{
    /*!{json: "Request" }!*/
    public class CmdCloudUpRequest
    {
		public string Name;
	}

	/*!{json: "Response"}!*/
    public class CmdCloudUpResponse
    {
        public S3Bucket S3Bucket;
	}
}
