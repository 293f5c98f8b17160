/*
 * Uploads a byte buffer to a path on a remote channel: Start checks the fields and requests a
 * channel, OnGotChannel sends a line-mode "put" command, and onInput answers the server's prompt
 * with the data and finishes with the server's reply.
 */
using System;
using System.Text;
using NodeNet;

namespace PriviTro
{
	public class ActionPutFile : ActionConnection
	{
		public string To;
		public byte[] Content;

		public void SetUtf8Content(string s)
		{
			UTF8Encoding u = new UTF8Encoding();
			Content = u.GetBytes(s);
		}

		protected override void Start()
		{
			Assert.IsNotNull(Content, "ActionPutFile.Content cannot be null");
			Assert.IsNotNull(To, "ActionPutFile.To cannot be null");
			Assert.AreEqual(true, To.StartsWith("/"));
			GetChannel(new Destination(To));
		}

		protected override void OnGotChannel()
		{
			if (RemoteChannel == null)
				return;

			RemoteChannel.SetLineMode();
			RemoteChannel.OnInput(onInput);

			CmdPutRequest req = new CmdPutRequest();
			req.name = To;
			RemoteChannel.Execute("put", req);
		}

		void onInput(ConnectionInputArgs e)
		{
			if (e.IsText)
			{
				// Clearing Content after sending means a later line starting with OK counts as
				// success, while any other line, or an OK before the prompt, ends with that text.
				if (e.Text == "OK Send data")
				{
					RemoteChannel.Write(Content);
					RemoteChannel.EOF();
					Content = null;
				}
				else if (e.Text.StartsWith("OK") && Content == null)
					Finish("OK");
				else
					Finish(e.Text);
			}
		}
	}
}
