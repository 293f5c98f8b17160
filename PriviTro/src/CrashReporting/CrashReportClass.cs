namespace CrashReporting
{
	/// <summary>The report handed to an OnCrashDelegate; nothing makes one yet.</summary>
	public class CrashReport
	{
	}
}
