using System;

namespace PriviTro
{
	/// <summary>Modifier keys of a global hot key (the MOD_ values of RegisterHotKey).</summary>
	[Flags]
	public enum ModifierKeys : uint
	{
		None = 0,
		Alt = 1,
		Control = 2,
		Shift = 4,
		Win = 8
	}
}
