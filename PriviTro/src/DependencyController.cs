/*
 * Tracks named dependency modules in one list and drives them to completion: Execute starts every
 * module whose requirements are met, each resolved module wakes its dependents, and once all are
 * resolved the controller emits "complete" and drops its keep-alive.
 */
using System.Collections.Generic;
using NodeNet;


namespace PriviTro
{
	public class DependencyController : EventEmitter
	{
		List<DependencyModule> Modules;

		public DependencyController()
		{
			Reset();
		}

		public void Reset()
		{
			Modules = new List<DependencyModule>();
		}

		public DependencyModule FindModule(string id)
		{
			foreach (var m in Modules)
			{
				if (m.ID == id)
					return m;
			}

			return null;
		}

		public DependencyModule GetModule(string id)
		{
			return CreateModule(id);
		}

		/// <summary>
		/// Find-or-create by exact ID; a callback can be attached to an existing module only if it
		/// has none yet, otherwise the assert fails.
		/// </summary>
		public DependencyModule CreateModule(string id, GCallbackNoArgs onResolve = null)
		{
			DependencyModule me = FindModule(id);
			if (me != null)
			{
				if (onResolve != null)
				{
					Assert.IsNull(me.OnResolve);
					me.OnResolve = onResolve;
				}
				return me;
			}

			me = new DependencyModule(this);
			me.ID = id;
			me.OnResolve = onResolve;
			Modules.Add(me);
			return me;
		}

		public void Resolve(string id)
		{
			var mod = GetModule(id);
			mod.Resolve();
		}

		public void Execute()
		{
			// Holds the node alive until OnModuleResolved releases the same "Dependency" key.
			Node.KeepAliveOnce("Dependency", true);

			foreach (var m in Modules)
			{
				if (m.CanResolve())
					m.Execute();
			}
		}

		public void OnModuleResolved()
		{
			Node.Log("OnModuleResolved", "OnModuleResolved", 85);

			// Stops at the first unresolved module, so "complete" is emitted only once every
			// module, including ones created on demand by Requires, has state 2.
			foreach (var mod in Modules)
			{
				if (mod.IsResolved() == false)
					return;
			}

			Node.Log("all modules are now resolved", "OnModuleResolved", 90);

			Emit("complete");
			Node.KeepAliveOnce("Dependency", false);
		}

		public void LogOutstanding()
		{
			Node.Log("Modules are:", "LogOutstanding", 97);

			foreach (var m in Modules)
			{
				LogTree(m, "..");
			}
		}

		void LogTree(DependencyModule d, string indent = "")
		{
			// resolved holds 0 while outstanding, 1 once Execute has started it, and 2 when
			// resolved.
			if (d.resolved == 0)
				Node.Log(indent + d.ID + " is outstanding", "LogTree", 106);
			else if (d.resolved == 1)
				Node.Log(indent + d.ID + " is resolving", "LogTree", 107);
			else if (d.resolved == 2)
				Node.Log(indent + d.ID + " is resolved", "LogTree", 108);

			foreach (var r in d.RequiresModules)
			{
				LogTree(r, indent + "..");
			}
		}
	}
}
