/*
 * Fetches a file's attributes, size and times with a dokan.getfileinfo request and blocks until
 * the reply arrives. Execute opens a channel through App.GetChannel unless Channel is already set,
 * then runs _Execute. It waits on a Waiter that every reply path releases and gives back any
 * channel it opened. Afterwards Result and FileInfo hold the answer.
 */
using DokanNet;
using NodeNet;
using System;
using System.IO;
using PriviTro;

namespace DokanNetMirror {
	/// <summary>
	/// Allows one to exeucte a getfileinfo request; after it is complete,
	/// the result and the request are available.
	/// </summary>
	public class GetFileInformationProcess {
		public FileInformation FileInfo;
		public NtStatus Result;

		string FileName;
		IDokanFileInfo Info;

		PriviTro.ApiChannel Channel;
		bool ReleaseChannelWhenDone;
		Waiter w;

		///<summary>If Channel is non-null, continues current conversation</summary>
		public void Execute(string fileName, IDokanFileInfo info) {
			w = App.GetWaiter("dokan.getfileinfo");

			FileName = App.FixFileName(fileName);
			Info = info;
			FileContext fc = info.Context as FileContext;

			if (Channel == null) {
				// create a new convo
				App.GetChannel(FileName, delegate(PriviTro.ConnectionNewChannelArgs e) {
					Channel = e.Channel;
					ReleaseChannelWhenDone = true;
					_Execute();
				});
			} else {
				// use the curernt convo
				_Execute();
			}
			w.Wait();

			// Channel is cleared either way, so the next Execute opens a new channel.
			if (ReleaseChannelWhenDone) App.ReleaseChannel(Channel);
			Channel = null;
		}

		void _Execute() {
			// GetChannel delivered no channel, so the path is reported as not found.
			if (Channel == null) {
				Result = NtStatus.ObjectNameNotFound;
				w.Release();
				return;
			}
			Channel.OnInput(delegate(PriviTro.ConnectionInputArgs ia) {
				App.Log("_GetFileInformation PayloadType="+ia.PayloadType.ToString()+", PayloadSize="+ia.PayloadSize.ToString()+", PayloadReceived="+ia.PayloadReceived.ToString());
				App.Log(" : " + ia.Text);
				// The handler is detached after the first reply, since one text answer is
				// expected.
				Channel.OnInput(null, 0);
				// A reply other than "OK " plus parseable JSON means not found and leaves FileInfo
				// as it was.
				if (ia.Text.StartsWith("OK ") == false) {
					App.Log("Returning FileNotFound");
					Result = NtStatus.ObjectNameNotFound;
					w.Release();
					return;
				}
				PriviTro.CmdDokanGetFileInfoResponse res = Json.TryParse<PriviTro.CmdDokanGetFileInfoResponse>(ia.Text.Substring(3));
				if (res == null) {
					App.Log("Returning FileNotFound");
					Result = NtStatus.ObjectNameNotFound;
					w.Release();
					return;
				}
				Result = res.Result;
				FileInfo = new FileInformation();
				FileInfo.Attributes = (FileAttributes)res.Attributes;
				if (res.CreationTime != null) FileInfo.CreationTime = Node.TimeStampToUtcDateTime(res.CreationTime);
				if (res.LastAccessTime != null) FileInfo.LastAccessTime = Node.TimeStampToUtcDateTime(res.LastAccessTime);
				if (res.LastWriteTime != null) FileInfo.LastWriteTime = Node.TimeStampToUtcDateTime(res.LastWriteTime);
				FileInfo.Length = res.Length;
				w.Release();
			}, 0);
			PriviTro.CmdDokanGetFileInfoRequest a = new PriviTro.CmdDokanGetFileInfoRequest();
			// Backslashes become forward slashes after FixFileName.
			a.FileName = App.FixFileName(FileName).Replace("\\", "/");
			Mirror.Execute(Channel, "dokan.getfileinfo", a);
		}
	}
}
