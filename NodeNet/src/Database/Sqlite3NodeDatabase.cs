/*
 * Runs node database work against a SQLite file through System.Data.SQLite. x_connect opens the
 * file, and _GetQuery hands out query slots. x_executeQuery has Sqlite3NodeDatabaseQueryBuilder
 * turn a query into SQL with "?" placeholders, and ParseQueryAndParam rewrites those placeholders
 * as named parameters. Non-queries then run inside a transaction, while reads hand rows back in
 * batches across repeated calls. The open command and reader live on the database object rather
 * than on the query, so each call in a batch continues the same reader until it is exhausted or
 * x_ResetQuery closes it. x_createTable and GetFieldSql turn data dictionary definitions into
 * CREATE TABLE and CREATE INDEX statements.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SQLite;

namespace NodeNet.Database
{
    public class Sqlite3NodeDatabase : NodeDatabase
    {
        /// <summary>
        /// IsNew is set before Open runs, so it reports whether the file was absent before this
        /// connection was made.
        /// </summary>
        public bool IsNew = false;
        SQLiteConnection dbcon;
        /// <summary>
        /// DbCmd and Reader are shared by every query on this database instance, so only one
        /// command and one reader are tracked at a time.
        /// </summary>
        IDbCommand DbCmd = null;
        IDataReader Reader = null;

        protected override void x_connect()
        {
            try
            {
                IsNew = false;
                // The connection string is only "Data Source=" plus the resolved file name, so
                // every other connection option keeps its library default.
                string filename = NodeFile.ResolveFileName(this.Database);
                string cs = "Data Source=" + filename;
                if (!File.Exists(filename)) IsNew = true;
			    dbcon = new SQLiteConnection(cs);
			    dbcon.Open();
		    }
            catch (Exception ex)
            {
                // A failed open is logged with the resolved file name and the full exception, then
                // reported through Assert.Fail.
                Node.Error("Could not open '" + NodeFile.ResolveFileName(this.Database) + "'. " + ex.ToString());
                Assert.Fail();
            }
        }
        public override void Close()
        {
            if (dbcon != null)
            {
                dbcon.Close();
                // The connection is nulled before base.Close runs, so a second Close skips the
                // SQLite close.
                dbcon = null;
            }
            base.Close();
        }
        protected override NodeDatabaseQuery x_allocQuery()
        {
            return (new Sqlite3DatabaseQuery());
        }

        /// <summary>
        /// For a writable request, only the first non-query entry in Connections is considered. If
        /// it is free it is marked Allocated and returned; if it is busy, null is returned without
        /// falling back to the base lookup. Read-only requests go straight to the base class.
        /// </summary>
        protected override NodeDatabaseQuery _GetQuery(bool writable)
        {
            if (writable)
            {
                lock (this.Connections)
                {
                    foreach (NodeDatabaseQuery q in this.Connections)
                    {
                        if (!q.IsQuery)
                        {
                            if (q.Busy == NodeDatabase_Busy.Free)
                            {
                                q.Busy = NodeDatabase_Busy.Allocated;
                                return q;
                            }
                            return (null);
                        }
                    }
                }
            }
            return (base._GetQuery(writable));
        }

        /// <summary>
        /// The query passed in is not consulted; whatever reader and command this database
        /// currently holds are released.
        /// </summary>
        protected override void x_ResetQuery(NodeDatabaseQuery q)
        {
            if (Reader != null)
            {
                Reader.Close();
                Reader = null;
            }
            if ((DbCmd != null))
            {
                DbCmd.Dispose();
                DbCmd = null;
            }
        }
        /// <summary>
        /// A first call builds and executes the SQL; any later call while DbCmd is still set skips
        /// the build and reads the next batch. For example, with BatchSize 10 and 25 rows: the
        /// first call gives FirstRecord 0 and RecordCount 10, the second gives FirstRecord 10 and
        /// RecordCount 10, and the third gives FirstRecord 20 and RecordCount 5 and sets IsEOF. One
        /// more call then returns with Status "EOF".
        /// </summary>
        protected override void x_executeQuery(NodeDatabaseQuery q)
        {
            if (q.IsEOF)
            {
                q.Status = "EOF";
                return;
            }
            Node.Log("x_executeQuery", "x_executeQuery");

            if (DbCmd == null)
            {
                // build sql
                Sqlite3NodeDatabaseQueryBuilder qb = new Sqlite3NodeDatabaseQueryBuilder();
                // A nonzero return from Build means the SQL could not be produced; the query is
                // marked ERROR before any command exists.
                if (qb.Build(this, q) != 0)
                {
                    Node.Log("x_executeQuery - error", "x_executeQuery");
                    q.Status = "ERROR";
                    return;
                }
                Node.Log("Executing " + q.Sql, "x_executeQuery");
                // create the command
                DbCmd = dbcon.CreateCommand();

                // add the parameters
                ParseQueryAndParam(q.Sql, q.Param);

                // transaction
                IDbTransaction transaction = null;

                // open a reader, execute a statement, etc...
                try
                {
                    q.Status = "OK";
                    if (q.IsQuery)
                    {
                        q.FirstRecord = 0;
                        q.RecordCount = 0;
                        // A BatchSize of 0 is raised to 1 so that the Records array sized from it
                        // can hold at least one row.
                        if (q.BatchSize == 0) q.BatchSize = 1;
                        Reader = DbCmd.ExecuteReader();
                    }
                    else
                    {
                        // Each write runs in its own serializable transaction. RecordCount takes
                        // the affected-row count, and the transaction is committed before the
                        // method returns.
                        transaction = dbcon.BeginTransaction(IsolationLevel.Serializable);
                        DbCmd.Transaction = transaction;
                        q.RecordCount = DbCmd.ExecuteNonQuery();
                        transaction.Commit();
                    }
                }
                catch (SQLiteException ex)
                {
                    Log(ex.ToString());
                    Log(q.Sql);
                    Log("ErrorCode: " + ex.ErrorCode.ToString());
                    Log("ResultCode: " + ex.ResultCode.ToString());
                    if (transaction!=null) transaction.Rollback();
                    // The SQLite result code becomes the query's Status string through
                    // TranslateNativeErrorCode, for example Constraint gives "CONSTRAINT".
                    q.Status = TranslateNativeErrorCode(ex.ResultCode);
                    DbCmd.Dispose();
                    DbCmd = null;
                    if (Reader != null)
                    {
                        Reader.Close();
                        Reader = null;
                    }
                    return;
                }
                catch (Exception ex)
                {
                    Node.Log("Error in SQLITE: " + ex.ToString(), "x_executeQuery");
                    if (transaction!=null) transaction.Rollback();
                    q.Status = "ERROR";
                    DbCmd.Dispose();
                    DbCmd = null;
                    if (Reader != null)
                    {
                        Reader.Close();
                        Reader = null;
                    }
                    return;
                }
                // Column names and the Records array are set up once per execution; later batches
                // reuse both.
                if (q.IsQuery && Reader != null)
                {
                    // fill in fieldnames
                    int ourCount = Reader.FieldCount;
                    q.Columns = new String[ourCount];
                    q.Records = new NodeDatabaseRecord[q.BatchSize];

                    for (int i = 0; i < ourCount; i++)
                    {
                        q.Columns[i] = Reader.GetName(i);
                    }
                }
                else
                {
                    // After a non-query, or a query that produced no reader, the command is
                    // released at once, so the next call builds fresh SQL.
                    DbCmd.Dispose();
                    DbCmd = null;
                }
            }
            if (q.IsQuery && Reader != null)
            {
                q.CurrentRecord = 0;
                // FirstRecord moves forward by the size of the previous batch, giving the absolute
                // index of the first row in this batch.
                q.FirstRecord += q.RecordCount;
                q.RecordCount = 0;
                Node.Log("Query is " + q.Sql, "x_executeQuery");

                int fieldCount = Reader.FieldCount;
                q.RecordCount = 0;
                // next record!!!!
                while (Reader.Read())
                {
                    // Record objects are created only the first time a slot is used and are then
                    // reused; GetValues overwrites their Values in place on later batches.
                    NodeDatabaseRecord r = q.Records[q.RecordCount];
                    if (r == null)
                    {
                        r = new NodeDatabaseRecord();
                        r.Values = new Object[fieldCount];
                        q.Records[q.RecordCount] = r;
                    }
                    q.RecordCount++;
                    Reader.GetValues(r.Values);
                    for (int i = 0;i<=r.Values.GetUpperBound(0); i++)
                    {
                        // DBNull values become plain null, so callers never see DBNull.Value.
                        if (r.Values[i]==DBNull.Value) r.Values[i]=null;
                    }

                    // The method returns with the reader still open when the batch is full. If the
                    // last batch exactly fills BatchSize, EOF is only found on the next call,
                    // which then returns zero rows.
                    if (q.RecordCount == q.BatchSize)
                    {
                        return;
                    }
                }
                // finished!!

                Reader.Close();
                Reader = null;
                DbCmd.Dispose();
                DbCmd = null;
                q.IsEOF = true;
            }
        }
        void ParseQueryAndParam(string sql, object[] param)
        {
            // A null or zero-length parameter array leaves the SQL text unchanged.
            if (param==null || param.GetUpperBound(0)==-1)
            {
                Node.Log(sql, "ParseQueryAndParam");
                Node.Log("  no parameters", "ParseQueryAndParam");
                DbCmd.CommandText = sql;
            }
            else
            {
                foreach (object o in param)
                {
                    int e = sql.IndexOf("?");
                    if (e==-1)
                        return;			
                    // The suffix comes from the count of parameters already added, so names follow
                    // placeholder order.
                    String ps = "@p"+DbCmd.Parameters.Count.ToString();
                    // but first we must edit the original string...
                    sql = sql.Substring(0,e)+ps+sql.Substring(e+1);
                    IDataParameter par = DbCmd.CreateParameter();
                    par.ParameterName = ps;
                    if (o is string)
                    {
                        par.DbType = System.Data.DbType.String;
                        par.Value = o;
                    }
                    else if (o is int)
                    {
                        par.DbType = System.Data.DbType.Int32;
                        par.Value = o;
                    }
                    else if (o is Int16)
                    {
                        par.DbType = System.Data.DbType.Int16;
                        par.Value = o;
                    }
                    else if (o is Int64)
                    {
                        par.DbType = System.Data.DbType.Int64;
                        par.Value = o;
                    }
                    else if (o==null)
                    {
                        // Null is bound as DBNull.Value and given no DbType.
                        par.Value = DBNull.Value;
                    }
                    else if (o is decimal)
                    {
                        par.DbType = System.Data.DbType.Decimal;
                        par.Value = o;
                    }
                    else
                    {
                        Assert.Fail("Type not handled: " + o.GetType().ToString());
                    }

                    if (o != null)
                    {
                        Log("  " + ps+" = ["+o.ToString()+"]");
                    }
                    else
                    {
                        Log("  " + ps+" = null");
                    }
                    DbCmd.Parameters.Add(par);
                }
                DbCmd.CommandText = sql;
            }
        }
        /// <summary>
        /// SQLite result codes are mapped to the status strings the rest of the node database code
        /// compares against. Done counts as "OK" and Empty gives an empty string. Any code not
        /// listed becomes "ERROR" followed by the enum name.
        /// </summary>
        string TranslateNativeErrorCode(SQLiteErrorCode c)
        {
            switch(c)
            {
                case SQLiteErrorCode.Ok : return ("OK");
                case SQLiteErrorCode.Error : return ("ERROR");
                case SQLiteErrorCode.Internal : return ("INTERNAL");
                case SQLiteErrorCode.Perm : return ("PERMISSION");
                case SQLiteErrorCode.Abort : return ("ABORT");
                case SQLiteErrorCode.Busy : return ("DBLOCKED");
                case SQLiteErrorCode.Locked : return ("TABLELOCKED");
                case SQLiteErrorCode.NoMem : return ("MEMORY");
                case SQLiteErrorCode.ReadOnly : return ("READONLY");
                case SQLiteErrorCode.Interrupt : return ("INTERRUPT");
                case SQLiteErrorCode.Corrupt : return ("CORRUPT");
                case SQLiteErrorCode.NotFound : return ("NOTFOUND");
                case SQLiteErrorCode.Full : return ("FULL");
                case SQLiteErrorCode.CantOpen : return ("CANTOPEN");
                case SQLiteErrorCode.Protocol : return ("PROTOCOL");
                case SQLiteErrorCode.Empty : return ("");
                case SQLiteErrorCode.Schema : return ("SCHEMA");
                case SQLiteErrorCode.TooBig : return ("TOOBIG");
                case SQLiteErrorCode.Constraint : return ("CONSTRAINT");
                case SQLiteErrorCode.Mismatch : return ("MISMATCH");
                case SQLiteErrorCode.Misuse : return ("MISUSE");
                case SQLiteErrorCode.Auth : return ("AUTH");
                case SQLiteErrorCode.Format : return ("FORMAT");
                case SQLiteErrorCode.Range : return ("RANGE");
                case SQLiteErrorCode.Row : return ("ROW");
                case SQLiteErrorCode.Done : return ("OK");
            }
            return ("ERROR"+c.ToString());
        }
        /// <summary>
        /// Returns the SQLite column type for a dictionary field, optionally followed by " not
        /// null" and a DEFAULT clause. For example, a Text field of size 30 with AllowNull false
        /// and withDefault true gives "TEXT(30) not null DEFAULT ''". VarText never gets a default,
        /// because dv stays null for it.
        /// </summary>
        public static string GetFieldSql(DataDictionaryField f, bool withDefault)
        {
            string dt = "";
            string dv = null;

            DataType type = f.Type;

            if (type==DataType.Text)
            {
                dt += "TEXT(" + f.Size.ToString()+")";
                dv = "''";
            }
            else if (type==DataType.TextCS)
            {
                dt += "TEXT(" + f.Size.ToString()+")";
                dv = "''";
            }
            else if (type==DataType.VarText)
            {
                dt += "TEXT";
            }
            else if (type==DataType.Binary)
            {
                dt += "BLOB(" + f.Size.ToString()+")";
                dv = "''";
            }
            else if (type==DataType.VarBinary)
            {
                dt += "BLOB";
                dv = "''";
            }
            else if (type==DataType.Int16)
            {
                dt += "INTEGER";
                dv = "0";
            }
            else if (type==DataType.Int32)
            {
                dt +="INTEGER";
                dv = "0";
            }
            else if (type==DataType.Int64)
            {
                dt +="INTEGER";
                dv = "0";
            }
            else if (type==DataType.Date)
            {
                // Dates, times and timestamps are stored as fixed-width text, with all-zero
                // strings of the same width as their defaults.
                dt +="TEXT(8)";
                dv = "'00000000'";
            }
            else if (type==DataType.Time)
            {
                dt +="TEXT(8)";
                dv = "'00000000'";
            }
            else if (type==DataType.DateTime)
            {
                dt +="TEXT(16)";
                dv = "'0000000000000000'";
            }
            else if (type==DataType.DateTimeZone)
            {
                dt +="TEXT(21)";
                dv = "'0000000000000000+0000'";
            }
            else if (type==DataType.Guid)
            {
                dt +="TEXT(36)";
                dv = "''";
            }
            else
            {
                Assert.Fail(type.ToString() + " was not handled in getFieldSql");
            }
            // AllowNull false adds " not null" whether or not a default is requested.
            if (!f.AllowNull) dt += " not null";
            if (withDefault && dv != null) dt += " DEFAULT " + dv; 
            return (dt);
        }
        /// <summary>
        /// Returns the Status of the last statement run: the CREATE TABLE itself, or the first
        /// index statement that did not return "OK". Fields are written without DEFAULT clauses
        /// because withDefault is false.
        /// </summary>
        protected override string x_createTable(DataDictionaryTable table)
        {
            // build create statement
            int n;
            string sql = "CREATE TABLE [" + table.Name + "] (";
            for (n = 0; n < table.Fields.Count; n++)
            {
                if (n > 0) sql += ",";
                DataDictionaryField field = table.Fields[n];
                sql += "[" + field.Name + "] " + GetFieldSql(field, false);
            }
            sql += ")";
            NodeDatabaseQuery q = GetQuery(true);
            q.Sql = sql;
            q.ExecuteNonQuery();
            // Indexes are only created when the table itself was created.
            if (q.Status=="OK")
            {
                createKeys(table, q);
            }
            string s = q.Status;
            // The status is copied before Release so it can still be returned after the query slot
            // is given back.
            q.Release();
            return (s);
        }
        void createKeys(DataDictionaryTable table, NodeDatabaseQuery q)
        {
            for (int i = 0; i < table.Keys.Count; i++)
            {
                q.Sql = getCreateKeyStatement(table, i);
                q.ExecuteNonQuery();
                // Index creation stops at the first failure, leaving that failure's status on q.
                if (q.Status != "OK") return;
            }
        }
        /// <summary>
        /// Index names take the form Table_index_n, where n is the key's position in table.Keys;
        /// the query builder's indexed by hint uses the same form. For example, key 2 on Orders
        /// with fields A and B and no duplicates gives "CREATE UNIQUE INDEX [Orders_index_2] ON
        /// [Orders]([A],[B])".
        /// </summary>
        string getCreateKeyStatement(DataDictionaryTable table, int key)
        {

            DataDictionaryKey k = table.Keys[key];
            string SQLCommand;

            DataDictionaryField f;

            if (k.AllowDuplicates)
            {
                SQLCommand = "CREATE INDEX ";
            }
            else
            {
                SQLCommand = "CREATE UNIQUE INDEX ";
            }
            SQLCommand += "[" + table.Name+ "_index_" + key.ToString()+"] ON [" + table.Name +"](";
            for (int n = 0; n < k.Fields.Count; n++)
            {
                if (n > 0) SQLCommand += ",";
                SQLCommand += "[" + k.Fields[n] + "]";
                // Each key field must exist in the table; a missing one is reported through
                // Assert.Fail after its name has been appended.
                f = table.Fields.FindByName(k.Fields[n]);
                if (f == null)
                {
                    Assert.Fail("Field '" + k.Fields[n] + "' doesn't exist in table '" + table.Name + "'");
                }
            }
            SQLCommand += ")";
            return (SQLCommand);
        }
    }
}
