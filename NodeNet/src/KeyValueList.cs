/*
 * Keeps an ordered list of key/value pairs that may repeat keys, searched linearly from the start.
 * Find, Get, GetString, Set and Remove match keys exactly, while the IgnoreCase variants lowercase
 * both sides. Lookups return the first match.
 */
using System;
using System.Collections.Generic;

namespace NodeNet
{
	public class KeyValueList : List<KeyValue>
	{
		public KeyValue Get(int index)
		{
			return this[index];
		}
		public void Add(string key, object value)
		{
			KeyValue kv = new KeyValue ();
			kv.Key = key;
			kv.Value = value;
			Add (kv);
		}
		public KeyValue Find(string key)
		{
			foreach (KeyValue kv in this)
			{
				if (kv.Key == key)
					return kv;
			}
			return null;
		}
		public KeyValue FindIgnoreCase(string key)
		{
			key = key.ToLower ();
			foreach (KeyValue kv in this)
			{
				if (kv.Key.ToLower() == key)
					return kv;
			}
			return null;
		}
		public void Set(string key, object value)
		{
			// Updates the first exact match or appends a new entry.
			KeyValue kv = Find(key);
			if (kv == null)
			{
				Add (key, value);
			}
			else
			{
				kv.Value = value;
			}
		}
		public string GetString(string key, string defaultValue=null)
		{
			KeyValue kv = Find (key);
			// The cast throws InvalidCastException when the stored value is not a string.
			if (kv != null)
				return (string)kv.Value;
			return defaultValue;
		}
		public string GetStringIgnoreCase(string key, string defaultValue=null)
		{
			KeyValue kv = FindIgnoreCase (key);
			if (kv != null)
				return (string)kv.Value;
			return defaultValue;
		}
		public object Get(string key, object defaultValue=null)
		{
			KeyValue kv = Find (key);
			if (kv != null)
				return kv.Value;
			return defaultValue;
		}
		public object GetIgnoreCase(string key, object defaultValue=null)
		{
			KeyValue kv = FindIgnoreCase (key);
			if (kv != null)
				return kv.Value;
			return defaultValue;
		}

		public void Remove(string key)
		{
			for (int n = 0; n < Count; n++)
			{
				if (this [n].Key == key)
				{
					RemoveAt (n);
					// Steps back after RemoveAt so the entry shifted into this index is also
					// checked; every exact match is removed.
					n--;
				}
			}
		}
	}
}
