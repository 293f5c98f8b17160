using NodeNet;
using System.Collections.Generic;

namespace PriviTro {
// Queue utility

public class ProcessQueueStep {
	public string Name;
	public ProcessQueueStepCallback Func;
	public ProcessQueueStep (string name, ProcessQueueStepCallback func) {
		Name = name;
		Func = func;
	}

}
}
