namespace PriviTro
{
	/// <summary>A token handed out for HTTP access; HttpSessionTokens.Add fills Token.</summary>
	public class HttpSessionToken
	{
		public string Token;
	}
}
