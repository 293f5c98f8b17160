namespace PriviTro
{
	public enum FolderType
	{
		Folder,
		Link
	}
}
