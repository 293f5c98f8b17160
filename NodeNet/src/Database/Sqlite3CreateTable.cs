using System;
using System.Data.SQLite;
using NodeNet;
using System.Collections.Generic;

namespace NodeNet.Database
{
    class Sqlite3CreateTable
    {
        /// <summary>
        /// Driver, Table and OnComplete must be set before Execute; if OnComplete is null, only the
        /// result status is set.
        /// </summary>
        public Sqlite3DatabaseDriver Driver;
        public DataDictionaryTable Table;
        public CreateTableCallback OnComplete;

        /// <summary>
        /// Created by Execute; its Key member also counts which index createNextKey builds next.
        /// </summary>
        CreateTableResult res;
        List<DataDictionaryField> fieldsToAdd;

        public void Complete(string status)
        {
            res.Status = status;
            if(OnComplete == null) return;
            // The callback runs on a later tick rather than inside the query callback that
            // finished the work.
            Node.NextTick(delegate()
            {
                OnComplete(res);
            });

        }

        public void Execute()
        {
            res = new CreateTableResult();
            res.Table = Table;
            Node.QueueBackground(getTableInfo);
        }

        private void getTableInfo()
        {
            DBQuery q = new DBQuery();
            q.Callback = onGotTableInfo;
            q.Driver = Driver;
            q.Sql = "pragma table_info('"+Table.Name+"')";
            q.ExecuteQuery();
        }

        private void onGotTableInfo(DBQuery q)
        {
            if(q.Status != "OK" || q.RecordCount == 0)  // No table (the pragma gives no rows), or table is corrupt.  try to create
            {
                Node.QueueBackground(createTable);
                return;
            }

            int nameField = q.GetColumnIndex("name");
            int typeField = q.GetColumnIndex("type");

            Node.Log("Table " + Table.Name + " has:", "onGotTableInfo");
            // Comma-delimited, lower-cased list of existing column names, e.g. ",id,name,", so the
            // later Contains check with commas on both sides matches whole names only: "name" is
            // not found inside ",firstname,".
            String currentFields = ",";
            List<String> fieldsToDrop = new List<string>();
            for(int i=0; i<q.RecordCount; i++)
            {
                String name = (String) q.GetValue(i, nameField);
                currentFields += name.ToLower() + ",";
                Node.Log("  " + (q.GetValue(i,nameField) + " " + q.GetValue(i, typeField)), "onGotTableInfo");

                // Columns absent from the dictionary are collected, but as the loop below shows
                // they are only logged, and the table keeps them.
                DataDictionaryField f = Table.Fields.FindByName(name);
                if(f == null)  // Field is no longer in the data dictionary
                {
                    fieldsToDrop.Add(name);
                }

            }

            if(fieldsToDrop.Count > 0) // Report fields that are no longer used
            {
                foreach(String dropField in fieldsToDrop)
                {
                    Node.Log("  DROP field " + dropField, "onGotTableInfo");
                }
            }

            // Dictionary fields whose lower-cased name is not among the current columns; on this
            // path indexes are not revisited.
            fieldsToAdd = new List<DataDictionaryField>();
            foreach(DataDictionaryField f in Table.Fields)
            {
                if(!currentFields.Contains("," + f.Name.ToLower() + ","))
                {
                    fieldsToAdd.Add(f);
                }
            }

            Node.QueueBackground(AddNextField);

        }


        /// <summary>
        /// Adds one pending column per call and is called again from onAddedField, so columns go in
        /// dictionary order and the first failure ends the chain with that status; an empty list
        /// completes with OK.
        /// </summary>
        private void AddNextField()
        {
            if(fieldsToAdd.Count == 0)
            {
                Complete("OK");
                return;
            }

            DataDictionaryField f = fieldsToAdd[0];
            fieldsToAdd.RemoveAt(0);

            DBQuery q = new DBQuery();
            q.Callback = onAddedField;
            q.Driver = Driver;
            // Passes withDefault as true because SQLite refuses to add a NOT NULL column without a
            // non-null default, e.g. a non-null Int32 field Age gives ALTER TABLE 'T' ADD COLUMN
            // 'Age' INTEGER not null DEFAULT 0.
            q.Sql = "ALTER TABLE '" + Table.Name + "' ADD COLUMN '" + f.Name + "' " + GetFieldSql(f, true);
            q.ExecuteNonQuery();
        }

        private void onAddedField(DBQuery q)
        {
            if(q.Status != "OK")
            {
                Complete(q.Status);
                return;
            }

            AddNextField();
        }


        /*
         * createTable - Will create a table in the database
         * */
        private void createTable()
        {
            DBQuery q = new DBQuery();
            q.Callback = onCreate;
            q.Driver = Driver;

            // One statement holds every dictionary field in order, with no defaults; e.g. Id
            // (Int32, not null) and Name (Text, size 20, nullable) give CREATE TABLE [T] ([Id]
            // INTEGER not null,[Name] TEXT(20)).
            String sql = "CREATE TABLE [" + Table.Name + "] (";
            for(int i=0; i<Table.Fields.Count; i++)
            {
                if(i > 0) sql += ",";
                DataDictionaryField f = Table.Fields[i];
                sql += "[" + f.Name + "] " + GetFieldSql(f, false);
            }

            sql += ")";
            q.Sql = sql;
            q.ExecuteNonQuery();
        }


        private void onCreate(DBQuery q)
        {
            // Indexes are built only after CREATE TABLE succeeded; a failure completes with its
            // status.
            if(q.Status == "OK")
                createNextKey();
            else
                Complete(q.Status);
        }


        private void createNextKey()
        {
            Node.Log("Sqlite3CreateTable.createNextKey res.Key=" + res.Key + ", Table.Keys.Count=" + Table.Keys.Count, "createNextKey");

            // res.Key goes up by one for each created index in onCreateKeys; once it equals the
            // key count, all indexes exist and the work completes.
            if(res.Key == Table.Keys.Count)
            {
                Complete("OK");
                return;
            }

            String sql = getCreateKeyStatement(Table, res.Key);

            DBQuery q = new DBQuery();
            q.Callback = onCreateKeys;
            q.Driver = Driver;
            q.Sql = sql;
            Node.Log("Sqlite3CreateTable.createKeys: " + sql, "createNextKey");
            Driver.ExecuteNonQuery(q);
        }


        private void onCreateKeys(DBQuery q)
        {
            if(q.Status != "OK")
            {
                Complete(q.Status);
                return;
            }

            res.Key++;
            createNextKey();
        }


        /// <summary>
        /// Builds the index statement for the key at the given position, and the index name embeds
        /// that position; e.g. key 1 of table Users with AllowDuplicates and fields A, B gives
        /// CREATE INDEX [Users_index_1] ON [Users]([A],[B]).
        /// </summary>
        private String getCreateKeyStatement(DataDictionaryTable table, int key)
        {
            String sql;
            DataDictionaryKey k = table.Keys[key];

            if(k.AllowDuplicates)
            {
                sql = "CREATE INDEX ";
            }
            else
            {
                sql = "CREATE UNIQUE INDEX ";
            }

            sql = sql + "[" + table.Name + "_index_" + key + "] ON [" + table.Name + "](";
            for(int i=0; i<k.Fields.Count; i++)
            {
                if(i > 0) sql += ",";
                sql += "[" + k.Fields[i] + "]";

                // Each key field must exist in the table dictionary; a missing one fails an
                // assertion.
                DataDictionaryField df = table.Fields.FindByName(k.Fields[i]);
                if(df == null)
                {
                    Assert.Fail("Field '" + k.Fields[i] + "' doesn't exist in table '" + table.Name + "'");
                }
            }

            sql += ")";

            return sql;
        }


        /// <summary>
        /// Maps a dictionary type to an SQLite column type and picks the default used when
        /// withDefault is set. Fixed-size text and binary carry their Size, the variable forms have
        /// none, all three integer sizes become INTEGER, and dates and times are stored as
        /// fixed-width text.
        /// </summary>
        private String GetFieldSql(DataDictionaryField f, bool withDefault)
        {
            String sql = "";
            String defaultVal = null;

            DataType t = f.Type;
            if(t == DataType.Text)
            {
                sql += "TEXT(" + f.Size + ")";
                defaultVal = "''";
            }
            else if(t == DataType.TextCS)
            {
                sql += "TEXT(" + f.Size + ")";
                defaultVal = "''";
            }
            else if(t == DataType.VarText)
            {
                sql += "TEXT";
                defaultVal = "''";
            }
            else if(t == DataType.Binary)
            {
                sql += "BLOB(" + f.Size + ")";
                defaultVal = "''";
            }
            else if(t == DataType.VarBinary)
            {
                sql += "BLOB";
                defaultVal = "''";
            }
            else if(t == DataType.Int16)
            {
                sql += "INTEGER";
                defaultVal = "0";
            }
            else if(t == DataType.Int32)
            {
                sql += "INTEGER";
                defaultVal = "0";
            }
            else if(t == DataType.Int64)
            {
                sql += "INTEGER";
                defaultVal = "0";
            }
            else if(t == DataType.Date)
            {
                sql += "TEXT(8)";
                defaultVal = "'00000000'";
            }
            else if(t == DataType.Time)
            {
                sql += "TEXT(8)";
                defaultVal = "'00000000'";
            }
            else if(t == DataType.DateTime)
            {
                sql += "TEXT(16)";
                defaultVal = "'0000000000000000'";
            }
            else if(t == DataType.DateTimeZone)
            {
                sql += "TEXT(21)";
                defaultVal = "'0000000000000000+0000'";
            }
            else if(t == DataType.Guid)
            {
                sql += "TEXT(36)";
                defaultVal = "''";
            }
            else
                Assert.Fail(t + " was not handled in getFieldSql");

            // Nullable columns get neither NOT NULL nor a default; a non-null column gets its
            // type's default only when withDefault is true.
            if(!f.AllowNull)
            {
                sql += " not null";
                if(withDefault && defaultVal != null)
                    sql += " DEFAULT " + defaultVal ;
            }

            return sql;


        }
    }

}
