/*
 * Numeric result codes; None is an alias of Success, both zero.
 */
namespace NodeNet {
	public enum NodeError {
		Success=0,
		None=Success,
		Error=1,
		NotFound=2,
		Denied=3,
		FileAlreadyExists=4
	}
}
