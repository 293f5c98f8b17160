namespace PriviTro
{
	public delegate void SyncOnGetFolder(SyncFolder folder);
}
