/*
 * Keeps the HTTPS server's certificate current. Construction schedules a renewal on the next tick
 * and then every 12 hours, and each timer tick clears the HTTP file cache before renewing. In test
 * mode, renewal downloads a PFX over HTTP. Otherwise it runs a shell script on a background thread
 * and polls every 500 ms until the script exits. Both paths end in Check, which reloads the
 * configured PFX file and installs it on the server only when its validity dates differ from the
 * current certificate's.
 */
using System;

using NodeNet;
using System.Diagnostics;

namespace PriviTro
{
    public class CertificateRenewer
    {
        /// <summary>
        /// Most recently started renewal script. OnTimeout polls it, and each live renewal replaces
        /// it.
        /// </summary>
        Process proc;

        MyHttpServer http = null;

        public CertificateRenewer(MyHttpServer http)
        {
            this.http = http;
            // Made once HTTPS is on: renew now, then twice a day.
            Node.NextTick(onTimer);
            // 12 * 60 * 60 * 1000 = 43,200,000 ms, which is 12 hours between renewals.
            Node.SetInterval(12 * 60 * 60 * 1000, onTimer);
        }

        void onTimer()
        {
            HttpFileServer.ClearCache();
            Renew();
        }

        public void Check()
        {
            // With no current certificate, or one not loaded from a PFX file, there is nothing to
            // compare or replace.
            if (http.Certificate == null) return;

            if (http.Certificate.PfxFileName == null) return;

            Node.Log("Checking for new ssl certificate", "Check");

            SocketCertificate newCert = new SocketCertificate();

            // Loading into a fresh object leaves the server's certificate untouched if this fails.
            // A nonzero result counts as failure.
            int err = newCert.Load(App.Config.GetValue("http", "ssl.pfx"), App.Config.GetValue("http", "ssl.pfxpassword"));
            if (err != 0)
            {
                Node.Log("Can't load certificate " + App.Config.GetValue("http", "ssl.pfx"), "Check");
                return;
            }

            // A change is detected only by comparing the validity window strings, so a new file
            // with identical From/To dates is not installed.
            if (newCert.FromDateString != http.Certificate.FromDateString ||
                    newCert.ToDateString != http.Certificate.ToDateString)
            {
                Node.Log("Loaded new ssl certificate", "Check");
                http.SetSSlCertificate(newCert);
            }
            else
            {
                Node.Log("Ssl certificate has not changed", "Check");
            }
        }

        public void Renew()
        {
            if (App.Server.IsTesting)
            {
                RenewStartdev();
            }
            else
            {
                RenewLive();
            }
        }

        void RenewStartdev()
        {
            // The download target is the same ssl.pfx path that Check reads. The test URL comes
            // from config, with a built-in default.
            HttpGet.Download(App.Config.GetValue("http", "ssl.testpfxurl", "http://www.cert-host.example/mydrive/static/t1.pfx"), App.Config.GetValue("http", "ssl.pfx"), delegate(HttpDownloadEventArg e)
            {
                if (e.Status == "ok")
                {
                    Check();
                }
                else
                {
                    // Try again in 5 seconds.  This can happen regulary.
                    Node.Log("RenewStartdev cert failed with error " + e.Status, "RenewStartdev");
                    // No second download is attempted. Check runs after 5000 ms and reloads
                    // whatever file is on disk.
                    Node.SetTimeout(5000, delegate() { Check(); });
                }
            }, false);
        }

        void RenewLive()
        {
            // Starting and watching the process happens off the event loop, so the method
            // re-enters itself on a background thread.
            if (!Node.IsBackgroundThread())
            {
                Node.OnBackgroundThread(RenewLive);
                return;
            }

            try
            {
                string renewFile = "~/mydrive/renew.sh";

                ProcessStartInfo procStartInfo = new ProcessStartInfo();
                procStartInfo.FileName = App.ResolveFileName(renewFile);
                procStartInfo.UseShellExecute = false;
                procStartInfo.WorkingDirectory = App.ResolveFileName("~/mydrive");
                procStartInfo.RedirectStandardOutput = true;
                procStartInfo.RedirectStandardError = true;

                procStartInfo.Arguments = "";

                Node.Log("Executing : " + procStartInfo.FileName, "RenewLive");

                // If Process.Start throws, for example for a missing script, the catch below logs
                // it and no polling starts.
                proc = Process.Start(procStartInfo);
                // Need to use async read because sync will deadlock even if we
                // the child process writes < buffer size
                proc.OutputDataReceived += new DataReceivedEventHandler(OutputHandler);
                proc.ErrorDataReceived += new DataReceivedEventHandler(ErrorHandler);
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // Begins polling. Check runs once the script has exited, whatever its exit code.
                OnTimeout();
            }
            catch (System.Exception err)
            {
                Node.Log("'RenewFailure': " + err.ToString(), "RenewLive");
            }
        }

        void OutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            // A null Data marks the end of the output stream and is ignored.
            if (outLine.Data != null)
            {
                Node.Log("Renew: [" + outLine.Data + "]", "OutputHandler");
            }
            else
            {
            }
        }

        void ErrorHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (outLine.Data != null)
            {
                Node.Log("RenewError: [" + outLine.Data + "]", "ErrorHandler");
            }
        }

        void OnTimeout()
        {
            // Nothing to poll if no script has been started.
            if (proc == null) return;
            if (proc.HasExited)
            {
                Node.Log("Renew returned " + proc.ExitCode, "OnTimeout");

                // Renewed our pfx certificate
                Check();
            }
            else Node.SetTimeout(500, OnTimeout);
        }
    }
}
