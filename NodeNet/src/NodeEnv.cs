/*
 * Per-object context that records an ID from Node.GetObjectID, the creating thread's managed ID
 * and an optional log file, together with a breadcrumb trail built on demand. The first AddCrumb
 * writes a header with IDs and the time, and each crumb after that is a timestamped line.
 * GetCrumbs returns the trail with a closing timestamp. ResetCrumbs drops it, so the next AddCrumb
 * starts a new header.
 */
using System;
using System.Text;
using System.Threading;

namespace NodeNet
{
    public class NodeEnv
    {
        public long ObjectID;
        public int ThreadID;
        public NodeFile LogFile;
        private StringBuilder crumbs;
        private long tcStart;
        public NodeEnv()
        {
            ObjectID = Node.GetObjectID();
            try
            {
                ThreadID = Thread.CurrentThread.ManagedThreadId;
            }
            catch (Exception)
            {
                // Falls back to 0 if the managed thread ID cannot be read.
                ThreadID = 0;
            }
         }

        public void AddCrumb(string t)
        {
            if (crumbs == null)
            {
                crumbs = new StringBuilder();
                crumbs.Append("ObjectID=" + ObjectID.ToString() + "\r\n");
                crumbs.Append("ThreadID=" + ThreadID.ToString() + "\r\n");
                // Also records the current thread, which may differ from the thread that created
                // the object.
                crumbs.Append("Thread.CurrentThread.ManagedThreadId=" + Thread.CurrentThread.ManagedThreadId.ToString() + "\r\n");
                crumbs.Append("Time=" + Node.GetLocalLogTimeStamp() + "\r\n");
                tcStart = Node.TickCount;
            }
            crumbs.Append(Node.GetLocalLogTimeStamp());
            crumbs.Append(" ");
            crumbs.Append(t);
            crumbs.Append("\r\n");
        }

        public void ResetCrumbs()
        {
            if (crumbs != null)
            {
                Node.Log("Reset crumbs " + ObjectID.ToString(), "ResetCrumbs");
            }
            crumbs = null;
        }

        public string GetCrumbs()
        {
            // Null until AddCrumb runs, and again after ResetCrumbs.
            if (crumbs == null)
                return null;

            return crumbs.ToString() + "Time=" + Node.GetLocalLogTimeStamp() + "\r\n";
        }
    }
}
