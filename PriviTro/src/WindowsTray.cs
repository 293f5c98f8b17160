/*
 * Windows tray front end. It loads .ico files, mirrors a menu model into WinForms MenuItems,
 * registers global media-key hotkeys and runs the message loop. Run registers the hotkeys and then
 * calls X_Run, which must have supplied an icon through SetIcon. Run then builds the context menu
 * from Menu.Items, shows the NotifyIcon, starts App.Server and blocks in Application.Run until
 * exit. Clicks, double-clicks, right-click menu openings and media keys are forwarded to X_
 * methods.
 */
using System;
using NodeNet;
using System.Drawing;
using System.Windows.Forms;

namespace PriviTro {
public class NativeIcon {
	public Icon Icon;
	public NativeIcon() {}

	public NativeIcon( string name ) {
		this.Load(name);
	}

	public int Load( string name ) {
		// The file is looked up as name plus ".ico" under the application path. The Icon
		// constructor throws if that file cannot be loaded, so the return value is 0 whenever Load
		// returns at all.
		this.Icon = new Icon( Node.CombinePath( Node.ApplicationPath,name+".ico" ) );
		return 0;
	}
}

public class NativeMenu: BaseNativeMenu {

	public override void SetItemText( string id, string text ) {
		NativeMenuItem item = this.FindItem(id);
		if( item==null )
			return;
		item.Text=text;
		// Native is only assigned in NativeTrayIcon.Run, so this needs the tray menu to be built
		// already.
		item.Native.Text=text;
	}

	public override void EnableItem( string id, bool enabled ) {
		NativeMenuItem item = this.FindItem(id);
		if( item==null )
			return;
		item.Enabled=enabled;
		item.Native.Enabled=enabled;
	}

}

public class NativeMenuItem: BaseNativeMenuItem {
	public MenuItem Native;
}

public class NativeTrayIcon : BaseTrayIcon {

	NotifyIcon icon;
	KeyboardHook hook;

	public NativeMenu Menu;
	NativeIcon currentIcon;

	public int Run() {
		this.Menu = new NativeMenu();

		// Media keys shortcuts
		hook = new KeyboardHook();

		hook.KeyPressed += new EventHandler<KeyPressedEventArgs>(hook_KeyPressed);

		if( ! hook.RegisterHotKey(ModifierKeys.None, Keys.MediaPlayPause) )
			Node.Log("Failed to register Keys.MediaPlayPause");
		if( ! hook.RegisterHotKey(ModifierKeys.None, Keys.MediaNextTrack) )
			Node.Log("Failed to register Keys.MediaNextTrack");
		if( ! hook.RegisterHotKey(ModifierKeys.None, Keys.MediaPreviousTrack) )
			Node.Log("Failed to register Keys.MediaPreviousTrack");

		// A non-zero result ends Run before any tray icon or server is started.
		int result = this.X_Run();
		if( result!=0 )
			return result;

		// X_Run must have called SetIcon by this point, because the NotifyIcon below takes its
		// image from currentIcon.
		Assert.IsNotNull(this.currentIcon);

		// Create tray menu components
		ContextMenu contextMenu = new ContextMenu();
		foreach( NativeMenuItem item in this.Menu.Items ) {
			MenuItem m = new MenuItem();
			m.Text = item.Text;
			m.Enabled = item.Enabled;
			contextMenu.MenuItems.Add(m);
			item.Native=m;

			// Each MenuItem forwards its click to the model item created in the same loop pass.
			m.Click += delegate(Object sender,EventArgs e) {
				item.Click();
			};
		}

		this.icon = new NotifyIcon() {
			Icon = currentIcon.Icon,
			ContextMenu = contextMenu,
			Visible = true
		};

		// Right-click menu opening calls X_RightClick before the menu is shown.
		this.icon.ContextMenu.Popup += new EventHandler(BeforePopup);
		this.icon.MouseClick += new MouseEventHandler(ClickTrayIcon);
		this.icon.DoubleClick += new EventHandler(DoubleClickTrayIcon);

		if( App.Server.Start(App.Args) != 0 )
			return 1;

		// Show followed by Hide creates the window without leaving it on screen. The form is then
		// handed to Node.Form.
		Form form = new Form();
		if( App.DeviceName!=null )
			form.Text = App.DeviceName;
		form.Show();
		form.Hide();

		Node.Form=form;
		// Blocks until Application.Exit, for example from Terminate. The tray icon is hidden
		// afterwards.
		Application.Run(this);
		this.icon.Visible = false;

		return 0;
	}

	void hook_KeyPressed(object sender, KeyPressedEventArgs e) {
		Node.Log("hook_KeyPressed " +e.Key);

		if( e.Key == Keys.MediaPlayPause )
			this.X_Event("pause");
		else if( e.Key == Keys.MediaNextTrack )
			this.X_Event("nexttrack");
		else if( e.Key == Keys.MediaPreviousTrack )
			this.X_Event("prevtrack");
	}

	bool doClick;
	bool clickTimeOut;
	/// <summary>
	/// A single click runs only after the system double-click time, and only if no double-click has cleared doClick by
	/// then.
	/// </summary>
	private void ClickTrayIcon(object sender, MouseEventArgs _e) {
		if( _e.Button != MouseButtons.Left )
			return;
		Connection cloud = App.Client.Cloud;
		if( cloud==null ) // Not yet authenticated
			return;

		// Differentiate from double-click
		this.doClick=true;
		this.clickTimeOut=false;
		// Trace: a left click sets doClick. If a double-click follows within DoubleClickTime,
		// DoubleClickTrayIcon clears doClick, and onClickTimeOut then returns without calling
		// X_LeftClick.
		Node.SetTimeout( SystemInformation.DoubleClickTime, onClickTimeOut );
	}
	void onClickTimeOut() {
		this.clickTimeOut=true;
		if( !this.doClick )
			return;

		this.X_LeftClick();
	}

	bool hasSetIconTimer;
	public void Terminate() {
		this.icon.Visible = false;
		Application.Exit();
	}
	public void SetToolTip( string t ) {
		this.icon.Text = t;
	}
	public void SetIcon( NativeIcon icon ) {
		this.currentIcon = icon;

		// Several SetIcon calls within 100 ms lead to one update that applies the latest icon.
		if( !this.hasSetIconTimer ) {
			this.hasSetIconTimer = true;
			Node.SetTimeout( 100, onSetIconTimeOut );
		}
	}
	void onSetIconTimeOut() {
		// The update is re-queued onto the background thread before the NotifyIcon is touched.
		if( !Node.IsBackgroundThread() ) {
			Node.OnBackgroundThread( onSetIconTimeOut );
			return;
		}

		this.hasSetIconTimer = false;
		// Before Run creates the NotifyIcon, the icon is only stored here and applied later in
		// Run.
		if( this.icon!=null ) {
			this.icon.Icon=this.currentIcon.Icon;
		}
	}

	private void DoubleClickTrayIcon(object sender, EventArgs e) {
		doClick=false;
		this.X_DoubleClick();
	}

	private void stats() {
		int max = GC.MaxGeneration;
		Node.Log("GC.MaxGeneration="+max);
		// Logs collection counts for generations 0 through MaxGeneration inclusive. Total memory
		// is then read without forcing a collection.
		for( int i=0; i<=max; i++ ) {
			Node.Log("  gen"+i +" has been collected " +GC.CollectionCount(i) +" times");
		}
		Node.Log("GetTotalMemory="+GC.GetTotalMemory(false).ToString("N0"));
		if( App.Client.Cloud!=null )
			App.Client.Cloud.Stats();
	}

	private void BeforePopup(object sender, EventArgs e) {
		// Update menu once we right click on an icon
		this.X_RightClick();
	}

}

} // namespace
