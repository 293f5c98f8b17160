/*
 * Base for queries that filter rows. Clearing creates an empty parameter list and a filter list
 * holding one group named Default with link type All. Every AddWhere overload appends to that
 * group, so plain conditions are ANDed together. The string-operator overload first maps the text
 * to a FilterOperation.
 */
using System;

namespace NodeNet.Database {
	public abstract class WhereQuery: DatabaseQuery {
		public FilterCollection Filters;
		public QueryParameterCollection Parameters;

		/// <summary>
		/// AddWhere needs the Default group to exist; if it were renamed or removed, FindByName
		/// would return null and the AddCondition call would throw.
		/// </summary>
		override protected void x_clear() {
			base.x_clear();
			Parameters=new QueryParameterCollection();
			Filters=new FilterCollection();
			// New Filter
			var f=Filters.Add("Default");
			f.IsGroup=true;
			f.LinkType=FilterLinkType.All;
		}

		public void AddWhere(string fieldName,FilterOperation op,object value=null) {
			var f=Filters.FindByName("Default");
			f.AddCondition(fieldName,op,value);
		}

		public void AddWhere(string tableAlias,string fieldName,FilterOperation op,object value=null) {
			var f=Filters.FindByName("Default");
			f.AddCondition(tableAlias,fieldName,op,value);
		}

		// Prefer AddWhere(string,FilterOperation,object);
		public void AddWhere(string fieldName,string op,object value=null) {
			var f=Filters.FindByName("Default");
			f.AddCondition(fieldName,OpToFilterOperation(op),value);
		}

		/// <summary>
		/// Lower-cases op and compares exactly, with no trimming. Unrecognised text such as
		/// "&lt;&gt;" or "= " falls through to Native, which the SQLite builder writes as raw SQL
		/// from the field name.
		/// </summary>
		private FilterOperation OpToFilterOperation(string op) {
			op=op.ToLower();
			if(op=="=") return FilterOperation.IsEqualTo;
			if(op=="!=") return FilterOperation.IsNotEqualTo;
			if(op=="<") return FilterOperation.IsLessThan;
			if(op=="<=") return FilterOperation.IsLessThanOrEqualTo;
			if(op==">") return FilterOperation.IsGreaterThan;
			if(op==">=") return FilterOperation.IsGreaterThanOrEqualTo;
			if(op=="null") return FilterOperation.IsNull;
			if(op=="not null") return FilterOperation.IsNotNull;
			if(op=="in") return FilterOperation.IsInList;
			if(op=="not in") return FilterOperation.IsNotInList;
			if(op=="starts with") return FilterOperation.StartsWith;
			if(op=="doesn't start with") return FilterOperation.DoesNotStartWith;
			if(op=="ends with") return FilterOperation.EndsWith;
			if(op=="doesn't end with") return FilterOperation.DoesNotEndWith;
			if(op=="contains") return FilterOperation.Contains;
			if(op=="doesn't contain") return FilterOperation.DoesNotContain;
			if(op=="is between") return FilterOperation.IsBetween;
			if(op=="is not between") return FilterOperation.IsNotBetween;
			if(op=="like") return FilterOperation.IsLike;
			if(op=="not like") return FilterOperation.IsNotLike;
			return FilterOperation.Native;
		}
	}
}
