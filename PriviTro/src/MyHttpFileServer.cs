using NodeNet;

namespace PriviTro {
public class MyHttpFileServer : HttpFileServer {
	public override void RenderFileNotFound (HttpServerRequestArgs e) {
		MyHttpServer.RenderFileNotFound (e);
		Finished ();
	}
	
	protected override void Started () {
		App.SetActive ("Serving HTTP file");
	}
	protected override void Finished () {
		App.SetInactive ("Serving HTTP file");
	}
}
}
