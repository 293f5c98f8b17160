using System;

using System.IO;
using Newtonsoft.Json;

using NodeNet;

namespace PriviTro {
public static class MyDrivePathExtension {
	public static void Debug (this MyDrivePath p) {
		Node.Log ("User=" + App.V (p.User));
		Node.Log ("Device=" + App.V (p.Device));
		Node.Log ("Share=" + App.V (p.Share));
		Node.Log ("Path=" + App.V (p.Path));
		Node.Log ("File=" + App.V (p.File));
	}
	
	public static Destination GetDestination (this MyDrivePath p) {
		return new Destination (p.User, p.Device);
	}


	/// Returns file name on the local file system, or null if they don't have access
	public static string GetLocalName (this MyDrivePath p) {
		return GetLocalName(p, null);
	}

	/// Returns file name on the local file system, or null if they don't have access
	public static string GetLocalName (this MyDrivePath p, Account localUser) {
		string sep, root, localName;
		
		sep = Path.DirectorySeparatorChar.ToString ();
		
		if (p.Device == "$") {
			if (Node.IsWindows) {
				localName = p.PathAndFile;
				if (localName [1] == '/') {
					localName = localName.Substring (0, 1) + ":" + localName.Substring (2);
				}
				return localName.Replace ("/", "\\");
			} else {
				return "/" + p.PathAndFile;
			}
		}
			
		if (!App.IsLocal (p.GetDestination ()))
			return null;

		root = MyDriveModule.Instance.GetUserFolderPathFS (localUser, p.Share);

		if (root == null)
			return null;
		
		Assert.AreEqual (true, root.HasTrailingSlash ());

		localName = root;
		if (p.PathAndFile != null) {
			localName += p.PathAndFile;
		} else {
			localName = localName.Substring (0, localName.Length - 1);
		}
				
		localName = localName.Replace ('/', Path.DirectorySeparatorChar);
		localName = localName.Replace ('\\', Path.DirectorySeparatorChar);

		// deal in ~
		if (localName.StartsWith ("~" + Path.DirectorySeparatorChar)) {
			if (Environment.OSVersion.Platform == PlatformID.Unix ||
				Environment.OSVersion.Platform == PlatformID.MacOSX) {
					localName = Path.Combine (Environment.GetEnvironmentVariable ("HOME"),
						localName.Substring (2));
			} else {
				localName = Path.Combine(Environment.ExpandEnvironmentVariables ("%HOMEDRIVE%%HOMEPATH%"), localName.Substring (2));
			}
		}
		
		if ((sep + localName + sep).Contains (sep + ".." + sep))
			return null;
		if (localName.Contains(sep + sep))
			return null;

		return localName;
	}
	
	public static bool IsLocal (this MyDrivePath p) {
		return App.IsLocal (p.GetDestination ());
	}
	
	
}
}
