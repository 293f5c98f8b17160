/*
 * Exercises Promise chaining by hanging two Then chains off one root promise. It does this once
 * with a root that is resolved immediately and once with a root resolved by a 10 ms timer. Every
 * step asserts the value it receives before resolving its own.
 */
using System.ServiceProcess;

using NodeNet;

using Microsoft.Win32;

namespace PriviTro {
	public class PromiseTest {
		public static void Run() {
			new PromiseTest()._Run();
		}
		public void _Run() {
			Promise p= func0();
			p.Then(func1a).Then(func2a);
			// A second chain on the same root promise; its first step must also see "0".
			p.Then(func1b).Then(func2b).Then(func3b);
			
			p= func0Timer();
			// func1aTimer resolves only after another 10 ms timer, so func2a must wait for that
			// inner promise rather than run at once.
			p.Then(func1aTimer).Then(func2a);
			p.Then(func1b).Then(func2b).Then(func3b);

		}
		
		private Promise func0() {
			Node.Log("func0", "func0", 48);
			return new Promise().ResolveString("0");
		}
		
		private Promise func0Timer() {
			Node.Log("func0", "func0Timer", 54);
			Promise p= new Promise();
			Node.SetTimeout(10, delegate() {
				Node.Log("func0 timeout", "func0Timer", 59);
				p.ResolveString("0");
			});
			return p;
		}
	
		private Promise func1a(Promise pFunc0) {
			Assert.AreEqual("0", (string)pFunc0.Result);
			Node.Log("func1a", "func1a", 69);
			return new Promise().ResolveString("1a");
		}
	
		private Promise func1aTimer(Promise pFunc0) {
			Assert.AreEqual("0", (string)pFunc0.Result);
			Node.Log("func1a.timer", "func1aTimer", 76);
			Promise p= new Promise();
			Node.SetTimeout(10, delegate() {
				Node.Log("func1a timeout", "func1aTimer", 81);
				p.ResolveString("1a");
			});
			return p;
		}

		private Promise func2a(Promise pFunc1a) {
			Assert.AreEqual("1a", (string)pFunc1a.Result);
			Node.Log("func2a", "func2a", 91);
			return new Promise().ResolveString("2a");
		}
	
		private Promise func1b(Promise pFunc0) {
			Assert.AreEqual("0", (string)pFunc0.Result);
			Node.Log("func1b", "func1b", 98);
			return new Promise().ResolveString("1b");
		}
	
		/// <summary>
		/// Returns a plain string instead of a Promise; func3b asserts that "2b" arrives as the
		/// Result of the promise it is given.
		/// </summary>
		private string func2b(Promise pFunc1b) {
			Assert.AreEqual("1b", (string)pFunc1b.Result);
			Node.Log("func2b", "func2b", 105);
			return "2b";
		}

		private Promise func3b(Promise pFunc2b) {
			Assert.AreEqual("2b", (string)pFunc2b.Result);
			Node.Log("func3b", "func3b", 112);
			return new Promise().ResolveString("3b");
		}
	}
}
