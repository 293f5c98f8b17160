/*
 * Base class for database backends. A static factory picks the backend from the connection-string
 * prefix, and each instance hands out a small pool of NodeDatabaseQuery objects. GetQuery blocks
 * until _GetQuery can either reuse a free pooled query or allocate a new one up to MaxConnections;
 * the query it returns is marked Allocated and has its read-or-write mode set. Backends supply
 * behaviour by overriding the protected virtual x_ methods for connecting, allocating, resetting,
 * executing and creating or upgrading tables, and the public methods forward to them. The
 * Connections list is itself the lock object for the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NodeNet.Database
{
    public abstract class NodeDatabase
    {
        public const string EMPTY = "EMPTY";

        public static NodeDatabase Connect(string connectionString)
        {
            NodeDatabase d;

            string cs;

            cs = connectionString;
            if (cs == null)
                return null;
            // Only the prefix test uses the upper-cased copy. Values are later taken from the
            // original string, so a file name keeps its case.
            cs = cs.ToUpper();

            // Only the [SQLITE] prefix is recognised; any other string, like null, returns null
            // without connecting.
            if (cs.StartsWith("[SQLITE]"))
            {
                d = new Sqlite3NodeDatabase();
            }
            else
                return null;


            // [SQLITE]database=filename;
            cs = connectionString.Substring(connectionString.IndexOf("]") + 1);
            // Example: "[sqlite]Database=My.db;" leaves "Database=My.db;", which splits into
            // "Database=My.db" and an empty piece. The empty piece has no '=' and is skipped, and
            // Database becomes "My.db".
            string[] a = cs.Split(new char[] { ';' });
            for (int i = 0; i <= a.GetUpperBound(0); i++)
            {
                int j = a[i].IndexOf("=");
                if (j == -1)
                    continue;

                // Keys are matched without regard to case and values are kept exactly as written.
                // Unknown keys are ignored, and if DATABASE appears twice the last value wins.
                string name = a[i].Substring(0, j).ToUpper();
                string value = a[i].Substring(j + 1);

                if (name == "DATABASE")
                    d.Database = value;
            }
            // The backend connects before the instance is returned.
            d.Connect();
            return d;
            
        }
        public NodeDatabase()
        {
            locker = new Object();
            ID = Node.GetObjectID().ToString();
            MaxQueryDuration = 5000;
            Busy = NodeDatabase_Busy.Free;
            // With MaxConnections at 1, the pool holds a single query object unless a caller
            // raises the limit.
            MaxConnections = 1;
            Connections = new List<NodeDatabaseQuery>();
        }
        public string ID;
        public int MaxQueryDuration;
        public string Server;
        public string User;
        public string Password;
        public string Database;
        protected NodeDatabase_Busy Busy;
        int tcQueryBegin;
        bool isScheduled;
        object locker;

        public int MaxConnections;
        /// <summary>
        /// Pool of query objects; the list also serves as the lock for allocation.
        /// </summary>
        protected List<NodeDatabaseQuery> Connections;

        long timerID;
        protected DBQuery CurrentQuery;

        void EnableTimer()
        {
        }

        void DisableTimer()
        {
        }

        public void Connect(string server, string user, string password, string db)
        {
            Server = server;
            User = user;
            Password = password;
            Database = db;
            x_connect();
        }

        public void Connect()
        {
            x_connect();
        }
        protected virtual void x_connect()
        {
        }
        public virtual void Close()
        {
            // Clears any timeout registered under timerID and resets the ID to 0.
            Node.ClearTimeout(timerID);
            timerID = 0;
        }
        public bool IsLogging
        {
            get
            {
                // Logging follows the process-wide Node.IsDebug flag.
                return Node.IsDebug;
            }
        }
        public void Log(string t)
        {
            if (!IsLogging)
                return;
            Node.Log(t);
        }
        void LogConnections()
        {
        }

        protected virtual NodeDatabaseQuery x_allocQuery()
        {
            return null;
        }
        public void ResetQuery(NodeDatabaseQuery q)
        {
            x_ResetQuery(q);
        }
        protected virtual void x_ResetQuery(NodeDatabaseQuery q)
        {
        }

        public NodeDatabaseQuery GetSelectQuery()
        {
            // Select asks for a read query; insert, update, upsert and delete all ask for a
            // writable one.
            return GetQuery(false);
        }
        public NodeDatabaseQuery GetInsertQuery()
        {
            return GetQuery(true);
        }
        public NodeDatabaseQuery GetUpdateQuery()
        {
            return GetQuery(true);
        }
        public NodeDatabaseQuery GetUpsertQuery()
        {
            return GetQuery(true);
        }
        public NodeDatabaseQuery GetDeleteQuery()
        {
            return GetQuery(true);
        }
        protected NodeDatabaseQuery GetQuery(bool writable)
        {
            while (true)
            {
                // Polls every 10 ms on the calling thread with no timeout, so the caller blocks
                // until a pooled query is Free again or a new one can be allocated.
                NodeDatabaseQuery q = _GetQuery(writable);
                if (q != null)
                    return q;
                System.Threading.Thread.Sleep(10);
            }
        }
        protected virtual NodeDatabaseQuery _GetQuery(bool writable)
        {
            lock (Connections)
            {
                for (int i = 0; i < Connections.Count; i++)
                {
                    NodeDatabaseQuery q = Connections[i];
                    // Free queries are reused first. Busy is set to Allocated inside the lock, so
                    // two threads cannot take the same query.
                    if (q.Busy == NodeDatabase_Busy.Free)
                    {
                        q.Busy = NodeDatabase_Busy.Allocated;
                        // IsQuery is true for reads and false for writes.
                        if (writable)
                            q.IsQuery = false;
                        else
                            q.IsQuery = true;
                        return q;
                    }
                }
                // A new query is created only while the pool is below MaxConnections. With the
                // default of 1, a second concurrent caller waits in GetQuery until the first query
                // is Free again.
                if (Connections.Count < MaxConnections)
                {
                    NodeDatabaseQuery q = x_allocQuery();
                    // The base x_allocQuery returns null, so a backend must override it or nothing
                    // can ever be allocated.
                    if (q != null)
                    {
                        // The new query is linked back to this database before it joins the pool.
                        q.Database = this;
                        q.Busy = NodeDatabase_Busy.Allocated;
                        if (writable)
                            q.IsQuery = false;
                        else
                            q.IsQuery = true;
                        Connections.Add(q);
                        return q;
                    }
                }
            }
            // Returning null makes GetQuery sleep and retry.
            return null;
        }
        public void ExecuteQuery(NodeDatabaseQuery q)
        {
            x_executeQuery(q);
        }
        protected virtual void x_executeQuery(NodeDatabaseQuery q)
        {
            Assert.Fail();
        }
        public string UpgradeTable(DataDictionaryTable fromTable, DataDictionaryTable toTable)
        {
            return x_upgradeTable(fromTable, toTable);
        }
        protected virtual string x_upgradeTable(
            DataDictionaryTable fromTable, DataDictionaryTable toTable)
        {
            // Backends override this. The base version fails an assertion and, if execution
            // continues, returns a string starting with ERROR.
            Assert.Fail();
            return "ERROR Not implemented";
        }
        public string CreateTable(DataDictionaryTable table)
        {
            return x_createTable(table);
        }
        protected virtual string x_createTable(DataDictionaryTable table)
        {
            // Same pattern as x_upgradeTable: backends override this, and the base version asserts
            // failure.
            Assert.Fail();
            return "ERROR Not implemented";
        }

        public void LogStats()
        {
        }


    }

}
