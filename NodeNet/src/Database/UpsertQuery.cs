/*
 * Holds key and value fields and hands itself to the driver's ExecuteUpsert with a mode string:
 * UPSERT, INSERT or UPDATE. Unlike UpdateQuery it has no filters, and nothing here reads
 * KeyFields, which are left to the driver. Complete forwards a result to OnUpsert when set.
 */
namespace NodeNet.Database {
	public class UpsertQueryResult {
		public UpsertQuery Query;
		public DBQuery DBQuery;
		public string Status;
		public long RowsAffected;
	}

	// Update or Insert: If the record already exists it will be updated otherwise a new record will be inserted.
	public class UpsertQuery: DatabaseQuery {
		public InsertFieldCollection KeyFields;
		public InsertFieldCollection Fields;

		public UpsertQueryCallback OnUpsert;
		public object User;

		public UpsertQuery() {
			Clear();
		}

		/// <summary>
		/// Runs in UPSERT mode with whatever OnUpsert and User were set earlier, possibly none.
		/// </summary>
		public override void Execute() {
			Driver.ExecuteUpsert(this,"UPSERT");
		}

		public void Execute(UpsertQueryCallback callback,object user=null) {
			OnUpsert=callback;
			User=user;
			Driver.ExecuteUpsert(this,"UPSERT");
		}

		/// <summary>
		/// The callback and user are stored before the driver runs because Complete reads OnUpsert
		/// later.
		/// </summary>
		public void ExecuteInsert(UpsertQueryCallback callback,object user=null) {
			OnUpsert=callback;
			User=user;
			Driver.ExecuteUpsert(this,"INSERT");
		}


		public void ExecuteUpdate(UpsertQueryCallback callback,object user=null) {
			OnUpsert=callback;
			User=user;
			Driver.ExecuteUpsert(this,"UPDATE");
		}

		override protected void x_clear() {
			base.x_clear();
			KeyFields=new InsertFieldCollection();
			Fields=new InsertFieldCollection();
		}

		public void Complete(UpsertQueryResult e) {
			if(OnUpsert==null) return;
			OnUpsert(e);
		}
	}
}
