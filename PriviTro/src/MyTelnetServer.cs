using NodeNet;

namespace PriviTro {
public class MyTelnetServer : TelnetServer {

	public void Stop () {
	}

	public void Start (Server server) {
	}

}
}
