/*
 * Serves a "list" request for one path: either a folder listing, a file's header and byte content,
 * or a lock/unlock of a file. The request is parsed into `arg` and resolved through `MyDrivePath`.
 * A path with no device, or on a device that is not local, is forwarded to that device and its
 * output relayed back. A local path first passes a permission check (public folder, public link,
 * copy or session token, or share permission). It then goes to the share list, the root folder
 * list, a folder enumeration on a background thread, or a file. For a file, `GetSize` fixes the
 * byte window, `TryLock` handles locking and opens a `ChunkyFile`, `onFileReaderOpened` builds the
 * header and resume decision, and chunks are streamed with acknowledgement-based flow control.
 * Callbacks share state through the fields, and errors go through `myError` so any held lock is
 * released.
 */
using log4net;
using NodeNet;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Threading;

namespace PriviTro
{
    /// <summary>
    /// One instance serves one request; the fields carry state between the asynchronous steps,
    /// which run on the event thread, background threads and promise callbacks.
    /// </summary>
    public class CmdList : MyDriveCmd
    {
		/// <summary>
		/// Parsed request; when the parameters are a plain path it is created here with only `name`
		/// set, so every other option keeps its default.
		/// </summary>
		private CmdListRequest arg;
		/// <summary>
		/// Working path, reassigned as the request progresses: request name, then a converted file
		/// name or the path inside the share, then null once joined into `fullPathFS`.
		/// </summary>
		private string spath;
		private MyDrivePath p;
		private bool includeSpecial;
		/// <summary>
		/// Path as requested after any wildcard tail is split off; used as the listing name and in
		/// every not-found message.
		/// </summary>
		private string origPath;
		/// <summary>
		/// Local file system path being listed or read; may be replaced by a converted file, a
		/// public link target or a resized image.
		/// </summary>
		private string fullPathFS;
		private CmdListResult list;
		private ProcessTimer timer;
		private CopyToken token;
		private Account userAccount;
		/// <summary>
		/// Lock taken for a 'lock' request or found for 'unlock'; `myError` releases it.
		/// </summary>
		private FileLock fl;
		private MyDriveModule module;
		/// <summary>
		/// Start position for reading; negative when only `toByte` was given (see `GetSize`).
		/// </summary>
		private long offset;
		/// <summary>
		/// Bytes to send: -1 for the rest of the file, 0 for header only, otherwise a fixed count.
		/// </summary>
		private long length;
		/// <summary>
		/// Deadline in ticks for the next partial folder result; parked at long.MaxValue while a
		/// partial write is waiting on the event thread.
		/// </summary>
		private long tc;
		private long timeout;
		/// <summary>
		/// Forwarded command for a remote device; cleared when the caller's channel closes so late
		/// remote output is dropped.
		/// </summary>
		private DriveCommand cmd;

		/// <summary>
		/// Starts the timer that `OnCommandFinished` ends. The try block covers only the
		/// synchronous part of `_run`; failures inside later callbacks are not caught here.
		/// </summary>
		protected override void x_Run()
		{
			timer=Node.BeginTiming("CmdList");

			try
			{
				_run();
			}
			catch(Exception ex)
			{
				myError("errError","An error occurred.");
				Node.Error("CRASH",ex.ToString());
			}
		}

		protected override void x_Help()
		{
            Write("Lists a folder or the contents of a file.\n");
            Write("\n");
            Write("Request:\n");
            Write("  list {\n");
            Write("    'name':'...',\n");
            Write("    'content':true|false,\n");
			Write("    'includeItems':true|false,\n");
            Write("    'fromByte':{int},\n");
            Write("    'toByte':{int},\n");
            Write("    'ackRequired':true|false,\n");
            Write("    'textMode':true|false,\n");
            Write("    'options':'...',\n");
            Write("    'token':'...',\n");
			Write("    'filter':'...',\n");
			Write("    'resumeFrom':{int},\n");
			Write("    'resumeIfHash':'...',\n");
			Write("    'eTag':'...',\n");
            Write("    'lock':'null|lock|unlock'\n");
            Write("    }\n");
            Write("\n");
            Write("Response (for a file):\n");
            Write("  OK file{\n");
            Write("    'size':{int},                   - total file size\n");
            Write("    'mimeType':'...',\n");
            Write("    'modified':'yyyymmddhhmmssmm',  - universal (not local) time\n");
            Write("    'eTag':'...',                   - eTag of the file\n");
            Write("    'resuming':'resume'             - 'resume' if restarting\n");
            Write("    }\n");
            Write("\n");
            Write("Response (for a folder):\n");
            Write("  OK {\n");
            Write("    }\n");
            Write("\n");
		}

		/// <summary>
		/// The request is passed to the serializer so the listing output can depend on the
		/// request's own flags.
		/// </summary>
		private void FinishWithFileList(CmdListResult r)
		{
			Finish("OK",r.ToJson(this.arg));
		}

        /// <summary>
        /// Releases the file lock before reporting, so a failure after a 'lock' request has taken
        /// the lock does not leave the path locked.
        /// </summary>
        private void myError(string id,string t)
        {
            LocalAccount.Locks.Unlock(fl);
            Error(id,t);
        }

        /// <summary>
        /// Closes a reader still open when the command ends by any route, then stops the timer.
        /// </summary>
        protected override void OnCommandFinished()
        {
            if(fr!=null)
            {
                fr.Close();
                fr=null;
            }

            if(timer!=null) timer.End();
        }

        private void _run()
        {
            userAccount=LocalAccount;

            spath=this.Parameters;
			bytesSent=0;

			// Parameters starting with '{' are read as a JSON request; anything else is taken as
			// the path itself.
			if((spath!=null)&&(spath[0]=='{'))
			{
				arg=Json.TryParse<CmdListRequest>(this.Parameters);
				if(arg==null)
				{
					myError("errInvalid","Invalid parameters.");
					return;
				}
				spath=arg.name;
			}
			else
			{
				arg=new CmdListRequest();
				arg.name=spath;
			}

			if(arg.GetOption("special",null)!=null)
			{
				includeSpecial=true;
			}

			if(arg.filter==null)
			{
				if(arg.name!=null)
				{
					int n=arg.name.LastIndexOf("/");
					if(n!=-1)
					{
						string tail=arg.name.Substring(n+1);
						if(tail.Contains("*")||tail.Contains("?"))
						{
							arg.name=arg.name.Substring(0,n);
							spath=arg.name;
							arg.filter=tail;
						}
					}
				}
			}

			origPath=spath;

            // Only `arg.name` is normalised to "/"; `spath` keeps the empty or "/" value and is
            // what `MyDrivePath` parses.
            if(string.IsNullOrEmpty(spath)||(spath=="/"))
            {
                arg.name="/";
            }

            p=new MyDrivePath(spath,this.LocalUserNameUpper);

            Log("p.User="+p.User);
            Log("p.Device="+p.Device);
            Log("LocalUserNameUpper="+LocalUserNameUpper);
            Log("App.EffectiveDeviceNameUpper="+App.EffectiveDeviceNameUpper);

            // No device in the path means the list of devices is wanted, which is answered
            // remotely; a local destination is served here, any other is forwarded.
            if(string.IsNullOrEmpty(p.Device))
            {
                ListDevices();
            }
            else
            if(App.IsLocal(new Destination(p.User,p.Device)))
            {
                DoLocal();
            }
            else
            	DoRemote();
        }

        private void ListDevices()
        {
            DoRemote();
        }

		/// <summary>
		/// Asks for the shares offered to the remote user and reports the first path segment of
		/// each share below the requested folder. For example, folder "/ALICE/PC" becomes
		/// "/ALICE/PC/", and share path "/alice/pc/Photos/2020" yields "Photos". The prefix test
		/// ignores case, but names keep the share's case and duplicates are matched
		/// case-sensitively. An empty result is reported as not found.
		/// </summary>
		private void ListSharesForRemoteUser()
		{
			Log("ListSharesForRemoteUser");
			CmdListResult sr=new CmdListResult();
			sr.name=this.arg.name;
			ActionGetShares a=new ActionGetShares();
			a.LocalAccount=this.LocalAccount;
			a.ForUser=RemoteUserNameUpper;

			a.Go(delegate(Action action)
				{
					// The share lookup is expected to succeed; the callback asserts rather than
					// handling a failed lookup.
					Assert.AreEqual("OK",action.Result);

					string folder=this.arg.name.ToUpper();
					if(!folder.EndsWith("/")) folder+="/";

					Node.Log("LocalUserNameUpper="+this.LocalUserNameUpper,"ListSharesForRemoteUser");
					Node.Log("folder="+folder,"ListSharesForRemoteUser");

					foreach(Share share in a.Shares)
					{
						Node.Log("  Got share: "+Json.Stringify(share),"ListSharesForRemoteUser");

						string name=null;

						if(share.path.ToUpper().StartsWith(folder))
						{
							name=share.path.Substring(folder.Length);
							int n=name.IndexOf("/");
							if(n!=-1) name=name.Substring(0,n);
						}

						if(name!=null)
						{
							Node.Log("  name="+name,"ListSharesForRemoteUser");
							if(sr.folders!=null)
							{
								foreach(JListFolder f in sr.folders)
								{
									Node.Log("   f.name="+f.name,"ListSharesForRemoteUser");
									if(f.name==name)
									{
										name=null;
										break;
									}
								}
							}
							if(name!=null) sr.AddFolder(name);
						}
					}

					// The result counts as found only when `folders` was populated by at least one
					// `AddFolder` call.
					if(sr.folders!=null)
					{
						FinishWithFileList(sr);
					}
					else
					{
						Node.Log("errNotFound300","ListSharesForRemoteUser");
						myError("errNotFound","Path '"+this.origPath+"' does not exist.");
					}
				}
			);
		}

        /// <summary>
        /// Stores the module instance before the permission check, because `_DoLocal` later maps
        /// shares to folders through it.
        /// </summary>
        private void DoLocal()
        {
            this.module=MyDriveModule.Instance;
            CheckPermission();
        }

        /// <summary>
        /// Tries the permission sources in this order: public folder (read-only), public link
        /// (serves the link's file directly with no share check), token, then the share permission
        /// of the calling channel. Every route except the public link ends in `onCheckPermission`.
        /// </summary>
        void CheckPermission()
        {
            Log("CheckPermission:");
            Log(" p.User="+App.V(p.User));
            Log(" p.Device="+App.V(p.Device));
            Log(" p.Share="+App.V(p.Share));
            Log(" p.Path="+App.V(p.Path));
            Log(" p.File="+App.V(p.File));
            Log(" p.UserDevice="+p.UserDevice);
            Log(" p.PathAndFile="+p.PathAndFile);
            Log(" p.IsPublicFolder="+p.IsPublicFolder);

            if(p.IsPublicFolder)
            {
                onCheckPermission(null,FilePermission.ReadOnly);
                return;
            }

            PublicLink pl=App.Links.FindByFileName(arg.name);
            if(pl!=null)
            {
                fullPathFS=pl.LocalFileName;
                this.GetSize(this.fullPathFS);
                return;
            }

            // Wrapping the options in '&' lets the first and last option match and gives the value
            // a terminator, e.g. "a=1&t=XYZ&b=2" gives token "XYZ".
            if((arg.token==null)&&(arg.options!=null))
            {
	            // Strip a possible token from the options
	            string options="&"+arg.options+"&";
		        const string TK="&t=";
		        int n=options.IndexOf(TK);
		        if(n!=-1)
		        {
	                n+=TK.Length;
	                arg.token=options.Substring(n,options.IndexOf("&",n)-n);
	                Log("Using token from options.");
				}
			}

			if(arg.token!=null)
			{
                // While the server runs in testing mode, one fixed token value grants read-write
                // access without any lookup.
                if(App.Server.IsTesting)
                {
                    if(arg.token=="ValidToken")
                    {
                        this.onCheckPermission(null,FilePermission.ReadWrite);
                        return;
                    }
                }

				// A copy token grants access only if it lists exactly this `spath`; the permission
				// is then checked as the token's user.
				token=CopyToken.Find(arg.token);
				Connection c;
				if(token!=null)
				{
					Log("found CopyToken");
                    if(token.HasFile(spath))
                    {
                        Log("and it has the file '"+spath+"'");
		                ShareModule.CheckPermission((Channel)this.Channel,this.LocalAccount,token.AsUser,p).
                            ThenOnBackground(new PromiseResolvedCallback(onCheckPermission));
						return;
                    }
                    else
                    {
                        Log("token does not have file '"+spath+"'. It has:");
                        foreach(string s in token.files) Log("  "+s);
                    }
				}
				else
				if(this.IsFrontendOrCloudConnection)
				{
					// Frontend and cloud connections may present a session token instead, which
					// grants read-only access.
					HttpUserToken hut=HttpSessionTokens.Find(arg.token) as HttpUserToken;
					if(hut!=null)
					{
						this.onCheckPermission(null,FilePermission.ReadOnly);
						return;
					}
					else
					{
						Log("token not found");
					}
				}

				// Any token that matched nothing ends with no permission, which
				// `onCheckPermission` turns into a share listing or not-found.
				Log("IsFrontendOrCloudConnection=false");
				c=(Connection)this.Connection;
				if(c.LocalAccount==null) Log("Connection.LocalAccount=null");
				else Log("Connection.LocalAccount.UpperUserName="+c.LocalAccount.UserNameUpper);
				Log("Connection.RemoteUserName="+c.RemoteUserName);

				this.onCheckPermission(null,FilePermission.None);
				return;
			}

			// With no token, the share permission arrives asynchronously on a background thread.
			ShareModule.CheckPermission(this.Channel,p).
                ThenOnBackground(new PromiseResolvedCallback(onCheckPermission));
        }

		/// <summary>
		/// Unwraps the share permission and passes the promise on, because a "shares" list may be
		/// attached to it.
		/// </summary>
		private object onCheckPermission(Promise p)
		{
			SharePermission sp=(SharePermission)p.Result;
			this.onCheckPermission(sp.Share,sp.Access,p);
			return null;
		}

		/// <summary>
		/// No access with no share in the path lists the shares the guest can see. No access with a
		/// "shares" list on the promise lists their top-level names under the requested folder,
		/// using the same prefix and dedupe rules as `ListSharesForRemoteUser`. Anything else with
		/// no access is not found. Any granted access continues to `_DoLocal`.
		/// </summary>
		private void onCheckPermission(Share share,FilePermission access,Promise pr=null)
		{
			Log("onCheckPermission is "+access.ToString());

			if(access.IsNone)
			{
                if(p.Share==null)
                {
					// Guest is listing a user's root folder
					ListSharesForRemoteUser();
					return;
                }

				List<Share> shares=null;
				if(pr!=null) shares=pr.GetObjectValue("shares") as List<Share>;
				if(shares!=null)
				{
					CmdListResult sr=new CmdListResult();
					sr.name=arg.name;

					string folder=arg.name.ToUpper();
					if(!folder.EndsWith("/")) folder+="/";

					foreach(Share s in shares)
					{
						Node.Log("  Got share: "+Json.Stringify(s),"onCheckPermission");

						string name=null;

						if(s.path.ToUpper().StartsWith(folder))
						{
							name=s.path.Substring(folder.Length);
							int n=name.IndexOf("/");
							if(n!=-1) name=name.Substring(0,n);
						}

						if(name!=null)
						{
							Node.Log("  name="+name,"onCheckPermission");
							if(sr.folders!=null)
							{
								foreach(JListFolder f in sr.folders)
								{
									Node.Log("   f.name="+f.name,"onCheckPermission");
									if(f.name==name)
									{
										name=null;
										break;
									}
								}
							}
							if(name!=null) sr.AddFolder(name);
						}
					}

					if(sr.folders!=null)
					{
						FinishWithFileList(sr);
						return;
					}
				}

				this.myError("errNotFound","Path '"+origPath+"' does not exist.");
				return;
			}

			_DoLocal();
		}

		/// <summary>
		/// Items are allocated only when requested, and a fresh list is made after each partial
		/// result so the next batch does not repeat entries.
		/// </summary>
		void allocList()
		{
			this.list=new CmdListResult();
			this.list.folders=new List<JListFolder>();
			if(arg.includeItems)
				this.list.items=new List<JListFile>();
		}

        void _DoLocal()
        {
			allocList();

            // If a converted version of the requested file exists on disk, it is served instead of
            // the requested path.
            string convertedname=CmdConvert.GetConvertedName(p.GetLocalName(LocalAccount));
            if(convertedname!=null)
            {
                Log("converted name is "+convertedname);
                if(File.Exists(convertedname))
                {
		            spath=convertedname;
		            fullPathFS=spath;
		            GetSize(this.fullPathFS);
		            return;
            	}
                // else fallthrough
            }

            Log("path="+spath);
			Log("App.DeviceNameUpper="+App.DeviceNameUpper);
            Log("p.User="+App.V(p.User));
            Log("p.Device="+App.V(p.Device));
			Log("p.UserDevice="+App.V(p.UserDevice));
			Log("p.Share="+App.V(p.Share));
			Log("p.Path="+App.V(p.Path));
			Log("p.File="+App.V(p.File));
			Log("p.PathAndFile="+p.PathAndFile);
            // `PathAndFile` is the path inside the share; null means the share root itself.
            spath=p.PathAndFile;
			
            if(p.Share==null)
            {
                ListRootFolders();
                return;
            }

            spath=App.FixSlashes(spath);
			if(spath!=null) Log(" spath="+spath);

            // A null folder path means the share has no local folder; the known folders are logged
            // before reporting not found.
            string folderPath=module.GetUserFolderPathFS(p.Share);
			if(folderPath==null)
			{
                Node.Log("folderPath is null","_DoLocal");
                foreach(Folder f in ClientModule.Instance.Folders)
                {
                    Log("  "+f.Name+" --> "+f.Path);
                }
                Node.Log("errNotFound488","_DoLocal");
				myError("errNotFound","Path '"+origPath+"' does not exist.");
				return;
			}

			// The share folder must end in a separator for the join below and for the containment
			// check.
			Assert.AreEqual(true,folderPath.HasTrailingSlash());

			folderPath=App.FixSlashes(folderPath);

			if(spath==null)
			{
				fullPathFS=folderPath;
				this.ListFolder();
				return;
			}

            // `Path.Combine` returns `spath` alone if it is rooted, and ".." segments can climb
            // out of the share; both cases are caught by the containment check that follows.
            fullPathFS=Path.Combine(folderPath,spath);
			spath=null;

			// For example, folder "C:\Share\" with spath "..\Other\x" gives "C:\Other\x", which is
			// outside the share and is reported as not found, not as a distinct error.
			if(!IsInsideFolder(folderPath,fullPathFS))
			{
				Node.Log("errNotFound outside share","_DoLocal");
				myError("errNotFound","Path '"+origPath+"' does not exist.");
				return;
			}

            // On Windows, a combined path without a drive prefix is asserted to contain no colon
            // at all.
            if(Path.DirectorySeparatorChar=='\\' && !fullPathFS.Contains(":\\"))
            {
                Assert.AreEqual(false,fullPathFS.Contains(":"));
            }

            fullPathFS=MyDriveModule.ResolvePath(fullPathFS);

			Node.Log("fullPathFS="+fullPathFS,"_DoLocal");
			tryResizeImages();
        }

        /// <summary>
        /// Normalises both paths, then appends a separator to the base so "C:\Share" does not match
        /// "C:\Shared\x". The folder itself matches, comparison ignores case, and any exception
        /// while normalising counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string folder,string path)
        {
            try
            {
                string sep=Path.DirectorySeparatorChar.ToString();
                string baseFull=Path.GetFullPath(folder);
                if(!baseFull.EndsWith(sep)) baseFull+=sep;
                string full=Path.GetFullPath(path);
                if(!full.EndsWith(sep) && string.Equals(full+sep,baseFull,StringComparison.OrdinalIgnoreCase)) return true;
                return full.StartsWith(baseFull,StringComparison.OrdinalIgnoreCase);
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only image extensions with a positive MAX option are resized. A MAX value that does not
        /// parse gives -1 and the original file is served. When a resize starts, the result arrives
        /// in `onImageResized`, which serves the output file in place of the original.
        /// </summary>
        private void tryResizeImages()
        {
			if(!string.IsNullOrEmpty(arg.options))
			{
				string up=fullPathFS.ToUpper();
				if(up.EndsWith(".PNG") || up.EndsWith(".JPG") || up.EndsWith(".JPEG")
					|| up.EndsWith(".BMP") || up.EndsWith(".GIF"))
				{
					string size=arg.GetOption("MAX",null);
					if(size!=null)
					{
    					int iSize=Node.StringToInt32(size,-1);
    					if(iSize>0)
    					{
    						ImageResizer ir=new ImageResizer();
                            ir.OnResized(new ImageResizer_Resized(onImageResized));
    						ir.Resize(fullPathFS,iSize);
    						return;
    					}
    				}
				}
			}

			this.GetSize(this.fullPathFS);
        }

		void onImageResized(ImageResizer r)
		{
			fullPathFS=r.OutputFileName;
			this.GetSize(this.fullPathFS);
		}

        /// <summary>
        /// Refreshes the local drives first so they appear among the folders. Folder entries carry
        /// their icon in `tags`, link entries keep their target path, and other types are skipped.
        /// </summary>
        void ListRootFolders()
        {
            App.Client.Folders.LoadLocalDrives();

            // Folders
            foreach(Folder folder in ClientModule.Instance.Folders)
            {
                if(folder.Type==FolderType.Folder)
                {
                    JListFolder item=new JListFolder();
                    item.name=folder.Name;
                    item.tags=folder.Icon;

                    list.folders.Add(item);
                }
                else
                if(folder.Type==FolderType.Link)
                {
                    list.AddLink(folder.Name,folder.Path);
                }
            }

			list.name=origPath;
			FinishWithFileList(list);
			return;
        }

        /// <summary>
        /// Appends "@" when the upper-cased user name has none, e.g. "BOB" becomes "BOB@".
        /// </summary>
        private string GetUserEmail()
        {
            string s=LocalUserNameUpper;
            if(s.Contains("@")) return s;
            return s+"@";
        }

        /// <summary>
        /// `fromByte` and `toByte` use long.MinValue and long.MaxValue to mean unset. For example,
        /// only toByte 500 gives offset -500 and length -1; only fromByte 100 gives offset 100 and
        /// length -1; 100 to 199 gives offset 100 and length 100. A request without content forces
        /// length 0 whatever the range.
        /// </summary>
        void GetSize(string path)
        {
            Node.Log("GetSize "+path,"GetSize");

            offset=0;
            length=-1;

            if((arg.fromByte!=long.MinValue)||arg.toByte!=long.MaxValue)
			{
				if(arg.fromByte==long.MinValue)
				{
					offset=0-arg.toByte;
				}
				else
				if(arg.toByte==long.MaxValue)
				{
					offset=arg.fromByte;
				}
				else
				{
					offset=arg.fromByte;
					length=arg.toByte-arg.fromByte+1;
				}
			}

			if(!arg.content)
			{
				length=0;
			}

			Node.Log("Open "+path+", offset="+offset+", length="+length,"GetSize");
			Assert.IsNotNull(userAccount);
			TryLock(path);
		}

		/// <summary>
		/// A 'lock' request waits for the path to become free and then locks it to this channel. An
		/// 'unlock' request finishes here without opening the file. Any other request is refused
		/// while the path is locked. The file is then opened for shared reading, with the path
		/// carried on the promise for the callback.
		/// </summary>
		void TryLock(string path)
		{
			// The asker has closed the channel, e.g. a cancelled copy: nobody is left to answer.
			if(Channel==null)
			{
				FinishNoOutput();
				return;
			}
			if(arg.Lock=="lock")
			{
				// Polls every 50 ms instead of blocking; polling stops once the path is free or,
				// through the check above, once the channel has gone.
				fl=LocalAccount.Locks.Find(path);
				if(fl!=null)
				{
					Node.SetTimeout(50,
                        delegate ()
						{
							TryLock(path);
						});
					return;
				}

				fl=LocalAccount.Locks.Lock(Channel,path);
			}
			else
			if(arg.Lock=="unlock")
			{
				fl=LocalAccount.Locks.Find(path);
				if(fl!=null)
				{
					LocalAccount.Locks.Unlock(fl);
					this.Finish("OK","File unlocked");
				}
				else
				{
					this.Finish("OK","File was not locked");
				}
				return;
			}
			else
			{
				if(LocalAccount.Locks.Find(path)!=null)
				{
					myError("errLocked","File is locked");
					return;
				}
			}

			fr=ChunkyFile.Create(this.userAccount,path);
			if(fr==null)
			{
				myError("errOpenFailed","Error opening file");
			}
			else
			{
				Promise p=fr.OpenForRead(FileShare.Read);
				p.SetStringValue("path",path);
				p.ThenOnEvent(new PromiseResolvedCallback(onFileReaderOpened));
			}
		}

		/// <summary>
		/// The open result "errNotFound" means the path is not a readable file, so it is listed as
		/// a folder instead.
		/// </summary>
		private object onFileReaderOpened(Promise p)
		{
			string resolution=(string)p.Result;
			string path=p.GetStringValue("path","");

			if(resolution=="errNotFound")
			{
				fr=null;
				this.ListFolder();
				return null;
			}

			if(resolution!="OK")
			{
				fr=null;
				Node.Log("Could not open '"+path+"' - "+resolution,"onFileReaderOpened");
				myError("errOpenFailed","Error opening file");
				return null;
			}

			CmdListFileResponse res=new CmdListFileResponse();
			
            res.Size=fr.GetSize();
            res.ModifiedUtc=fr.GetUtcModified();
			
            // The eTag combines modification time and size, e.g. "<modified>,1024", so it changes
            // when either changes.
            res.eTag=res.ModifiedUtc+","+res.Size.ToString();

			int n=fullPathFS.LastIndexOf(".");
			if(n!=-1)
			{
				res.MimeType=Node.Mime.GetByExtension(fullPathFS.Substring(n+1)).MimeType;
			}

			// Seeks to the `GetSize` offset now. A resume decision below changes only
			// `arg.fromByte`; the resume seek itself happens in `listFile_EventThread`.
			fr.SeekFromStart(offset);

			if(arg.content)
			{
				if(arg.resumeFrom!=0)
				{
					// With a hash, the first `resumeFrom` bytes are hashed on a background thread.
					// A mismatch sends the file from the offset without trying the eTag
					// comparison.
					if(arg.resumeIfHash!=null)
					{
						// Confirm that the file hasn't been fiddled with
						ActionHashFile hasher=new ActionHashFile();
						hasher.LocalFileName=path;
						hasher.FromPosition=0;
						hasher.Length=arg.resumeFrom;
						hasher.Go(
							delegate(Action action)
							{
								Assert.AreEqual("OK",action.Result);
								if(hasher.Hash==arg.resumeIfHash)
								{
									// The file is the same so we can resume
									arg.fromByte=arg.resumeFrom;
									res.Resuming="resume";
								}
								Node.OnEventThread(new GCallback(listFile_EventThread),res);
							}
						);
						return null;
					}
				}

				// The eTag comparison runs even when `resumeFrom` is 0, but `listFile_EventThread`
				// only seeks for a nonzero `resumeFrom`.
				if(arg.eTag==res.eTag)
				{
					// The first resumeFrom bytes are still ok
					arg.fromByte=arg.resumeFrom;
					res.Resuming="resume";
				}
			}

			Node.OnEventThread(new GCallback(listFile_EventThread),res);
			return null;
		}

		/// <summary>
		/// With content, the header line ends in a newline and is flushed before the data so the
		/// client can split them, then streaming starts in 1 MiB chunks. Without content, the file
		/// is closed and only the header is written.
		/// </summary>
		private void listFile_EventThread(object _r)
		{
			CmdListFileResponse res=(CmdListFileResponse)_r;

			if(arg.content)
			{
				if((res.Resuming=="resume")&&(arg.resumeFrom!=0)) fr.SeekFromStart(arg.resumeFrom);
				this.Write("OK file"+Helper.ToJson(res)+"\n");
				this.Flush();

                this.chunkSize=1024*1024;
				this.streamOnEvent();
            }
			else
			{
				fr.Close();
				fr=null;
				this.Write("OK file"+Helper.ToJson(res));
				this.CommandFinished();
			}
		}

		/// <summary>
		/// Accepts an inclusive range inside the file, e.g. for size 1000, 0..999 passes but
		/// 0..1000 and 5..4 do not.
		/// </summary>
		private bool IsRangeValid(long size,long fromByte,long toByte)
		{
			if(fromByte<0) return false;
			if(toByte>=size) return false;
			if(fromByte>toByte) return false;
			return true;
		}
			
        // read the whole file
        bool isReading;
        int chunkSize;
		ChunkyFile fr;
        /// <summary>
        /// Data bytes written so far, reset in `_run`; compared with `length` to stop.
        /// </summary>
        long bytesSent;

        void stream()
        {
            Node.OnEventThread(new GCallbackNoArgs(streamOnEvent));
        }

        /// <summary>
        /// Set when the connection reports drain, cleared when a chunk is sent.
        /// </summary>
        bool drained;
        /// <summary>
        /// Chunks written but not yet acknowledged by a pong.
        /// </summary>
        int inFlight;
        int nRetry;
		/// <summary>
		/// If the connection is already gone, closes and finishes. Otherwise it resets the flow
		/// state, listens for drain and channel input, and calls `onDrain` once to send the first
		/// chunk.
		/// </summary>
		void streamOnEvent()
		{
			Node.AssertIsEventThread();

            if(this.Connection==null)
            {
                fr.Close();
                fr=null;

		        this.CommandFinished();
                return;
            }

            drained=true; // Are we at the low water mark
            inFlight=0;

            this.isReading=false;

            this.Connection.Listen(this,"drain",new GCallback(onDrain));
            this.Channel.Listen(this,"input",new GCallback(onInput));

            onDrain(null);
        }

        /// <summary>
        /// Each pong acknowledges one chunk; the next chunk goes out only if a drain has been seen
        /// since the last send. A closed channel ends the command, and any other payload fails an
        /// assertion.
        /// </summary>
        void onInput(object _e)
        {
            ConnectionInputArgs e=(ConnectionInputArgs)_e;

            if(e.IsPong)
            {
                inFlight--;
                Log("Channel "+this.Channel.ChannelID+" received ACK. "+inFlight+" packets now inflight. drained="+drained);
                if(drained) sendNextChunk();
                return;
            }

            if(e.IsClosed)
            {
                onClientChannelClosed();
                return;
            }

            Assert.Fail("Unhandled payloadtype "+e.PayloadType+" in CmdList.onInput");
        }

        void onClientChannelClosed()
        {
		    if(fr!=null)
		    {
		        fr.Close();
		        fr=null;
		    }

            this.Connection.RemoveListener(this);
            this.Channel.RemoveListener(this);
    	    this.CommandFinished();
    	}

        /// <summary>
        /// Ignored while a read is outstanding. Otherwise it records the drain and sends only while
        /// fewer than 3 chunks are unacknowledged; at 3, the next pong sends instead.
        /// </summary>
        void onDrain(object a)
        {
            Log("onDrain inFlight="+inFlight+", isReading="+isReading);

            if(isReading) return;
            drained=true;
            if(inFlight<3)
                sendNextChunk();
        }

        /// <summary>
        /// The last chunk is trimmed to what remains of `length`. For example, a length of 2.5 MiB
        /// reads 1 MiB, 1 MiB, then 524288 bytes; length -1 reads full chunks until a zero-byte
        /// read. Each written chunk is followed by a ping whose pong decrements `inFlight`. The
        /// command finishes on end of file or once `length` bytes are sent.
        /// </summary>
        void sendNextChunk()
        {
            Node.AssertIsEventThread();

            drained=false;

            Log("sendNextChunk isReading="+isReading+", inFlight="+inFlight);
            if(isReading) return;

            inFlight++;
            this.isReading=true;
            int n=chunkSize;
            if((length>0)&&(length-bytesSent<n)) n=(int)(length-bytesSent);
            fr.Read(n).ThenOnEvent(
                delegate(Promise p)
                {
                    // A read that completes after the channel closed has nothing to write to;
                    // `onClientChannelClosed` has already closed the reader.
                    if(this.Channel==null)
                    {
                        // This happens when we have a queue and the channel is destroyed, so we call Read again for null
                        Node.Log("CmdList.onFileReaderData - Channel is null","sendNextChunk");
                        Assert.IsNull(fr,"Channel was closed - fr should have been null");
                        return null;
                    }

                    MemoryBuffer article=(MemoryBuffer)p.Result;
                    
                    this.bytesSent+=article.Length;
                    this.isReading=false;

                    Node.Log("write chunk "+article.Length+" bytes "+this.bytesSent,"sendNextChunk");

                    if(article.Length!=0)
                    {
				        this.Write(article.GetData(),article.GetDataOffset(),(int)article.Length);
                        if(arg.textMode) this.Channel.IsWritingBinaryPayload=false;
                        this.Flush();
                        this.Ping();
                    }
                    if((article.Length==0)||((length>0)&&(this.bytesSent>=length)))
                    {
                        fr.Close();
                        fr=null;

                        Log("sending OK.");
                        this.Connection.RemoveListener(this);
                        this.Channel.RemoveListener(this);

                        this.CommandFinished();
                    }

                    return null;
                }
            );
        }

        /// <summary>
        /// Enumeration runs on a background thread; results and errors are sent from there.
        /// </summary>
        void ListFolder()
        {
            nRetry=0;
            Node.OnBackgroundThread(new GCallbackNoArgs(ListFolder_BackgroundThread));
        }

        /// <summary>
        /// Access denial maps to errNotAllowed, and every other enumeration failure maps to
        /// errNotFound with a distinct log tag. Subfolders are always listed; files only when items
        /// were requested.
        /// </summary>
        void ListFolder_BackgroundThread()
        {
            int i;
            DirectoryInfo[] folders=null;
            FileInfo[] fis=null;

            fullPathFS=MyDriveModule.ResolvePath(fullPathFS);

            Log("ListFolder '"+fullPathFS+"'");
			DirectoryInfo folder=new DirectoryInfo(fullPathFS);

            Log("ListFolder DirectoryInfo.FullName='"+folder.FullName+"'");

            try
            {
                folders=folder.GetDirectories();
                if(arg.includeItems) fis=folder.GetFiles("*",SearchOption.TopDirectoryOnly);
            }
            catch(UnauthorizedAccessException)
            {
                myError("errNotAllowed","Path '"+origPath+"' is not accessible.");
                return;
            }
            catch(DirectoryNotFoundException)
            {
                Log("Could not find folder '"+fullPathFS+"'");
                Node.Log("errNotFound862","ListFolder_BackgroundThread");
                myError("errNotFound","Path '"+origPath+"' does not exist.");
                return;
            }
            catch(IOException ioe)
            {
                Log("IOException: '"+fullPathFS+"'"+ioe.ToString());
                Node.Log("errNotFound869","ListFolder_BackgroundThread");
                myError("errNotFound","Path '"+origPath+"' does not exist.");
                return;
            }
            catch(Exception ex)
            {
                Log(ex.ToString());
                Node.Log("errNotFound875","ListFolder_BackgroundThread");
                myError("errNotFound","Path '"+origPath+"' does not exist.");
                return;
            }

            Log("aCmdList "+fullPathFS);
			list.name=origPath;
            {
            	// Folders
                try
				{
					// Disk size and free space are best-effort; any failure leaves them unset.
					DriveInfo info=new DriveInfo(fullPathFS);
					if(info.IsReady)
					{
						list.DiskSize=info.TotalSize;
						list.DiskFree=info.AvailableFreeSpace;
					}
				}
				catch(Exception){}

                if(folders!=null)
                {
                    Array.Sort(folders,new DirectoryInfoComparer());

                    for(i=0;i<=folders.GetUpperBound(0);i++)
                    {
                        JListFolder jf=new JListFolder();
                        jf.name=folders[i].Name;

                        // Probably shouldn't be doing this at this point?
                        if(includeSpecial)
                        {
                            try
                            {
                                string s=null;
                                DirectoryInfo subdir=new DirectoryInfo(Path.Combine(fullPathFS,jf.name));
                                FileInfo[] fis2=subdir.GetFiles("folder.jpg",SearchOption.TopDirectoryOnly);
                                if(fis2.GetUpperBound(0)>=0)
                                    s=Helper.Combine(s,"|","folder.jpg");
                                fis2=subdir.GetFiles("folder.gif",SearchOption.TopDirectoryOnly);
                                if(fis2.GetUpperBound(0)>=0)
                                    s=Helper.Combine(s,"|","folder.gif");
                                fis2=subdir.GetFiles("desktop.ini",SearchOption.TopDirectoryOnly);
                                if(fis2.GetUpperBound(0)>=0)
                                    s=Helper.Combine(s,"|","desktop.ini");

                                jf.Special=s;
                            }
                            catch(Exception){}
                        }

                        list.folders.Add(jf);
                    }
                }
			}

            bool partial=false;
			if(fis!=null)
			{
                bool orientation=false;

                string opt=arg.GetOption("orientation",null);
                if(opt!=null)
                {
                    if(opt.ToUpper()=="TRUE")
                        orientation=true;
                }

                opt=arg.GetOption("partial",null);
                if(opt!=null)
                {
                    if(opt.ToUpper()=="TRUE")
                        partial=true;
                }

				string filter=arg.filter;

                Array.Sort(fis,new FileInfoComparer());

				// Partial mode sends the list gathered so far each time 500 ms pass. Parking `tc`
				// at long.MaxValue stops another send until `SendResult` has written on the event
				// thread and set a new deadline.
				timeout=Node.MsToTicks(500);
				tc=Node.TickCount+timeout;

                for(i=0;i<=fis.GetUpperBound(0);i++)
                {
                    string up=fis[i].Extension.ToUpper();

                    bool passfilter=false;
                    if(filter==null) passfilter=true;
                    else passfilter=EvalFilter(filter,fis[i]);

                    if(passfilter)
                    {
	                    JListFile f=null;

                        try
                        {

	                        // Any exception while reading a file's details drops that file from
	                        // the listing without an error.
	                        if(f==null) f=new JListFile();
	                        f.name=fis[i].Name;
	                        f.size=fis[i].Length;

							f.modified=Node.GetTimeStamp(fis[i].LastWriteTimeUtc);
							f.CreatedUtc=Node.GetTimeStamp(fis[i].CreationTimeUtc);
							f.LastAccessedUtc=Node.GetTimeStamp(fis[i].LastAccessTimeUtc);

							FileAttributes attr=File.GetAttributes(fis[i].FullName);
							f.attr="";
							// Attribute letters follow this order, e.g. a read-only hidden file
							// gives "rh".
							if(attr.HasFlag(FileAttributes.ReadOnly)) f.attr+="r";
							if(attr.HasFlag(FileAttributes.Archive)) f.attr+="a";
							if(attr.HasFlag(FileAttributes.System)) f.attr+="s";
							if(attr.HasFlag(FileAttributes.Hidden)) f.attr+="h";

							// A ".partial" file takes its full size from the JSON in the sibling
							// ".partial.info" file; a missing or unreadable file leaves it unset.
							if(fis[i].Name.ToLower().EndsWith(".partial"))
							{
								// Check for a .info
								string info=Helper.ReadFile(fis[i].FullName+".info");
								if(info!=null)
								{
									DownloadPartialInfoFile ii=Json.TryParse<DownloadPartialInfoFile>(info);
									if(ii!=null)
									{
										f.fullsize=ii.FileSize;
									}
								}
							}

							if(orientation)
							{
								if(up==".JPG" || up==".JPEG")
								{
									// Orientation is reported only above 1, so the default value
									// is omitted.
									int orient=Jpeg.GetOrientation(fis[i].FullName);
									if(orient>1) f.orientation=orient;
							   }
							}

                        	list.items.Add(f);
                        }
                        catch(Exception){}
                    }

                    // This will write partial results if it's taking a while to enumerate this folder
					if(partial)
					{
						if(Node.TickCount>tc)
						{
							tc=long.MaxValue;
							
							SendResult("OK "+list.ToJson(this.arg)+"\n");
							allocList();
						}
					}                    
                }
            }

			if(partial)
			{
				// We may have finished on the 500ms boundary
				// and then we'd overwrite the packets!
				 while(tc==long.MaxValue)
				 {
					// The wait runs on the background thread, so the event thread stays free to
					// run `SendResult`.
					System.Threading.Thread.Sleep(1);
				 } // wait for the write to finish
			}

            FinishWithFileList(list);
        }

		/// <summary>
		/// Writes on the event thread, then restarts the 500 ms deadline counted from the write,
		/// not from when the batch was queued.
		/// </summary>
		private void SendResult(string r)
		{
			Node.OnEventThread(
				delegate()
				{
					this.Write(r);
					this.Flush();
					this.tc=Node.TickCount+this.timeout;
				}
			);
		}

		/// <summary>
		/// Matches the file name only, e.g. filter "*.txt" against "notes.txt".
		/// </summary>
		bool EvalFilter(string filter,FileInfo fi)
		{
			return Wildcards.Match(filter,fi.Name);
		}

        /// <summary>
        /// The request is denied unless the caller's remote user name equals the local user name.
        /// Otherwise it is forwarded unchanged as a "list" command to the target device, using the
        /// CLOUD service when the destination names none. Output is relayed by
        /// `remote_list_onInput`.
        /// </summary>
        void DoRemote()
        {
            Log("CmdList - forward the request to the client");
            Log("  LocalUserName="+LocalUserNameUpper);
            Log("  RemoteUserName="+RemoteUserNameUpper);

			bool remoteHasToken=false;

			if(!remoteHasToken)
			{
	            if((RemoteUserNameUpper==null)||
	               (LocalUserNameUpper!=RemoteUserNameUpper))
	            {
	                Deny();
	                return;
	            }
			}

            // Not sure whether to do this??
            this.Channel.Listen(this,"close",new GCallback(onCallerChannelClosed));

            cmd=new DriveCommand();
            cmd.Destination=new Destination(p.UserDevice+"/");
            if(cmd.Destination.Service==null) cmd.Destination.Service="CLOUD";
            cmd.AsUser=RemoteDestination;
            cmd.Command="list";
            cmd.Args=arg;
            cmd.Mode=ChannelMode.TextRW;
            cmd.OnData=new Channel_OnInput(remote_list_onInput);
            cmd.Go(null);
        }

        /// <summary>
        /// Closes the forwarded channel and clears `cmd`, so output still arriving from the device
        /// is consumed and dropped.
        /// </summary>
        private void onCallerChannelClosed(object _e)
        {
            Log("onCallerChannelClosed - close the client channel");
            if(cmd!=null)
            {
                if(cmd.RemoteChannel!=null)
                {
                    // Not sure whether to do this??
                    cmd.RemoteChannel.Close();
                }
                cmd=null;
            }
		    this.CommandFinished();
        }

        /// <summary>
        /// A null input means the device could not be reached, and EOF ends the command. Any other
        /// input is copied as-is to the caller's channel and marked consumed.
        /// </summary>
        void remote_list_onInput(ConnectionInputArgs e)
        {
            if(cmd==null)
            {
                if(e!=null) e.ConsumeAll();
                return;
            }

            if(e==null)
            {
                // Destination is not online
                if(this.Channel!=null) this.Channel.RemoveListener(this);
                myError("errOffline","'"+p.Device+"' is not online.");
            }
            else
            if(e.IsEOF)
            {
                if(this.Channel!=null) this.Channel.RemoveListener(this);
				CommandFinished();
            }
            else
            {
                Log("list routing "+e.Offset+" "+e.Length);
                this.Channel.Write(e);
                this.Flush();
                e.ConsumeAll();
            }
        }
    }
}
