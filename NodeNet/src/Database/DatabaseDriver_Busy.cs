/*
 * Declares the DBQuery callback delegate and a four-state busy enum.
 */
namespace NodeNet.Database {
	public delegate void DBQueryCallback(DBQuery e);

	public enum DatabaseDriver_Busy {
		Free,
		Allocated,
		Executing,
		Finished
	}
}
