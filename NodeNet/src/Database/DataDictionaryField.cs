/*
 * Describes one table column: its name, DataType, size and null permission.
 */
using System;

namespace NodeNet.Database
{
    public class DataDictionaryField
    {
        public string Name;
        public DataType Type;
        public int Size;
        public bool AllowNull;
    }
}
