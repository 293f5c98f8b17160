/*
 * Ordered list of column definitions, with a builder that appends a field and a lookup by name
 * that ignores case.
 */
using System;
using System.Collections.Generic;

namespace NodeNet.Database
{
    public class DataDictionaryFieldCollection : List<DataDictionaryField>
    {
        public DataDictionaryField Add(string name, DataType type, int size = 0)
        {
            // AllowNull is left false; callers set it on the returned field.
            DataDictionaryField f = new DataDictionaryField();
            f.Name = name;
            f.Type = type;
            f.Size = size;
            base.Add(f);
            return f;
        }
        public DataDictionaryField FindByName(string name)
        {
            // Both sides are upper-cased, so "id" matches "ID". The first match wins, and null is
            // returned when nothing matches.
            name = name.ToUpper();
            foreach (DataDictionaryField field in this)
            {
                if (field.Name.ToUpper() == name)
                    return field;
            }
            return null;
        }
    }

}
