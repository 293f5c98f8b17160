/*
 * Provides Filter presets that make a node either a group with a link type or a single condition.
 * Also provides a filter list with lookup by name. The group's link type decides how the SQLite
 * builder joins its children: with AND, with OR, or with the negation of either. Add(name) returns
 * an existing filter of that name instead of adding a second one.
 */
using System;
using System.Collections.Generic;

namespace NodeNet.Database {
	public enum FilterLinkType { 
		All, 
		Any, 
		None, 
		NotAll 
	}

	public class IncludesAllOf:Filter { 
		public IncludesAllOf() { 
			IsGroup=true; 
			LinkType=FilterLinkType.All; 
		} 
	}

	public class IncludesAnyOf:Filter { 
		public IncludesAnyOf() { 
			IsGroup=true; 
			LinkType=FilterLinkType.Any; 
		} 
	}

	public class IncludesNoneOf:Filter { 
		public IncludesNoneOf() { 
			IsGroup=true; 
			LinkType=FilterLinkType.None; 
		} 
	}

	public class IncludesNotAllOf:Filter { 
		public IncludesNotAllOf() { 
			IsGroup=true; 
			LinkType=FilterLinkType.NotAll; 
		} 
	}

	public class Where : Filter { 
		public Where() { 
			IsGroup=false; 
		} 
	}

	public class FilterCollection:List<Filter> {
		public Filter Add() {
			var f=new Filter();
			Add(f);
			return f;
		}
		public Filter Add(string name) {
			var f=FindByName(name);
			if(f!=null) return f;

			f=new Filter();
			f.Name=name;
			Add(f);
			return f;
		}

		/// <summary>
		/// Matching ignores case because both sides are upper-cased, so FindByName("default") finds
		/// a filter named "Default". A null name matches only the first filter whose Name is null.
		/// </summary>
		public Filter FindByName(string name) {
			if(name==null) {
				foreach(var f in this) {
					if(f.Name==null)
						return f;
				}
				return null;
			}
			name=name.ToUpper();
			foreach(var f in this) {
				if(f.Name!=null) {
					if(f.Name.ToUpper()==name)
						return f;
				}
			}
			return null;
		}
	}
}
