/*
 * Turns a NodeDatabaseQuery description into one SQLite statement, writing the SQL to query.Sql
 * and the values to query.Param in placeholder order. Build picks a generator from QueryType. The
 * SELECT, UPDATE and DELETE generators share GenerateWhere for the WHERE clause, and GetFrom and
 * GetOrderBy supply the rest of a SELECT. Values go through AddParameter into a list that each
 * generator copies to query.Param and then clears. Every placeholder is an unnamed "?", so values
 * must be added in the same order their placeholders appear in the text;
 * Sqlite3NodeDatabase.ParseQueryAndParam later binds them by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;

namespace NodeNet.Database
{
    class Sqlite3NodeDatabaseQueryBuilder 
    {
        Sqlite3NodeDatabase database;
        NodeDatabaseQuery query;
        List<Object> parameters;

        public int Build(Sqlite3NodeDatabase database, NodeDatabaseQuery query)
        {
            this.database = database;
            this.query = query;

            // With no QueryType, nothing is generated and the query's existing Sql and Param are
            // left for the caller's command.
            if (query.QueryType == null) return (0);
            if (query.QueryType == "SELECT") return (BuildSelect());
            if (query.QueryType == "COUNT") return (BuildSelect());
            if (query.QueryType == "INSERT") return (BuildInsert());
            if (query.QueryType == "UPDATE") return (BuildUpdate());
            if (query.QueryType == "UPSERT") return (BuildUpsert());
            if (query.QueryType == "DELETE") return (BuildDelete());
            // An unhandled type is reported, then 1 is returned, which makes the caller mark the
            // query ERROR.
            Assert.Fail(query.QueryType + " was not handled");
            return (1);
        }
        public int BuildSelect()
        {
            int i;
            string sql;
            if (query.QueryType == "COUNT")
            {
                sql = "SELECT COUNT(*) as rowCount";
                // With BatchSize 2, the single count row is read and the reader is exhausted
                // within the same call, so IsEOF is set on the first fetch.
                query.BatchSize = 2; // so autobuilder doesn't bother to call next
            }
            else if (query.Fields.Count==0)
            {
                // With no fields listed, every column is selected.
                sql = "SELECT *";
            }
            else
            {
                sql = "SELECT ";
                for (i = 0; i < query.Fields.Count; i++)
                {
                    if (i > 0) sql += ",";
                    NodeDatabaseQueryField f = query.Fields[i];
                    if (f.TableAlias != null) sql += "[" + f.TableAlias + "].";
                    sql += "[" + f.Name + "]";
                    if (f.Alias != null) sql += " AS [" + f.Alias + "]";
                }
            }

		    sql += " FROM "+GetFrom();
		    // The WHERE clause comes before ORDER BY, and only filters add parameters, so
		    // parameter order follows the filter order.
		    sql +=GenerateWhere() + GetOrderBy();

            // With a nonzero Offset, both values are written, for example Top 20 and Offset 40
            // give " LIMIT 20 OFFSET 40". COUNT ignores Offset but still honours Top.
            if (query.Offset != 0 && query.QueryType != "COUNT")
            {
                sql += " LIMIT " + query.Top.ToString() + " OFFSET " + query.Offset.ToString();
            }
            else if (query.Top != 0)
            {
                sql += " LIMIT " + query.Top.ToString();
            }

            if (database.IsLogging) database.Log(sql);

            query.Sql = sql;
            if (parameters != null)
            {
                // Param is only replaced when at least one value was added; the list is then
                // cleared so the next build starts empty.
                query.Param = this.parameters.ToArray();
                this.parameters = null;
            }

            return (0);
        }
        public int BuildInsert()
        {
            int i;
		    string sql = "INSERT INTO [" + GetTableName(query.BaseTable) + "] (";
		    string s = "";
            for (i=0;i<query.Fields.Count;i++)
            {
                NodeDatabaseQueryField f = query.Fields[i];
                sql += s + "[" + f.Name + "]";
                s = ",";
                // Values are added in field order, matching the "?" list written in the VALUES
                // clause below.
                AddParameter(f.Value);
            }
		    sql += ") VALUES (";
		    s = "";
            for (i=0;i<query.Fields.Count;i++)
            {
                sql += s + "?";
                s = ",";
            }
		    sql += ")";

            query.Sql = sql;
            if (parameters != null )
            {
                query.Param = this.parameters.ToArray();
                this.parameters = null;
            }

            if (database.IsLogging)
            {
			    database.Log(sql);
			    // The logged names @p0, @p1 and so on follow field order, which matches the names
			    // ParseQueryAndParam later gives the placeholders.
			    for (i=0;i<query.Fields.Count;i++)
			    {
                    NodeDatabaseQueryField f = query.Fields[i];
				    if (f.Value==null)
				    {
					    database.Log("  @p"+i.ToString()+"=null");
				    }
				    else
				    {
					    database.Log("  @p"+i.ToString()+"='"+f.Value.ToString()+"'");
				    }
			    }
            }
		    return 0;
        }
        public int BuildUpdate()
        {
		    string sql = "UPDATE [" + GetTableName(query.BaseTable) + "] SET ";
		    string s = "";

		    for (int i=0;i<query.Fields.Count;i++)
		    {
			    NodeDatabaseQueryField f = query.Fields[i];
			    sql += s + "[" + f.Name +"]=?";
			    s = ",";
			    // SET values are added before GenerateWhere adds the filter values, matching their
			    // order in the SQL text.
			    AddParameter(f.Value);
		    }
		    sql += GenerateWhere();

            query.Sql = sql;
            if (parameters != null)
            {
                query.Param = this.parameters.ToArray();
                this.parameters = null;
            }

            return 0;
        }
        public int BuildUpsert()
        {
            // KeyFields and Fields are inserted together; when the KeyFields clash with a unique
            // key the row is kept and only Fields are set, to the values the insert carried.
            List<NodeDatabaseQueryField> all = query.KeyFields.Concat(query.Fields).ToList();
            foreach (NodeDatabaseQueryField f in all) AddParameter(f.Value);
            query.Sql = "INSERT INTO [" + GetTableName(query.BaseTable) + "] ("
                + string.Join(",", all.Select(f => "[" + f.Name + "]")) + ") VALUES ("
                + string.Join(",", all.Select(f => "?")) + ") ON CONFLICT("
                + string.Join(",", query.KeyFields.Select(f => "[" + f.Name + "]")) + ") DO UPDATE SET "
                + string.Join(",", query.Fields.Select(f => "[" + f.Name + "]=excluded.[" + f.Name + "]"));
            if (parameters != null)
            {
                query.Param = this.parameters.ToArray();
                this.parameters = null;
            }
            return 0;
        }
        public int BuildDelete()
        {
		    // With no filters and no WhereString, no WHERE clause is added, so every row in the
		    // table is deleted.
		    string sql = "DELETE FROM [" + GetTableName(query.BaseTable) + "] ";
		    sql += GenerateWhere();

            query.Sql = sql;
            if (parameters != null)
            {
                query.Param = this.parameters.ToArray();
                this.parameters = null;
            }

            return 0;
        }
        string GetTableName(string table)
        {
            return (table);
        }
        /// <summary>
        /// Produces an empty string when there are no OrderBy entries; otherwise entries are joined
        /// with commas, each optionally qualified by its table alias and followed by DESC when not
        /// ascending.
        /// </summary>
        string GetOrderBy()
        {
		    string sql = "";

            for (int i=0;i<query.OrderBy.Count;i++)
            {
                SelectOrderBy o = query.OrderBy[i];
			    if (i!=0) sql+= ",";
                if (o.TableAlias != null) sql += "[" + o.TableAlias + "].";
			    sql += "[" + o.FieldName +"]";
			    if (!o.Ascending) sql += " DESC";
            }
            if (sql.Length != 0) sql = " ORDER BY " + sql;
		    return sql;
        }
        private string GenerateWhere()
        {
            // A non-empty WhereString is used as the whole condition, and Filters are then
            // ignored.
            if (!string.IsNullOrEmpty(query.WhereString))
                return (" WHERE " + query.WhereString);

            string s = "";
            string ret = "";

            // Top-level filters are joined with AND, each one in parentheses; filters that produce
            // no text are skipped.
            for (int i = 0; i < query.Filters.Count; i++)
            {
                string newstring = GenerateSqlWhereStatement(query.Filters[i]);
                if (newstring.Length > 0)
                {
                    ret += s + "(" + newstring + ")";
                    s = " AND ";
                }
            }

            if (ret.Length > 0)
                return (" WHERE " + ret);
            
            return ("");
        }
        /// <summary>
        /// All joins children with AND and Any with OR. None negates the OR of the children and
        /// NotAll negates their AND, and a negation is dropped when its children produce nothing.
        /// Any other link type gives an empty string.
        /// </summary>
        private string GenerateSqlWhereStatement(Filter filter)
        {
            if (filter.LinkType == FilterLinkType.All)
            {
                return (_GenerateSqlWhereStatement(filter, "AND"));
            }
            else if (filter.LinkType == FilterLinkType.Any)
            {
                return (_GenerateSqlWhereStatement(filter, "OR"));
            }
            else if (filter.LinkType==FilterLinkType.None)
            {
                string inner = _GenerateSqlWhereStatement(filter, "OR");
                return (inner.Length > 0 ? "NOT (" + inner + ")" : "");
            }
            else if (filter.LinkType==FilterLinkType.NotAll)
            {
                string inner = _GenerateSqlWhereStatement(filter, "AND");
                return (inner.Length > 0 ? "NOT (" + inner + ")" : "");
            }
            return ("");
        }

        private string _GenerateSqlWhereStatement(Filter filter, string connector)
        {
            string criteria="";
            string s;
            // pendingConnector stays empty until the first term is written, so skipped children never
            // leave a dangling AND or OR.
            string pendingConnector = "";

		    for (int i=0;i<filter.Children.Count;i++)
		    {
			    Filter child = filter.Children[i];
			    // A group child whose link type is none of the four handled ones adds nothing.
			    if (child.IsGroup)
			    {
				    if (child.LinkType == FilterLinkType.All)
				    {
					    s = _GenerateSqlWhereStatement(child, "AND");
					    if (s.Length>0)
					    {
						    criteria += pendingConnector+" ("+s+") ";
						    pendingConnector = connector;
					    }
					    continue;
				    }
				    else if (child.LinkType == FilterLinkType.Any)
				    {
					    s = _GenerateSqlWhereStatement(child, "OR");
					    if (s.Length>0)
					    {
						    criteria += pendingConnector+" ("+s+") ";
						    pendingConnector = connector;
					    }
					    continue;
				    }
				    else if (child.LinkType==FilterLinkType.None)
				    {
					    s = _GenerateSqlWhereStatement(child, "OR");
					    if (s.Length>0)
					    {
						    criteria += pendingConnector+" NOT ("+s+") ";
						    pendingConnector = connector;
					    }
					    continue;
				    }
				    else if (child.LinkType==FilterLinkType.NotAll)
				    {
					    s = _GenerateSqlWhereStatement(child, "AND");
					    if (s.Length>0)
					    {
						    criteria += pendingConnector+" NOT ("+s+") ";
						    pendingConnector = connector;
					    }
					    continue;
				    }
			    }
			    else
			    {
                    object v = child.Value;
				    // When DisableIfValueIsBlank is set, a leaf with a null value or an empty
				    // string is skipped; zero and other values still count.
				    if (child.DisableIfValueIsBlank && IsNullOrEmpty(v)) continue;
                            
                    string filterField;
                    if (child.TableAlias != null)
                    {
                        filterField = "[" + child.TableAlias + "].[" + child.FieldName + "]";
                    }
                    else
                    {
                        filterField = "[" + child.FieldName + "]";
                    }

				    if (child.Operation == FilterOperation.Native)
				    {
					    // A Native leaf inserts its FieldName as raw SQL text, with no brackets
					    // and no parameter.
					    criteria += pendingConnector+" "+child.FieldName+" ";
                        pendingConnector = connector;
					    continue;
				    }
				    if (child.Operation == FilterOperation.IsNull)
				    {
					    criteria += pendingConnector+" ("+filterField+" is null) ";
                        pendingConnector = connector;
                        continue;
				    }
				    else if (child.Operation == FilterOperation.IsNotNull)
				    {
					    criteria += pendingConnector+" ("+filterField+" is not null) ";
                        pendingConnector = connector;
                        continue;
				    }
                    else if (v == null)
                    {
				        if (child.Operation == FilterOperation.IsEqualTo)
				        {
					        criteria += pendingConnector+" ("+filterField+" is null) ";
                            pendingConnector = connector;
                        }
				        else if (child.Operation == FilterOperation.IsNotEqualTo)
				        {
					        criteria += pendingConnector+" ("+filterField+" is not null) ";
                            pendingConnector = connector;
                        }
                        continue;
                    }
				    else if (child.Operation == FilterOperation.IsEqualTo)
				    {
					    // AddParameter records the value and returns "?", so the placeholder and
					    // its value stay in step.
					    criteria += pendingConnector+" ("+filterField+"="+AddParameter(DataType.Text,v)+") ";
				    }
				    else if (child.Operation == FilterOperation.IsNotEqualTo)
				    {
					    criteria += pendingConnector+" ("+filterField+"<>"+AddParameter(DataType.Text, v)+") ";
				    }
				    else if (child.Operation== FilterOperation.IsLessThan)
				    {
					    criteria += pendingConnector+" ("+filterField+"<"+AddParameter(DataType.Text, v)+") ";
				    }
				    else if (child.Operation== FilterOperation.IsLessThanOrEqualTo)
				    {
					    criteria += pendingConnector+" ("+filterField+"<="+AddParameter(DataType.Text, v)+") ";
				    }
				    else if (child.Operation== FilterOperation.IsGreaterThan)
				    {
					    criteria += pendingConnector+" ("+filterField+">"+AddParameter(DataType.Text, v)+") ";
				    }
				    else if (child.Operation== FilterOperation.IsGreaterThanOrEqualTo)
				    {
					    criteria += pendingConnector+" ("+filterField+">="+AddParameter(DataType.Text, v)+") ";
				    }
				    else if (child.Operation== FilterOperation.StartsWith)
				    {
                        Assert.AreEqual(@"a""""\\\%\_""""", EscapeLike(@"a""\%_"""));
					    // StartsWith puts the escaped value into the SQL text itself, followed by
					    // %, and names backslash as the LIKE escape character; no parameter is
					    // added. For example, "50%_a" is written as "50\%\_a%".
					    criteria += pendingConnector+" ("+filterField+" LIKE \""+EscapeLike((string)v)+"%\" ESCAPE \"\\\")";
				    }
				    else
				    {
					    Assert.Fail("FilterOperation "+child.Operation.ToString()+" was not handled.");
				    }
				    pendingConnector = connector;
				    continue;
			    }
		    }
		    return criteria;
        }
        string EscapeLike(string s)
        {
            // Backslashes are doubled first so the backslashes added for % and _ are not doubled
            // again; double quotes are doubled for the enclosing quoted literal.
            return (s.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_").Replace("\"","\"\""));
        }
        /// <summary>
        /// Only null and the empty string count as blank.
        /// </summary>
        bool IsNullOrEmpty(Object s)
        {
            if (s == null) return (true);
            if (s is string)
            {
                if ((string)s == "") return (true);
            }
            return (false);
        }
        string GetFrom()
        {
		    string sql = "["+GetTableName(query.BaseTable)+"]";
            // UseIndex -1 and 0 (primary key) give no hint; any other n names BaseTable_index_n.
            if (query.UseIndex > 0)
            {
                sql += " indexed by [" + query.BaseTable + "_index_" + query.UseIndex.ToString() + "]";
            }

            for (int i=0;i<query.Joins.Count;i++)
            {
                DatabaseJoin j = query.Joins[i];
			    if (j.JoinType == DatabaseJoinType.Inner)
			    {
				    sql += " inner join [" + j.TableName + "]";
                    if (j.Alias != null) sql += " as [" + j.Alias + "]";
				    sql += " on(";
                    for (int f=0;f<j.Fields.Count;f++)                    
                    {
                        DatabaseJoinField jf = j.Fields[f];
					    if (f>0) sql += " AND ";
                        if (jf.RightIsField)
                        {
					        // Dotted names are split into bracketed parts, so "o.Id" becomes
					        // "[o].[Id]". When RightIsField is false, the right side is written as
					        // a quoted literal instead of a column.
					        sql += "[" + jf.LeftField.Replace(".","].[")+"]=[" + jf.RightField.Replace(".", "].[") + "]";
                        }
                        else
                        {
					        sql += "[" + jf.LeftField.Replace(".","].[")+"]='" + jf.RightField + "'";
                        }
                    }
				    sql += ")";

			    }
                else if (j.JoinType == DatabaseJoinType.LeftOuter)
                {
                    // Left outer joins are reported through Assert.Fail; no SQL is produced for
                    // them.
                    Assert.Fail();
                }
            }
		    return sql ;
        }
        /// <summary>
        /// Values are appended in call order; that position is what matches each value to its "?"
        /// when parameters are bound.
        /// </summary>
        void AddParameter(object value)
        {
            if (parameters == null) parameters = new List<object>();
            this.parameters.Add(value);
        }
        string AddParameter(DataType type, object value)
        {
            if (parameters == null) parameters = new List<object>();
            // The computed name is passed on, but the three-argument overload only appends the
            // value, so binding still goes by position.
            string s = "@n"+this.parameters.Count.ToString();
            AddParameter(type, value, s);
            return ("?");
        }
        void AddParameter(InsertField f, string name)
        {
            AddParameter(f.Type, f.Value, name);
        }
        void AddParameter(DataType type, object value, string name)
        {
            if (parameters == null) parameters = new List<object>();
            this.parameters.Add(value);
        }

    }
}
