using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Mail;
using NodeNet;

namespace PriviTro {

public class Mailgun {
	private string boundary;
	private string eol;
	List<Email> queue;
	
	public Mailgun () {
		queue = new List<Email> ();
	}
	
	public void QueueEmail (Email email) {
		queue.Add (email);
	}
	
	private void AddField (StringBuilder sb, string name, string value) {
		if (value == null)
			return;
		sb.Append ("--");
		sb.Append (boundary);
		sb.Append (eol);
		sb.Append ("Content-Disposition: form-data; name=\"");
		sb.Append (name);
		sb.Append ("\"");
		sb.Append (eol);
		sb.Append (eol);
		sb.Append (value);
		sb.Append (eol);
	}
	
	public void Send () {
		if (queue.Count == 0)
			return;

		if (queue [0].To.ToUpper ().Contains ("@GALVAVO.COM"))
			Node.OnBackgroundThread (SendWithSmtp);
		else {
			while (queue.Count > 0) {
				SendWithMailGun ();
				queue.RemoveAt (0);
			}
		}
	}
	void SendWithMailGun () {
		Email email = queue [0];
		
		eol = "\n";
		
		boundary = "------------------------719344dcd0c8e24a";
		
		HttpPost post = new HttpPost ();
		post.Url  = App.Config.GetValue ("server", "mailgunurl", "https://api.mailgun.net/v3/mg.galvavo.com/messages");
		post.AddHeader ("Authorization", "Basic <MAILGUN_API_KEY_BASE64>");
		post.AddHeader ("Accept", "*/*");
		post.AddHeader ("Content-Type", "multipart/form-data; boundary=" + boundary);

		StringBuilder payload = new StringBuilder ();
		AddField (payload, "from", email.From);
		AddField (payload, "to", email.To);
		AddField (payload, "subject", email.Subject);
		AddField (payload, "text", email.TextBody);
		AddField (payload, "html", email.HtmlBody);
		payload.Append ("--");
		payload.Append (boundary);
		payload.Append ("--");
		payload.Append (eol);
		post.Payload = payload.ToString ();
		post.OnComplete = delegate (HttpClientRequest_ResponseArgs e) {
			if (e.Response == null) {
				Node.Log ("Couldn't connect to mailgun");
				return;
			}
			int status = Node.StringToInt32 (e.Response.StatusCode, 0);
			if (status >= 200 && status < 300)
				email.Sent = true;
			Node.Log ("mailgun returned " + e.Response.StatusCode + " " + e.Response.StatusMessage);
			Node.Log ("mailgun returned body: " + e.Data.GetUtf8 ());
		};
		post.Post();
	}

	void SendWithSmtp () {
		string server;
		string user;
		string password;
		bool ssl = false;
		
		server = App.Config.GetValue ("server", "smtpserver");
		user = App.Config.GetValue ("server", "smtpuser");
		password = App.Config.GetValue ("server", "smtppassword");
		
		if (server == null || user == null || password == null) {
			Node.Log ("[server].smtp* is not set in ini file - not sending with smtp");
			return;
		}
		
		// server can be 'tls:mail.gmail.com:123' or 'mail.gmail.com:123'
		while (server.ToUpper().StartsWith ("TLS:")) {
			ssl = true;
			server = server.Substring (4, server.Length - 4);
		}
		
		SmtpClient client;
		
		string [] bits;
		int i;
		
		bits = server.Split(':');
		if (bits.GetUpperBound (0) == 0) {
			client = new SmtpClient (server);
		} else {
			int port = int.Parse (bits [1]);
			client = new SmtpClient (bits [0], port);
		}
		client.Credentials = new System.Net.NetworkCredential (user, password);
		client.EnableSsl = ssl;

		foreach (Email e in queue) {
			MailMessage msg = new MailMessage ();

			// set from
			if (e.Error == null) {
				string from = e.ReplyTo;
				if (from == null)
					from = e.From;
				try {
					msg.From = new MailAddress (from);
				} catch (FormatException) {
					e.Error = "'" + from + "' is not a valid email address";
					e.ErrorCode = 201;
				}
			}

			// set to
			if (e.Error == null) {
				bits = e.To.Split (';');
				for (i = 0; i <= bits.GetUpperBound (0); i++) {
					try {
						if (bits [i].Trim ().Length > 0)
							msg.To.Add (new MailAddress (bits [i].Trim ()));
					} catch (FormatException) {
						e.Error = "'" + bits [i].Trim () + "' is not a valid email address";
						e.ErrorCode = 202;
					}
				}
			}

			// set cc
			if (e.Error == null) {
				if (e.Cc != null) {
					bits = e.Cc.Split (';');
					for (i = 0; i <= bits.GetUpperBound (0); i++) {
						try {
							if (bits [i].Trim ().Length > 0)
								msg.CC.Add (new MailAddress (bits [i].Trim ()));
						} catch (FormatException) {
							e.Error = "'" + bits [i].Trim () + "' is not a valid email address";
							e.ErrorCode = 203;
						}
					}
				}
			}

			// set bcc
			if (e.Error == null) {
				if (e.Bcc != null) {
					bits = e.Bcc.Split (';');
					for (i = 0; i <= bits.GetUpperBound (0); i++) {
						try {
							if (bits [i].Trim ().Length > 0)
								msg.Bcc.Add (new MailAddress (bits [i].Trim ()));
						} catch (FormatException) {
							e.Error = "'" + bits [i].Trim () + "' is not a valid email address";
							e.ErrorCode = 204;
						}
					}
				}
			}

			if (e.Error == null) {
				//set subject
				msg.Subject = e.Subject;

				//set message body
				if (e.HtmlBody != null) {
					msg.IsBodyHtml = true;
					msg.Body = e.HtmlBody;
				} else {
					msg.IsBodyHtml = false;
					msg.Body = e.TextBody;
				}
 
				// add attachments
				foreach (string filename in e.Attachments) { 
					Attachment att = new Attachment (filename, System.Net.Mime.MediaTypeNames.Application.Octet);
					System.Net.Mime.ContentDisposition disposition = att.ContentDisposition;
					msg.Attachments.Add (att);
				}
				
				//send message
				try {
					client.Send (msg);
					e.Sent = true;
				} catch (FormatException) {
					Node.Log ("Error sending - invalid email address");
					e.Error = "Invalid email address";
					e.ErrorCode = 205;
				} catch (Exception ee) {
					Node.Log ("Error sending - " + ee.Message);
					Node.Log (ee.ToString ());
					Node.Log ("SMTP user was '" + user + "'");
					e.Error = ee.Message;
					e.ErrorCode = 206;
				}
			}
		}
		client.Dispose ();
	}
}

}
