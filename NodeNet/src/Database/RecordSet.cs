/*
 * Declares a busy-state enum and a record set interface that addresses values by record number and
 * field name.
 */
namespace NodeNet.Database {
	public enum NodeDatabase_Busy {
		Free,
		Allocated,
		Executing,
		Finished
	}
	public interface RecordSet {
		int GetRecordCount();
		int GetFieldCount();
		string GetFieldName(int index);

		object GetValue(int recordNumber,string fieldName);
		void SetValue(int recordNumber,string fieldName,object value);
	}
}
