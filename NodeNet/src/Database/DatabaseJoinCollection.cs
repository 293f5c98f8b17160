/*
 * List of joins, with a lookup by alias.
 */
using System;
using System.Collections.Generic;

namespace NodeNet.Database
{
    public class DatabaseJoinCollection : List<DatabaseJoin>
    {
        public DatabaseJoin findByAlias(string alias)
        {
            // A null alias returns null. Otherwise the first join whose alias matches, ignoring
            // case, is returned, or null if none does.
            if (alias == null)
                return null;
            alias = alias.ToUpper();
            foreach (DatabaseJoin x in this)
            {
                if (x.Alias.ToUpper() == alias)
                    return x;
            }
            return null;
        }
    }
}
