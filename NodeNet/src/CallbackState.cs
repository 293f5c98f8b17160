namespace NodeNet
{
    /// <summary>
    /// The values of TimerCallback.State: Available may run when due, Waiting is being run,
    /// Closed is cleared and waits to be purged.
    /// </summary>
    public static class CallbackState
    {
        public const int Available = 0;
        public const int Waiting = 1;
        public const int Closed = 2;
    }
}
