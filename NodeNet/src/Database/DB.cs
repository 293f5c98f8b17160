/*
 * Classifies column data types: IsString returns true for the text, date, time, time-zone and Guid
 * types and false for every other DataType value. The class also holds a shared DateTimeMax
 * string.
 */
using System;

namespace NodeNet.Database
{
    public static class DB
    {
        public static bool IsString(DataType t)
        {
            if (t == DataType.Text)
                return true;
            if (t == DataType.VarText)
                return true;
            if (t == DataType.Date)
                return true;
            if (t == DataType.Time)
                return true;
            if (t == DataType.DateTime)
                return true;
            if (t == DataType.DateTimeZone)
                return true;
            if (t == DataType.Guid)
                return true;
            if (t == DataType.TextCS)
                return true;
            return false;
        }
        public static string DateTimeMax = "9999999999999999";
    }
}
