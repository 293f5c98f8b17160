/*
 * Describes one stream with a list of key/value options that are searched in order. Init must run
 * before AddValue or FindValue, because opt starts null. When a key is added twice, the first
 * entry wins.
 */
using NodeNet;
using System.Collections.Generic;

namespace PriviTro
{
	public class RemoteDesktopStream
	{
		public string type;
		public string encoder;
		public string decoder;
		public string name;
		public List<EncoderKeyValue> opt;

		public void Init()
		{
			opt=new List<EncoderKeyValue>();
		}

		public void AddValue(string key,string value)
		{
			var v=new EncoderKeyValue();
			v.key=key;
			v.value=value;
			opt.Add(v);
		}

		public string FindValue(string key,string defaultValue=null)
		{
			foreach(var v in opt) {
				if(v.key==key)return v.value;
			}
			return defaultValue;
		}

		public int FindIntValue(string key,int defaultValue=-1)
		{
			var v=FindValue(key);
			return Node.StringToInt32(v,defaultValue);
		}
	}
}
