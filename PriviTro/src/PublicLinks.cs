using System.Collections.Generic;
using System.IO;

namespace PriviTro
{
	/// <summary>
	/// The public links this device has handed out, kept in memory (App.Links).
	/// </summary>
	public class PublicLinks
	{
		List<PublicLink> links = new List<PublicLink>();

		/// <summary>
		/// A new link, asked for by userUpper, for the file, under a random folder so it can't be
		/// guessed: SourceFile is "/RANDOM/name". Callers may change SourceFile and LocalFileName
		/// afterwards.
		/// </summary>
		public PublicLink CreateLinkForLocalFile(string userUpper, string localFileName)
		{
			PublicLink link = new PublicLink();
			link.LocalFileName = localFileName;
			link.SourceFile = "/" + App.GenerateRandomString() + "/" + Path.GetFileName(localFileName);
			lock (links)
			{
				links.Add(link);
			}
			return link;
		}

		/// <summary>The link whose SourceFile is fileName, ignoring case; null if none.</summary>
		public PublicLink FindByFileName(string fileName)
		{
			if (fileName == null)
				return null;
			fileName = fileName.ToUpper();
			lock (links)
			{
				foreach (PublicLink link in links)
				{
					if (link.SourceFile != null && link.SourceFile.ToUpper() == fileName)
						return link;
				}
			}
			return null;
		}
	}
}
