/*
 * Runs database work against an SQLite file through the System.Data.SQLite provider. Connecting
 * opens one SQLiteConnection, and driver instances made by x_allocConnection share it. Queries are
 * turned into SQL by Sqlite3QueryBuilder and executed in the background, where rows are read in
 * batches across repeated calls. The onSelect, onCount, onInsert, onUpdate and onDelete handlers
 * copy a finished DBQuery's outcome into its typed result and complete the originating query.
 * Writes run one at a time inside a serializable transaction, provider errors become short status
 * strings, and table creation is handed to Sqlite3CreateTable.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using NodeNet;

namespace NodeNet.Database
{
    public class Sqlite3DatabaseDriver : DatabaseDriver
    {
        /// <summary>
        /// Set during connect when the database file did not exist before opening it.
        /// </summary>
        public bool IsNew = false;
        /// <summary>
        /// Shared by every driver made through x_allocConnection from this one.
        /// </summary>
        SQLiteConnection dbcon;
        /// <summary>
        /// DbCmd and Reader persist between background calls while a query's rows are paged, and
        /// are cleared when a query finishes, fails or is aborted.
        /// </summary>
        System.Data.IDbCommand DbCmd;
        System.Data.IDataReader Reader;

        protected override void x_connect()
        {
            try
            {
                IsNew = false;
                String file =  NodeNet.NodeFile.ResolveFileName(Database);
                String ConnectionString = "Data Source=" + file;
                // Checked before Open, so IsNew reflects the state before the connection was made.
                if(!File.Exists(file))
                    IsNew = true;

                dbcon = new SQLiteConnection(ConnectionString);
                dbcon.Open();
            }
            catch(Exception e)
            {
                Node.Error("Could not open '" + NodeFile.ResolveFileName(Database) + "'. " + e.ToString());
                Assert.Fail();
            }
        }

        protected override DatabaseDriver x_allocConnection()
        {
            Node.Log("x_allocConnection", "x_allocConnection");
            Sqlite3DatabaseDriver driver = new Sqlite3DatabaseDriver();
            driver.Parent = this;
            driver.Database = Database;
            // The new driver reuses this connection instead of opening its own.
            driver.dbcon = dbcon;

            return driver;
        }

        /// <summary>
        /// Holds back a write while any other driver in Connections is running a write, returning
        /// null instead of a connection; reads are not held back here and go straight to the base
        /// search.
        /// </summary>
        protected override DatabaseDriver FindFreeConnection(DBQuery query)
        {

            if(!query.IsQuery)  // Only one insert, update or delete query at a time
            {
                foreach(DatabaseDriver d in Connections)
                {
                    if(d == this) continue;

                    Sqlite3DatabaseDriver driver = (Sqlite3DatabaseDriver) d;
                    if(driver.CurrentQuery != null)
                    {
                        if(!driver.CurrentQuery.IsQuery)
                            return null;
                    }
                }
            }

            return base.FindFreeConnection(query);
        }

        /// <summary>
        /// Closes and forgets the connection before the base class cleanup.
        /// </summary>
        public override void Close()
        {
            if(dbcon != null)
            {
                dbcon.Close();
                dbcon = null;
            }
            base.Close();
        }

        private void ParseQueryAndParam(string sql, object[] param)
        {
            if(param == null || param.GetUpperBound(0)==-1)
            {
                Node.Log(sql, "ParseQueryAndParam");
                Node.Log("  no parameters", "ParseQueryAndParam");
                DbCmd.CommandText = sql;
            }
            else
            {
                foreach(object p in param)
                {
                    int x = sql.IndexOf("?");
                    if(x == -1) return;

                    String pName = "@p" + DbCmd.Parameters.Count;
                    sql = sql.Substring(0, x) + pName + sql.Substring(x+1);

                    System.Data.IDataParameter dbp = DbCmd.CreateParameter();
                    dbp.ParameterName = pName;

					if(p is String ) {
						dbp.DbType = System.Data.DbType.String;
						dbp.Value = p;
					}
					else if(p is Int32) {
						dbp.DbType = System.Data.DbType.Int32;
						dbp.Value = p;
					}
					else if(p is Int16) {
						dbp.DbType = System.Data.DbType.Int16;
						dbp.Value = p;
					}
					else if(p is Int64) {
						dbp.DbType = System.Data.DbType.Int64;
						dbp.Value = p;
					}
					else if(p == null) {
						dbp.Value = DBNull.Value;
					}
					else if(p is Decimal) {
						dbp.DbType = System.Data.DbType.Decimal;
						dbp.Value = p;
					}
					else {
						Assert.Fail("Type not handled: " + p.GetType());
					}

                    if(p != null)
                    {
                        Log("  " + pName + " = [" + p.ToString() + "]");
                    }
                    else
                    {
                        Log("  " + pName + " = null");
                    }

                    DbCmd.Parameters.Add(dbp);
                }

                DbCmd.CommandText = sql;
            }
        }

        /// <summary>
        /// Keeps DbCmd and Reader between calls, so a call with DbCmd already set skips building
        /// and executing and resumes reading. ResultsReady(true) reports a full batch with more
        /// rows possibly pending; ResultsReady(false) reports the end, including after an error.
        /// </summary>
        protected override void ExecuteDBQueryInBackground(DBQuery query)
        {
            // Must run off the event thread; an aborted query releases the reader and command and
            // calls pop instead of reporting results.
            Assert.AreEqual(false, Node.IsEventThread());

            if(query.Aborted) // Front-end has lost interest in the results
            {
                if(Reader != null) { Reader.Close(); Reader = null; }
                if(DbCmd != null) { DbCmd.Dispose(); DbCmd = null; }
                pop();
                return;
            }

            if(DbCmd == null)
            {
                Node.Log("Executing " + ID + ", " + query.Sql, "ExecuteDBQueryInBackground");
                DbCmd = dbcon.CreateCommand();
                ParseQueryAndParam(query.Sql, query.Param);

                System.Data.IDbTransaction trans = null;

                try
                {
                    // Status is preset to OK and replaced only in the catch blocks below.
                    query.Status = "OK";
                    if(query.IsQuery)
                    {
                        query.FirstRecord = 0;
                        query.RecordCount = 0;
                        Reader = DbCmd.ExecuteReader();
                    }
                    else
                    {
                        // Writes run in a serializable transaction that is committed right away,
                        // and RecordCount holds the rows affected.
                        trans = dbcon.BeginTransaction(System.Data.IsolationLevel.Serializable);
                        DbCmd.Transaction = trans;
                        query.RecordCount = DbCmd.ExecuteNonQuery();
                        trans.Commit();
                    }
                }
                catch(SQLiteException e)
                {
                    Log(e.ToString());
                    Log(query.Sql);
                    Log("ErrorCode: " + e.ErrorCode);
                    Log("ResultCode: " + e.ResultCode);
                    if(trans != null) trans.Rollback();
                    // The provider's result code becomes a short status string, e.g. a constraint
                    // violation gives CONSTRAINT.
                    query.Status = TranslateNativeErrorCode(e.ResultCode);
                    query.Aborted = true;
                    DbCmd.Dispose(); DbCmd = null;
                    if(Reader != null) { Reader.Close(); Reader = null; }
                    ResultsReady(false); // Done with query!
                    return;
                }
                catch(Exception e)
                {
                    // Any other failure gets the generic ERROR status.
                    Node.Log("Error in SQLITE: " + e.ToString(), "ExecuteDBQueryInBackground");
                    if(trans != null) { trans.Rollback(); trans.Dispose(); }
                    query.Status = "ERROR";
                    query.Aborted = true;
                    DbCmd.Dispose(); DbCmd = null;
                    if(Reader != null) { Reader.Close(); Reader = null; }
                    ResultsReady(false); // Done with query!
                    return;
                }

                // Column names are captured once, on the call that opened the reader; a write
                // releases its command at once.
                if(query.IsQuery && Reader != null)
                {
                    int maxFields = Reader.FieldCount;
                    query.Columns = new String[maxFields];

                    for(int i=0; i<maxFields; i++)
                    {
                        query.Columns[i] = Reader.GetName(i);
                    }
                }
                else
                {
                    DbCmd.Dispose();
                    DbCmd = null;
                }

            }

            if(query.IsQuery && Reader != null)
            {
                query.Records = new List<DBQueryRecord>();
                query.CurrentRecord = 0;

                // FirstRecord advances past the batch delivered by the previous call; e.g. with
                // BatchSize 100, the first call keeps it at 0, the second makes it 100 and the
                // third 200.
                query.FirstRecord += query.RecordCount;
                query.RecordCount = 0;

                Node.Log("Query is " + query.Sql, "ExecuteDBQueryInBackground");

                int maxFields = Reader.FieldCount;
                query.RecordCount = 0;
                while(Reader.Read())
                {
                    DBQueryRecord rec = new DBQueryRecord();
                    rec.Values = new object[maxFields];
                    query.Records.Add(rec);


                    query.RecordCount++;
                    Reader.GetValues(rec.Values);

                    for(int v=0; v<=rec.Values.GetUpperBound(0); v++)
                    {
                        // SQL NULLs reach callers as null rather than DBNull.
                        if(rec.Values[v] == DBNull.Value) rec.Values[v] = null;
                    }

                    if(query.RecordCount == query.BatchSize)  // Ready to propose results ready, yield to the UI thread
                    {
                        if(query is SelectQueryResult)
                        {
                            SelectQueryResult sq = (SelectQueryResult) query;
                            // A MaxRemaining of zero puts no cap on the rows read; otherwise it
                            // counts down by whole batches. E.g. MaxRemaining 200 with BatchSize
                            // 100 reaches 0 after the second batch, which closes the reader and
                            // reports the end even if more rows exist.
                            if(sq.MaxRemaining != 0)
                            {
                                sq.MaxRemaining -= query.RecordCount;
                                if(sq.MaxRemaining == 0)
                                {
                                    Reader.Close();  // Stop paging through this result
                                    Reader = null;
                                    DbCmd.Dispose();
                                    DbCmd = null;
                                    ResultsReady(false);  // Tell UI thread the bad news, there are probably more results but caller doesn't care
                                    return;
                                }
                            }
                        }

                        // A full batch with rows possibly left: the reader and command stay open
                        // for the next call.
                        ResultsReady(true);
                        return;
                    }
                }
                // The reader ran out of rows before filling a batch, so this batch is the last.
                Reader.Close();
                Reader = null;
                DbCmd.Dispose();
                DbCmd = null;
            }

            ResultsReady(false); // Done with query!
        }

        internal void onSelect(DBQuery q)
        {
            // Here the DBQuery itself is the result object, while the other handlers take theirs
            // from q.User.
            SelectQueryResult r = (SelectQueryResult) q;
            r.Query.Complete(r);
            return;
        }

        internal void onCount(DBQuery q)
        {
            CountQueryResult r = (CountQueryResult) q.User;

            r.Status = q.Status;
            if(r.Status == "OK")
            {
                // The unboxing cast requires the value to be boxed as a long; on a failed query
                // the count is -1 instead.
                r.RecordCount = (long) q.GetValue(0); // First row, first column
            }
            else
            {
                Node.Log(r.Status, "onCount");
                r.RecordCount = -1;
            }

            r.Query.Complete(r);
        }

        /// <summary>
        /// Select, insert, update and delete each build their SQL with a fresh Sqlite3QueryBuilder;
        /// selects go through ExecuteQuery and the rest through ExecuteNonQuery.
        /// </summary>
        public override void ExecuteSelect(SelectQuery query)
        {
            Sqlite3QueryBuilder builder = new Sqlite3QueryBuilder();
            ExecuteQuery(builder.Build(this, query));

            return;
        }

        public override void ExecuteInsert(InsertQuery query)
        {
            Sqlite3QueryBuilder builder = new Sqlite3QueryBuilder();
            ExecuteNonQuery(builder.Build(this, query));
        }

        internal void onInsert(DBQuery q)
        {
            InsertQueryResult r = (InsertQueryResult) q.User;

            r.Status = q.Status;
            if(r.Status == "OK")
            {
                r.RowsAffected = q.RecordCount;
            }
            else
            {
                r.RowsAffected = -1;
            }

            r.Query.Complete(r);
        }

        /// <summary>
        /// UPSERT tries an insert of key and value fields and, if it fails with any status, retries
        /// as UPDATE matching every key field by equality; INSERT reports the insert's status as
        /// is; any other op updates directly. E.g. an UPSERT whose insert fails with CONSTRAINT
        /// ends as UPDATED if the update succeeds.
        /// </summary>
        public override void ExecuteUpsert(UpsertQuery query, string op)
        {
            if(op == "UPSERT" || op == "INSERT")
            {
                InsertQuery ins = GetInsertQuery();
                ins.BaseTable = query.BaseTable;
                foreach(InsertField f in query.KeyFields) ins.Fields.Add(f);
                foreach(InsertField f in query.Fields) ins.Fields.Add(f);

                ins.Execute(delegate(InsertQueryResult result)
                {
                    if(result.Status == "OK" || op == "INSERT")
                    {
                        UpsertQueryResult ra = new UpsertQueryResult();
                        ra.Query = query;
                        ra.DBQuery = result.DBQuery;
                        if(result.Status == "OK")
                            ra.Status = "INSERTED";
                        else
                            ra.Status = result.Status;
                        ra.RowsAffected = result.RowsAffected;
                        query.Complete(ra);
                    }
                    else
                        ExecuteUpsert(query, "UPDATE");
                }, null);
            }
            else
            {
                UpdateQuery upd = GetUpdateQuery();
                upd.BaseTable = query.BaseTable;
                foreach(InsertField f in query.KeyFields)
                {
                    // Key fields only filter the update and are not written.
                    upd.AddWhere(f.Name, FilterOperation.IsEqualTo, f.Value);
                }
                foreach(InsertField f in query.Fields)
                    upd.Fields.Add(f);

                upd.Execute(delegate(UpdateQueryResult result)
                {
                    UpsertQueryResult ra = new UpsertQueryResult();
                    ra.Query = query;
                    ra.DBQuery = result.DBQuery;
                    if(result.Status == "OK")
                        ra.Status = "UPDATED";
                    else
                        ra.Status = result.Status;
                    ra.RowsAffected = result.RowsAffected;
                    query.Complete(ra);
                }, null);
            }
        }

        public override void ExecuteUpdate(UpdateQuery query)
        {
            Sqlite3QueryBuilder builder = new Sqlite3QueryBuilder();
            ExecuteNonQuery(builder.Build(this, query));
        }

        internal void onUpdate(DBQuery q)
        {
            UpdateQueryResult r = (UpdateQueryResult) q.User;
            r.Status = q.Status;
            if(r.Status == "OK")
            {
                r.RowsAffected = q.RecordCount;
            }
            else
            {
                r.RowsAffected = -1;
            }

            r.Query.Complete(r);
        }

        public override void ExecuteDelete(DeleteQuery query)
        {
            Sqlite3QueryBuilder builder = new Sqlite3QueryBuilder();
            ExecuteNonQuery(builder.Build(this, query));
        }

        internal void onDelete(DBQuery q)
        {
            DeleteQueryResult r = (DeleteQueryResult) q.User;
            r.Status = q.Status;
            if(r.Status == "OK")
            {
                r.RecordsDeleted = q.RecordCount;
            }
            else
            {
                // A failed delete reports zero records deleted, whereas failed inserts and updates
                // report -1.
                r.RecordsDeleted = 0;
            }

            r.Query.Complete(r);
        }

        /// <summary>
        /// Maps provider result codes to short status strings: Done maps to OK like Ok does, Empty
        /// uses NodeDatabase.EMPTY, and unlisted codes give ERROR followed by the code's text.
        /// </summary>
        String TranslateNativeErrorCode(SQLiteErrorCode c)
        {
            if(c == SQLiteErrorCode.Ok) return "OK";
            if(c == SQLiteErrorCode.Error) return "ERROR";
            if(c == SQLiteErrorCode.Internal) return "INTERNAL";
            if(c == SQLiteErrorCode.Perm) return "PERMISSION";
            if(c == SQLiteErrorCode.Abort) return "ABORT";
            if(c == SQLiteErrorCode.Busy) return "DBLOCKED";
            if(c == SQLiteErrorCode.Locked) return "TABLELOCKED";
            if(c == SQLiteErrorCode.NoMem) return "MEMORY";
            if(c == SQLiteErrorCode.ReadOnly) return "READONLY";
            if(c == SQLiteErrorCode.Interrupt) return "INTERRUPT";
            if(c == SQLiteErrorCode.Corrupt) return "CORRUPT";
            if(c == SQLiteErrorCode.NotFound) return "NOTFOUND";
            if(c == SQLiteErrorCode.Full) return "FULL";
            if(c == SQLiteErrorCode.CantOpen) return "CANTOPEN";
            if(c == SQLiteErrorCode.Protocol) return "PROTOCOL";
            if(c == SQLiteErrorCode.Empty) return NodeDatabase.EMPTY;
            if(c == SQLiteErrorCode.Schema) return "SCHEMA";
            if(c == SQLiteErrorCode.TooBig) return "TOOBIG";
            if(c == SQLiteErrorCode.Constraint) return "CONSTRAINT";
            if(c == SQLiteErrorCode.Mismatch) return "MISMATCH";
            if(c == SQLiteErrorCode.Misuse) return "MISUSE";
            if(c == SQLiteErrorCode.Auth) return "AUTH";
            if(c == SQLiteErrorCode.Format) return "FORMAT";
            if(c == SQLiteErrorCode.Range) return "RANGE";
            if(c == SQLiteErrorCode.Row) return "ROW";
            if(c == SQLiteErrorCode.Done) return "OK";


            return "ERROR" + c;
        }

		/// <summary>
		/// Hands the work to a new Sqlite3CreateTable, which reports to the callback when done.
		/// </summary>
		protected override void x_createTable(DataDictionaryTable table, CreateTableCallback callback)
		{
            Sqlite3CreateTable c = new Sqlite3CreateTable();
            c.Driver = this;
            c.Table = table;
            c.OnComplete = callback;
            c.Execute();
		}
    }
}
