/*
 * Delegate that takes a Promise and returns an object value.
 */
namespace NodeNet {
	public delegate object PromiseResolvedCallback(Promise p);
}
