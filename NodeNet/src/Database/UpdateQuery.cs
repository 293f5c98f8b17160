/*
 * Describes an update in which Fields supply the SET values and KeyFields become equality
 * conditions in the default filter when executed. The driver's ExecuteUpdate then receives the
 * query. Complete forwards a result to OnUpdate only when one is set.
 */
namespace NodeNet.Database {
	public class UpdateQueryResult {
		public UpdateQuery Query;
		public DBQuery DBQuery;
		public string Status;
		public long RowsAffected;
	}

	public class UpdateQuery:WhereQuery {
		public InsertFieldCollection KeyFields;
		public InsertFieldCollection Fields;
		
		public UpdateQueryCallback OnUpdate;
		public object User;

		public UpdateQuery() {
			Clear();
		}

		/// <summary>
		/// Each call appends the key conditions again, so running the same object twice without
		/// Clear repeats them in the WHERE clause.
		/// </summary>
		public override void Execute() {
			foreach(var f in KeyFields) {
				AddWhere(f.Name,FilterOperation.IsEqualTo,f.Value);
			}
			Driver.ExecuteUpdate(this);
		}

		public void Execute(UpdateQueryCallback callback,object user=null) {
			OnUpdate=callback;
			User=user;
			Execute();
		}

		override protected void x_clear() {
			base.x_clear();
			KeyFields=new InsertFieldCollection();
			Fields=new InsertFieldCollection();
		}

		public void Complete(UpdateQueryResult e) {
			if(OnUpdate==null) return;
			OnUpdate(e);
		}
	}
}
