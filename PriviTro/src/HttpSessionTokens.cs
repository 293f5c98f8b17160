using System.Collections.Generic;

namespace PriviTro
{
	/// <summary>The HTTP session tokens this device has handed out, kept in memory.</summary>
	public static class HttpSessionTokens
	{
		static Dictionary<string, HttpSessionToken> tokens = new Dictionary<string, HttpSessionToken>();

		/// <summary>Gives the token a new random Token and keeps it.</summary>
		public static void Add(HttpSessionToken t)
		{
			t.Token = App.GenerateRandomString();
			lock (tokens)
			{
				tokens[t.Token] = t;
			}
		}

		/// <summary>Null for a null or unknown token.</summary>
		public static HttpSessionToken Find(string token)
		{
			if (token == null)
				return null;
			lock (tokens)
			{
				HttpSessionToken t;
				if (tokens.TryGetValue(token, out t))
					return t;
			}
			return null;
		}
	}
}
