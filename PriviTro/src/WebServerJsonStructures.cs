/*
 * A list of key/value string pairs with get-or-create access by key.
 */
using System.Collections.Generic;

namespace PriviTro
{
    /// <summary>
    /// Key value pairs
    /// </summary>
    public class JsonKeyValue
    {
        public string k;
        public string v;
    }

    /// <summary>
    /// Generic Key Value 
    /// </summary>
    public class JsonKeyValueList : List<JsonKeyValue>
    {
        /// <summary>
        /// Linear scan that returns the first pair with exactly this key, or null.
        /// </summary>
        public JsonKeyValue Find(string k)
        {
            foreach (var i in this)
            {
                if (i.k == k)
                    return i;
            }
            return null;
        }
        /// <summary>
        /// Appends a new pair with a null value when the key is missing, so repeated calls never
        /// create duplicates.
        /// </summary>
        public JsonKeyValue Get(string k)
        {
            var kv = Find(k);
            if (kv == null)
            {
                kv = new JsonKeyValue();
                kv.k = k;
                Add(kv);
            }
            return kv;
        }
        public void Set(string k, string v)
        {
            Get(k).v = v;
        }
    }
}
