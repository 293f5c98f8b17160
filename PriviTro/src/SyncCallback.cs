namespace PriviTro
{
	public delegate void SyncCallback(SyncState state);
}
