using System.Collections.Generic;

namespace PriviTro
{
	/// <summary>
	/// A message for Mailgun. To, Cc and Bcc may list several addresses separated by ';'.
	/// After sending, Sent is set, or Error and ErrorCode.
	/// </summary>
	public class Email
	{
		public string From;
		public string ReplyTo;
		public string To;
		public string Cc;
		public string Bcc;
		public string Subject;
		public string TextBody;
		public string HtmlBody;
		/// <summary>File names to attach.</summary>
		public List<string> Attachments = new List<string>();
		public bool Sent;
		public string Error;
		public int ErrorCode;
	}
}
