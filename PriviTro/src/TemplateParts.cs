/*
 * Data types used by Template. A value holds either fixed text or a callback that fills
 * TemplateGetValueArgs; Index and Object drive "each" loops, which stop when Object comes back
 * null. A fragment accumulates its body text in a StringBuilder.
 */
using System;
using System.Text;

using NodeNet;

namespace PriviTro {
	public class TemplateGetValueArgs : GCallbackArgs {
		public Template Template;
		public int Index;
		public object Object;
		public string Value;
	}
	public class TemplateValue {
		public string Name;
		public string Value;
		public TemplateGetValueCallback GetValue;
		public object Data;
	}
	public class TemplateFragment {
		public string Name;
		private StringBuilder sb;
	
		public TemplateFragment() {
			sb= new StringBuilder();
		}
		public void Append(string t) {
			sb.Append(t);
		}
		public int Length {
			get {return sb.Length;}
		}
		public string Body {
			get {
				return sb.ToString();
			}
		}
	}
}
