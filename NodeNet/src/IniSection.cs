/*
 * Holds one INI section's entries in file order. Name lookups uppercase both sides and take the
 * first match. AddValue always appends, which allows duplicate names and the blank and comment
 * placeholders. GetIniValue and SetValue reuse an existing entry, creating it only when absent.
 * UpperName is set by IniFile.GetSection and used there for section lookups.
 */
using System;
using System.Collections.Generic;

namespace NodeNet
{
	public class IniSection
	{
		public string Name;
		public string UpperName;
		public List<IniValue> Values;

		public IniSection()
		{
			Values = new List<IniValue>();
		}

		public void DeleteAllValues()
		{
			Values = new List<IniValue>();
		}

		public IniValue FindIniValue(string name)
		{
			name = name.ToUpper ();
			foreach (IniValue val in Values)
			{
				if (val.Name.ToUpper() == name)
					return val;
			}
			return null;
		}
		public IniValue GetIniValue(string name)
		{
			IniValue val = FindIniValue (name);
			if (val != null)
				return val;
			val = new IniValue();
			val.Name = name;
			Values.Add(val);
			return val;
		}
		public string GetValue(string name, string defaultValue = null)
		{
			IniValue val = FindIniValue (name);
			if (val != null)
				return val.Value;
			return defaultValue;
		}
		public int GetIntValue(string name, int defaultValue = 0)
		{
			IniValue val = FindIniValue (name);
			if (val != null)
				return Node.StringToInt32(val.Value, defaultValue);
			return defaultValue;
		}
		public bool GetBoolValue(string name, bool defaultValue = false)
		{
			IniValue val = FindIniValue (name);
			if (val == null)
				return defaultValue;
			string v = val.Value;
			if (v == null)
				return defaultValue;
			v = v.ToUpper ();
			// Same rule as IniFile: a value starting with T or Y in any case is true.
			if (v.StartsWith ("T") || v.StartsWith ("Y"))
				return true;
			return false;
		}
		public void SetValue(string name, string value)
		{
			IniValue val = GetIniValue (name);
			val.Value = value;
		}
		public IniValue AddValue(string name, string value)
		{
			IniValue val = new IniValue ();
			val.Name = name;
			val.Value = value;
			Values.Add (val);
			return val;
		}
		public bool DeleteValue(string name)
		{
			name = name.ToUpper ();
			int n = 0;
			foreach (IniValue val in Values)
			{
				if (val.Name.ToUpper() == name)
				{
					// Only the first matching entry is removed.
					Values.RemoveAt(n);
					return true;
				}
				n++;
			}
			return false;
		}
	}
}
