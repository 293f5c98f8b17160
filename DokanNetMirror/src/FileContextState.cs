namespace DokanNetMirror
{
	/// <summary>
	/// A handle starts in DelayOpen (nothing asked of the server yet), is Opened once the server
	/// has opened the file on the handle's channel, becomes MemoryMapped after Cleanup (the file may
	/// still be read through the cache, by name) and Closed at the end.
	/// </summary>
	public enum FileContextState
	{
		DelayOpen,
		Opened,
		MemoryMapped,
		Closed
	}
}
