namespace PriviTro
{
	/// <summary>
	/// The token is null when access is refused.
	/// </summary>
	public delegate void OnTokenCreated(CopyToken token);
}
