/*
 * Declares a completion delegate for each query kind, each taking its own result type; for
 * example, UpdateQuery.Complete invokes an UpdateQueryCallback.
 */
namespace NodeNet.Database {
	public delegate void InsertQueryCallback(InsertQueryResult e);
	public delegate void SelectQueryCallback(SelectQueryResult e);
	public delegate void CountQueryCallback(CountQueryResult e);
	public delegate void UpdateQueryCallback(UpdateQueryResult e);
	public delegate void UpsertQueryCallback(UpsertQueryResult e);
	public delegate void DeleteQueryCallback(DeleteQueryResult e);
	public delegate void CreateTableCallback(CreateTableResult e);

}
