/*
 * Wraps Newtonsoft.Json calls. The TryParse and TryLoadFromFile variants turn any exception, such
 * as malformed JSON or an unreadable file, into default(T) or null, so failure looks the same as a
 * JSON "null". WriteToFile and Stringify let exceptions through. Stringify_NoNulls leaves out
 * properties whose value is null.
 */
using System;
using Newtonsoft.Json;
using System.IO;

namespace NodeNet
{
	public static class Json
	{
		public static T TryParse<T>(string s)
		{
			try
			{
				return JsonConvert.DeserializeObject<T>(s);
			}
			catch
			{
				return default(T);
			}
		}
		public static object TryParse(string s, Type t)
		{
			try
			{
				return JsonConvert.DeserializeObject(s, t);
			}
			catch
			{
				return null;
			}
		}
		public static T TryLoadFromFile<T>(string fileName)
		{
			string s;
			try
			{
				s = File.ReadAllText (fileName);
				if (s == null)
					return default(T);
				return JsonConvert.DeserializeObject<T> (s);
			}
			catch
			{
				return default(T);
			}
		}
		public static void WriteToFile(string fileName, object obj)
		{
			File.WriteAllText(fileName, Stringify(obj));
		}
		public static string Stringify(object obj)
		{
			return JsonConvert.SerializeObject (obj);
		}
		public static string Stringify_NoNulls(object obj)
		{
			return JsonConvert.SerializeObject (obj, Formatting.None, new JsonSerializerSettings{ NullValueHandling = NullValueHandling.Ignore });
		}
	}
}
