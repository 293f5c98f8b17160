/*
 * A delete query that passes itself to its driver's ExecuteDelete; the result comes back through
 * Complete, which invokes the stored callback if one is set.
 */
namespace NodeNet.Database
{
    public class DeleteQueryResult
    {
        public DeleteQuery Query;
        public DBQuery DBQuery;
        public string Status;
        public int RecordsDeleted;
    }

    public class DeleteQuery : WhereQuery
    {
        public DeleteQueryCallback OnDelete;
        public object User;

        public DeleteQuery()
        {
            // Clear sets Driver to null, so Driver must be assigned after construction and before
            // Execute.
            Clear();
        }
        public override void Execute()
        {
            Driver.ExecuteDelete(this);
        }
        public void Execute(DeleteQueryCallback callback, object user = null)
        {
            // The callback and user value are stored before the driver call, so they are already
            // in place when Complete runs.
            OnDelete = callback;
            User = user;
            Driver.ExecuteDelete(this);
        }
        public void Complete(DeleteQueryResult e)
        {
            if (OnDelete == null)
                return;
            OnDelete.Invoke(e);
        }
    }
}
