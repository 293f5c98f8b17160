/*
 * Holds a raw SQL statement, its parameters and the batch of result rows for one driver call.
 * Execution is handed to the DatabaseDriver through ExecuteQuery or ExecuteNonQuery, and each
 * first sets GetNextCalled. Columns, Records and the counters are the result fields that the
 * accessors below read back. A value is addressed by record index and column index, with
 * CurrentRecord as the default row; column names are resolved without regard to case. GetNext and
 * Abort re-run ExecuteQuery on this same object, to fetch the following batch or to stop.
 */
using System;
using System.Collections.Generic;

namespace NodeNet.Database
{
    public class DBQueryRecord
    {
        public object[] Values;
    }

    public class DBQuery
    {
        public string StackTrace;
        public DatabaseDriver Driver;
        public string Sql;
        public object[] Param;

        public int BatchSize;
        public DBQueryCallback Callback;
        public bool IsQuery;

        public bool Aborted;
        public object User;
        // results
        public bool GetNextCalled;
        public int FirstRecord;
        /// <summary>
        /// Number of rows in the current batch; IsEOF compares it with BatchSize.
        /// </summary>
        public int RecordCount;
        public int CurrentRecord;
        public string Status;
        public string[] Columns;
        public List<DBQueryRecord> Records;

        public void ExecuteQuery()
        {
            GetNextCalled = true;
            Driver.ExecuteQuery(this);
        }
        public void ExecuteNonQuery()
        {
            GetNextCalled = true;
            Driver.ExecuteNonQuery(this);
        }
        // find column index
        public int GetColumnIndex(string columnName)
        {
            // Both sides are lower-cased, so "Name" matches a column "NAME". A miss is logged and
            // returns -1, and GetValue(string) passes that straight on as an array index, which
            // throws IndexOutOfRangeException.
            columnName = columnName.ToLower();
            for (int i = 0; i <= Columns.GetUpperBound(0); i++)
            {
                if (Columns[i].ToLower() == columnName)
                    return i;
            }
            Node.Log("Column " + columnName + " does not exist", "GetColumnIndex");
            return -1;
        }

        public object GetValue(string columnName)
        {
            return GetValue(CurrentRecord, GetColumnIndex(columnName));
        }
        public object GetValue(int column)
        {
            // Single-index accessors read the row at CurrentRecord; an index outside Records
            // throws from the list indexer.
            return Records[CurrentRecord].Values[column];
        }
        public object GetValue(int record, int column)
        {
            return Records[record].Values[column];
        }
        public string GetString(int column)
        {
            return GetString(CurrentRecord, column);
        }
        public string GetString(int record, int column)
        {
            // Only string, long and int values are converted; any other stored type, including
            // null, yields null.
            object v = Records[record].Values[column];
            if (v is System.String) return (System.String)v;
            if (v is System.Int64) return ((System.Int64)v).ToString();
            if (v is System.Int32) return ((System.Int32)v).ToString();
            return null;
        }
        public int GetInt32(int column)
        {
            return GetInt32(CurrentRecord, column);
        }
        public int GetInt32(int record, int column)
        {
            // Strings go through Node.StringToInt32 with -1 as its fallback argument. A long is
            // cast without an overflow check, keeping its low 32 bits, so 4294967297 becomes 1.
            // Any other type, including null, gives 0.
            object v = Records[record].Values[column];
            if (v is System.String) return Node.StringToInt32((string)v, -1);
            if (v is System.Int64) return (int)((System.Int64)v);
            if (v is System.Int32) return (System.Int32)v;
            return 0;
        }
        public long GetInt64(int column)
        {
            return GetInt64(CurrentRecord, column);
        }
        public long GetInt64(int record, int column)
        {
            object v = Records[record].Values[column];
            // Text is parsed as a 64-bit value, with the same -1 fallback as GetInt32.
            if (v is System.String) return Node.StringToLong((string)v, -1);
            if (v is System.Int64) return (System.Int64)v;
            if (v is System.Int32) return (int)v;
            // Values of any other type, including null, fall through to 0.
            return 0;
        }
        public void Abort()
        {
            // The flag is set before ExecuteQuery runs, so the driver call already sees Aborted as
            // true.
            Aborted = true;
            ExecuteQuery();
        }
        public void GetNext()
        {
            if (IsEOF)
                return;
            ExecuteQuery();
        }
        public bool IsEOF
        {
            get
            {
                Assert.AreEqual(false, GetNextCalled, "Can't call IsEOF after GetNext");
                // A full batch means more rows may follow, and a short batch ends the result. With
                // BatchSize 100, a batch of 100 rows gives false and a batch of 37 gives true.
                if (RecordCount == BatchSize)
                    return false;
                return true;
            }
        }
    }

}
