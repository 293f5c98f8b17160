/*
 * Named integer error codes with EOK as zero; EAUTH and EUNDEFINED sit apart at 1000 and 1001.
 */
using System.Net.Sockets;

namespace NodeNet
{
    public class ERRNO
    {
        public const int EOK = 0;
        public const int ECONNABORTED = 103;
        public const int ECONNREFUSED = 111;
        public const int EHOSTUNREACH = 113;
        public const int EAUTH = 1000;
        public const int EUNDEFINED = 1001;
    }
}
