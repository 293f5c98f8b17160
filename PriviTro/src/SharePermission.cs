using NodeNet;

namespace PriviTro
{
	#region SharePermission
	/// <summary>
	/// Encapsulates a Share and its permissions
	/// </summary>
	public class SharePermission
	{
		/// <summary>
		/// Can be null during some tests
		/// </summary>
		public Share Share;

		/// <summary>
		/// Has and the permission properties assume Access is not null.
		/// </summary>
		public FilePermission Access;

		public SharePermission()
		{
		}

		public SharePermission(Share share, FilePermission access)
		{
			Share = share;
			Access = access;
		}

		public bool Has(string flag)
		{
			return Access.Has(flag);
		}

		public bool CanRead
		{
			get
			{
				return Has("r");
			}
		}

		public bool CanWrite
		{
			get
			{
				return Has("w");
			}
		}

		public bool IsAdmin
		{
			get
			{
				return Has("a");
			}
		}
	}
	#endregion
}
