/*
 * Adds per-user Explorer context-menu entries and a run-at-startup entry by writing under
 * HKEY_CURRENT_USER. AddToShell creates one verb for every file type and one for folders. Each
 * verb gets a display name, an icon taken from the executable, and a command that relaunches the
 * executable with the account and the clicked path. Any exception stops AddToShell silently, so
 * keys written before the failure stay in place. The helpers open each subkey for writing and
 * create it when it is missing.
 */
using System;
using NodeNet;
using Microsoft.Win32;

namespace PriviTro {
public class WindowsShellIntegration: IShellIntegration {

	public override void AddToShell() {
		try {
			string usernameDevice = App.UserName +"/" +App.DeviceName;
			string myCommand = App.FullExeName;

			// Here we use HKCU so that it's available only for the current user

			// Context menu on a single file
			this.AddRegistryKey( @"Software\Classes\*\shell\PriviTroGetPublicLink" );
			this.AddRegistryString(
				@"Software\Classes\*\shell\PriviTroGetPublicLink",
				"",
				"Get PriviTro Link"
			);
			this.AddRegistryString(
				@"Software\Classes\*\shell\PriviTroGetPublicLink",
			    "icon",
			    myCommand
			);
			this.AddRegistryKey( @"Software\Classes\*\shell\PriviTroGetPublicLink\command" );
			this.AddRegistryString(
				@"Software\Classes\*\shell\PriviTroGetPublicLink\command",
			    "",
			    myCommand +" --account=" +usernameDevice +" getpubliclink \"%1\""
			);

			// Context menu on a folder
			this.AddRegistryKey( @"Software\Classes\directory\shell\PriviTroShare" );
			this.AddRegistryString(
				@"Software\Classes\directory\shell\PriviTroShare",
				"",
				"Share Folder with PriviTro..."
			);
			this.AddRegistryString(
				@"Software\Classes\directory\shell\PriviTroShare",
				"icon",
				myCommand
			);
			this.AddRegistryKey( @"Software\Classes\directory\shell\PriviTroShare\command" );
			this.AddRegistryString(
				@"Software\Classes\directory\shell\PriviTroShare\command",
				"",
				myCommand +" --account=" +usernameDevice +" share \"%1\""
			);
		}
		catch( Exception) {
			return;
		}
	}

	public override void SetRunAtStartup( bool runAtStartup ) {
		if( runAtStartup ) {
			// The startup entry stores the file location of the assembly that contains
			// ClientModule.
			string path = System.Reflection.Assembly.GetAssembly(typeof(ClientModule)).Location;
			this.AddRegistryString( @"Software\Microsoft\Windows\CurrentVersion\Run", "privitro", path );
		}
		else {
			// DeleteRegistryString swallows errors, so disabling startup when no entry exists does
			// nothing.
			DeleteRegistryString( @"Software\Microsoft\Windows\CurrentVersion\Run", "privitro" );
		}
	}// SetRunAtStartup()

	public override int GetRunAtStartup() {
		// Only the presence of the value is checked, not whether the stored path is still current.
		string value = this.GetRegistryValue( @"Software\Microsoft\Windows\CurrentVersion\Run", "privitro" );
		if( value==null )
			return 1; // No
		return 2; // Yes
	}// GetRunAtStartup()

	string GetRegistryValue( string keyName, string valueName ) {
		RegistryKey key = Registry.CurrentUser;
		RegistryKey subkey = key.OpenSubKey(keyName);
		if( subkey == null )
			return null; // Doesn't exist
		// A missing value name gives null. A value of a non-string kind makes the cast throw.
		return (string)subkey.GetValue(valueName);
	}

	public void AddRegistryKey( string keyName ) {
		RegistryKey key = Registry.CurrentUser;
		// An existing key is opened and left unchanged; it is created only when the open returns
		// null.
		RegistryKey subkey = key.OpenSubKey(keyName,true);
		if( subkey==null ) {
			subkey=key.CreateSubKey(keyName);
			// subkey is read-writable and owned by the caller
		}
	}

	public void AddRegistryString( string keyName, string valueName, string value ) {
		// A null value is stored as an empty string.
		if( value==null )
			value="";

		RegistryKey key = Registry.CurrentUser;
		RegistryKey subkey = key.OpenSubKey(keyName,true);
		if( subkey==null ) {
			subkey=key.CreateSubKey(keyName);
			// subkey is read-writable and owned by the caller
		}
		// An empty valueName writes the key's default value, which Explorer uses as the verb's
		// label or its command line.
		subkey.SetValue( valueName, value, RegistryValueKind.String );
	}

	public void DeleteRegistryString( string keyName, string valueName ) {
		try {
			RegistryKey key = Registry.CurrentUser;
			RegistryKey subkey = key.OpenSubKey(keyName,true);
			if( subkey==null )
				return;
			subkey.DeleteValue(valueName);
		}
		catch( Exception) {}
	}

}// class
}// namespace
