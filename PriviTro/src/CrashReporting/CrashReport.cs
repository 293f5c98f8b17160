/*
 * Declares the callback type that receives a CrashReport.
 */
using Microsoft.Win32;
using NodeNet;


namespace CrashReporting
{
	public delegate void OnCrashDelegate(CrashReport report);
	}
