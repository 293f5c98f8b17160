/*
 * Describes one database operation and carries its results. Callers fill the builder fields with
 * AddWhere, AddInnerJoin, AddLeftJoin and AddOrderBy. A verb method such as Select, Count, Insert,
 * Update, Upsert or Delete then sets QueryType and hands the whole object to
 * Database.ExecuteQuery. Results are read afterwards from Status, Records and RecordCount through
 * the typed getters, whose short overloads use CurrentRecord. Reset and Release clear every field
 * except Database and QueryType, so Database must be assigned before any execution and stays
 * assigned for reuse.
 */
using System;
using System.Data.SQLite;

namespace NodeNet.Database
{
    public abstract class NodeDatabaseQuery
    {
        #region "Public Members"

        public string QueryType;
        public NodeDatabase Database;
        /// <summary>
        /// Set to Executing by both execute methods before the call to Database, and back to Free
        /// only by Reset.
        /// </summary>
        public NodeDatabase_Busy Busy;
        public string Sql;
        public object[] Param;
        public string BaseTable;
        public string WhereString;
        public FilterCollection Filters;
        public QueryParameterCollection Parameters;
        public bool IsQuery;
        public long FirstRecord;
        public long RecordCount;
        public int CurrentRecord;
        public string Status;
        public string[] Columns;
        public NodeDatabaseRecord[] Records;
        public bool IsEOF;
        public NodeDatabaseQueryFieldCollection KeyFields;
        public NodeDatabaseQueryFieldCollection Fields;
        public int Top;
        public int Offset;
        public int BatchSize;
        /// <summary>
        /// Reset sets this to -1, unlike the other numeric settings, which go to 0.
        /// </summary>
        public int UseIndex;
        public DatabaseJoinCollection Joins;
        public SelectOrderByCollection OrderBy;

        #endregion

        #region "Constructor and other Initialization"

        public NodeDatabaseQuery()
        {
            // Database is still null here, so Reset skips ResetQuery and only builds the defaults,
            // including the "Default" filter every AddWhere overload looks up by name.
            Reset();
        }

        /// <summary>
        /// Clears the query for reuse but keeps Database, so Reset can ask it to ResetQuery first.
        /// </summary>
        public void Release()
        {
            Reset();
        }

        private void Reset()
        {
            // Reset all members to their default values.
            if (this.Database != null) this.Database.ResetQuery(this);

            IsEOF = false;
            Sql = null;
            Param = null;
            BaseTable = null;
            WhereString = null;
            Filters = new FilterCollection();
            // AddWhere finds this filter by the name "Default", so renaming it or leaving it out
            // would break every AddWhere call.
            Filter filter = Filters.Add("Default");
            filter.IsGroup = true;
            filter.LinkType = FilterLinkType.All;

            Parameters = new QueryParameterCollection();
            IsQuery = false;
            FirstRecord = 0;
            RecordCount = 0;
            CurrentRecord = 0;
            Status = null;
            Columns = null;
            Records = null;
            KeyFields = new NodeDatabaseQueryFieldCollection();
            Fields = new NodeDatabaseQueryFieldCollection();
            Top = 0;
            Offset = 0;
            BatchSize = 0;
            UseIndex = -1;
            Joins = new DatabaseJoinCollection();
            OrderBy = new SelectOrderByCollection();
            Busy = NodeDatabase_Busy.Free;
        }

        #endregion

        #region "Public Methods"

        public void ExecuteQuery()
        {
            IsQuery = true;
            Busy = NodeDatabase_Busy.Executing;
            // Both execute methods hand the whole object to Database.ExecuteQuery; IsQuery is the
            // only flag that tells the two cases apart.
            Database.ExecuteQuery(this);
        }

        public void ExecuteNonQuery()
        {
            IsQuery = false;
            Busy = NodeDatabase_Busy.Executing;
            Database.ExecuteQuery(this);
        }

        public int GetColumnIndex(string columnName)
        {
            columnName = columnName.ToLower();
            // Both sides are lowercased, so the match ignores case and returns the first match,
            // e.g. Columns {"Id","Name"} with "NAME" gives 1. If no column matches, it logs the
            // lowercased name and returns -1. Columns must already be filled by an executed query.
            for (int f = 0; f <= Columns.GetUpperBound(0); f += 1)
            {
                if (Columns[f].ToLower() == columnName) return f;
            }
            Node.Log("Column " + columnName + " does not exist", "GetColumnIndex", 211);
            return -1;
        }

        public object GetValue(string columnName)
        {
            return GetValue(CurrentRecord, GetColumnIndex(columnName));
        }

        public object GetValue(int column)
        {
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
            // Strings come back as they are and long or int values are formatted. Any other type,
            // including null and floating-point values, yields null.
            object obj = Records[record].Values[column];
            if (obj is string) return (string)obj;
            else if (obj is long) return ((long)obj).ToString();
            else if (obj is int) return ((int)obj).ToString();
            else return null;
        }

        public int GetInt32(int column)
        {
            return GetInt32(CurrentRecord, column);
        }

        public int GetInt32(int record, int column)
        {
            // A long is cast without a range check, so in an unchecked context it wraps outside
            // int range. Strings are passed to Node.StringToInt32 with -1. Any other type or null
            // yields 0.
            object obj = Records[record].Values[column];
            if (obj is string) return Node.StringToInt32((string)obj, -1);
            else if (obj is long) return (int)(long)obj;
            else if (obj is int) return (int)obj;
            else return 0;
        }

        public long GetInt64(int column)
        {
            return GetInt64(CurrentRecord, column);
        }

        public long GetInt64(int record, int column)
        {
            // Converts the same way as GetInt32 but keeps the full long, passing strings to
            // Node.StringToLong with -1.
            object obj = Records[record].Values[column];
            if (obj is string) return Node.StringToLong((string)obj, -1);
            else if (obj is long) return (long)obj;
            else if (obj is int) return (int)obj;
            else return 0;
        }

        public void AddWhere(string fieldName, FilterOperation op, object value = null)
        {
            // Add this condition to the default filter, which is always the top-level (and an "all") filter.
            Filters.FindByName("Default").AddCondition(fieldName, op, value);
        }

        public void AddWhere(string tableAlias, string fieldName, FilterOperation op, object value = null)
        {
            // Add this condition to the default filter, which is always the top-level (and an "all") filter.
            Filters.FindByName("Default").AddCondition(tableAlias, fieldName, op, value);
        }

        public void AddWhere(string fieldName, string op, object value = null)
        {
            // Add this condition to the default filter, which is always the top-level (and an "all") filter.
            Filters.FindByName("Default").AddCondition(fieldName, OpToFilterOperation(op), value);
        }

        private FilterOperation OpToFilterOperation(string op)
        {
            // Matching ignores case but needs the exact wording and spacing, e.g. "NOT LIKE" gives
            // IsNotLike. Any text not listed, such as "<>", falls through to Native.
            op = op.ToLower();
            if (op == "=") return FilterOperation.IsEqualTo;
            else if (op == "!=") return FilterOperation.IsNotEqualTo;
            else if (op == "<") return FilterOperation.IsLessThan;
            else if (op == "<=") return FilterOperation.IsLessThanOrEqualTo;
            else if (op == ">") return FilterOperation.IsGreaterThan;
            else if (op == ">=") return FilterOperation.IsGreaterThanOrEqualTo;
            else if (op == "null") return FilterOperation.IsNull;
            else if (op == "not null") return FilterOperation.IsNotNull;
            else if (op == "in") return FilterOperation.IsInList;
            else if (op == "not in") return FilterOperation.IsNotInList;
            else if (op == "starts with") return FilterOperation.StartsWith;
            else if (op == "doesn't start with") return FilterOperation.DoesNotStartWith;
            else if (op == "ends with") return FilterOperation.EndsWith;
            else if (op == "doesn't end with") return FilterOperation.DoesNotEndWith;
            else if (op == "contains") return FilterOperation.Contains;
            else if (op == "doesn't contain") return FilterOperation.DoesNotContain;
            else if (op == "is between") return FilterOperation.IsBetween;
            else if (op == "is not between") return FilterOperation.IsNotBetween;
            else if (op == "like") return FilterOperation.IsLike;
            else if (op == "not like") return FilterOperation.IsNotLike;
            else return FilterOperation.Native;
        }

        public DatabaseJoin AddInnerJoin(string tableName, string alias, string leftField, string rightField)
        {
            // Builds the join with one left/right field pair. The join is returned so callers can
            // add more pairs to its Fields.
            DatabaseJoin join = new DatabaseJoin(DatabaseJoinType.Inner, tableName, alias);
            join.Fields.Add(new DatabaseJoinField(leftField, rightField));
            Joins.Add(join);
            return join;
        }

        public DatabaseJoin AddInnerJoin(string tableName, string alias = null)
        {
            // Adds an inner join with no field pairs; the caller fills the returned join's Fields.
            DatabaseJoin join = new DatabaseJoin(DatabaseJoinType.Inner, tableName, alias);
            Joins.Add(join);
            return join;
        }

        public DatabaseJoin AddLeftJoin(string tableName, string alias, string leftField, string rightField)
        {
            DatabaseJoin join = new DatabaseJoin(DatabaseJoinType.LeftOuter, tableName, alias);
            join.Fields.Add(new DatabaseJoinField(leftField, rightField));
            Joins.Add(join);
            return join;
        }

        public SelectOrderBy AddOrderBy(string fieldName, bool ascending = true)
        {
            // A null table alias is stored when no alias is given.
            return AddOrderBy(null, fieldName, ascending);
        }

        public SelectOrderBy AddOrderBy(string tableAlias, string fieldName, bool ascending = true)
        {
            SelectOrderBy orderBy = new SelectOrderBy();
            orderBy.TableAlias = tableAlias;
            orderBy.FieldName = fieldName;
            orderBy.Ascending = ascending;
            OrderBy.Add(orderBy);
            return orderBy;
        }

        public string Select()
        {
            QueryType = "SELECT";
            // Returns Status as set during execution, not a row count; rows are in Records.
            ExecuteQuery();
            return Status;
        }

        /// <summary>
        /// The result is the COUNT(*) value of the one row the database returns; on an error it
        /// is whatever RecordCount the database left.
        /// </summary>
        public long Count()
        {
            QueryType = "COUNT";
            ExecuteQuery();
            if (Status == "OK")
                RecordCount = GetInt64(0, 0);
            return RecordCount;
        }

        public string Insert()
        {
            // Unlike Update and Delete, Insert reports Status rather than a count.
            QueryType = "INSERT";
            ExecuteNonQuery();
            return Status;
        }

        public long Update()
        {
            QueryType = "UPDATE";
            ExecuteNonQuery();
            // Returns RecordCount after execution. This class never sets it apart from Reset's 0,
            // so the value comes from Database.
            return RecordCount;
        }

        public long Upsert()
        {
            QueryType = "UPSERT";
            ExecuteNonQuery();
            // Like Update, returns the RecordCount that Database leaves after running the UPSERT.
            return RecordCount;
        }

        public long Delete()
        {
            QueryType = "DELETE";
            ExecuteNonQuery();
            // Like Update, returns the RecordCount that Database leaves after running the DELETE.
            return RecordCount;
        }

        #endregion
    }
}
