/*
 * Enumerates three socket connection states, from disconnected to connected.
 */
using System.Net.Sockets;

namespace NodeNet {
	public enum SocketStatus {
		Disconnected,
		Connecting,
		Connected
	}
}
