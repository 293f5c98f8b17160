namespace PriviTro
{
	/// <summary>One step of a ProcessQueue; it is handed the queue it runs in.</summary>
	public delegate void ProcessQueueStepCallback(ProcessQueue queue);
}
