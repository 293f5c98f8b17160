/*
 * Holds an INI document in memory as a list of sections, each keeping its lines in order. Blank
 * lines, "#" lines and trailing " # " comments are kept, so the file can be written back in a
 * similar layout. Load first adds an unnamed section for lines before any header, and each header
 * line creates or reuses a section. Section and value lookups ignore case. Dirty is set when a
 * section is created, a value changes or a value is deleted, and cleared by Load and Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NodeNet
{
	public class IniFile : List<IniSection>
	{
		public string FileName;
		public bool Dirty;

		public IniSection FindSection(string name)
		{
			if (name != null)
				name = name.ToUpper();
			// The unnamed section has a null UpperName, so a null or empty name both find it.
			if (name == "")
				name = null;
			foreach (IniSection iniSection in this)
			{
				if (iniSection.UpperName == name)
					return iniSection;
			}
			return null;
		}
		public IniSection GetSection(string name)
		{
			// Creates and appends the section when it is missing; a null name gives a new unnamed
			// section.
			IniSection iniSection = FindSection (name);
			if (iniSection != null)
				return iniSection;
			iniSection = new IniSection ();
			if (name != null)
			{
				iniSection.Name = name;
				iniSection.UpperName = name.ToUpper ();
			}
			Dirty = true;
			Add (iniSection);
			return iniSection;
		}
		public bool DeleteSection(string name)
		{
			if (name != null)
				name = name.ToUpper();
			if (name == "")
				name = null;
			int n = 0;
			foreach (IniSection iniSection in this)
			{
				if (iniSection.UpperName == name)
				{
					// Only the first match is removed, and returning right away stops the
					// enumeration over the changed list.
					RemoveAt(n);
					return true;
				}
				n++;
			}
			return false;
		}
		public IniAddress GetAddress(string section, string name, string defaultValue = null)
		{
			// The default is parsed as an address too; null only when neither a value nor a
			// default exists.
			string v = GetValue(section, name, defaultValue);
			if (v == null)
				return null;
			IniAddress addr = new IniAddress ();
			addr.Parse (v);
			return addr;
		}
		IniValue FindIniValue(string section, string name)
		{
			IniSection iniSection = FindSection (section);
			if (iniSection == null)
				return null;
			return iniSection.FindIniValue (name);
		}
		public string GetValue(string section, string name, string defaultValue = null)
		{
			IniValue val = FindIniValue (section, name);
			if (val != null)
				return val.Value;
			return defaultValue;
		}
		public int GetIntValue(string section, string name, int defaultValue = 0)
		{
			IniValue val = FindIniValue (section, name);
			if (val != null)
				return Node.StringToInt32(val.Value, defaultValue);
			return defaultValue;
		}
		public bool GetBoolValue(string section, string name, bool defaultValue = false)
		{
			IniValue val = FindIniValue (section, name);
			if (val == null)
				return defaultValue;
			string v = val.Value;
			if (v == null)
				return defaultValue;
			v = v.ToUpper ();
			// "yes", "True" and "t" are true; anything else, including "1", is false. A missing
			// entry or null value gives the default.
			if (v.StartsWith ("T") || v.StartsWith ("Y"))
				return true;
			return false;
		}
		public bool DeleteValue(string section, string name)
		{
			IniSection iniSection = FindSection (section);
			if (iniSection == null)
				return false;
			if (iniSection.DeleteValue (name))
			{
				Dirty = true;
				return true;
			}
			return false;
		}
		public IniValue AddValue(string section, string name, string value)
		{
			return GetSection(section).AddValue(name, value);
		}
		public void SetValue(string section, string name, string value)
		{
			// Creates the section and value if missing; Dirty is set only when the text actually
			// changes.
			IniValue val = GetSection (section).GetIniValue (name);
			if (val.Value != value)
			{
				Dirty = true;
				val.Value = value;
			}
		}
		public void SetIntValue(string section, string name, int value)
		{
			SetValue (section, name, value.ToString());
		}
		public void SetDefaultValue(string section, string name, string value)
		{
			// Writes only when the name is absent; an existing entry is kept even if its value is
			// null.
			if (GetSection (section).FindIniValue (name) != null)
				return;
			SetValue(section, name, value);
		}
		public bool Load(string fileName)
		{
			// Stored before reading, so a later Save() with no argument targets this path even if
			// the read failed.
			FileName = fileName;
			string[] content;
			try
			{
				content = File.ReadAllLines(NodeFile.ResolveFileName(fileName));
			}
			catch (Exception)
			{
				return false;
			}
			if (content == null)
				return false;
			return Load(content);
		}
		public bool LoadFromString(string content)
		{
			if (content == null)
				return false;
			// CRLF and lone CR are both turned into LF before splitting.
			string[] lines = content.Replace("\r\n", "\n").Replace("\r", "\n").Split ('\n');
			return Load(lines);
		}
		public bool Load(List<string> lines)
		{
			IniSection currentSection = new IniSection ();
			Add (currentSection);
			foreach (string line in lines)
			{
				currentSection = Load(currentSection, line);
			}
			Dirty = false;
			return true;
		}
		public bool Load(string[] lines)
		{
			// Each call adds a new unnamed section for lines before the first header, while header
			// lines reuse sections already present.
			IniSection currentSection = new IniSection ();
			Add (currentSection);
			for (int n = 0; n <= lines.GetUpperBound (0); n++)
			{
				currentSection = Load(currentSection, lines[n]);
			}
			Dirty = false;
			return true;
		}
		IniSection Load(IniSection section, string line)
		{
			if (line == "" || line.StartsWith ("#"))
			{
				// Stored as a value whose name is the whole line and whose value is null, so Save
				// writes it back.
				section.AddValue (line, null);
			}
			else if (line.StartsWith("[") && line.EndsWith("]"))
			{
				// "[Main]" selects or creates the section "Main" for the lines that follow.
				section = GetSection (line.Substring (1, line.Length - 2));
			}
			else
			{
				IniValue val = null;
				const string sep = " # ";  // only recognized as a comment if there are spaces around the # sign
				string comment = null;
				// "port = 80 # web" gives comment "web", key "port" and value "80". "a#b" is not
				// split, because the spaces are required.
				int n = line.IndexOf (sep);
				if (n != -1)
				{
					comment = line.Substring (n + sep.Length).Trim ();
					line = line.Substring (0, n).Trim ();
				}
				string[] a = line.Split (new char[] { '=' }, 2);
				if (a.GetUpperBound (0) == 1)
				{
					string key = a[0].Trim();
					string val2 = a[1].Trim();
					if (val2.StartsWith("\"") && val2.EndsWith("\""))
					{
						// One pair of surrounding double quotes is removed, so a quoted value
						// keeps its inner spaces.
						val2 = val2.Substring (1, val2.Length - 2);
					}
					val = section.AddValue (key, val2);
				}
				else
				{
					// A line without "=" becomes a name with a null value.
					val = section.AddValue(line, null);
				}
				val.Comment = comment;
			}
			return section;
		}
		public override string ToString()
		{
			StringBuilder s = new StringBuilder ();
			foreach (IniSection section in this)
			{
				// Skips the unnamed section when it holds nothing, and leaves out empty lines;
				// each section written is followed by one blank line.
				if (!string.IsNullOrEmpty(section.Name) || section.Values.Count > 0)
				{
					if (section.Name != null)
						s.Append ("[" + section.Name + "]" + Environment.NewLine);
					foreach (IniValue val in section.Values)
					{
						string v = val.Name;
						if (val.Value != null)
							v += "=" + val.Value;
						if (val.Comment != null)
							v += " # " + val.Comment;
						Assert.AreEqual (false, v.Contains ("\r"));
						Assert.AreEqual (false, v.Contains ("\n"));
						if (v != "")
						{
							s.Append (v);
							s.Append (Environment.NewLine);
						}
					}
					s.Append (Environment.NewLine);
				}
			}
			string x = s.ToString ();
			Assert.AreEqual (false, x.Contains ("\r\n\r\n\r\n\r\n"));
			return s.ToString ();
		}
		public bool Save(string fileName = null)
		{
			if (fileName == null)
			{
				fileName = FileName;
				if (fileName == null)
				{
					Node.Log ("Can't save IniFile - fileName is null");
					return false;
				}
				// Only the stored name is resolved; an explicit argument is used as given.
				fileName = NodeFile.ResolveFileName(fileName);
			}
			string s = "";
			Dirty = false;
			foreach (IniSection section in this)
			{
				if (section.Name != null)
					s += "[" + section.Name + "]" + Environment.NewLine;
				foreach (IniValue val in section.Values)
				{
					s += val.Name;
					if (val.Value != null)
						s += "=" + val.Value;
					if (val.Comment != null)
						s += " # " + val.Comment;
					s += Environment.NewLine;
				}
				s += Environment.NewLine;
			}
			// Trimming and collapsing runs of three or more line breaks leaves at most one blank
			// line in a row.
			s = s.Trim () + Environment.NewLine;
			s = MaxReplace(s, Environment.NewLine + Environment.NewLine + Environment.NewLine, Environment.NewLine + Environment.NewLine);
			try
			{
				File.WriteAllText(fileName, s);
			} catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Repeats the replacement until nothing changes. With four line breaks, one pass leaves
		/// three and the next leaves two.
		/// </summary>
		string MaxReplace(string s, string strFind, string strReplace)
		{
			string s2;
			do
			{
				s2 = s;
				s = s.Replace (strFind, strReplace);
			} while (s2 != s);
			return s;
		}

		public void Log()
		{
			foreach (IniSection section in this)
			{
				if (section.Name == null)
				{
					// The unnamed section is logged as "[null]".
					Node.Log ("[null]");
				}
				else
				{
					Node.Log ("[" + section.Name + "]");
				}
				foreach (IniValue val in section.Values)
				{
					if (val.Value == null)
					{
						Node.Log (val.Name);
					}
					else
					{
						Node.Log (val.Name + "=" + val.Value);
					}
				}
			}
		}
	}
}
