/*
 * Turns select, insert, update and delete query objects into SQLite SQL text plus a positional
 * parameter array, wrapped in a DBQuery whose Callback points at the matching driver handler.
 * Values go into the shared parameters list and appear as "?" in the text, so values must be added
 * in the same order their placeholders are written. Each Build copies the list into the DBQuery
 * and resets it to null, which keeps builds apart. One builder therefore must not run two builds
 * at once.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Data.SQLite; 

namespace NodeNet.Database
{
	internal class Sqlite3QueryBuilder 
	{
		/// <summary>
		/// Holds parameter values in placeholder order for the build in progress. It is null until
		/// the first value arrives and null again once copied into the DBQuery.
		/// </summary>
		private List<object> parameters;

		/// <summary>
		/// Without an OnSelect callback the select becomes a COUNT(*) query, whose CountQueryResult
		/// is reached through sr.User and reported via driver.onCount. Otherwise the listed fields
		/// are selected, or * when the list is empty. Top also seeds MaxRemaining.
		/// </summary>
		public DBQuery Build(Sqlite3DatabaseDriver driver,SelectQuery query) {
			var sr = new SelectQueryResult();
			sr.MaxRemaining = query.Top;
			sr.Query = query;
			sr.BatchSize = query.BatchSize;
			sr.Driver = driver;
			sr.Callback = driver.onSelect;

			string sSql="SELECT ";
			if(query.OnSelect==null) {
				// count
				sSql="SELECT COUNT(*) as rowCount";
				var cqr=new CountQueryResult();
				cqr.Query=query;
				cqr.DBQuery=sr;
				sr.User=cqr;
				sr.Callback=driver.onCount;
				sr.BatchSize=2;		// since this is just a count we don't require any rows

			} else {
				if(query.Fields.Count==0) {
					sSql+="*";
				} else {
					for(int i=0; i<query.Fields.Count; i++) {
						if(i>0) sSql+=",";
						var f=query.Fields[i];
						if(f.TableAlias!=null)
							sSql+="["+f.TableAlias+"].";
						sSql+="["+f.FieldName+"]";
						if(f.Alias!=null)
							sSql+=" AS ["+f.Alias+"]";
					}
				}
			}
			// FROM is built before WHERE so that join parameters are queued first, matching where
			// their "?" appears in the text.
			sSql+=" FROM "+GetFrom(query);
			sSql+=GenerateWhere(query,sr)+GetOrderBy(query);
			// SQLite needs a LIMIT before OFFSET, so a zero Top becomes LIMIT -1 (no cap); for
			// example, Top 0 and Offset 20 give " LIMIT -1 OFFSET 20". Count queries skip the
			// offset.
			if(query.Offset!=0 && query.OnSelect!=null) {
				sSql+=" LIMIT "+(query.Top!=0?query.Top.ToString():"-1")+" OFFSET "+query.Offset.ToString();
			} else if(query.Top!=0) {
				sSql+=" LIMIT "+query.Top.ToString();
			}

			if(driver.IsLogging)
				driver.Log(sSql);
			sr.Sql=sSql;
			// Param stays unset when no value was added.
			if(parameters!=null) {
				sr.Param=parameters.ToArray();
				parameters=null;
			}
				
			return sr;
		}

		/// <summary>
		/// Each field's name is written in order and its Value is queued in that same order, then
		/// one "?" is written per field. For example, fields A and B give INSERT INTO [T] ([A],[B])
		/// VALUES (?,?).
		/// </summary>
		public DBQuery Build(Sqlite3DatabaseDriver driver,InsertQuery query) {
			var qr=new InsertQueryResult();
			qr.Query=query;
			var q=new DBQuery();
			q.Callback=driver.onInsert;
			qr.DBQuery=q;
			q.User=qr;
			q.Driver=driver;

			string sSql="INSERT INTO ["+GetTableName(query.BaseTable)+"] (";
			string sSep="";
			for(int i=0; i<query.Fields.Count; i++) {
				var f=query.Fields[i];
				sSql+=sSep+"["+f.Name+"]";
				sSep=",";

				AddParameter(f.Value);
			}
			sSql+=") VALUES (";
			sSep="";
			for(int i=0; i<query.Fields.Count; i++) {
				sSql+=sSep+"?";
				sSep=",";
			}
			sSql+=")";
			q.Sql=sSql;
			if(parameters!=null) {
				q.Param=parameters.ToArray();
				parameters=null;
			}

			// The @pN labels only number the logged values by position; the SQL itself uses "?".
			if(driver.IsLogging) {
				driver.Log(sSql);
				for(int i=0; i<query.Fields.Count; i++) {
					var f=query.Fields[i];
					if(f.Value==null) {
						driver.Log("  @p"+i.ToString()+"=null");
					} else {
						driver.Log("  @p"+i.ToString()+"='"+f.Value.ToString()+"'");
					}
				}
			}

			return q;
		}

		/// <summary>
		/// SET values are queued before GenerateWhere adds the filter values, matching the
		/// SET-then-WHERE order of the placeholders. When no filter yields text, no WHERE clause is
		/// written and the statement covers every row.
		/// </summary>
		public DBQuery Build(Sqlite3DatabaseDriver driver,UpdateQuery query) {
			var qr=new UpdateQueryResult();
			qr.Query=query;
			var q=new DBQuery();
			q.Callback=driver.onUpdate;
			qr.DBQuery=q;
			q.User=qr;
			q.Driver=driver;

			string sSql="UPDATE ["+GetTableName(query.BaseTable)+"] SET ";
			string sSep="";
			for(int i=0; i<query.Fields.Count; i++) {
				var f=query.Fields[i];
				sSql+=sSep+"["+f.Name+"]=?";
				sSep=",";

				AddParameter(f.Value);
			}
			sSql+=GenerateWhere(query,q);
			q.Sql=sSql;
			if(parameters!=null) {
				q.Param=parameters.ToArray();
				parameters=null;
			}
			return q;
		}

		/// <summary>
		/// Built the same way as an update but with no SET list; an empty filter set likewise gives
		/// a DELETE with no WHERE.
		/// </summary>
		public DBQuery Build(Sqlite3DatabaseDriver driver,DeleteQuery query) {
			var qr=new DeleteQueryResult();
			qr.Query=query;
			var q=new DBQuery();
			q.Callback=driver.onDelete;
			qr.DBQuery=q;
			q.User=qr;
			q.Driver=driver;

			string sSql="DELETE FROM ["+GetTableName(query.BaseTable)+"] ";
			sSql+=GenerateWhere(query,q);
			q.Sql=sSql;
			if(parameters!=null) {
				q.Param=parameters.ToArray();
				parameters=null;
			}
			return q;
		}

		private string GetTableName(string table) {
			return table;
		}

		/// <summary>
		/// Sort fields are joined with commas and get " DESC" when Ascending is false, for example
		/// " ORDER BY [a],[t].[b] DESC". With no sort fields the result is an empty string.
		/// </summary>
		private string GetOrderBy(SelectQuery query) {
			string sSql="";
			for(int i=0; i<query.OrderBy.Count; i++) {
				var f=query.OrderBy[i];
				if(i!=0) sSql+=",";
				if(f.TableAlias!=null)
					sSql+="["+f.TableAlias+"].";
				sSql+="["+f.FieldName+"]";
				if(!f.Ascending) sSql+=" DESC";
			}
			if(sSql.Length!=0)
				sSql=" ORDER BY "+sSql;
			return sSql;
		}

		// Generate the WHERE part of the query
		private string GenerateWhere(WhereQuery query,DBQuery q) {
			// Each top-level filter becomes a parenthesised clause, and the clauses are ANDed, for
			// example " WHERE (A) AND (B)". Filters that produce empty text are skipped, so no
			// stray AND appears.
			string data="";
			string sep="";
			for(int i=0; i<query.Filters.Count; i++) {
				var f=query.Filters[i];
				var s=GenerateSqlWhereStatement(query,q,f);
				if(s.Length>0) {
					data+=sep+"("+s+")";
					sep=" AND ";
				}
			}
			if(data.Length>0)
				return " WHERE "+data;
			return "";
		}

		// This generates an SQL WHERE statement from the contents of a filter
		private string GenerateSqlWhereStatement(WhereQuery query,DBQuery q,Filter filter) {
			// All joins children with AND and Any with OR; None and NotAll wrap those same forms
			// in NOT. An empty child result gives "" rather than "NOT ()". Any other link type
			// gives "".
			if(filter.LinkType == FilterLinkType.All) {
				return _GenerateSqlWhereStatement(query,q,filter,"AND");
			} else if(filter.LinkType == FilterLinkType.Any) {
				return _GenerateSqlWhereStatement(query,q,filter,"OR");
			} else if(filter.LinkType == FilterLinkType.None) {
				var x=_GenerateSqlWhereStatement(query,q,filter,"OR");
				return x.Length>0?"NOT ("+x+")":"";
			} else if(filter.LinkType == FilterLinkType.NotAll) {
				var x=_GenerateSqlWhereStatement(query,q,filter,"AND");
				return x.Length>0?"NOT ("+x+")":"";
			}
			return "";
		}

		/// <summary>
		/// Walks a filter's children recursively, and nested groups recurse with their own
		/// connector. sep stays empty until something is written, so the first piece has no leading
		/// connector. The connector carries no spaces because each piece pads itself, giving e.g. "
		/// (x) AND (y) ".
		/// </summary>
		private string _GenerateSqlWhereStatement(WhereQuery query,DBQuery q,Filter filter,string connector) {
			string data="";
			string x;
			string sep="";
			for(int i=0; i<filter.Children.Count; i++) {
				var f=filter.Children[i];
				if(f.IsGroup) {
					// Child is a group
					if(f.LinkType==FilterLinkType.All) {
						x=_GenerateSqlWhereStatement(query,q,f,"AND");
						if(x.Length>0) {
							data+=sep+" ("+x+") ";
							sep=connector;
						}
					} else if (f.LinkType==FilterLinkType.Any) {
						x=_GenerateSqlWhereStatement(query,q,f,"OR");
						if(x.Length>0) {
							data+=sep+" ("+x+") ";
							sep=connector;
						}
					} else if (f.LinkType==FilterLinkType.None) {
						x=_GenerateSqlWhereStatement(query,q,f,"OR");
						if(x.Length>0) {
							data+=sep+" NOT ("+x+") ";
							sep=connector;
						}
					} else if (f.LinkType==FilterLinkType.NotAll) {
						x=_GenerateSqlWhereStatement(query,q,f,"AND");
						if(x.Length>0) {
							data+=sep+" NOT ("+x+") ";
							sep=connector;
						}
					}
				} else {
					// Child is a condition
					object value=f.Value;
					// When DisableIfValueIsBlank is set, a null or empty-string value drops the
					// condition and leaves sep unchanged.
					if(f.DisableIfValueIsBlank && IsNullOrEmpty(value)) {
						// no condition - ignore
					} else {
						string alias;
						if(f.TableAlias!=null) {
							alias="["+f.TableAlias+"].["+f.FieldName+"]";
						} else {
							alias="["+f.FieldName+"]";
						}
						// Native writes FieldName verbatim as raw SQL, with no brackets or
						// parameter.
						if(f.Operation==FilterOperation.Native) {
							data+=sep+" "+f.FieldName+" ";
						} else if(f.Operation==FilterOperation.IsNull) {
							data+=sep+" ("+alias+" is null) ";
						} else if(f.Operation==FilterOperation.IsNotNull) {
							data+=sep+" ("+alias+" is not null) ";
						} else if(value==null) {
							if(f.Operation==FilterOperation.IsEqualTo) {
								data+=sep+" ("+alias+" is null) ";
							} else if(f.Operation==FilterOperation.IsNotEqualTo) {
								data+=sep+" ("+alias+" is not null) ";
							}
						} else {
							if(f.Operation==FilterOperation.IsEqualTo) {
								// Comparisons bind the value as a "?" parameter; the Text tag is
								// passed along but not stored.
								data+=sep+" ("+alias+"="+AddParameter(DataType.Text,value)+") ";
							} else if(f.Operation==FilterOperation.IsNotEqualTo) {
								data+=sep+" ("+alias+"<>"+AddParameter(DataType.Text,value)+") ";
							} else if(f.Operation==FilterOperation.IsLessThan) {
								data+=sep+" ("+alias+"<"+AddParameter(DataType.Text,value)+") ";
							} else if(f.Operation==FilterOperation.IsLessThanOrEqualTo) {
								data+=sep+" ("+alias+"<="+AddParameter(DataType.Text,value)+") ";
							} else if(f.Operation==FilterOperation.IsGreaterThan) {
								data+=sep+" ("+alias+">"+AddParameter(DataType.Text,value)+") ";
							} else if(f.Operation==FilterOperation.IsGreaterThanOrEqualTo) {
								data+=sep+" ("+alias+">="+AddParameter(DataType.Text,value)+") ";
								
							} else if(f.Operation==FilterOperation.IsInList || f.Operation==FilterOperation.IsNotInList) {		// value is a comma delimited string
								// The value must be a string. It is split on commas and each item
								// is bound separately without trimming, so "1,2,3" gives "alias in
								// (?,?,?)".
								var s=((string)value).Split(new char[]{','});
								StringBuilder sb=new StringBuilder(10);
								sb.Append(alias);
								if(f.Operation==FilterOperation.IsNotInList) {
									sb.Append(" not in (");
								} else {
									sb.Append(" in (");
								}
								for(int j=0; j<=s.GetUpperBound(0); j++) {
									if(j!=0)
										sb.Append(",");
									sb.Append(AddParameter(DataType.Text,s[j]));
								}
								sb.Append(")");
								data+=sep+" "+sb.ToString();
							} else if(f.Operation==FilterOperation.StartsWith) {
								Assert.AreEqual(@"a""""\\\%\_""""",EscapeLike(@"a""\%_"""));		// Just making sure this is actually correct
								// The prefix is escaped and inlined into a double-quoted literal
								// ending in %, with backslash as the ESCAPE character; for
								// example, ab_c gives LIKE "ab\_c%" ESCAPE "\".
								data+=sep+" ("+alias+@" LIKE """+EscapeLike((string)value)+"%\" ESCAPE \"\\\")";
							} else {
								// Operations not handled above, such as EndsWith, Contains,
								// IsBetween and IsLike, reach Assert.Fail here.
								Assert.Fail("FilterOperation "+f.Operation.ToString()+" was not handled.");
							}
						}
						sep=connector;
					}
				}
			}
			return data;
		}

		/// <summary>
		/// Backslashes are escaped first so the ones added for % and _ are not doubled again; for
		/// example, 50%_off becomes 50\%\_off. Double quotes are then doubled for the quoted
		/// literal.
		/// </summary>
		private string EscapeLike(string s) {
			return s.Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_").Replace("\"","\"\"");
		}

		/// <summary>
		/// Only null and "" count as blank; whitespace and zero do not.
		/// </summary>
		private bool IsNullOrEmpty(object s) {
			if(s==null)
				return true;
			if(s is string) {
				if((string)s=="")
					return true;
			}
			return false;
		}

		// Generate the FROM part of the query 
		private string GetFrom(SelectQuery query) {
			string sql="["+GetTableName(query.BaseTable)+"]";
			// UseIndex 0 and -1 add no hint. Any other value N adds INDEXED BY on the index named
			// Table_index_N, so table Users with 2 gives "[Users] indexed by [Users_index_2]".
			if(query.UseIndex==0) {
				// Primary key: SQLite has no hint for it, the planner chooses
			} else if(query.UseIndex==-1) {
				// No index specified
			} else {
				sql+=" indexed by ["+query.BaseTable+"_index_"+query.UseIndex.ToString()+"]";
			}
			// Only inner joins write SQL. Each field pair becomes an ON equality, and dotted names
			// are split into bracketed parts, so t.id becomes [t].[id]. When RightIsField is
			// false, the right side is bound as a parameter instead.
			for(int i=0; i<query.Joins.Count; i++) {
				var dbj=query.Joins[i];
				if(dbj.JoinType==DatabaseJoinType.Inner) {
					sql+=" inner join [" + dbj.TableName + "]";
					if(dbj.Alias != null)
						sql+=" as ["+dbj.Alias+"]";
					sql += " on(";
					for(int k=0; k<dbj.Fields.Count; k++) {
						var j=dbj.Fields[k];
						if(k>0)
							sql+=" AND ";
						if(j.RightIsField) {
							sql+="[" + j.LeftField.Replace(".","].[") + "]=[" + j.RightField.Replace(".","].[") + "]";
						} else {
							sql+="[" + j.LeftField.Replace(".","].[") + "]=" + AddParameter(DataType.Text,j.RightField);
						}
					}
					sql+=")";
				} else if(dbj.JoinType==DatabaseJoinType.LeftOuter) {
					Assert.Fail();
				}
			}
			return sql;
		}

		/// <summary>
		/// Appends a value without writing a placeholder; Insert and Update write their own "?".
		/// </summary>
		private void AddParameter(object value) {
			if(parameters==null)
				parameters=new List<object>();
			parameters.Add(value);
		}

		private string AddParameter(DataType type,object value) {
			if(parameters==null)
				parameters=new List<object>();
			string name="@n"+parameters.Count.ToString();
			AddParameter(type,value,name);
			return "?";
		}

		private void AddParameter(InsertField f,string name) {
			AddParameter(f.Type,f.Value,name);
		}

		/// <summary>
		/// The type and name are accepted but only the value is stored, so position alone ties it
		/// to its "?".
		/// </summary>
		private void AddParameter(DataType type,object value,string name) {
			if(parameters==null)
				parameters=new List<object>();

			parameters.Add(value);
		}
	}
}
