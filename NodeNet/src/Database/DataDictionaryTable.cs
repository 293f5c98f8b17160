/*
 * Describes a table schema as a name plus its field and key definitions, and converts it to and
 * from a single pipe-delimited string. SaveToString writes the fields and then the keys in list
 * order, and LoadFromString reads tokens back in exactly that order, so any change to one method
 * must be mirrored in the other. AreFieldsSameAs and AreKeysSameAs compare this definition with
 * another table's definition. The constructor links the key collection back to this table.
 */
using System;
using System.Linq;

namespace NodeNet.Database
{
    public class DataDictionaryTable
    {
        public string Name;
        public DataDictionaryFieldCollection Fields;
        public DataDictionaryKeyCollection Keys;

        public DataDictionaryTable()
        {
            Fields = new DataDictionaryFieldCollection();
            Keys = new DataDictionaryKeyCollection();
            Keys.Table = this;
        }
        public bool AreFieldsSameAs(DataDictionaryTable t)
        {
            // Fields are matched by name, ignoring case, so their order may differ. For each
            // matched field only Size and Type are compared.
            if (Fields.Count != t.Fields.Count)
                return false;
            for (int i=0; i < Fields.Count; i++)
            {
                DataDictionaryField f1 = Fields.FindByName(t.Fields[i].Name);
                if (f1 == null)
                    return false;
                DataDictionaryField f  = t.Fields[i];

                if (f1.Size != f.Size)
                    return false;
                if (f1.Type != f.Type)
                    return false;
                
            }
            return true;
        }
        public bool AreKeysSameAs(DataDictionaryTable t)
        {
            if (Keys.Count != t.Keys.Count)
                return false;
            // Unlike fields, keys are compared by position, so the same keys listed in another
            // order count as different.
            for (int i=0; i < Keys.Count; i++)
            {
                DataDictionaryKey k1 = Keys[i];
                DataDictionaryKey k2 = t.Keys[i];
                if (!k1.IsSameAs(k2))
                    return false;
            }
            return true;
        }
        // format is
        // 1|name|fieldCount|field1...|keyCount|key1...|
        // values are separated by '|'
        public string SaveToString()
        {
            string s;
            int i;
            DataDictionaryField f;

            // Format version, written as the first token.
            int v = 1;

            // Example: a table Users with one field Id (type code N, size 0, nulls not allowed)
            // and one key on Id with both flags false gives "1|Users|1|Id|N|0|f|1|f|f|1|Id|",
            // ending with a '|'.
            s = v.ToString() + "|" + Name + "|";
            int count = Fields.Count;
            s = s + count.ToString() + "|";
            for (i = 0; i < count; i++)
            {
                f = Fields[i];
                // Names are written as they are, so they must not contain '|', which would shift
                // every later token on load.
                s = s + f.Name + "|";
                // The enum is stored as its integer value, so renumbering DataType would change
                // what saved strings mean.
                s = s + ((int)f.Type).ToString() + "|";
                s = s + f.Size.ToString() + "|";
                s = s + BoolToString(f.AllowNull) + "|";
            }

            count = Keys.Count;
            s = s + count.ToString() + "|";
            for (i = 0; i < count; i++)
            {
                DataDictionaryKey k = Keys[i];
                s = s + BoolToString(k.AllowDuplicates) + "|";
                s = s + BoolToString(k.IsModifiable) + "|";
                s = s + k.Fields.Count.ToString() + "|";
                for (int j = 0; j < k.Fields.Count; j++)
                    s = s + k.Fields[j] + "|";
            }
        


            return s;   
        }
        public int LoadFromString(string s)
        {
            string[] parts;

            // Splitting on the trailing '|' yields a final empty element, which is never read.
            parts = s.Split(new char[] { '|' });

            int ix = 0;
            // Index 0 holds the version token; it is skipped, not checked.
            ix++;
            Name = parts[ix];

            ix++;

            int i, count;

            // int.Parse throws FormatException on a malformed count, and a string that is too
            // short throws IndexOutOfRangeException; fields added before the failure stay in
            // place.
            count = int.Parse(parts[ix]);
            ix++;
            for (i = 0; i < count; i++)
            {
                DataDictionaryField f = new DataDictionaryField();
                f.Name = parts[ix];
                ix++;
                f.Type = (DataType)int.Parse(parts[ix]);
                ix++;
                f.Size = int.Parse(parts[ix]);
                ix++;
                f.AllowNull = StringToBool(parts[ix]);
                ix++;

                // Fields and keys are appended to the existing collections, so loading into a
                // table that already has definitions adds to them.
                this.Fields.Add(f);
            }

            count = int.Parse(parts[ix]);
            ix++;
            for (i=0; i < count; i++)
            {
                DataDictionaryKey k = new DataDictionaryKey();
                k.AllowDuplicates = StringToBool(parts[ix]);
                ix++;
                k.IsModifiable = StringToBool(parts[ix]);
                ix++;
                int c = int.Parse(parts[ix]);
                ix++;

                // c is the field count written for this key, and each field name takes one token.
                while (c > 0)
                {
                    k.Fields.Add(parts[ix]);
                    ix++;
                    c--;
                }

                this.Keys.Add(k);
            }


            // Always returns 0; failures show up as exceptions instead.
            return 0;
        }
        /// <summary>
        /// Flags are stored as "t" and "f"; StringToBool treats anything other than "t" as false.
        /// </summary>
        private string BoolToString(bool b)
        {
            if (b)
                return "t";
            return "f";
        }
        private bool StringToBool(string s)
        {
            if (s == "t")
                return true;
            return false;
        }
    }

}
