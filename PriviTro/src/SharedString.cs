/*
 * Interns strings by value: GetString returns the existing SharedString with an equal Value or
 * adds a new one, so equal text shares one object. The lookup is a linear scan of the list.
 */
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Collections.Generic;

using NodeNet;

namespace PriviTro {
	public class SharedString {
		public string Value;
	}
	public class SharedStrings {
		private List<SharedString> data;
	
		public SharedStrings() {
			data= new List<SharedString>();
		}
	
		public SharedString GetString(string value) {
			foreach(SharedString it in data) {
				if(it.Value == value) return it;
			}
			SharedString o= new SharedString();
			o.Value= value;
			data.Add(o);
			return o;
		}
	}
}
