namespace PriviTro
{
	/// <summary>
	/// One track of a playlist. Its JSON form is JsonPlayListItem; LocalStatus, Error and
	/// BytesReceived describe this device's copy (see LocalMediaPlayer's Status values).
	/// </summary>
	public class PlayListFileItem
	{
		public string ID;
		/// <summary>
		/// Full name of the track, for example "/bob@example.com/DEN/music/a.mp3".
		/// </summary>
		public string FileName;
		public long Size;
		public int LocalStatus;
		public string Error;
		public long BytesReceived;
		/// <summary>
		/// Where the track is on this device, once it is there.
		/// </summary>
		public string LocalFileName;

		/// <summary>
		/// FileName with the signed-in user filled in when it names none.
		/// </summary>
		public string GetCanonicalName()
		{
			return new PriviTroPath(FileName, App.UserName).GetFullPath();
		}

		/// <summary>
		/// The track's name for display: the file name without folder or extension.
		/// </summary>
		public string GetName()
		{
			if (FileName == null)
				return null;
			string name = PriviTroPath.GetFileName(FileName);
			int dot = name.LastIndexOf('.');
			if (dot > 0)
				name = name.Substring(0, dot);
			return name;
		}

		public JsonPlayListItem ToNotifyJson()
		{
			var j = new JsonPlayListItem();
			j.id = ID;
			j.filename = FileName;
			j.size = Size;
			j.localStatus = LocalStatus;
			j.error = Error;
			j.bytesReceived = BytesReceived;
			return j;
		}
	}
}
