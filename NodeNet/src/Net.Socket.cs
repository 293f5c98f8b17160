/*
 * Encodings a socket can use, including raw binary and a default.
 */
namespace NodeNet {
	public enum SocketEncoding {
		Default,
		Ascii,
		Utf8,
		Binary
	}
}
