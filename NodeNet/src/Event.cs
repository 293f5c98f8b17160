/*
 * Declares contracts for readiness and events. IReady exposes a ready flag that ReadyCallback
 * receives. IEventEmitter registers listeners by owner and event name, either lasting or one-shot,
 * removes them by owner, by name or all at once, and emits events now or on the next tick.
 * NodeSystem lists host environment kinds.
 */
namespace NodeNet {

	public delegate void ReadyCallback(IReady obj);

	public interface IReady {
		bool IsReady { get; }
	}

	public interface IEventEmitter {
		bool HasListeners { get; }

		bool IsEventSupported(string eventName);

		EventEmitterListener Listen(object owner,string eventName,GCallback callback,object user=null);
		EventEmitterListener Listen(object owner,string eventName,GCallbackNoArgs callback,object user=null);
		EventEmitterListener ListenOnce(object owner,string eventName,GCallbackNoArgs callback,object user=null);
		EventEmitterListener ListenOnce(object owner,string eventName,GCallback callback,object user=null);

		bool HasListenerForEvent(string eventName);

		int RemoveListener(object owner,string eventName);
		int RemoveListener(object owner);
		int RemoveAllListeners(string eventName=null);

		void EmitError(ErrorArgs a);
		bool Emit(string eventName,GCallbackArgs e=null);
		void EmitNextTick(string eventName,GCallbackArgs e=null);
	}

	public enum NodeSystem {
		None,
		Console,
		WinForms,
		Wpf
	}
}
