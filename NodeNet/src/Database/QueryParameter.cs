/*
 * Named, typed parameter values for a query. SetString and SetInt update an existing parameter
 * with the same name, ignoring case, or append a new one, so each name appears once when set
 * through them.
 */
using System;
using System.Collections.Generic;

namespace NodeNet.Database
{
    public class QueryParameter
    {
        public string Name;
        public DataType DataType;
        public object Value;
    }
    public class QueryParameterCollection : List<QueryParameter>
    {
        public QueryParameter SetString(string name, string value)
        {
            QueryParameter v = FindByName(name);
            if (v == null)
            {
                v = new QueryParameter();
                Add(v);
            }
            v.Name = name;
            // The type tag follows the setter used last, so a name first set with SetInt and later
            // with SetString ends up as Text with the new value.
            v.DataType = DataType.Text;
            v.Value = value;
            return v;
        }
        public QueryParameter SetInt(string name, int value)
        {
            QueryParameter v = FindByName(name);
            if (v == null)
            {
                v = new QueryParameter();
                Add(v);
            }
            v.Name = name;
            v.DataType = DataType.Int32;
            v.Value = value;
            return v;
        }
        public QueryParameter FindByName(string name)
        {
            // A null name matches nothing. Otherwise the first parameter whose name matches,
            // ignoring case, is returned.
            if (name == null)
                return null;
            name = name.ToUpper();
            foreach (QueryParameter nF in this)
            {
                if (nF.Name.ToUpper() == name)
                {
                    return nF;
                }
            }
            return null;

        }
    }
}
