/*
 * A string key with an untyped value; the entry type of KeyValueList.
 */
namespace NodeNet
{
	public class KeyValue
	{
		public string Key;
		public object Value;
	}
}
