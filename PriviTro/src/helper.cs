/*
 * Static helpers: string extensions, a UTC timestamp, file lookup relative to the app, tolerant
 * integer parsing and Base64 hashes.
 */
using NodeNet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Dynamic;
using System.Data;

namespace PriviTro
{
	public static class Helper
	{
		public static string substring(this string s, int from, int to)
		{
			// Takes an end index instead of a length: "abcdef".substring(1, 3) gives "bc".
			return s.Substring(from, to-from);
		}

		public static string RemoveMiddle(this string s, int from, int to)
		{
			// Both ends are removed inclusively: "abcdef".RemoveMiddle(1, 3) gives "a" + "ef" =
			// "aef".
			return s.Substring(0, from) + s.Substring(to+1, s.Length-to-1);
		}

		public static string MaxReplace(this string s, string strFind, string strReplace)
		{
			string str;
			// One Replace pass can leave new matches behind, so it repeats until nothing changes:
			// three spaces with "  " replaced by " " become two, then one.
			do
			{
				str = s;
				s = s.Replace(strFind, strReplace);				
			} while (str != s);
			return s;
		}

		public static int CountOf(this string s, string substring)
		{
			// Counts non-overlapping occurrences from the length removed: "abab".CountOf("ab") is
			// (4 - 0) / 2 = 2.
			return (s.Length - s.Replace(substring, "").Length) / substring.Length;
		}


		static public string ToJson(object obj)
		{
			return Json.Stringify(obj);
		}


		public static string GetTimeStamp()
		{
			return GetTimeStamp(DateTime.Now);
		}

		public static string GetTimeStamp(DateTime dt)
		{
			dt = TimeZone.CurrentTimeZone.ToUniversalTime(dt);

			// Converts to UTC and yields 16 digits: four for the year, two each for month, day,
			// hour, minute and second, and two for hundredths, so 567 ms becomes 56.
			return String.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D2}", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond/10);
		}

		public static string ReadFile(string fileName)
		{
			try
			{
				return System.IO.File.ReadAllText(App.ResolveFileName(fileName));
			}
			catch (Exception e)
			{

			}
			return null;
		}

		public static string FindFile(string fileName)
		{
			fileName = App.ResolveFileName(fileName);
			string dir = System.IO.Directory.GetCurrentDirectory();

			// Walks from the current directory up through each parent until the file is found,
			// returning null once the root has been checked.
			while (true)
			{
				string fileTest = Path.Combine(dir, fileName);
				if (System.IO.File.Exists(fileTest))
					return fileTest;
				DirectoryInfo parent = System.IO.Directory.GetParent(dir);
				if (parent == null)
					return null;
				dir = parent.FullName;
			}
		}

		public static int StringToInt32(string s, int defaultValue = -1)
		{
			if (s == null)
				return defaultValue;
			try
			{
				// Non-numeric or out-of-range text makes Convert throw, which falls back to
				// defaultValue.
				return Convert.ToInt32(s);
			} catch
			{

			}

			return defaultValue;
		}

		public static string Combine(string left, string sep, string right)
		{
			// The separator appears only when both sides are non-empty: ("a", "/", "") gives "a".
			if (string.IsNullOrEmpty(left))
				return right;
			if (string.IsNullOrEmpty(right))
				return left;
			return left + sep + right;
		}

		public static string GenerateGuid()
		{
			return Guid.NewGuid().ToString().ToUpper();
		}

		public static string CreateHash_SHA1(string data)
		{
			System.Text.UTF8Encoding ue = new System.Text.UTF8Encoding();
			byte[] bytes = ue.GetBytes(data);
			System.Security.Cryptography.SHA1 shHash = new System.Security.Cryptography.SHA1CryptoServiceProvider();
			byte[] hashBytes = shHash.ComputeHash(bytes);
			string hash = Convert.ToBase64String(hashBytes);
			Assert.AreEqual(28, hash.Length);
			return hash;
		}

		public static string CreateHash_SHA256(string data)
		{
			System.Text.UTF8Encoding ue = new System.Text.UTF8Encoding();
			byte[] bytes = ue.GetBytes(data);
			SHA256 shHash = new SHA256Managed();
			byte[] hashBytes = shHash.ComputeHash(bytes);
			string hash = Convert.ToBase64String(hashBytes);
			Assert.AreEqual(44, hash.Length);
			return hash;
		}

		


		/// <summary>
		/// A call like s.PadLeft(5) binds to String.PadLeft under C# rules, so this version runs
		/// only when a string pad is passed or it is called through Helper.
		/// </summary>
		public static string PadLeft(this string s, int length, string padCharacter = "0")
		{
			while (s.Length < length)
			{
				s = padCharacter + s;
			}
			return s;
		}

		public static string PadRight(this string s, int length, string padCharacter = " ")
		{
			while (s.Length < length)
			{
				s += padCharacter;
			}
			return s;
		}

		public static string EncodeToHtml(string text)
		{
			if (text == null)
				return "";
			// The ampersand goes first so the entities added by the later replacements are not
			// escaped again.
			return text.Replace("&", "&amp;")
				.Replace("<", "&lt;")
				.Replace(">", "&gt;");
		}


	}
}
