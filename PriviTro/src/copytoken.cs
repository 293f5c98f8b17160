/*
 * Issues random 28-character Base64 tokens that each grant access to a list of paths, keeping
 * every created token in a static list so Find can look one up later.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NodeNet;
using System.Security.Cryptography;
using System.IO;
using System.Drawing.Printing;
using System.Data;
using System.Dynamic;

namespace PriviTro
{
	public class CopyToken
	{
		static List<CopyToken> tokens;

		public string Token;
		public List<string> files;
		public string AsUser;
		public string ForUser;
		public string Op;

		public static CopyToken Find(string token)
		{
			if (tokens == null)
				return null;
			foreach (var t in tokens)
			{
				if (t.Token == token)
					return t;
			}

			return null;
		}

		public CopyToken()
		{
			// 20 random bytes encode to 28 Base64 characters; a new value is drawn until it
			// matches no existing token.
			do
			{
				byte[] b = new byte[20];
				using (var rng = RandomNumberGenerator.Create())
					rng.GetBytes(b);
				Token = Convert.ToBase64String(b);
				Assert.AreEqual(28, Token.Length);
			}
			while (Find(Token) != null);

			files = new List<string>();

			if (tokens == null)
				tokens = new List<CopyToken>();
			tokens.Add(this);
		}

		public void AddFile(string file)
		{
			files.Add(file);
		}

		public bool HasFile(string file)
		{
			foreach (string f in files)
			{
				if (f == file)
					return true;
				// Entries also cover anything beneath them: with "a/b" stored, "a/b/c" matches but
				// "a/bc" does not.
				if (file.StartsWith(f + "/"))
					return true;
			}
			return false;
		}
	}
}
