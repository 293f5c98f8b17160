/*
 * Carries the result of an HTTP client request to response listeners: the request, the parsed
 * response, the body buffer and error details. The helpers return null when the parts they need
 * are missing.
 */
namespace NodeNet
{
    public class HttpClientRequest_ResponseArgs : GCallbackArgs
    {
        public HttpClientRequest Request;
        public HttpClientResponse Response;
        public int ErrNo;
        public int ExpectedLength;          // content-length: or 0 if unknown
        public int ActualLength;            // Length of the actual data received

        /// <summary>
        /// True when there is no response or no body, or when the body's current Length differs
        /// from ExpectedLength. Reads from Data shrink that Length.
        /// </summary>
        public bool HasError { get
            {
                if (Response == null) return true;
                if (Data == null) return true;
                if (ExpectedLength != Data.Length) return true;
                return false;
            }
        }
        
        public string StatusCode { get
            {
                if (Response == null) return null;
                return Response.StatusCode;
            }
        }

        public string StatusMessage { get
            {
                if (Response == null) return null;
                return Response.StatusMessage;
            }
        }

        public string Utf8 { get
            {
                if (Data == null) return null;
                return Data.GetUtf8();
            }
        }

        public ByteBuffer Data;
    }
}
