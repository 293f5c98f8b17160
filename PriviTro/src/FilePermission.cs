using System;
using System.Linq;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// Three flags: r/w/a
	/// These are cumulative, meaning a flag automatically implies all subsequent flags
	///   r = can read
	///   w = can write  (+read)
	///   a = has admin rights (+write)
	/// </summary>
	public class FilePermission
	{
		/// <summary>
		/// Always lower case. Has is a substring test, so "rw" matches both "r" and "w".
		/// </summary>
		private string flags;

		public static FilePermission None
		{
			get
			{
				return new FilePermission("");
			}
		}

		public static FilePermission ReadOnly
		{
			get
			{
				return new FilePermission("r");
			}
		}

		public static FilePermission ReadWrite
		{
			get
			{
				return new FilePermission("rw");
			}
		}

		public static FilePermission Admin
		{
			get
			{
				return new FilePermission("rwa");
			}
		}

		public FilePermission()
		{
			this.flags = "";
		}

		/// <summary>
		/// A null flags string throws here.
		/// </summary>
		public FilePermission(string flags)
		{
			this.flags = flags.ToLower();
		}

		public string Flags()
		{
			return flags;
		}

		public override string ToString()
		{
			return "'" + flags + "'";
		}

		public bool Has(string flag)
		{
			return flags.Contains(flag);
		}

		public bool IsNone
		{
			get
			{
				if (flags == "") return true;
				return false;
			}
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
}
