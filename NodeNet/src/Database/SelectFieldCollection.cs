/*
 * Holds the fields of a select list: each Add overload builds a SelectField from an optional table
 * alias, a field name and an optional column alias, appends it and returns it so the caller can
 * keep setting it, and FindByName looks one up by name.
 */
using System;
using System.Collections.Generic;

namespace NodeNet.Database
{
    public class SelectFieldCollection : List<SelectField>
    {
        public SelectField Add(String fieldName)
        {
            return Add(null, fieldName, null);
        }

        public SelectField Add(String tableAlias, String fieldName)
        {
            return Add(tableAlias, fieldName, null);
        }

        public SelectField Add(String tableAlias, String fieldName, String alias)
        {
            SelectField f = new SelectField();
            f.TableAlias = tableAlias;
            f.FieldName = fieldName;
            f.Alias = alias;
            base.Add(f);

            return f;
        }

        public SelectField FindByName(String fieldName)
        {
            if(fieldName == null) return null;
            // Both sides are upper-cased, so the lookup ignores case and returns the first match;
            // null input yields null.
            fieldName = fieldName.ToUpper();
            foreach(SelectField f in this)
            {
                if(f.FieldName.ToUpper() == fieldName)
                    return f;
            }
            return null;
        }
    }

}
