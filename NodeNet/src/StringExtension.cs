/*
 * Adds small string helpers, mainly a splitter that breaks a command line at spaces and keeps
 * double-quoted runs together. Test checks two sample splits.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace NodeNet
{
    public static class StringExtension
    {
		public static void Test()
		{
			var a = SplitCommandLine( "one \"two two\"" );
			Assert.AreEqual( 2, a.Count );

			a = SplitCommandLine( "one two three" );
			Assert.AreEqual( 3, a.Count );
		}



		public static string SubstringTo( this string s, int from, int to )
		{
			// Takes the end index as exclusive: "abcdef".SubstringTo(1, 3) gives "bc".
			return s.Substring( from, to - from );
		}



		/// <summary>
		/// Runs of spaces make no empty items. A quote starts a quoted item only at the start of a
		/// token (l == n); a quote elsewhere is kept as an ordinary character. Trace for one "two
		/// two": "one" is added at the space (index 3), the quote at 4 opens, and the closing quote
		/// at 12 adds indices 5 to 11, "two two"; so Count is 2.
		/// </summary>
		public static List<string> SplitCommandLine( this string t )
		{
			bool quote = false;
			List<string> cmds = new List<string>();
			int l = 0;
			for( int n = 0; n < t.Length; n++ )
			{
				if( t[n] == '\"' )
				{
					if( quote )
					{
						quote = false;
						cmds.Add( t.SubstringTo( l + 1, n ) );
						l = n + 1;
					}
					else
					{
						if( l == n ) quote = true;
					}
				}
				else if( t[n] == ' ' )
				{
					if( !quote )
					{
						if( l != n ) cmds.Add( t.SubstringTo( l, n ) );
						l = n + 1;
					}
				}
			}
			// Adds the last token when the text does not end with a separator or a closing quote.
			if( l != t.Length ) cmds.Add( t.Substring( l ) );

			return cmds;
		}



		public static bool HasTrailingSlash( this string s )
		{
			if( s == null ) return false;
			if( s.EndsWith( "/" ) ) return true;
			if( s.EndsWith( "\\" ) ) return true;
			return false;
		}
	}
}
