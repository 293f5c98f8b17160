namespace PriviTro
{
	/*!{pathspec: "js/build/Globals.cs"}!*/
	/*!
		Sets up Globals.BuildDate
	!*/

	public class Globals
	{
		public Globals()
		{

		}

		/*!{begin:"getOptions"}!*/
		public static string BuildDate = "20250305 16:45:56";
		/*!{end}!*/
	}
}
