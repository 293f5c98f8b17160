namespace PriviTro
{
	/// <summary>A local folder (or link) that the device shows at its root; see Folders.</summary>
	public class Folder
	{
		public FolderType Type;
		public string Name;
		public string Path;
		public string Icon;
	}
}
