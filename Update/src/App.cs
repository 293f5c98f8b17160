using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Update
{
	public class App
	{
		[STAThread]
		private static int Main(string[] args)
		{
			try
			{
				// Run the program
				App app = new App();
				return app.Run(args);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
				return 1;
			}
		}

		public int Run(string[] args)
		{
			// GetUpperBound is length minus one, so fewer than two arguments (source and target
			// folders) returns 1 before any work.
			if (args.GetUpperBound(0) < 1)
			{
				return 1;
			}

			string strFromFolder = args[0];
			string strToFolder = args[1];

			bool blnRestart = false;
			string strRestart = null;
			// Options are scanned from index 0, so the two folder arguments are tested too; a
			// folder path named "-r" would also count as the restart option.
			for (int i = 0; i <= args.GetUpperBound(0); i++)
			{
				string[] strSplit = args[i].Split('=');

				string strOption = null;
				string strValue = null;
				if (strSplit.GetUpperBound(0) == 0)
				{
					strOption = strSplit[0].ToUpper();
					// A bare "-r" gets the value "TRUE", which then becomes the file name combined
					// with the target folder.
					strValue = "TRUE";
				}
				else if (strSplit.GetUpperBound(0) == 1)
				{
					strOption = strSplit[0].ToUpper();
					strValue = strSplit[1];
				}

				if (strOption == "-R" || strOption == "--RESTART")
				{
					blnRestart = true;
					strRestart = strValue;
				}
			}

			int intRtn = UpdateFiles(strFromFolder, strToFolder);

			if (blnRestart)
			{
				// Runs even when updating returned 1, so the program is restarted after a
				// cancelled update as well.
				Process.Start(Path.Combine(strToFolder, strRestart));
			}

			return intRtn;
		}

		private int UpdateFiles(string fromFolder, string toFolder)
		{
			if (CheckForLockedFiles(fromFolder, toFolder) != 0)
			{
				return 1;
			}
			CopyFiles(fromFolder, toFolder);
			return 0;
		}

		private int CheckForLockedFiles(string fromFolder, string toFolder)
		{
			string strToPathfile;
			
			var dirFrom= new DirectoryInfo(fromFolder);

			// First do this for any subfolders
			foreach (DirectoryInfo fld in dirFrom.GetDirectories())
			{
				// Subfolders are checked before this folder's files, so a cancel in any subfolder
				// stops the whole update.
				if (CheckForLockedFiles(fld.FullName, Path.Combine(toFolder, fld.Name)) == 1)
				{
					return 1;
				}
			}

			// Check each downloaded file to see if the corresponding file is locked
			var filesFrom = dirFrom.GetFiles("*", SearchOption.TopDirectoryOnly);
			bool blnAllUnlocked;
			do
			{
				blnAllUnlocked = true;
				for (int i = 0; i <= filesFrom.GetUpperBound(0); i++)
				{
					string name = filesFrom[i].Name;
					// Might have to strip .zip extension in file name
					if (name.ToUpper().EndsWith(".ZIP"))
					{
						// Removes four characters, so "app.exe.zip" is compared and copied as
						// "app.exe".
						name = name.Substring(0, name.Length - 4);
					}
					strToPathfile = Path.Combine(toFolder, name);

					// If the corresponding file exists and it is locked
					if (File.Exists(strToPathfile))
					{
						if (IsFileLocked(strToPathfile))
						{
							// Pause 1s then try again
							Thread.Sleep(1000);
							if (IsFileLocked(strToPathfile))
							{
								blnAllUnlocked = false;
								// Blocks until the user answers. Retry finishes the pass and
								// rescans the whole folder; Cancel ends the check at once, returns
								// 1 up the recursion and nothing is copied.
								if (MessageBox.Show("The file '" + strToPathfile + "' is locked by another process and cannot be updated.", "File in use", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
								{
									// Cancel updating
									return 1;
								}

							}
						}
					}
				}

			} while (!blnAllUnlocked);

			return 0;
		}

		private void CopyFiles(string fromFolder, string toFolder)
		{
			var dirFrom = new DirectoryInfo(fromFolder);

			// First do this for any subfolders
			foreach (DirectoryInfo fld in dirFrom.GetDirectories())
			{
				CopyFiles(fld.FullName, Path.Combine(toFolder, fld.Name));
			}

			// Copy files to destination.
			var filesFrom = dirFrom.GetFiles("*", SearchOption.TopDirectoryOnly);
			for (int i = 0; i <= filesFrom.GetUpperBound(0); i++)
			{
				string strFromPathFile = "";
				string strToPathFile = "";
				try
				{
					string name = filesFrom[i].Name;
					// Might have to strip .zip extension in file name
					if (name.ToUpper().EndsWith(".ZIP"))
					{
						name = name.Substring(0, name.Length - 4);
					}
					strFromPathFile = filesFrom[i].FullName;

					// Ensure path exists
					Directory.CreateDirectory(toFolder);
					strToPathFile = Path.Combine(toFolder, name);
					// Overwrites the target; a failure is shown and the loop moves on, so an
					// update can finish partly copied and still return 0.
					File.Copy(strFromPathFile, strToPathFile, true);
				}
				catch (Exception ex)
				{
					MessageBox.Show("Error copying file " + strFromPathFile + " to " + strToPathFile + "\r\n" + ex.ToString());
				}
			}
		}

		private bool IsFileLocked(string fileName)
		{
			FileStream stream = null;

			try
			{
				// Opening with FileShare.None fails while any other process has the file open. Any
				// IOException counts as locked.
				stream = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			}
			catch (IOException)
			{
				// This error could also be: The parameter specifies a device that is not ready.  (File no longer exists).
				return true;
			}
			finally
			{
				if (stream != null)
					stream.Close();
			}

			// File is presumed not locked
			return false;
		}

	}
}
