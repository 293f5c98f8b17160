using System;

namespace NodeNet.Database
{
    // This is used for the results of the query
    // A record is just an array of objects
    // each object corresponds to a column
    // the names of columns is in the query Columns string array
    // getting the value looks like:
    // int columnIndex = Array.IndexOf(query.Columns, "column1");
    // object v = record.Values[columnIndex];
    public class NodeDatabaseRecord
    {
        /// <summary>
        /// Array.IndexOf matches with case, unlike DBQuery.GetColumnIndex, and gives -1 for a
        /// missing name.
        /// </summary>
        public object[] Values;
    }


}
