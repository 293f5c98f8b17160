/*
 * Describes query fields in two ways: as selected columns (table alias, name and output alias) or
 * as named, typed values to write. The collection offers Add overloads for the first use and SetX
 * methods for the second. The setters find an existing entry by name, ignoring case, and overwrite
 * it, so a name is set at most once through them; Add always appends, even for a name that is
 * already present.
 */
using System;
using System.Collections.Generic;

namespace NodeNet.Database
{
    public class NodeDatabaseQueryField
    {
        public string TableAlias;
        public string Name;
        public string Alias;
        public DataType Type;
        public object Value;
    }
    public class NodeDatabaseQueryFieldCollection : List<NodeDatabaseQueryField>
    {
        public NodeDatabaseQueryField Add(string fieldName)
        {
            // The table alias and the output alias both stay null.
            return Add(null, fieldName, null);
        }
        public NodeDatabaseQueryField Add(string tableAlias, string fieldName)
        {
            return Add(tableAlias, fieldName, null);
        }
        public NodeDatabaseQueryField Add(string tableAlias, string fieldName, string alias)
        {
            NodeDatabaseQueryField nF = new NodeDatabaseQueryField();
            nF.TableAlias = tableAlias;
            nF.Name = fieldName;
            nF.Alias = alias;
            base.Add(nF);
            return nF;
        }
        public NodeDatabaseQueryField SetText(string fieldName, string value)
        {
            return SetField(fieldName, DataType.Text, value);
        }
        public NodeDatabaseQueryField SetInt16(string fieldName, int value)
        {
            // The value stays an int; only the Type tag says Int16, and no range check is made.
            return SetField(fieldName, DataType.Int16, value);
        }
        public NodeDatabaseQueryField SetInt32(string fieldName, int value)
        {
            return SetField(fieldName, DataType.Int32, value);
        }
        public NodeDatabaseQueryField SetInt64(string fieldName, long value)
        {
            return SetField(fieldName, DataType.Int64, value);
        }
        public NodeDatabaseQueryField SetBinary(string fieldName, byte[] value)
        {
            return SetField(fieldName, DataType.Binary, value);
        }
        public NodeDatabaseQueryField SetField(string fieldName, DataType dataType, object value)
        {
            // Example: Add("t", "id") followed by SetInt32("ID", 7) finds that entry and sets Name
            // "ID", Type Int32 and Value 7, while TableAlias "t" is kept.
            NodeDatabaseQueryField nF = FindByName(fieldName);
            if (nF == null)
            {
                nF = new NodeDatabaseQueryField();
                // This resolves to the inherited List.Add, because no Add overload declared here
                // takes a NodeDatabaseQueryField.
                Add(nF);
            }
            nF.Name = fieldName;
            nF.Type = dataType;
            nF.Value = value;
            return nF;
        }
        public NodeDatabaseQueryField this[string name] => FindByName(name);

        public NodeDatabaseQueryField FindByName(string fieldName)
        {
            // A null name returns null; otherwise the first match, ignoring case, wins.
            if (fieldName == null)
                return null;
            fieldName = fieldName.ToUpper();
            foreach (NodeDatabaseQueryField nF in this)
            {
                if (nF.Name.ToUpper() == fieldName)
                {
                    return nF;
                }
            }
            return null;
        }

    }

}
