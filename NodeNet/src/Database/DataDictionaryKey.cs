/*
 * Defines a table key as two flags plus an ordered list of field names; IsSameAs tells whether two
 * keys are identical.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NodeNet.Database
{
    public class DataDictionaryKey
    {
        public bool AllowDuplicates;
        public bool IsModifiable;
        public List<string> Fields;

        public DataDictionaryKey()
        {
            Fields = new List<string>();
        }
        public bool IsSameAs(DataDictionaryKey k)
        {
            if (this.AllowDuplicates != k.AllowDuplicates)
                return false;
            if (this.IsModifiable != k.IsModifiable)
                return false;
            if (this.Fields.Count != k.Fields.Count)
                return false;
            // Field order matters and names are compared case-sensitively, so (A, B) differs from
            // (B, A) and also from (a, b).
            for (int i = 0; i < this.Fields.Count; i++)
            {
                if (this.Fields[i] != k.Fields[i])
                    return false;
            }
            return true;

        }
    }

}
