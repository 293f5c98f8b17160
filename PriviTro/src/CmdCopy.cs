/*
 * Copies a list of files and folders from a source device into a local destination folder, or
 * hands the command to another device when the destination is not local. After parameter and path
 * checks and a write-permission check, DoLocal builds a queue of items and opens one channel to
 * the device of the first source file. A first pass walks the queue and asks that device for
 * sizes, dates or folder listings, appending folder contents to the queue. A second pass copies
 * each file in turn: it applies the overwrite mode, prompts the client when needed, resumes from a
 * .partial file, and for a move deletes sources and emptied folders. The index, currentItem, fw
 * and bytesExpected fields carry state between these asynchronous callbacks.
 */
using System;
using System.Collections.Generic;
using NodeNet;
using System.Text;
using System.IO;

namespace PriviTro
{

public class CmdCopy : MyDriveCmd {

	/// <summary>
	/// Parsed request; later steps read it and sometimes rewrite its to, sourceFolder, token and
	/// file names.
	/// </summary>
	CmdCopyRequest arg;

	/// <summary>
	/// -1 means the next remote input is a file header; after the header it holds the file size,
	/// and progress is bytesExpected minus bytesRemaining.
	/// </summary>
	long bytesExpected = 0;
	long bytesRemaining = 0;
	Channel chRemote; // The remote channel that's streaming the files back to us
	bool remoteIsAlive; // Set once the remote channel has shown it is alive

	ChunkyFile fw;    // File we are writing
	Promise fwOpened; // The open of fw
	/// <summary>
	/// Destination folder on the local file system; during the info pass it is set to the current
	/// item's target so folder listings are queued under it.
	/// </summary>
	string fsToPath;
	string path;
	ProcessTimer timer;

	bool reportProgress = false;
	PriviTro.CmdCopyItem currentItem = null;
	/// <summary>
	/// Items in copy order; folder listings append to it while it is being walked, so new entries
	/// are reached in the same pass.
	/// </summary>
	List<CmdCopyItem> queue;
	/// <summary>
	/// Source folders seen so far, each with a count of queued items beneath it, used to delete
	/// emptied folders after a move.
	/// </summary>
	List<CopyQueueFolder> folders;
	/// <summary>
	/// Position in queue, shared by the info pass and the copy pass; each pass starts it at -1 and
	/// increments before reading.
	/// </summary>
	int index = 0;
	bool isCancelled = false;
	CmdCompleted _cbCompleted;
	MyDrivePath toFile;
	/// <summary>
	/// Current overwrite mode; starts as "prompt" and can be changed by the request or by client
	/// input while copying.
	/// </summary>
	string Overwrite;
	/// <summary>
	/// True while waiting for the client to answer an overwrite prompt; no file transfer is under
	/// way then.
	/// </summary>
	bool paused;
	ApiChannel _ch;
	bool isOffsite = false;
	Account localAccount;
	string fromDevice;

	ProcessTimer gnfiTimer;
	/// <summary>
	/// Entry point: defaults to prompting and starts timing; any exception thrown while parsing or
	/// in the synchronous part of _run is answered with a generic error and logged as a crash.
	/// </summary>
	protected override void x_Run() {
		localAccount = LocalAccount;
		Overwrite = "prompt";
		timer = Node.BeginTiming("CmdCopy");

		try
		{
			arg = Json.TryParse<CmdCopyRequest>(Parameters);
			_run();
		}
		catch(Exception e) {
			Error("errError", "An error occurred.");
			Node.Error("CRASH", e.ToString());
		}
	}

	/// <summary>
	/// Runs once the command ends: detaches from the client channel, stops the timer and calls the
	/// callback set through OnCompleted before the base handling.
	/// </summary>
	protected override void OnCommandFinished() {
		if(_ch!=null) {
			_ch.RemoveListener(this);
			_ch = null;
		}
		if(timer!=null)
			timer.End();
		if(_cbCompleted!=null)
			_cbCompleted(this);
		base.OnCommandFinished();
	}
	public void OnCompleted(CmdCompleted cb) {
		this._cbCompleted = cb;
	}

	/// <summary>
	/// Validates the request and takes one of three paths: token creation, forwarding to another
	/// device, or a local copy after a permission check.
	/// </summary>
	void _run() {
		
		if(RemoteUserNameUpper==null) {
			Deny();	// Security check, must have a username
			return;
		}
		
		if(arg == null) {
			Error("errInvalid", "Invalid parameters.");
			return;
		}
		// Only the exact string "true" turns on progress lines.
		if(arg.reportProgress=="true") reportProgress = true; else reportProgress = false;
		
		if(arg.files == null) {
			Error("errInvalid", "No source files specified.");
			return;
		}
		if(arg.files.Count==0) {
			Error("errInvalid", "No source files specified.");
			return;
		}
		if(arg.to==null) {
			Error("errInvalid", "'To' not specified.");
			return;
		}
			
		// An overwrite value outside the five known modes rejects the request; a missing one keeps
		// "prompt".
		if(arg.overwrite!=null) {
			if(	arg.overwrite=="replace" ||
				arg.overwrite=="replaceold" ||
				arg.overwrite=="skip" ||
				arg.overwrite=="skipsamesize" ||
				arg.overwrite=="prompt") {
				this.Overwrite = arg.overwrite;
			}
			else {
				Error("errInvalid", "'Overwrite' not valid.");
				return;
			}
		}

		toFile = new MyDrivePath(arg.to, this.LocalUserNameUpper);
		
		
		// Normalises sourceFolder so names can be appended directly: null becomes empty, and
		// "docs" becomes "docs/".
		if(String.IsNullOrEmpty(arg.sourceFolder))
			arg.sourceFolder = "";
		else if(!arg.sourceFolder.EndsWith("/"))
			arg.sourceFolder = arg.sourceFolder + '/';

		// 1. CMD: COPY user "name":"", ... "token":"create"...
		//		RES: token
		// 2. CMD: COPY user "name":"xxx" "token":"xxx"... 
		if(arg.token == "create") {
			// This mode needs a source folder; the answer is OK even when no token was made, with
			// Token left unset.
			if(arg.sourceFolder=="") {
				Error("errInvalid", "'SourceFolder' not valid.");
				return;
			}
			CreateToken(arg.sourceFolder, (CopyToken token) => {
				CmdCopyResponse_Token res = new CmdCopyResponse_Token();
				if(token==null) {
				}
				else {
					res.Token = token.Token;
				}
				Finish("OK", res);
			});
			return;
		}

		// A destination on another device is handled there; only a local destination continues
		// here.
		if(!App.IsLocal(new Destination(toFile.User, toFile.Device))) {
			DoRemote();
		}
		else {
			// A share is required unless the destination device is the cloud, matched
			// case-insensitively by IsCloud.
			if(toFile.Share==null && !this.IsCloud(toFile.Device)) {
				Error("errInvalid", "File name not specified.");
				return;
			}

			if(toFile.PathAndFile!=null) {
				path = App.ResolveFileName(toFile.PathAndFile);
				if(Path.IsPathRooted(path)) {
					// Kludge? For existing (old) client that don't do any path checking
					Error("errInvalid", "Path is invalid.");
					return;
				}
			}
			else {
				path = "";
			}
			string separator = Path.DirectorySeparatorChar.ToString();
			// Wrapping the path in separators lets one test catch ".." at the start, middle or
			// end; for example "a/../b" becomes "/a/../b/", which contains "/../".
			if((separator + path + separator).Contains(separator + ".." + separator) ||
				(path.Contains(separator + separator))) {
				// You cannot use .. anymore
				// Also no // anymore
				Error("errInvalid", "Path is invalid.");
				return;
			}
			
			// The answer arrives in onCheckPermission, which continues only with write access.
			ShareModule.CheckPermission(this.Channel, toFile).ThenOnBackground(onCheckPermission);
		}
	}

	private bool IsCloud(string device) {
		if(device == null)
			return false;
		if(device.ToUpper() == "CLOUD")
			return true;
		return false;
	}

	/// <summary>
	/// Write access schedules DoLocal; read-only access and no access end the command with
	/// different errors.
	/// </summary>
	object onCheckPermission(Promise p) {
		SharePermission access = (SharePermission) p.Result;
		if(access.CanWrite) {
			ChunkList.NextTick(DoLocal);
		}
		else if(access.CanRead) {
			Error("errNotAllowed", "You only have read access to '" + arg.to + "'.");
			return null;
		}
		else {
			Error("errNotFound", "Path '" + arg.to + "' does not exist.");
			return null;
		}
		return null;
	}
	
	/// <summary>
	/// Returns false for any path, so isOffsite stays false and destination folders are always
	/// created.
	/// </summary>
	bool IsOffsiteFS(string fsPath) {
		return false;
	}
	

	/// <summary>
	/// Builds the copy queue from the request, attaches to the client channel and then asks for the
	/// remote channel; every target must resolve inside fsToPath.
	/// </summary>
	void DoLocal() {
		Log("DoLocal");
		fsToPath = toFile.GetLocalName(this.LocalAccount);
		if(fsToPath==null) {
			Error("errInvalid", "Path is invalid.");
			return;
		}
		
		isOffsite = IsOffsiteFS(fsToPath);

		folders = new List<CopyQueueFolder>();

		queue = new List<CmdCopyItem>();

		Log("fsToPath=" + fsToPath + ", isOffsite=" + isOffsite ); 

		// fsToPath is the target folder itself ("to" is always a folder), made when it isn't there.
		if(!isOffsite) {
			App.CreateFolder(fsToPath);
		}

		if(queue.Count==0) {
			if(!arg.to.EndsWith("/"))
				arg.to = arg.to + '/';
						
			foreach(CmdCopyFile file in arg.files) {
				if(file.name==null) {
					Error("errInvalid", "Invalid parameters (file.name is null).");
					return;
				}
				// Backslashes and colons are refused in names, so only forward slashes can
				// separate parts.
				if(file.name.Contains("\\") || file.name.Contains(":")) {
					Error("errInvalid", "Invalid parameters (file.name is invalid).");
					return;
				}

				string fromFileName = arg.sourceFolder + file.name;
				MyDrivePath path = new MyDrivePath();
				path.Parse(fromFileName, this.LocalUserNameUpper);
				fromFileName = path.GetFullPath();

				Node.Log("arg.sourceFolder=" + App.V(arg.sourceFolder));
				Node.Log("file.name=" + App.V(file.name));
				Node.Log("fromFileName=" + App.V(fromFileName));
				Assert.AreEqual(true, fromFileName.Contains("@"));

				string fsToFileName;
				if(arg.sourceFolder == "") {
					// We are copying a file here, not a folder
					// Strip away the path           
					string n = fromFileName;
					// For example "x/a/b.txt" keeps only "b.txt".
					int k = n.LastIndexOf("/");
					if(k != -1)
						n = n.Substring(k+1);
					fsToFileName = CombineDestPath(fsToPath, n);
					Log("'" + fsToFileName + "' = '" + fsToPath + "' + '" + n + "'");
				}
				else {
					// With a source folder the name stays a relative path, so "sub/f.txt" is
					// recreated under fsToPath.
					fsToFileName = CombineDestPath(fsToPath, file.name);
					Log("'" + fsToFileName + "' = '" + fsToPath + "' + '" + file.name + "'");
				}

				// Rejects any name whose resolved target falls outside the destination folder.
				if(!IsInsideFolder(fsToPath, fsToFileName)) {
					Node.Log("fsToFileName=" + fsToFileName);
					Node.Log("fsToPath=" + fsToPath);
					Error("errInvalid", "Invalid parameters (file.name is rooted).");
					return;
				}
				
				CmdCopyItem q = new CmdCopyItem();
				q.MdFrom = fromFileName;
				q.FsTo = fsToFileName;
				q.Size = file.size;
				q.ModifiedUtc = file.modified;
				q.IsFolder = false;
				queue.Add(q);
			}
		}

		// The info pass increments before reading, so -1 makes it start at the first item.
		this.index = -1;

		if(queue.Count == 0) {
			Log("Copy queue is empty - returning");
			this.Finish("OK");
			return; // Nothing to do
		}

		// -1 marks that a header is awaited, which onInput_GetFile relies on.
		bytesExpected = -1;
		bytesRemaining = -1;

		if(this.Channel != null) {
			_ch = Channel;
			// Taken with OnInput, so that "cancel" and the overwrite answers reach this command and
			// not the connection's reader of new commands.
			Channel.OnInput(delegate (ConnectionInputArgs e) { onChannelInput(e); });
			Channel.Listen(this, "close", onClientChannelClosed);
			Channel.SetBufferedMode();
		}
		
		getRemoteChannel();
	}

		/// <summary>
		/// Opens a channel to the device of the first source file; every queued item is fetched
		/// over that one channel. It is called again when a reused channel turns out dead.
		/// </summary>
		void getRemoteChannel() {
			MyDrivePath firstFile = new MyDrivePath(arg.sourceFolder + arg.files[0].name, LocalUserNameUpper);
			this.fromDevice = firstFile.UserDevice;
			Destination dst = new Destination(firstFile.User, firstFile.Device);
			this.GetChannel(dst, new Connection_OnGetChannel(onGetChannel));
		}

	// There has to be a connection listening, or it will fail
	void onGetChannel(ConnectionNewChannelArgs e) {
		// A null channel means the source device could not be reached.
		if(e.Channel == null) {
			Error("errOffline", "'" + this.fromDevice + "' is not online.");
			return;
		}
		chRemote = (Channel) e.Channel;
		// A new channel counts as alive at once; a reused one only after it sends text or binary
		// data, which decides whether a close leads to a retry.
		this.remoteIsAlive = e.IsNew;
		Log("Got connection IsNew=" + e.IsNew);
		chRemote.OnInput(chRemote_onInput_GettingInfo, 0);
		chRemote.Listen(this, "close", chRemote_onClose);
		
		// Line mode lets each "list" answer arrive as one text line.
		chRemote.SetLineMode();

		this.GetNextFileInfo();
	}
	

	/// <summary>
	/// Once the client is gone a prompt can't be answered, so prompting becomes skipping and a
	/// paused copy resumes with the current mode.
	/// </summary>
	void onClientChannelClosed(object _e) {
		Log("onClientChannelClosed - Overwrite is " + Overwrite);
		if(this.Overwrite == "prompt")
			Overwrite = "skip";
		if(this.paused)
			Resume(Overwrite);
	}

	/// <summary>
	/// A close on a reused channel that never sent anything leads to fetching a channel again; any
	/// other close ends the copy as disconnected.
	/// </summary>
	void chRemote_onClose(object _e) {
		Log("chRemote_onClose");
		chRemote.RemoveListener(this);
		chRemote.OnInput(null);
		chRemote = null;
		if(!remoteIsAlive) {
			// chRemote was a recycled channel with a zombie on the other end
			// e.g. was recycled from pool but remote device has timed us out
			Log("We got a recycled channel and it's a zombie, retry");
			Assert.IsNull(this.fw, "fw should be null since we haven't received any data");
			getRemoteChannel();
		}
		else
			OnChannelClosed(true);
	}

	/// <summary>
	/// Closes the remote channel from this side and clears up any half-written file through
	/// OnChannelClosed without reporting a disconnect.
	/// </summary>
	void CloseChannel() {
		if(chRemote==null) return;
		chRemote.Close();
		chRemote = null;
		OnChannelClosed();
	}
		
	/// <summary>
	/// A file being written has its writer closed first. After a remote close the file is kept as
	/// .partial, renamed unless it already is one, so a later copy can resume it; otherwise, or if
	/// the rename throws, the target is deleted. fw is cleared before the close finishes.
	/// </summary>
	void OnChannelClosed(bool closedByRemote = false) {
		if(fw != null) {
			Node.Log("chRemote_onClose - f != null");
			
			CloseWriter(fw).ThenOnEvent((Promise _p)=>{
				if(closedByRemote && !isOffsite) {
					try {
						if(!isResumingPartial)
							File.Move(currentItem.FsTo, currentItem.FsTo + ".partial");

						if(closedByRemote) {
							// We have to do this first thing;
							// Finish will write out data to us, possibly more commands
							// That screws up the buffered channel, and we would immediately do another FILE
							Finish("errDisconnected");
						}
						return null;
					}
					catch(System.Exception) {
						// Renaming to .partial failed, e.g. because the file is locked
					}
				}
				// The result is only logged; a failed delete leaves the file in place.
				MyDriveModule.DeleteFile(currentItem.FsTo, localAccount, null).ThenOnEvent((Promise p)=>{
					string result = p.GetStringValue("result", "OK");
					if(result=="OK") {
						Node.Log("  '" + currentItem.FsTo + "' - deleted");
					}
					else {
						Node.Log("  Could not delete '" + currentItem.FsTo + "' - " + result);
					}
					return null;
				});
				if(closedByRemote) {
					// We have to do this first thing;
					// Finish will write out data to us, possibly more commands
					// That screws up the buffered channel, and we would immediately do another FILE
					Finish("errDisconnected");
				}
				return null;
			});
			fw = null;
		}
		else {
			if(closedByRemote) Finish("errDisconnected");
		}
	}

	// A writer that is still opening is closed once its open has answered; one that failed to open has nothing to close.
	Promise CloseWriter(ChunkyFile w) {
		if(w.State == ChunkyFileState.Open)
			return w.Close();
		// Resolved once the pending open has answered and, if it succeeded, the writer has closed.
		Promise closed = new Promise();
		fwOpened.ThenOnEvent((Promise p)=>{
			if((string) p.Result == "OK")
				w.Close().ThenOnEvent((Promise q)=>{ closed.Resolve(); return null; });
			else
				closed.Resolve();
			return null;
		});
		return closed;
	}

	/// <summary>
	/// Handles client text during the copy: one-off answers to a prompt, a new overwrite mode for
	/// the rest of the copy, or a cancel; other text is ignored here.
	/// </summary>
	void onChannelInput(object a) {
		ConnectionInputArgs e = (ConnectionInputArgs) a;
		if(e.IsText) {
			string text = e.Text;
			Log("CmdCopy:onChannelInput: " + text);
			// "replaceone" and "skipone" answer only the current prompt and leave Overwrite
			// unchanged; they do nothing when no prompt is pending.
			if(text == "replaceone" || text == "skipone") {
				if(this.paused) {
					if(text == "replaceone")
						Resume("replace");
					else if(text == "skipone")
						Resume("skip");
				}
			}
			else if(text == "replace" ||
				text == "replaceold" ||
				text == "skip" ||
				text == "skipsamesize" ||
				text == "prompt") {
				this.Overwrite = text;
				if(this.paused)
					Resume(text);
			}
			else if(text == "cancel") {
				e.ConsumeAll();
				Cancel();
			}
		}
	}

	/// <summary>
	/// Continues after a prompt by running the existence check again for the same currentItem with
	/// the given mode.
	/// </summary>
	void Resume(string overwrite) {
		Log("Resume '" + overwrite + "'");
		this.paused = false;
		if(overwrite == "prompt") {
			// Previous "prompt" was not definite; ask again
			this.paused = true;
			return;
		}

		BeginFileCopy(overwrite);
	}

	/// <summary>
	/// Runs at most once. When paused no transfer is under way, so the remote channel is released
	/// rather than closed; otherwise closing it also deletes any partly written file.
	/// </summary>
	void Cancel() {
		if(isCancelled)
			return;
		isCancelled = true;
		if(!this.paused) {
			CloseChannel();
		}
		else {
			chRemote.Release();
			chRemote = null;
		}
		Finish("errAbort");
	}
	
	ProcessTimer gnfTimer;
	ProcessTimer gnfWaitingTimer;

	// Used when we don't have the source file info (size+datetime)
	void GetNextFileInfo() {
		// Asks the remote only about items lacking a positive size or a date, one request at a
		// time; each answer re-enters this loop through chRemote_onInput_GettingInfo. Complete
		// items are only given their parent folder.
		if(gnfiTimer == null)
			gnfiTimer = Node.BeginTiming("GetNextFileInfo");
		while(true) {
			if(isCancelled) {
				CloseChannel();
				Finish("errAbort");
				return;
			}

			this.index++;
			if(this.index >= queue.Count) {
				gnfiTimer.End();
				gnfiTimer = null;
				StartCopy();
				return;
			}
			currentItem = queue[this.index];

			if(currentItem.Size <= 0 || currentItem.ModifiedUtc == null) {
				CmdListRequest lr = new CmdListRequest();
				lr.name = currentItem.MdFrom;
				lr.content = false;
				lr.token = this.arg.token;
				// A folder listing answered for this item is queued under its target.
				fsToPath = currentItem.FsTo;
				chRemote.Execute("list", lr);
				return;
			} 
			else {
				currentItem.Folder = GetFileFolder(currentItem.MdFrom);
			}
		}
		
	}
	/// <summary>
	/// Answers to info requests: "OK file" plus JSON gives file details, "OK {" gives a folder
	/// listing, and anything else ends the command with that text as the result.
	/// </summary>
	void chRemote_onInput_GettingInfo(ConnectionInputArgs e) {
		if(e.IsText || e.IsBinary)
			remoteIsAlive = true;

		if(!e.IsText)
			return;
		string text = e.Text;
		if(text.StartsWith("OK file")) {
			// Substring(7) skips "OK file"; Substring(3) below keeps the opening brace of "OK {".
			CmdListFileResponse resp = Json.TryParse<CmdListFileResponse>(text.Substring(7));
			if(resp==null) {
				Assert.Fail();
			}
			currentItem.Size = resp.Size;
			currentItem.ModifiedUtc = resp.ModifiedUtc;
			currentItem.IsFolder = false;
			currentItem.Folder = GetFileFolder(currentItem.MdFrom);

			GetNextFileInfo();
		}
		else if(text.StartsWith("OK {")) {
			// A listed folder counts itself and every queued item below it; for a move it is
			// deleted once that count drops to zero.
			currentItem.IsFolder = true;
			currentItem.Folder = GetFolder(currentItem.MdFrom);
			currentItem.Folder.WantDelete = true;

			CmdListResult res = Json.TryParse<CmdListResult>(text.Substring(3));
			if(res==null) {
				Assert.Fail();
			}
			QueueFolder(res, fsToPath);

			GetNextFileInfo();
		}
		else {
			chRemote.Release();
			Finish(text);
		}
	}


	/// <summary>
	/// Parent folder of a path: "x/a/b.txt" gives the entry for "x/a".
	/// </summary>
	CopyQueueFolder GetFileFolder(string mdPath) {
		Log("GetFileFolder " + mdPath);
		return GetFolder(mdPath.Substring(0, mdPath.LastIndexOf("/")));
	}
 
	/// <summary>
	/// Case-insensitive lookup; a hit raises the count of the folder and each ancestor by one,
	/// since each lookup stands for one more item beneath them.
	/// </summary>
	CopyQueueFolder FindFolder(string mdPath) {
		string mdPathUpper = mdPath.ToUpper();
		foreach(CopyQueueFolder f in folders) {
			if(f.PathUpper == mdPathUpper) {
				for(CopyQueueFolder ff = f; ff != null; ff=ff.Parent) {
					ff.Count++;
				}
				Log("FindFolder " + mdPath + " Count=" + f.Count);
				return f;
			}
		}
		return null;
	}

	/// <summary>
	/// Returns an existing entry, or adds one with count 1 whose parent lookup raises counts up the
	/// chain. For example queuing folder "x/a" and then a file in it leaves "x/a" at 2; each
	/// finished item lowers it by one. An unregistered parent leaves Parent null.
	/// </summary>
	CopyQueueFolder GetFolder(string mdPath) {
		CopyQueueFolder folder = FindFolder(mdPath);
		if(folder != null)
			return folder;
		
		folder = new CopyQueueFolder();
		folder.Path = mdPath;
		folder.PathUpper = mdPath.ToUpper();
		folder.Count = 1;
		folder.Parent = FindFolder(mdPath.Substring(0, mdPath.LastIndexOf("/")));
		folders.Add(folder);
		Log("GetFolder " + mdPath + " Count=" + folder.Count);
		return folder;
	}

	/// <summary>
	/// Switches remote input to file transfer, tells the client the connection type and announces
	/// each file with its size when progress is on, then starts the copy pass.
	/// </summary>
	void StartCopy() {
		currentItem = null;

		// Reset so the copy pass walks the whole queue again.
		index = -1;

		chRemote.OnInput(onInput_GetFile, 0);

		if(reportProgress) {
			if(chRemote.RoutedThroughCloud) {
				Write("STAT CONNECTION cloud\n");
			}
			else {
				Write("STAT CONNECTION direct\n");
			}
		}

		Node.Log("Copy queue is:");
		for(int i=0; i<queue.Count; i++) {
			CmdCopyItem item = queue[i];
			Node.Log("  " + (i+1) + ". '" + item.MdFrom + "' --> '" + item.FsTo + "' isFolder=" + item.IsFolder);
			
			Assert.AreEqual(true, item.MdFrom.Contains("@"));
			
			if(!item.IsFolder) {
				if(reportProgress) {
					CmdCopyProgress progress = new CmdCopyProgress();
					progress.name = item.MdFrom;
					progress.size = item.Size;
					Write("+ADD " + Helper.ToJson(progress) + "\n");
				}
			}
		}
		if(reportProgress)
			Flush();

		// gnfTimer runs only while file data flows and gnfWaitingTimer while waiting between
		// files; getFile_Header and getFile_EOF switch between them.
		gnfTimer = Node.BeginTiming("CopyNextFile");
		gnfTimer.Pause();
		gnfWaitingTimer = Node.BeginTiming("CopyNextFileWaiting");

		CopyNextFile();
	}


	/// <summary>
	/// Routes remote input by state: while bytesExpected is -1 any input is a header; afterwards
	/// EOF, data, timeout and close each have their own handler.
	/// </summary>
	void onInput_GetFile(ConnectionInputArgs e) {
		if(e.IsText || e.IsBinary)
			remoteIsAlive = true;
		if(bytesExpected == -1)
			getFile_Header(e);
		else if(e.IsEOF)
			getFile_EOF(e);
		else if(e.IsBinary)
			getFile_Binary(e);
		else if(e.IsTimeout)
			getFile_Timeout(e);
		else if(e.IsClosed)
			return;
		else
			Assert.Fail("Unhandled PayloadType " + e.PayloadType);
	}

	void getFile_Header(ConnectionInputArgs e) {
		if(e.IsEOF)
			return;

		string text = e.Text;
		Log("Recv(" + e.PayloadType + "): [" + App.V(text) + "]");

		// The header gives the full source size; a resume subtracts the bytes already in the
		// .partial file, e.g. size 1000 with 400 on disk leaves 600 to receive and progress
		// starting at 400. Packet mode then carries the data.
		if(text.StartsWith("OK file")) {
			CmdListFileResponse header = Json.TryParse<CmdListFileResponse>(text.Substring(7));
			if(header==null) {
				Assert.Fail();
			}
			bytesExpected = header.Size;
			bytesRemaining = bytesExpected;
			if(isResumingPartial)
				bytesRemaining -= fw.Size;
			chRemote.SetPacketMode();
			gnfWaitingTimer.Pause();
			gnfTimer.Resume();
		}
		else if(text.StartsWith("OK {")) {
			Assert.Fail("Wasn't expecting 'OK{'");
		}
		else if(text.StartsWith("errOpenFailed ")) {
			if(fw != null) {
				fw.Close();
				fw = null;
			}

			ReportError("errOpenFailed");

			this.CopyNextFile();
		}
		else {
			// Any other text is passed to the client as the final answer and the command ends.
			if(fw != null) {
				fw.Close();
				fw = null;
			}

			Write(text);
			chRemote.Release();
			chRemote = null;
			CommandFinished();
		}
	}
		

	/// <summary>
	/// EOF ends a file. Without a writer the target is created empty; FileMode.Create also
	/// truncates an existing file.
	/// </summary>
	void getFile_EOF(ConnectionInputArgs e) {
		Log("remote_list_onInput EOF");
		gnfTimer.Pause();
		gnfWaitingTimer.Resume();
		if(fw != null) {
			onEOF();
		}
		else {
			// 0-length file
			// Request a closed file stream here to force creation of it, even if we can't access it right now
			try {
				FileStream zz = new FileStream(currentItem.FsTo, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
				// Ignore any errors here, things will be retried in CopyNextFile
				zz.Close();
			} catch(System.SystemException ee) {
				Log(ee.ToString());
			}
			getFile_EOF_FileClosed();
		}
	}

	/// <summary>
	/// For a move the source is deleted before the next file starts; otherwise the next file starts
	/// straight away.
	/// </summary>
	void getFile_EOF_FileClosed() {
		Mobile.UpdateDevice(currentItem.FsTo);
		Log("remote_list_onInput file closed, set lastwritetime");
		Log("...calling CopyNextFile");
		
		if(arg.op == "move") {
			DeleteFile();
		}
		else
			CopyNextFile();
	}

	/// <summary>
	/// Each packet is appended under the writer lock and counted down from bytesRemaining.
	/// </summary>
	void getFile_Binary(ConnectionInputArgs e) {
		Assert.IsNotNull(fw);
		Assert.AreEqual(ChunkyFileState.Open, fw.State);
		lock(fw) {
			fw.Write(e.Buffer.GetBytes());
		}
		bytesRemaining -= e.Buffer.Length;

		Log("remote_list_onInput e.Buffer.Length=" + e.Buffer.Length + ", e.PayloadSize=" + e.PayloadSize + ", e.PayloadReceived=" + e.PayloadReceived + ", e.PayloadRemaining=" + e.PayloadRemaining + ", bytesExpected=" + bytesExpected + ", bytesRemaining=" + bytesRemaining);
		ReportProgress(false);
		e.ConsumeAll();
	}

	/// <summary>
	/// The source date is set before closing; after the close a resumed .partial file gets its
	/// final name.
	/// </summary>
	void onEOF() {
		lock(fw) {
			Assert.AreEqual(ChunkyFileState.Open, fw.State);
		}

		fw.SetUtcModified(currentItem.ModifiedUtc);

		fw.Close().ThenOnEvent((Promise p)=> {
			if(isResumingPartial) {
				File.Move(currentItem.FsTo + ".partial", currentItem.FsTo);
			}

			getFile_EOF_FileClosed();
			return null;
		});
	
		// Cleared at once so later callbacks see no writer while the close is pending.
		fw = null;
	}
	 
	void getFile_Timeout(ConnectionInputArgs e)
	{
		Assert.Fail();
	}

	/// <summary>
	/// Deletes an emptied source folder after a move, then continues the copy pass.
	/// </summary>
	void DeleteFolder(string path) {
		Log("DeleteFolder " + path);
		ActionDeleteFile action = new ActionDeleteFile();
		action.AsUser = this.LocalDestination;
		action.AddFile(path);
		action.Token = this.arg.token;
		action.Go(delegate(Action a) {
			CopyNextFile();
		});
	}

	/// <summary>
	/// Deletes the source of the file just copied, using the token for access, then continues.
	/// </summary>
	void DeleteFile() {
		ActionDeleteFile action = new ActionDeleteFile();
		Log("DeleteFile " + currentItem.MdFrom);
		action.AsUser = this.LocalDestination;
		action.AddFile(currentItem.MdFrom);	
		action.Token = this.arg.token;
		action.Go(delegate(Action a) {
			CopyNextFile();
		});
	}

	/// <summary>
	/// Runs DoCopyNextFile later through ChunkList.NextTick instead of inside the current callback.
	/// </summary>
	void CopyNextFile() {
		ChunkList.NextTick(this.DoCopyNextFile);
	}

	/// <summary>
	/// Settles the previous item, deletes at most one emptied source folder per call when moving,
	/// then advances: folders are created inline and the loop goes on, while a file starts
	/// BeginFileCopy and returns.
	/// </summary>
	void DoCopyNextFile() {
		for(;;) {
			Log(">> CopyNextFile <<");

			// The finished item no longer counts toward its folder or any ancestor.
			if(currentItem != null) {
				CmdCopyItem stack = currentItem;
				currentItem = null;
				var folder = stack.Folder;
				while(folder!=null) {
					folder.Count--;
					folder = folder.Parent;
				}
				Log("item.Folder.Path=" + stack.Folder.Path + ", Count=" + stack.Folder.Count);
			}

			if(arg.op == "move") {
			 	foreach(CopyQueueFolder folder in folders) {
					// WantDelete is cleared first so the folder is deleted once; DeleteFolder
					// re-enters here with currentItem already null, so nothing is counted down
					// twice.
					if(folder.Count == 0 && folder.WantDelete) {
						folder.WantDelete = false;
						DeleteFolder(folder.Path);
						return;
					}
				} 
			}
			this.index = this.index + 1;
			Log("CopyNextFile - index=" + index +  ", queue.Count=" + queue.Count);
			// Past the last item the command is answered OK through CopyNextFileDone.
			if(this.index >= this.queue.Count) {
				Node.NextTick(this.CopyNextFileDone);
				return;
			}

			CmdCopyItem item = this.queue[this.index];
			currentItem = item;
			
			isOffsite = IsOffsiteFS(item.FsTo);
			if(item.IsFolder) {
				string copyFolder = item.FsTo;
				Log("Folder = " + copyFolder + 
					", isOffsite=" + isOffsite);
				if(copyFolder!=null) {
					if(!isOffsite) {
						App.CreateFolder(copyFolder);
					}
				}

				continue; // To next file
			}
			else if(!item.IsFolder) {
				// A cancel seen between files ends the command with progress forced out.
				if(this.isCancelled) {
					Node.NextTick(this.CopyNextFileCancelled);
					return;
				}

				Log("CopyNextFile - " + item.FsTo);

				BeginFileCopy(Overwrite);
				return;
			}
		}
	}

		void CopyNextFileDone() {
			Node.AssertIsEventThread();
			// A cancel while the last file closed has answered and closed the remote channel.
			if(isCancelled)
				return;
			// Sends the final OK and releases, rather than closes, the remote channel.
			gnfTimer.End();
			gnfWaitingTimer.End();
			Write("OK");
			chRemote.Release();
			chRemote = null;
			CommandFinished();
		}

		void CopyNextFileCancelled() {
			Node.AssertIsEventThread();
			ReportProgress(true);
			CloseChannel();
			Finish("errAbort");
		}

		void CopyNextFileInvalid() {
			Node.AssertIsEventThread();
			CloseChannel();
			Finish("errInvalid");
		}

	/// <summary>
	/// True when the target's .partial file exists and the final file does not; set by
	/// CheckFileExists_Background and read by the open, header and EOF steps.
	/// </summary>
	bool isResumingPartial;
	/// <summary>
	/// Stores the mode in _overwrite and checks the target through ChunkList.NextTick; the result
	/// is handled in BeginFileCopy_EventThread.
	/// </summary>
	void BeginFileCopy(string overwrite) {
		isResumingPartial = false;
		_overwrite = overwrite;
		ChunkList.NextTick(this.CheckFileExists_Background);
		return;
	}
	
	string _overwrite;
	bool fileExists;
	long fiSize;
	string fiUtcModified;
	/// <summary>
	/// Looks at the final file first; only when it is missing is a .partial file taken, which
	/// switches to resuming. Size and date of whichever exists feed the overwrite rules.
	/// </summary>
	void CheckFileExists_Background() {
		FileInfo fi = null;
		this.fileExists = File.Exists(currentItem.FsTo);
		if(fileExists) {
			fi = new FileInfo(currentItem.FsTo);
		}
		else {
			this.fileExists = File.Exists(currentItem.FsTo + ".partial");
			if(fileExists) {
				isResumingPartial = true;
				fi = new FileInfo(currentItem.FsTo + ".partial");
			}
		}
		if(fi!=null) {
			this.fiSize = fi.Length;
			this.fiUtcModified = Node.GetTimeStamp(fi.LastWriteTimeUtc);
		}
		Node.OnEventThread(this.BeginFileCopy_EventThread, this._overwrite);
	}

	/// <summary>
	/// Applies the overwrite mode to an existing target: skip modes send a progress line with size
	/// -2 and move on, prompt pauses for the client, and replace or a missing target opens the
	/// writer.
	/// </summary>
	void BeginFileCopy_EventThread(object _overwrite) {
		Node.AssertIsEventThread();
		
		string overwrite = (string)_overwrite;
		// A cancel while the target was looked at has ended the command.
		if(isCancelled)
			return;

		Node.Log("BeginFileCopy_EventThread name=" + currentItem.FsTo + ", fileExists=" + this.fileExists + ", overwrite=" + overwrite);

		bytesExpected = -1;	// getFile_Header waits for this
		bytesRemaining = 0;

		if(isResumingPartial) {
			// Overwrite mode is not relevant anymore, we have to continue copying
		}
		else if(overwrite == "replace" || this.fileExists == false) {
			// File wasn't found, gogo copying
		}
		else {
			// With skipsamesize a size mismatch falls through and the file is copied.
			if(overwrite == "skipsamesize") {
				if(currentItem.Size == fiSize) { 
					Node.Log("Skipping " + currentItem.FsTo + " since it exists and is the same size");
					CmdCopyProgress progress = new CmdCopyProgress();
					progress.name = currentItem.MdFrom;
					progress.size = -2;
					this.Write("+ " + Helper.ToJson(progress) + "\n");
					this.Flush();
					this.CopyNextFile();
					return;
				}
			}
			else if(overwrite == "skip") {
				Node.Log("Skipping " + currentItem.FsTo + " since it exists");
				CmdCopyProgress progress = new CmdCopyProgress();
				progress.name = currentItem.MdFrom;
				progress.size = -2;	// -2 indicates a skip
				this.Write("+ " + Helper.ToJson(progress) + "\n");
				this.Flush();
				this.CopyNextFile();
				return;
			}
			else if(overwrite == "replaceold") {

				// Dates are compared as strings: the copy is skipped when the source date sorts
				// before the target's.
				if(String.Compare(currentItem.ModifiedUtc, fiUtcModified) < 0) {
					Node.Log("Skipping " + currentItem.FsTo + " since it exists and is newer");
					CmdCopyProgress progress = new CmdCopyProgress();
					progress.name = currentItem.MdFrom;
					progress.size = -2;
					this.Write("+ " + Helper.ToJson(progress) + "\n");
					this.Flush();
					this.CopyNextFile();
					return;
				}
				
			}
			else {
				// The remaining mode, prompt, shows both sizes and dates to the client and waits
				// for onChannelInput to resume.
				CmdCopyOverwritePrompt prompt = new CmdCopyOverwritePrompt();
				prompt.name = currentItem.MdFrom;
				prompt.sourcesize = currentItem.Size;
				prompt.sourcedate = currentItem.ModifiedUtc;
				prompt.destdate = fiUtcModified;
				prompt.destsize = fiSize;
				this.Write("P " + Helper.ToJson(prompt) + "\n");
				this.Flush();
				this.paused = true;
				return; // done
			}
		}

		Log("CopyNextFile - open and request file. Writing to: " + currentItem.FsTo);
		OpenFileForWriting();
	}

	/// <summary>
	/// A resume opens the existing .partial file for update; otherwise the target is created. Other
	/// readers may share the file while it is written.
	/// </summary>
	void OpenFileForWriting() {
		Assert.IsNull(fw);

		if(isResumingPartial) {
			fw = ChunkyFile.Create(localAccount, currentItem.FsTo + ".partial");
			fwOpened = fw.OpenForUpdate(System.IO.FileShare.Read);
		}
		else {
			fw = ChunkyFile.Create(localAccount, currentItem.FsTo);
			fwOpened = fw.CreateForUpdate(System.IO.FileShare.Read);
		}
		fwOpened.ThenOnEvent(onFileWriterOpened);
	}

	/// <summary>
	/// On success a resume seeks to the end so new data is appended, and the file is requested; a
	/// failed open is reported for this item and the copy goes on.
	/// </summary>
	Object onFileWriterOpened(Promise p) {
		string result = (string) p.Result;
		// A cancel while the file opened has handed the writer to CloseWriter.
		if(fw == null)
			return null;
		lock(fw) {
			if(result=="OK") {
				if(isResumingPartial)
					fw.SeekFromStart(fw.Size);

				RequestFile();
				return null;
			}
		}
		fw = null;
		ReportError(result, currentItem.FsTo);
		CopyNextFile();
		return null;
	}
	
	/// <summary>
	/// Asks for the file from fromByte, the .partial size when resuming, so with 400 bytes on disk
	/// only the rest is sent; line mode lets the header arrive as text.
	/// </summary>
	void RequestFile() {
		chRemote.SetLineMode();
		CmdListRequest r = new CmdListRequest();
		r.name = currentItem.MdFrom;
		r.token = this.arg.token;
		if(isResumingPartial) {
			r.fromByte = fw.Size;
		}
		else {
			r.fromByte = 0;
		}
		chRemote.Execute("list", r);
	}

	void CreateToken(string mdPath, OnTokenCreated cb) {
		CreateToken(new MyDrivePath(mdPath, this.LocalUserNameUpper), cb);
	}

	int tokenCheckIndex = 0;
	/// <summary>
	/// Checks permission on the path, then on each listed file in turn by calling itself again;
	/// tokenCheckIndex is a field, so each call moves on one file. A move needs write access, a
	/// copy read access. Only when every file passes is the token built and given to cb; any
	/// failure gives null.
	/// </summary>
	void CreateToken(MyDrivePath path, OnTokenCreated cb) {
		Promise p = ShareModule.CheckPermission(this.Channel, path);
		p.Then((Promise pp)=> {
			SharePermission access = (SharePermission) pp.Result;
			bool hasAccess = false;
			if(arg.op == "move") {
				if(access.Access.CanWrite)
					hasAccess = true;
			}
			else if(access.Access.CanRead) {
					hasAccess = true;
				}
			
			if(!hasAccess) {
				cb(null);
				return null;
			}

			// Every listed file is checked in turn before the token is created.
			if(tokenCheckIndex < arg.files.Count) {
				string name = arg.files[tokenCheckIndex++].name;
				// Backslashes become slashes and the name is wrapped in slashes, so "a\..\b"
				// becomes "/a/../b/" and is refused.
				if(name != null && ("/" + name.Replace('\\', '/') + "/").Contains("/../")) {
					cb(null);
					return null;
				}
				CreateToken(new MyDrivePath(arg.sourceFolder + name, LocalUserNameUpper), cb);
				return null;
			}

			CopyToken token = new CopyToken();
			token.Op = arg.op;
			foreach(CmdCopyFile file in arg.files) {
				token.AddFile(arg.sourceFolder + file.name);
			}
			token.AsUser = LocalUserNameUpper;
			token.ForUser = toFile.User;
			
			Log("Created token " + token.Token + ", AsUser=" + token.AsUser + ", ForUser=" + token.ForUser);
			cb(token);
			return null;
		});
	}

	/// <summary>
	/// For one user the command goes unchanged to the destination device. Across users only local
	/// sources are allowed: paths are made absolute and a token is made and written into the
	/// parameters before forwarding.
	/// </summary>
	void DoRemote() {
		Log("DoRemote");

		MyDrivePath firstFile = new MyDrivePath(arg.sourceFolder + arg.files[0].name, LocalUserNameUpper);

		if(firstFile.UserUpper == toFile.UserUpper) {
			Log("ForwardTo " + toFile.GetDestination().ToString());
			ForwardTo(toFile.GetDestination());
		}
		else {
			Log("CmdCopy - copying files between different users");
			Log("  firstFile.User=" + firstFile.User + ", LocalUserNameUpper=" + LocalUserNameUpper);
			Log("  arg.SourceFolder=" + arg.sourceFolder);
			Log("  arg.To=" + arg.to);

			if(firstFile.UserUpper != LocalUserNameUpper) {
				// We can only move local files right now.
				// File is on e.g. USER2 and it's being pushed to USER1
				Error("errError", "Operation not implemented yet.");
				return;
			}

			// The file is on this machine.
			// First of all, we have to convert any relative ("..") file names
			// to absolute names, because when passing it to the other user
			// the relativeness of the filename may be lost

			MyDrivePath x = new MyDrivePath();
			if(arg.sourceFolder != "") {
				x.Parse(arg.sourceFolder, LocalUserNameUpper);
				arg.sourceFolder = x.GetFullPath() + "/";
			}
			else {
				foreach(CmdCopyFile file in arg.files) {
					x.Parse(file.name, LocalUserNameUpper);
					file.name = x.GetFullPath();
				}
			}

			CreateToken(firstFile, (CopyToken token)=> {
				if(token == null) {
					this.Error("errNotFound", "Path '" + arg.sourceFolder + "' does not exist.");
					return;
				}

				arg.token = token.Token;
				Parameters = Json.Stringify(arg);

				ForwardTo(toFile.GetDestination());
			});
		}
	}
		

	void QueueFolder(CmdListResult r, string fsDestFolder) {
		// Queue the files first; remote FS may get mad if we create folders while other device is mid-listing
		foreach(JListFile file in r.items) {
			CmdCopyItem q = new CmdCopyItem();
			q.MdFrom = r.name + "/" + file.name;
			q.FsTo = CombineDestPath(fsDestFolder, file.name);
			// An entry whose target would leave the destination folder is skipped rather than
			// failing the copy.
			if(!IsInsideFolder(fsDestFolder, q.FsTo)) {
				Log("QueueFolder ignoring item with invalid name " + App.V(file.name));
				continue;
			}
			q.Size = file.size;
			q.ModifiedUtc = file.modified;
			Log("QueueFolder queuing item " + fsDestFolder + "+" + r.name + "=" + q.FsTo);
			AddToQueue(q);
		}

		foreach(JListFolder folder in r.folders) {
			CmdCopyItem q = new CmdCopyItem();
			q.MdFrom = r.name + "/" + folder.name;
			q.FsTo = CombineDestPath(fsDestFolder, folder.name);
			if(!IsInsideFolder(fsDestFolder, q.FsTo)) {
				Log("QueueFolder ignoring folder with invalid name " + App.V(folder.name));
				continue;
			}
			// Size -1 makes GetNextFileInfo list the subfolder later.
			q.Size = -1;
			q.IsFolder = true;
			AddToQueue(q);
		}

		if(reportProgress)
			this.Flush();
	}

	string CombineDestPath(string folder, string name) {
		return Node.CombinePath(folder, name);
	}

	/// <summary>
	/// Resolves both paths and requires the name to lie strictly below the folder, ignoring case;
	/// the trailing separator stops "/d/xy" matching "/d/x", and any error counts as outside.
	/// </summary>
	private bool IsInsideFolder(string folder, string fullName) {
		try {
			string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(fullName);
			return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}
		catch(Exception) {
			return false;
		}
	}

	void AddToQueue(CmdCopyItem q) {
		queue.Add(q);
	}

		/// <summary>
		/// Sends an error line for the current item; the overload below names a target path
		/// instead.
		/// </summary>
		void ReportError(string err) {
			CmdCopyError prog = new CmdCopyError();
			prog.name = currentItem.MdFrom;

			prog.error = err;
			this.Write("- " + Helper.ToJson(prog) + "\n");
			this.Flush();
		}

		void ReportError(string err, string name) {
			CmdCopyError prog = new CmdCopyError();
			prog.name = name;
			prog.error = err;
			this.Write("- " + Helper.ToJson(prog) + "\n");
			this.Flush();
		}

		long nextProgressReport = 0;
		/// <summary>
		/// Sends at most one progress line per second unless forced; the size sent is the bytes of
		/// the file held so far.
		/// </summary>
		void ReportProgress(bool force=false) {
			long now = Node.TickCount;
			CmdCopyProgress progress;
				
			if(!reportProgress)
				return;
			if(!force) {
				if(now<this.nextProgressReport)
					return;
			}
			this.nextProgressReport = now + Node.MsToTicks(1000);
			progress = new CmdCopyProgress();
			progress.name = currentItem.MdFrom;
			progress.size = bytesExpected - bytesRemaining;
			Write("+ " + Helper.ToJson(progress) + "\n");
			Flush();
		}


}
}
