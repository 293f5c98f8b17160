/*
 * Serializes a list result to JSON, then strips selected properties whose value is null so the
 * response stays smaller.
 */
using Newtonsoft.Json;
using PriviTro;
using NodeNet;
using System;
using System.Dynamic;

namespace PriviTro
{
    /*!{json: "Response"}!*/
    public static class CmdListResultExtension
    {
        /// <summary>
        /// Convert to Json, dropping unused fields
        /// </summary>
        public static string ToJson(this CmdListResult res, CmdListRequest arg)
        {
            string data = Helper.ToJson(res);
            // Removal is by exact text, so it matches only a property preceded by a comma and
            // written without spaces. The items property is kept as null when the request asked
            // for items.
            if (!arg.includeItems) data = data.Replace(",\"items\":null", "");
            data = data.Replace(",\"icon\":null", "");
            data = data.Replace(",\"folders\":null", "");
            data = data.Replace(",\"devices\":null", "");
            data = data.Replace(",\"links\":null", "");
            data = data.Replace(",\"queries\":null", "");
            return data;
        }
    }
}
