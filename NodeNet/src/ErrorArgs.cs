/*
 * Error callback payload carrying a code, a message, a Handled flag and any exception. The stack
 * trace is taken when the object is built, so it shows where the ErrorArgs was created, not where
 * an exception was thrown.
 */
using System;
using System.Net.Sockets;
using System.Web;
using Newtonsoft.Json.Linq;

namespace NodeNet
{
    public class ErrorArgs : GCallbackArgs
    {
        public string Code;
        public string Message;
        public bool Handled;
        public string StackTrace;
        public Exception Exception;

        public ErrorArgs() : base()
        {
            StackTrace = Environment.StackTrace;
        }

        /// <summary>
        /// Puts ": " between code and message only when both exist, then adds the stack trace on a
        /// new line; Code "E1" with Message "bad" gives "E1: bad" and then the trace.
        /// </summary>
        public override string ToString()
        {
            string s = "";
            if (Code != null)
                s += Code;
            if (Message!=null)
            {
                if (s.Length > 0)
                    s += ": ";
                s += Message;
            }
            if (StackTrace!=null)
                s = s + "\r\n" + StackTrace;
            return s;
        }

    }
}
