/*
 * Callback payload for a completed timer, carrying the ProcessTimer that completed.
 */
using System.Net.Sockets;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace NodeNet
{
    public class TimerCompletedArgs : GCallbackArgs
    {
        public ProcessTimer Timer;
        public TimerCompletedArgs() : base()
        {
        }
    }
}
