/*
 * Collects log text in memory as timestamped, indented lines. The lines can be merged from another
 * Logger, edited, rendered with CRLF endings or written to a file. Indent and Outdent change a
 * prefix applied to later lines.
 */
using NodeNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.IO;

namespace DokanNetMirror {
	public class Logger {
		List<string> Lines;
		string Prefix;
		public string Indenter;
		public int IndentLevel;
		public bool Debug;

		public Logger() {
			this.Lines = new List<string>();
			this.Prefix = "";
			this.Indenter = "    ";
			this.IndentLevel = 0;
		}

		public void Clear() {
			this.Lines = new List<string>();
		}

		public int GetCount() {
			return this.Lines.Count;
		}

		/// <summary>
		/// The optional header is logged before the prefix grows, and Outdent shrinks it first, so
		/// both lines sit at the outer level. Each Outdent must follow an Indent.
		/// </summary>
		public void Indent(string t=null) {
			this.IndentLevel += 1;
			if (t != null) Log(t);
			this.Prefix += Indenter;
		}
		
		public void Outdent(string t=null) {
			this.IndentLevel -= 1;
			this.Prefix = this.Prefix.Substring(0, this.Prefix.Length-this.Indenter.Length);
			if (t != null) Log(t);
		}

		public string GetLastLine() {
			return this.Lines[this.Lines.Count-1];
		}

		public void RemoveLastLine() {
			this.Lines.RemoveAt(this.Lines.Count-1);
		}

		/// <summary>
		/// One timestamp covers every line of a multi-line message. Empty segments become blank
		/// lines without a timestamp, and trailing whitespace is trimmed.
		/// </summary>
		public void Log(string t) {
			string pre = Node.GetLocalLogTimeStamp()+": ";
			string[] z = t.Split('\n');
			foreach (string n in z) {
				if (n == "") {
					Lines.Add("");
				} else {
					string v = this.Prefix + n;
					Lines.Add(pre + v.TrimEnd());
				}
			}
		}

		/// <summary>
		/// Copies the other logger's lines as already formatted, with no new timestamp or prefix.
		/// </summary>
		public void Log(Logger f) {
			foreach (string z in f.Lines) {
				Lines.Add(z);
			}
		}

		public void Replace(string strFind, string strReplace) {
			for (int i=0; i<Lines.Count; i++) {
				Lines[i] = Lines[i].Replace(strFind, strReplace);
			}
		}

		public override string ToString() {
			StringBuilder a = new StringBuilder();
			foreach (string b in Lines) {
				a.Append(b);
				a.Append("\r\n");
			}
			return a.ToString();
		}

		/// <summary>
		/// Overwrites the file with the CRLF-joined text and always returns 0.
		/// </summary>
		public int WriteFile(string fileName) {
			File.WriteAllText(fileName, this.ToString());
			return 0;
		}
	}
}
