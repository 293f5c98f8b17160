namespace PriviTro
{
	/// <summary>
	/// One file of an ActionCopy, as reported by the copying device. Action is null until the file
	/// is reached, then "copying", "copied", "skipped" or "prompt".
	/// </summary>
	public class ActionCopyItem
	{
		public string Name;
		public long Size;
		public long BytesCopied;
		public string Action;
	}
}
