using System;
using System.Windows.Forms;

namespace PriviTro
{
	/// <summary>The hot key that KeyboardHook saw pressed.</summary>
	public class KeyPressedEventArgs : EventArgs
	{
		public Keys Key;

		public KeyPressedEventArgs(Keys key)
		{
			Key = key;
		}
	}
}
