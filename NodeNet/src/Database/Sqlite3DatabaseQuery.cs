/*
 * Declares an SQLite subclass of NodeDatabaseQuery that adds no members.
 */
using System.Data.Common;
using System.Data.SQLite;
using NodeNet;

namespace NodeNet.Database
{
    class Sqlite3DatabaseQuery : NodeDatabaseQuery
    {
    }
}
