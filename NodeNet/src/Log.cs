/*
 * Declares the delegate type invoked with a LogArgs value for logging.
 */
namespace NodeNet {
	public delegate void LogCallback(LogArgs e);
}
