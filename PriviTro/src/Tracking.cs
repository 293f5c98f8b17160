/*
 * Logs the caller's file, line and member on every call. It also appends each distinct location
 * once to {app.private}/tracking.txt, including across runs, by checking a cached copy of the
 * file's contents.
 */
using NodeNet;
using System;
using System.Runtime.CompilerServices;

namespace PriviTro
{
    /// <summary>
    /// Tracking allows programmers to track things like, "is this region of code executed for running tests"
    /// </summary>
    public class Tracking
    {
        /// <summary>
        /// File contents plus lines added this run. Null until the first Hit.
        /// </summary>
        static string hit;

        public static void Hit(string msg = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            string line = "Hit " + sourceFilePath + ":" + sourceLineNumber + " " + memberName;
            if (msg != null) Node.Log(msg);
            Node.Log(line);

            /* Only hit once */
            if (hit == null)
            {
                try
                {
                    // A missing or unreadable file counts as empty.
                    hit = System.IO.File.ReadAllText(App.ResolveFileName("{app.private}/tracking.txt"));
                }
                catch (Exception)
                {
                    hit = "";
                }
            }
            // A substring check against the whole cache, so a line that is already recorded is not
            // written again.
            if (hit.Contains(line)) return;
            hit += line;
            System.IO.File.AppendAllText(App.ResolveFileName("{app.private}/tracking.txt"), line + "\r\n");
        }
    }
}
