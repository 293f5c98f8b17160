/*
 * Renames a file or folder in place: the request gives a source path and a new bare name, and the
 * item stays in its parent folder. _run rejects a missing or unusable new name and a source
 * without a file part. It then handles the rename here or forwards the whole command to the device
 * the path belongs to. The local branch checks share permission in a background callback, then
 * moves the file, or the folder when no file of that name exists, and maps each filesystem
 * exception to an error code.
 */
using System;
using System.IO;
using NodeNet;
using System.Security.AccessControl;

namespace PriviTro
{
    public class CmdRename : MyDriveCmd
    {
        CmdRenameRequest req;
        MyDrivePath p;

        override protected void x_Run()
        {
            try
            {
                _run();
            }
            catch (Exception e)
            {
                Error("errError", "An error occurred.");
                Node.Error("CRASH", e.ToString());
            }
        }

        void _run()
        {
            req = Json.TryParse<CmdRenameRequest>(this.Parameters);

            if (req == null)
            {
                Error("errInvalid", "Invalid parameters."); return;
            }

            if (string.IsNullOrEmpty(req.Name))
            {
                Error("errInvalid", "File name not specified."); return;
            }

            // The new name must be one path component; any separator would move the item rather
            // than rename it.
            if (req.Name.Contains("/") || req.Name.Contains("\\") || !IsSingleName(req.Name))
            {
                Error("errInvalid", "The name '"+req.Name+"' is not a valid file name."); return;
            }

            if (req.SourceFile == null)
            {
                Error("errInvalid", "File name not specified."); return;
            }

            p = new MyDrivePath(req.SourceFile);
            if (p.File == null)
            {
                Error("errInvalid", "File name not specified."); return;
            }

            // The rename runs here only when both the path's user and its device are local;
            // otherwise the command is forwarded to the path's destination.
            if (App.IsLocal(new Destination(p.User, p.Device)))
                DoLocal();
            else
                ForwardTo(p.GetDestination());
        }

        void DoLocal()
        {
            ShareModule.CheckPermission(this.Channel, p)
                .ThenOnBackground(onCheckPermission);
        }

        /// <summary>
        /// Returns false for names made only of dots and spaces, such as '..' or ' . ', which trim
        /// to empty. It also returns false for any name that Path reads as having a folder or root
        /// part, where GetFileName returns something other than the whole name. Characters that
        /// Path refuses raise ArgumentException, which also counts as false.
        /// </summary>
        private static bool IsSingleName(string name)
        {
            if (name.Trim('.', ' ').Length == 0)
                return false;
            try
            {
                return Path.GetFileName(name) == name && !Path.IsPathRooted(name);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Write access goes on to the rename, read-only access gets errNotAllowed, and no access
        /// is answered with errNotFound.
        /// </summary>
        object onCheckPermission(Promise p)
        {
            var perm = (SharePermission)p.Result;
            if (perm.CanWrite)
            {
                _DoLocal();
            }
            else
            {
                if (perm.CanRead)
                    Error("errNotAllowed", "You only have read access to '" + req.SourceFile + "'.");
                else
                    Error("errNotFound", "Path '" + req.SourceFile + "' does not exist.");
            }

            return null;
        }

        void _DoLocal()
        {
            var name = this.p.GetLocalName(this.LocalAccount);
            // The target keeps the source's folder; for example, '.../docs/old.txt' with Name
            // 'new.txt' becomes '.../docs/new.txt'.
            var destName = Path.Combine(Path.GetDirectoryName(name), req.Name);

            Node.Log("Renaming file '" + name + "' to '" + destName + "'");

            // A file is checked for first, and the folder branch is tried only when no file of
            // that name exists.
            if (!System.IO.File.Exists(name))
            {
                if (Directory.Exists(name))
                {
                    RenameFolder();
                    return;
                }

                Error("errNotFound", "File '" + p.File + "' does not exist.");
                return;
            }

            try
            {
                File.Move(name, destName);
            }
            catch (PathTooLongException e)
            {
                Error("errInvalid", "The file name is too long.");
                return;
            }
            catch (System.IO.IOException e)
            {
                Error("errExists", "There is already a file with the same name in this location.");
                return;
            }
            catch (ArgumentException e)
            {
                Error("errInvalid", "The name '" + req.Name + "' is not a valid file name.");
                return;
            }
            catch (UnauthorizedAccessException e)
            {
                Error("errDenied", "Permission denied.");
                return;
            }

            Finish("OK");
        }

        void RenameFolder()
        {
            var name = this.p.GetLocalName(this.LocalAccount);
            var destName = Path.Combine(Path.GetDirectoryName(name), req.Name);

            Node.Log("Renaming folder '" + name + "' to '" + destName + "'");

            try
            {
                Directory.Move(name, destName);
            }
            catch (PathTooLongException e)
            {
                Error("errInvalid", "The folder name is too long.");
                return;
            }
            catch (System.IO.IOException e)
            {
                Error("errExists", "There is already a folder with the same name in this location.");
                return;
            }
            catch (ArgumentException e)
            {
                Error("errInvalid", "The name '" + req.Name + "' is not a valid folder name.");
                return;
            }
            catch (UnauthorizedAccessException e)
            {
                Error("errDenied", "Permission denied.");
                return;
            }
            catch (Exception e)
            {
                Error("err", "An error occurred.");
                return;
            }

            Finish("OK");
        }
    }
}
