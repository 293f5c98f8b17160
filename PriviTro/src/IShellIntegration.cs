namespace PriviTro
{
	/// <summary>
	/// Ties the app into the desktop: file manager menu entries and starting at log-on.
	/// </summary>
	public abstract class IShellIntegration
	{
		public abstract void AddToShell();
		public abstract void SetRunAtStartup(bool runAtStartup);
		/// <summary>1 = does not run at startup, 2 = does.</summary>
		public abstract int GetRunAtStartup();
	}
}
