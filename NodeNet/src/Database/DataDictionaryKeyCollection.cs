/*
 * List of key definitions for a table, with an Add that builds a key from its flags and field
 * names.
 */
using System.Collections.Generic;

namespace NodeNet.Database
{
    public class DataDictionaryKeyCollection : List<DataDictionaryKey>
    {
        public DataDictionaryTable Table;

        public DataDictionaryKey Add(bool allowDuplicates, bool isModifiable, params string[] fields)
        {
            DataDictionaryKey k = new DataDictionaryKey();
            k.AllowDuplicates = allowDuplicates;
            k.IsModifiable = isModifiable;
            // Field names are copied in the order given.
            foreach (string x in fields)
                k.Fields.Add(x);
            base.Add(k);
            return k;
        }
    }

}
