/*
 * Runs named steps strictly one after another. Each step receives the queue and must call
 * Completed when it finishes, which dequeues and starts the next step. When no steps remain, the
 * queue marks itself ready and calls Node.Ready, so callbacks given to OnComplete run. Start
 * launches the first step.
 */
using System;
using System.Collections.Generic;

using NodeNet;

namespace PriviTro {
	public class ProcessQueue : IReady {
		private Queue<ProcessQueueStep> Steps;
		public int Pending;
		private bool isReady;

		public ProcessQueue() {
			Steps= new Queue<ProcessQueueStep>();
		}
	
		public void Start() {
			Completed();
		}
		public void OnComplete(ReadyCallback cb) {
			Node.OnReady(this, cb);
		}
		public bool IsReady {
			get {
				return isReady;
			}
		}

		public void Completed() {
			// Pending lets a step wait for several completions before the queue moves on. Each
			// call lowers it by one, and the queue only advances at zero. For example, a step that
			// sets Pending=2 advances only on its second Completed call: 2 goes to 1 and the call
			// returns, then 1 goes to 0 and the queue proceeds.
			if(Pending != 0) Pending--;
			if(Pending != 0) return;
			if(Steps.Count == 0) {
				isReady= true;
				Node.Ready(this);
				return;
			}
			ProcessQueueStep o= Steps.Dequeue();
			Node.Log("Running "+o.Name, "Completed", 82);
			o.Func(this);
		}
		
		public void Add(string name, ProcessQueueStepCallback func) {
			Steps.Enqueue(new ProcessQueueStep(name, func));
		}
	}
}
