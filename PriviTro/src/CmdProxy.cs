/*
 * Parses the command's JSON parameters into a proxy request and passes the command to
 * HttpProxyRequest. Unparsable parameters are denied, and any exception becomes a generic errError
 * reply plus a CRASH log entry.
 */
using System;
using NodeNet;
using System.Security.AccessControl;

namespace PriviTro
{
	public class CmdProxy : MyDriveCmd
	{
        public CmdProxyRequest arg;

        override protected void x_Run()
        {
            try
            {
                _run();
            }
            catch (Exception e)
            {
                Error("errError", "An error occurred.");
                Node.Error("CRASH", e.ToString());
            }
        }

        void _run()
        {
            this.arg = Json.TryParse<CmdProxyRequest>(this.Parameters);
            if (this.arg == null)
            {
                DenyInvalid();
                return;
            }

            new HttpProxyRequest(this);
        }
    }
}
