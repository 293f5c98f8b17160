/*
 * One node of the dependency graph: it lists the modules it requires, listens once for each one's
 * "resolved" event, and when all are resolved runs its OnResolve callback or resolves itself at
 * once, then tells the controller.
 */
using NodeNet;
using System;
using System.Collections.Generic;


namespace PriviTro
{
	public class DependencyModule : EventEmitter
	{
		DependencyController controller;

		string _ID;
		public List<DependencyModule> RequiresModules;
		internal int resolved;

		public GCallbackNoArgs OnResolve;

		public DependencyModule(DependencyController controller)
		{
			this.controller = controller;
			RequiresModules = new List<DependencyModule>();
		}

		public string ID
		{
			get
			{
				return _ID;
			}
			set
			{
				_ID = value;

				// Names starting with DATABASE., in any letter case, are rejected by assert.
				if (value.ToUpper().StartsWith("DATABASE."))
					Assert.Fail("Invalid dependency '" + value + "'");
			}
		}

		public DependencyModule Requires(string id)
		{
			// Requirements can be added only while the module is outstanding; the other module is
			// created on demand if it does not exist yet.
			Assert.AreEqual(0, resolved, "DependencyModule " + ID + " is already resolved - can't add dependency " + id);
			
			var other = controller.GetModule(id);
			other.ListenOnce(this, "resolved", onDependencyResolved);

			RequiresModules.Add(other);
			return other;
		}

		/// <summary>
		/// An empty callback makes Execute leave the module in state 1, so it finishes only when
		/// other code calls Resolve.
		/// </summary>
		public void MustManuallyResolve()
		{
			if (OnResolve == null)
				OnResolve = fakeResolve;
		}

		void fakeResolve()
		{

		}

		void onDependencyResolved()
		{
			if (CanResolve())
				Execute();
		}

		public void Execute()
		{
			Node.Log("Dependency::Execute " + ID, "Execute", 181);
			Assert.AreEqual(0, resolved);
			resolved = 1;
			if (OnResolve != null)
			{
				OnResolve();
			}
			else
				Resolve();
		}

		public void Resolve()
		{
			Node.Log("Dependency::Resolve "+ ID, "Resolve", 194);
			Assert.AreNotEqual(2, IsResolved());
			resolved = 2;
			Emit("resolved");
			Node.Log("Dependency::Resolved " + ID, "Resolve", 198);
			controller.LogOutstanding();
			controller.OnModuleResolved();
		}

		public bool IsResolved()
		{
			if (resolved == 2)
				return true;
			return false;
		}

		public bool CanResolve()
		{
			if (resolved != 0)
				return false;
			foreach (DependencyModule m in RequiresModules)
			{
				if (m.IsResolved() == false)
					return false;
			}

			return true;
		}
	}
}
