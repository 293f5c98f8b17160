/*
 * Describes a select through its fields, joins, ordering, paging values and an optional index,
 * builds on WhereQuery, and is run by the driver's ExecuteSelect. The same object handles both
 * fetching rows and counting: Execute(callback) stores OnSelect, GetCount stores OnCount, and
 * results come back through the matching Complete overload. Rows arrive in a SelectQueryResult,
 * which is a DBQuery carrying the result batch plus a link back to this query.
 */
using System;
using System.Collections.Generic;

namespace NodeNet.Database
{
    public class SelectQueryResult : DBQuery
    {
        public SelectQuery Query;
        public int MaxRemaining;
    }

    public class CountQueryResult
    {
        public SelectQuery Query;
        public DBQuery DBQuery;
        public string Status;
        public long RecordCount;
    }

    public class SelectOrderBy
    {
        public string TableAlias;
        public string FieldName;
        public Boolean Ascending;

        public SelectOrderBy()
        {
            // Ordering defaults to ascending.
            Ascending = true;
        }
    }
    public class SelectOrderByCollection : List<SelectOrderBy>
    {

    }
    public class SelectQuery : WhereQuery
    {
        public SelectFieldCollection Fields;
        public int Top;
        public int Offset;
        public int BatchSize;
        public int UseIndex;
        public DatabaseJoinCollection Joins;
        public SelectOrderByCollection OrderBy;
        public object DriverUser;
        public SelectQueryCallback OnSelect;
        public CountQueryCallback OnCount;
        public object User;

        public SelectQuery()
        {
            Clear();
        }
        public DatabaseJoin AddInnerJoin(string tableName, string alias, string leftField, string rightField)
        {
            DatabaseJoin dJ = new DatabaseJoin(DatabaseJoinType.Inner, tableName,
                alias);
            // The join condition pairs leftField with rightField. The overload without field names
            // returns a join with no pairs, for the caller to fill in.
            DatabaseJoinField jF = new DatabaseJoinField(leftField, rightField);
            dJ.Fields.Add(jF);
            Joins.Add(dJ);
            return dJ;
        }
        public DatabaseJoin AddInnerJoin(string tableName,
            string alias = null)
        {
            DatabaseJoin dJ = new DatabaseJoin(DatabaseJoinType.Inner, tableName,
                alias);
            Joins.Add(dJ);
            return dJ;
        }
        public DatabaseJoin AddLeftJoin(string tableName, string alias, string leftField, string rightField)
        {
            DatabaseJoin dJ = new DatabaseJoin(DatabaseJoinType.LeftOuter, tableName,
                alias);
            DatabaseJoinField jF = new DatabaseJoinField(leftField, rightField);
            dJ.Fields.Add(jF);
            Joins.Add(dJ);
            return dJ;
        }
        public SelectOrderBy AddOrderBy(string fieldName,
            bool ascending = true)
        {
            // TableAlias stays null.
            return AddOrderBy(null, fieldName, ascending);
        }
        public SelectOrderBy AddOrderBy(string tableAlias, string fieldName,
            bool ascending = true)
        {
            SelectOrderBy x = new SelectOrderBy();
            x.TableAlias = tableAlias;
            x.FieldName = fieldName;
            x.Ascending = ascending;
            // Entries accumulate in the order of the calls.
            OrderBy.Add(x);
            return x;
        }
        public override void Execute()
        {
            Driver.ExecuteSelect(this);
        }
        public void Execute(SelectQueryCallback callback)
        {
            // Unlike GetCount, this does not set User, so a value stored by an earlier GetCount
            // remains.
            OnSelect = callback;
            Driver.ExecuteSelect(this);
        }
        public void GetCount(CountQueryCallback callback, object user = null)
        {
            // Neither setter clears the other callback, so a query used for both keeps OnSelect
            // and OnCount set.
            OnCount = callback;
            User = user;
            Driver.ExecuteSelect(this);
        }
        protected override void x_clear()
        {
            base.x_clear();
            // Reset defaults: UseIndex is -1, Top and Offset are 0, and fields, joins and ordering
            // are empty. BatchSize, the callbacks and User are left as they were.
            UseIndex = -1;
            Fields = new SelectFieldCollection();
            Top = 0;
            Offset = 0;
            Joins = new DatabaseJoinCollection();
            OrderBy = new SelectOrderByCollection();
        }
        public void Complete(SelectQueryResult e)
        {
            // If no callback is set, the result is dropped.
            if (OnSelect == null)
                return;
            OnSelect.Invoke(e);
        }
        public void Complete(CountQueryResult e)
        {
            if (OnCount == null)
                return;
            OnCount.Invoke(e);
        }

    }

    public class SelectField
    {
        public string TableAlias;
        public string FieldName;
        public string Alias;
    }

}
