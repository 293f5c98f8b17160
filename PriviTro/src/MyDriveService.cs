using System.ServiceProcess;

namespace PriviTro {
public class MyDriveService : ServiceBase {
	
	public MyDriveService() {
		this.ServiceName = "mydrive";
		this.CanStop = true;
		this.CanPauseAndContinue = false;
		this.AutoLog = true;
	}

	protected override void OnStart(string[] args) {
		System.IO.File.WriteAllText (@"c:\dev\mydrive\source\server\service.txt", "hello from service land");
	}

	protected override void OnStop() {
	}
}
}
