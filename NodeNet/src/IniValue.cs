/*
 * One INI line: a name, a value that is null when the line had no "=", and an optional trailing
 * comment; IsBlank flags empty and "#" placeholder lines.
 */
namespace NodeNet
{
	public class IniValue
	{
		public string Name;
		public string Value;
		public string Comment;

		public bool IsBlank()
		{
			if (string.IsNullOrEmpty (Name))
				return true;
			if (Name.StartsWith ("#"))
				return true;
			return false;
		}

	}

}
