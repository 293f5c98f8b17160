using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PriviTro
{
	/// <summary>
	/// Global hot keys through user32 RegisterHotKey. The hot key messages arrive at a hidden
	/// window of the thread that registered them, which must run a message loop. Where user32 is
	/// not there (Mono on Linux) no key can be registered and RegisterHotKey returns false.
	/// </summary>
	public class KeyboardHook
	{
		const int WM_HOTKEY = 0x0312;

		[DllImport("user32.dll", SetLastError = true)]
		static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

		class HotKeyWindow : NativeWindow
		{
			public KeyboardHook Hook;

			public HotKeyWindow()
			{
				CreateHandle(new CreateParams());
			}

			protected override void WndProc(ref Message m)
			{
				base.WndProc(ref m);
				if (m.Msg == WM_HOTKEY)
				{
					// The high word of lParam is the virtual key code.
					Keys key = (Keys)(((long)m.LParam >> 16) & 0xFFFF);
					if (Hook.KeyPressed != null)
						Hook.KeyPressed(Hook, new KeyPressedEventArgs(key));
				}
			}
		}

		HotKeyWindow window;
		int currentId;

		public event EventHandler<KeyPressedEventArgs> KeyPressed;

		public bool RegisterHotKey(ModifierKeys modifier, Keys key)
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				return false;
			if (window == null)
			{
				window = new HotKeyWindow();
				window.Hook = this;
			}
			currentId++;
			return RegisterHotKey(window.Handle, currentId, (uint)modifier, (uint)key);
		}
	}
}
