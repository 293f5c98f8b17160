/*
 * Builds an insert as a collection of named, typed values and passes it to the driver's
 * ExecuteInsert. The field setters overwrite an existing entry whose name matches without regard
 * to case, instead of adding a second entry, so each column appears once when set through them.
 * The result comes back through Complete, which forwards it to the stored OnInsert callback when
 * there is one. Clear, which the constructor runs, replaces Fields with an empty collection.
 */
using System;
using System.Collections.Generic;

namespace NodeNet.Database
{
    public class InsertQueryResult
    {
        public InsertQuery Query;
        public DBQuery DBQuery;
        public string Status;
        public long RowsAffected;
    }
    public class InsertField
    {
        public DataType Type;
        public string Name;
        public object Value;
    }
    public class InsertFieldCollection : List<InsertField>
    {
        public InsertField SetText(string fieldName, string value)
        {
            return SetField(fieldName, DataType.Text, value);
        }
        public InsertField SetInt16(string fieldName, int value)
        {
            // The value stays an int; only the Type tag says Int16, and no range check is made.
            return SetField(fieldName, DataType.Int16, value);
        }
        public InsertField SetInt32(string fieldName, int value)
        {
            return SetField(fieldName, DataType.Int32, value);
        }
        public InsertField SetInt64(string fieldName, long value)
        {
            return SetField(fieldName, DataType.Int64, value);
        }
        public InsertField SetBinary(string fieldName, byte[] value)
        {
            return SetField(fieldName, DataType.Binary, value);
        }
        public InsertField SetField(string fieldName, DataType dataType, object value)
        {
            // Example: SetText("name", "a") followed by SetInt32("NAME", 5) updates the same
            // entry, which ends with Name "NAME", Type Int32 and Value 5.
            InsertField f = FindByName(fieldName);
            if (f == null)
            {
                f = new InsertField();
                Add(f);
            }
            f.Name = fieldName;
            f.Type = dataType;
            f.Value = value;
            return f;
        }
        /// <summary>
        /// The indexer returns null rather than throwing for an unknown name.
        /// </summary>
        public InsertField this[string name] => FindByName(name);

        public InsertField FindByName(string fieldName)
        {
            // A null name matches nothing. A stored entry with a null Name would throw in the
            // comparison below.
            if (fieldName == null)
                return null;
            fieldName = fieldName.ToUpper();
            foreach (InsertField nF in this)
            {
                if (nF.Name.ToUpper() == fieldName)
                {
                    return nF;
                }
            }
            return null;
        }
    }

    public class InsertQuery : DatabaseQuery
    {
        public InsertFieldCollection Fields;
        public InsertQueryCallback OnInsert;
        public object User;

        public InsertQuery()
        {
            Clear();
        }
        public override void Execute()
        {
            // Execute without arguments keeps any callback and user value set earlier.
            Driver.ExecuteInsert(this);
        }
        public void Execute(InsertQueryCallback callback, object user = null)
        {
            OnInsert = callback;
            User = user;
            Driver.ExecuteInsert(this);
        }
        protected override void x_clear()
        {
            // The base reset runs first. Fields is then replaced with a new collection rather than
            // emptied, so a reference held elsewhere keeps its entries.
            base.x_clear();
            Fields = new InsertFieldCollection();
        }
        public void Complete(InsertQueryResult e)
        {
            if (OnInsert == null)
                return;
            OnInsert.Invoke(e);
        }

    }

}
