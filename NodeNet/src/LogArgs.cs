/*
 * Log callback payload holding a log type, an ID, the text and a Handled flag.
 */
using System.Net.Sockets;
using System.Web;
using Newtonsoft.Json.Linq;

namespace NodeNet
{
    public class LogArgs : GCallbackArgs
    {
        public string LogType;
        public string ID;
        public string Text;
        public bool Handled;

        public LogArgs() : base()
        {
        }
    }
}
