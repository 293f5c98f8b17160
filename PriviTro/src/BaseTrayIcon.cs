/*
 * Defines a menu item record and a tray-icon base on the WinForms application context whose
 * virtual hooks do nothing and whose SetActive and SetInactive return 0 until a subclass overrides
 * them.
 */
using System.Windows.Forms;
using NodeNet;

namespace PriviTro
{
	public class BaseNativeMenuItem
	{
		public string ID;
		public string Text;
		public bool Enabled;
		public NativeMenuItemClick Click;
	}

	public class BaseTrayIcon : ApplicationContext
	{
		protected virtual int X_Run() { return 0; }
		protected virtual void X_LeftClick() { }
		protected virtual void X_DoubleClick() { }
		protected virtual void X_RightClick() { }
		protected virtual void X_Event(string id) { }

		public virtual int SetActive(string process) { return 0; }
		public virtual int SetInactive(string process) { return 0; }
		public virtual void SetInfo(string key, string value) { }
	}
}
