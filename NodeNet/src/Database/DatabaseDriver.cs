using System;
using System.Collections.Generic;

namespace NodeNet.Database
{
    // ======================================================================================
    // === CreateTableResult
    // ======================================================================================

    /// <summary>
    /// Holds the result of a CreateTable() (or UpgradeTable()) asynchronous call.
    /// </summary>
    public class CreateTableResult
    {
        /// <summary>
        /// Status can be OK or ERROR
        /// </summary>
        public string Status;

        /// <summary>
        /// Key (if any) of the table that causes the error.  Error would be something like a primary key conflict.
        /// </summary>
        public int Key;

        /// <summary>
        /// Table (if any) that is referred to by a key.
        /// </summary>
        public DataDictionaryTable Table;

    }

    // ======================================================================================
    // === DatabaseDriver
    // ======================================================================================

    /// <summary>
    /// Implements the root object for a database driver.
    /// 
    /// On this object are all promise-based operations that may be called by 
    /// the user, with support code for queing up multiple requests.
    /// </summary>
	public abstract class DatabaseDriver : EventEmitter
    {
        /// <summary>
        /// Gets this instance's unique ID.  This value is unique per instance of DatabaseDriver.
        /// </summary>
        public string ID;

        /// <summary>
        /// A driver with a Parent is one pooled connection; the root driver, with no Parent, owns
        /// the queue, the pool and the timer.
        /// </summary>
        protected DatabaseDriver Parent;
        /// <summary>
        /// Upper limit for Connections; FindFreeConnection creates connections only up to this
        /// number.
        /// </summary>
        public int MaxConnections;
        protected List<DatabaseDriver> Connections;

        /// <summary>
        /// Gets (or sets) maximum duration (in milliseconds) of a query.  Longer queries
        /// cause an emit of the LongQuery message.  Setting it to 0 disables the message.
        /// Default value is 5 seconds. (5000ms)
        /// </summary>
        public int MaxQueryDuration;

        /// <summary>
        /// This gets (or sets) the server's hostname or IP address.  
        /// Example "localhost" or "192.168.1.10"
        /// </summary>
        public string Server;

        /// <summary>
        /// Gets (or sets) the username used to authenticate with the database server.
        /// </summary>
        public string User;

        /// <summary>
        /// Gets (or sets) the plaintext password used to authenticate with the database server.
        /// </summary>
        public string Password;

        /// <summary>
        /// Gets (or sets) the name of the database to use on the database server.
        /// </summary>
        public string Database;

        /// <summary>
        /// Not for public use!  Indicates whether this driver is currently executing a query.
        /// </summary>
        protected DatabaseDriver_Busy Busy;
        private long timerID;
        /// <summary>
        /// Tick count when the background work started, or 0 while the query is still waiting to
        /// run; OnTimer skips 0.
        /// </summary>
        private int tcQueryBegin;
        protected DBQuery CurrentQuery;

        /// <summary>
        /// Create a database driver . .
        /// </summary>
        public DatabaseDriver()
        {
            locker = new object();
            timerID = 0;
            ID = Node.GetObjectID().ToString();
            MaxQueryDuration = 5000; // Emit a warning for queries taking longer than 5 seconds
            Busy = DatabaseDriver_Busy.Free;
            MaxConnections = 1;

            QueryQueue = new Queue<DBQuery>();
            Connections = new List<DatabaseDriver>();
        }

        /// <summary>
        /// (static) Connect to a database with a connection string.
        /// Supported is [sqlite]
        /// </summary>
        public static DatabaseDriver Connect(string connectionString)
        {
            DatabaseDriver ret;
            string al = connectionString;
            if (al == null) return null;
            // The prefix match ignores case, but the rest of the string is read from the original
            // text.
            al = al.ToUpper();
            if (al.StartsWith("[SQLITE]"))
                ret = new Sqlite3DatabaseDriver();
            else
                return null;

            // Settings are semicolon-separated NAME=value pairs after the "]"; names ignore case,
            // pairs without "=" are skipped, and only DATABASE is used.
            al = connectionString.Substring(connectionString.IndexOf("]") + 1);
            string[] split = al.Split(new char[] { ';' });
            for (int n = 0; n <= split.GetUpperBound(0); n++)
            {
                int i = split[n].IndexOf("=");
                if (i == -1)
                    continue;
                string name = split[n].Substring(0, i).ToUpper();
                string value = split[n].Substring(i + 1);
                switch (name)
                {
                    case "DATABASE":
                        ret.Database = value;
                        break;
                }
            }
            ret.Connect();
            return ret;
        }



        /// <summary>
        /// Start the query timer
        /// </summary>
        void EnableTimer()
        {
            if (timerID != 0)
                return;
            // Connections share the root's single timer.
            if (Parent != null)
                Parent.EnableTimer();
            else
                timerID = Node.SetTimeout(1000, OnTimer);
        }

        /// <summary>
        /// Stop the query timer once no connection is busy
        /// </summary>
        void DisableTimer()
        {
            if (Parent != null)
            {
                Parent.DisableTimer();
                return;
            }
            if (timerID == 0)
                return;
            // The timer keeps running while any pooled connection is still busy.
            for (int n = 0; n < Connections.Count; n++)
            {
                DatabaseDriver c = Connections[n];
                if (c.Busy != DatabaseDriver_Busy.Free)
                    return;
            }
            Node.ClearTimeout(timerID);
            timerID = 0;
        }

        /// <summary>
        /// When the query timer fires
        /// </summary>
        void OnTimer()
        {
            if (Parent != null)
                return;

            if (MaxQueryDuration == 0)
                return;

            // Check for long running queries
            int tcStale = Environment.TickCount - MaxQueryDuration;
            for (int n = 0; n < Connections.Count; n++)
            {
                DatabaseDriver c = Connections[n];
                if (c.Busy != DatabaseDriver_Busy.Free)
                {
                    // 0 means the background work has not started, so a query still waiting for a
                    // thread is not reported.
                    if (c.tcQueryBegin != 0)
                        if (c.tcQueryBegin < tcStale)
                        {
                            Node.Log("Query has been running too long. Query is:", "OnTimer");
                            Node.Log(c.CurrentQuery.Sql, "OnTimer");
                            Node.Log(c.CurrentQuery.StackTrace, "OnTimer");
                            Node.EmitError("errLongQuery", null);
                        }
                }
            }


            // Re-armed on every tick so the timer repeats until DisableTimer clears it.
            timerID = Node.SetTimeout(1000, OnTimer);
        }

        /// <summary>
        /// (interface) Called when the connection to the database server has been established.
        /// </summary>
        protected virtual void x_connect()
        {
        }

        /// <summary>
        /// Close the database connection
        /// </summary>
        public virtual void Close()
        {
            // Only this driver's own timer is cleared; pooled connections do not close here.
            Node.ClearTimeout(timerID);
            timerID = 0;
        }

        /// <summary>
        /// (interface) Called when a query needs to be executed.
        /// </summary>
        protected virtual void x_executeQuery(DBQuery q)
        {
            Assert.Fail();
        }

        /// <summary>
        /// (interface) Called when UpgradeTable is called.  This upgrades an existing table in 
        /// the database with additional fields, data, indices, etc.
        /// </summary>
        protected virtual void x_upgradeTable(DataDictionaryTable fromTable, DataDictionaryTable toTable, CreateTableCallback callback)
        {
            Assert.Fail();
        }

        /// <summary>
        /// (interface) Called when the user wants to create a table.  Create a table regardless of fields or indices or whatever
        /// they are great.
        /// </summary>
        protected virtual void x_createTable(DataDictionaryTable table, CreateTableCallback callback)
        {
            Assert.Fail();
        }

        /// <summary>
        /// Called when the framework needs to allocate another connection
        /// </summary>
        protected virtual DatabaseDriver x_allocConnection()
        {
            return null;
        }

        /// <summary>
        /// (public) Connect to the database using the settings specified by the caller.
        /// </summary>
        public void Connect(string server, string user, string password, string db)
        {
            Server = server;
            User = user;
            Password = password;
            Database = db;
            x_connect();
        }

        /// <summary>
        /// (public) Connect to the database using connection settings specified on this
        /// object with the Server, User, Password, and Database properties.
        /// </summary>
        public void Connect()
        {
            x_connect();
        }

        /// <summary>
        /// (public) Indicates whether logging is on for this object (IsDebug=true in Node object)
        /// See Log() for code that writes to the log if this returns true.
        /// </summary>
		public bool IsLogging
        {
            get
            {
                return Node.IsDebug;
            }
        }

        /// <summary>
        /// (public) Log a message to console.
        /// </summary>
		public void Log(string t)
        {
            if (!IsLogging)
                return;

            Node.Log(t, "Log");
        }

        /// <summary>
        /// (public) Executes a query that returns results in rows and columns.  
        /// </summary>
        public void ExecuteQuery(DBQuery query)
        {
            query.IsQuery = true;
            Queue(query);
        }

        /// <summary>
        /// (public) Executes a query that returns no query results (just modifies or creates something).
        /// </summary>
        public void ExecuteNonQuery(DBQuery query)
        {
            query.IsQuery = false;
            Queue(query);
        }


        Queue<DBQuery> QueryQueue;
        bool isScheduled;
        object locker;

        /// <summary>
        /// Execute the query now if a connection is free, otherwise queue it
        /// </summary>
        void Queue(DBQuery query)
        {
            lock (QueryQueue)
            {
                Assert.AreEqual(this, query.Driver, "query.Driver was not for this driver");
                if (query.StackTrace == null)
                    query.StackTrace = Environment.StackTrace;
                // Reached when the current query is issued again from inside a result callback on
                // a busy connection. This path queues the background step again on that connection.
                if (Busy == DatabaseDriver_Busy.Executing && query == CurrentQuery)
                {
                    // User called from within the query result event
                    Assert.IsNotNull(Parent);
                    Node.QueueBackground(OnExecute_Background);
                    return;
                }
                // Queries made on a connection are sent up to the root, which owns the queue.
                if (Parent != null)
                {
                    query.Driver = Parent;
                    Parent.Queue(query);
                    return;
                }

                // Runs immediately only when nothing is waiting, so queued queries keep their
                // order; otherwise it waits for pop.
                if (QueryQueue.Count == 0)
                    if (ExecuteItem(query))
                        return;
                QueryQueue.Enqueue(query);
            }
        }

        void LogConnections()
        {
            Assert.IsNull(Parent);
            for(int n = 0; n < Connections.Count; n++)
            {
                DatabaseDriver d = Connections[n];
                try
                {
                    if (d.CurrentQuery == null)
                        Node.Log("  " + (n + 1) + ". ID=" + d.ID + ", Busy=" + d.Busy);
                    else
                        Node.Log("  " + (n + 1) + ". ID=" + d.ID + ", Busy=" + d.Busy + " , SQL=" + d.CurrentQuery.Sql);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Execute the query on a free connection, if there is one
        /// </summary>
        bool ExecuteItem(DBQuery query)
        {
            Assert.IsNull(Parent);
            Assert.AreEqual(DatabaseDriver_Busy.Free, Busy);
            try
            {
                Assert.IsNotNull(query);
                Assert.IsNotNull(query.Driver);
                Assert.AreEqual(this, query.Driver, "query.Driver was not for this driver");
                // query.Driver is this root, so this checks that the root itself is Free;
                // connections are what get marked busy.
                Assert.AreEqual(DatabaseDriver_Busy.Free, query.Driver.Busy);

                DatabaseDriver free = FindFreeConnection(query);
                if (free == null)
                {
                    return false;
                }

                free.ExecuteDBQuery(query);
                return true;
            }
            catch (Exception e)
            {
                // A failure is logged and passed on to the caller.
                Node.Log(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Execute the specified sql, with the params as the values to be filled in.
        /// </summary>
        public void ExecuteQuery(string sql, object[] param, DBQueryCallback cb)
        {
            DBQuery q = new DBQuery();
            q.Driver = this;
            q.Sql = sql;
            q.Param = param;
            q.Callback = cb;
            ExecuteQuery(q);
        }

        /// <summary>
        /// Execute the specified sql, with the params as the values to be filled in.
        /// </summary>
        public void ExecuteNonQuery(string sql, Object[] param, DBQueryCallback cb = null)
        {
            DBQuery q = new DBQuery();
            q.Driver = this;
            q.Sql = sql;
            q.Param = param;
            q.Callback = cb;
            ExecuteNonQuery(q);
        }

        /// <summary>
        /// Convert an existing table in the database to conform to a new schema.
        /// </summary>
        /// <param name="fromTable">Description of table you have.</param>
        /// <param name="toTable">Description of table you'd like it to look like.</param>
        /// <param name="callback">Call when complete.</param>
        public void UpgradeTable(DataDictionaryTable fromTable, DataDictionaryTable toTable, CreateTableCallback callback = null)
        {
            x_upgradeTable(fromTable, toTable, callback);
        }

        /// <summary>
        /// Create a new table given a schema.
        /// </summary>
        public void CreateTable(DataDictionaryTable table, CreateTableCallback callback = null)
        {
            x_createTable(table, callback);
        }

        /// <summary>
        /// Return an instance of InsertQuery tied to this driver.
        /// InsertQuery inherits DBQuery.
        /// To execute the query, call ExecuteNonQuery.
        /// </summary>
        public InsertQuery GetInsertQuery()
        {
            InsertQuery ret = new InsertQuery();
            ret.Driver = this;
            return ret;
        }

        /// <summary>
        /// Return an instance of UpdateQuery tied to this driver.
        /// UpdateQuery inherits DBQuery.
        /// To execute the query, call ExecuteNonQuery.
        /// </summary>
        public UpdateQuery GetUpdateQuery()
        {
            UpdateQuery ret = new UpdateQuery();
            ret.Driver = this;
            return ret;
        }

        /// <summary>
        /// Return an instance of UpsertQuery tied to this driver.
        /// UpsertQuery inherits DBQuery.
        /// To execute the query, call ExecuteQuery.
        /// </summary>
        public UpsertQuery GetUpsertQuery()
        {
            UpsertQuery ret = new UpsertQuery();
            ret.Driver = this;
            return ret;
        }

        /// <summary>
        /// Return an instance of DeleteQuery tied to this driver.
        /// DeleteQuery inherits DBQuery.
        /// To execute the query, call ExecuteNonQuery.
        /// </summary>
        public DeleteQuery GetDeleteQuery()
        {
            DeleteQuery ret = new DeleteQuery();
            ret.Driver = this;
            return ret;
        }

        /// <summary>
        /// Return an instance of SelectQuery tied to this driver.
        /// SelectQuery inherits DBQuery.
        /// To execute the query, call ExecuteQuery.
        /// </summary>
        public SelectQuery GetSelectQuery()
        {
            SelectQuery ret = new SelectQuery();
            ret.Driver = this;
            return ret;
        }


        /// <summary>
        /// Log performance statistics
        /// </summary>
        public void LogStats()
        {
            int busy = 0;
            for (int n = 0; n < Connections.Count; n++)
            {
                DatabaseDriver c = Connections[n];
                if (c.Busy != DatabaseDriver_Busy.Free)
                {
                    busy++;
                    Log("Executing " + c.CurrentQuery.Sql);
                }
            }
        }

        

        /// <summary>
        /// Find or create a connection that is free to work with
        /// </summary>
        protected virtual DatabaseDriver FindFreeConnection(DBQuery query)
        {
            Assert.IsNull(Parent);

            DatabaseDriver c;
            for (int n = 0; n < Connections.Count; n++)
            {
                c = Connections[n];
                if (c.Busy == DatabaseDriver_Busy.Free)
                {
                    bool isFree = false;
                    // Checked again under the lock so two threads cannot both claim the same
                    // connection; Allocated reserves it until ExecuteDBQuery marks it Executing.
                    lock (locker)
                    {
                        if (c.Busy == DatabaseDriver_Busy.Free)
                        {
                            isFree = true;
                            c.SetBusy(DatabaseDriver_Busy.Allocated);
                        }
                    }
                    if (isFree)
                        return c;
                }
            }
            lock (Connections)
            {
                if (Connections.Count < MaxConnections)
                {
                    c = x_allocConnection();
                    if (c != null)
                    {
                        // x_allocConnection must return a connection whose Parent is already this
                        // root.
                        Assert.AreEqual(this, c.Parent);
                        Connections.Add(c);
                        return c;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Called from a ForeGround event.  We need to pop back to the root driver,
        /// to empty its queue.
        /// </summary>
        protected void pop()
        {
            if (isScheduled)
            {
                Assert.AreEqual(false, isScheduled);
            }
            // Frees this connection first, then the root takes the next waiting query, which finds
            // at least this connection free.
            CurrentQuery = null;
            SetBusy(DatabaseDriver_Busy.Free);
            if (this.Parent != null)
                Parent.pop();
            else
            {
                // Pop the next item off the list, if there is one
                lock (QueryQueue)
                {
                    if (QueryQueue.Count != 0)
                    {
                        DBQuery q = QueryQueue.Dequeue();
                        // The freed connection should take the query at once, so a false result
                        // here fails the assertion.
                        Assert.AreEqual(true, ExecuteItem(q));
                    }
                }
            }
        }

        /// <summary>
        /// Set the busy state
        /// </summary>
        protected void SetBusy(DatabaseDriver_Busy b)
        {
            Busy = b;
            if (Busy == DatabaseDriver_Busy.Free)
                DisableTimer();
            else
                EnableTimer();
        }

        /// <summary>
        /// Get the busy state
        /// </summary>
        public DatabaseDriver_Busy GetBusy()
        {
            return Busy;
        }

        /// <summary>
        /// Start executing a query on this connection in the background
        /// </summary>
        void ExecuteDBQuery(DBQuery query)
        {
            Assert.IsNotNull(Parent);

            // The query is moved onto the connection so that callbacks and nested queries reach
            // this connection.
            query.Driver = this;
            SetBusy(DatabaseDriver_Busy.Executing);
            // Reset so OnTimer does not time a query whose background work has not started.
            tcQueryBegin = 0;
            CurrentQuery = query;
            Node.QueueBackground(OnExecute_Background);
        }

        /// <summary>
        /// Execute the query in the background
        /// </summary>
        void OnExecute_Background()
        {
            // Timing starts on the background thread, so time spent waiting for a thread is not
            // counted.
            tcQueryBegin = Environment.TickCount;
            ExecuteDBQueryInBackground(CurrentQuery);

        }

        /// <summary>
        /// Schedules the query callback on the foreground thread (GMAIN)
        /// </summary>
        protected void ResultsReady(bool moreToCome)
        {
            // Implementations may call this several times per query with moreToCome true for
            // partial results; only the final call marks Finished.
            isScheduled = true;
            if (!moreToCome)
                SetBusy(DatabaseDriver_Busy.Finished);
            Node.NextTick(OnExecute_Foreground);
        }

        /// <summary>
        /// This gets run in the foreground thread (GMAIN)
        /// </summary>
        void OnExecute_Foreground()
        {
            isScheduled = false;
            CurrentQuery.GetNextCalled = false;
            // The state is taken before the callback, because the callback may change Busy.
            DatabaseDriver_Busy state = Busy;
            try
            {
                if (CurrentQuery.Callback != null)
                    CurrentQuery.Callback(CurrentQuery);
            }
            catch (Exception e)
            {
                Node.EmitError("Database.UnhandledException", e.ToString());
            }

            if (state == DatabaseDriver_Busy.Finished)
            {
                // A Finished query must still be Finished after its callback; anything else fails
                // the assertion.
                if (Busy != DatabaseDriver_Busy.Finished)
                {
                    Assert.Fail();
                }

                pop();
            }
        }

        /// <summary>
        /// (interface) Called when a query should be executed in a background thread.  See ExecuteDBQuery() for more
        /// details on its use.
        /// </summary>
        protected virtual void ExecuteDBQueryInBackground(DBQuery query)
        {
            Assert.Fail();
        }

        /// <summary>
        /// (interface) Executes an InsertQuery.
        /// </summary>
        public virtual void ExecuteInsert(InsertQuery query)
        {
            Assert.Fail();
        }

        /// <summary>
        /// (interface) Executes a SelectQuery.
        /// </summary>
        public virtual void ExecuteSelect(SelectQuery query)
        {
            Assert.Fail();
        }

        /// <summary>
        /// (interface) Executes an UpsertQuery.
        /// </summary>
        public virtual void ExecuteUpsert(UpsertQuery query, string op)
        {
            Assert.Fail();

        }

        /// <summary>
        /// (interface) Executes an UpdateQuery.
        /// </summary>
        public virtual void ExecuteUpdate(UpdateQuery query)
        {
            Assert.Fail();
        }

        /// <summary>
        /// (interface) Executes a DeleteQuery.
        /// </summary>
        public virtual void ExecuteDelete(DeleteQuery query)
        {
            Assert.Fail();
        }

        public static void reportError(string sql, object err)
        {
        }
    }


    // ======================================================================================
    // === DatabaseJoinField
    // ======================================================================================

    /// <summary>
    /// Summary description for DatabaseJoinField
    /// </summary>
    public class DatabaseJoinField
    {

        /// <summary>
        /// Name of the left field name
        /// </summary>
        public string LeftField;

        /// <summary>
        /// Name of the right field name, or literal string value to compare to
        /// </summary>
        public string RightField;
        public bool RightIsField;

        /// <summary>
        /// Create a field
        /// </summary>
        public DatabaseJoinField()
		{
            // True means RightField names a column; false means it is a literal value to compare
            // with.
            RightIsField = true;
        }

        /// <summary>
        /// Create a field
        /// </summary>
        public DatabaseJoinField(string leftField, string rightField)
		{
            LeftField = leftField;
            RightField = rightField;
            RightIsField = true;
        }

    }

    // ======================================================================================
    // === DatabaseJoin
    // ======================================================================================

    /// <summary>
    /// Summary description for DatabaseJoin
    /// </summary>
    public class DatabaseJoin {

        /// <summary>
        /// Left, Inner, Right, etc
        /// </summary>
        public DatabaseJoinType JoinType;

        /// <summary>
        /// Name of the table to join
        /// </summary>
        public string TableName;

        /// <summary>
        /// Optional name of an alias to use for this table
        /// </summary>
        public string Alias;

        /// <summary>
        /// List of fields to compare on the join
        /// </summary>
        public List<DatabaseJoinField> Fields;

        /// <summary>
        /// Create a new join
        /// </summary>
		public DatabaseJoin()
        {
            Fields = new List<DatabaseJoinField>();
        }

        /// <summary>
        /// Create a new join
        /// </summary>
		public DatabaseJoin(DatabaseJoinType joinType, string tableName, string alias)
        {
            JoinType = joinType;
            TableName = tableName;
            Alias = alias;
            Fields = new List<DatabaseJoinField>();
        }
    }
}
