/*
 * Request and response shapes for an accounting query. The request's device, date range and level
 * are optional. The response gives byte counts per user and device for each period, plus storage
 * per period.
 */
using Newtonsoft.Json;
using PriviTro;
using NodeNet;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;

namespace PriviTro
{
    /*!{json: "Request" }!*/
    public class CmdGetAccountingRequest
    {
        /// <summary>
        /// NullValueHandling.Ignore leaves a property out of the serialized JSON when it is null,
        /// so unset filters are not sent.
        /// </summary>
        [JsonProperty("device", NullValueHandling = NullValueHandling.Ignore)]
        public string Device;

        [JsonProperty("from", NullValueHandling = NullValueHandling.Ignore)]
        public string From;

        [JsonProperty("to", NullValueHandling = NullValueHandling.Ignore)]
        public string To;

        [JsonProperty("level", NullValueHandling = NullValueHandling.Ignore)]
        public string Level;
    }

    /*!{json: "Response"}!*/
    public class GetAccountingPeriod
    {
        [JsonProperty("period")]
        public string Period;

        /// <summary>
        /// Byte totals are long, so they can pass the 2 GB limit of int.
        /// </summary>
        [JsonProperty("bytesin")]
        public long BytesIn;

        [JsonProperty("bytesout")]
        public long BytesOut;
    }

    /*!{json: "Response"}!*/
    public class GetAccountingDevice
    {
        [JsonProperty("user")]
        public string User;

        [JsonProperty("device")]
        public string Device;

        /// <summary>
        /// One entry per period for this device.
        /// </summary>
        [JsonProperty("data")]
        public List<GetAccountingPeriod> Data;
    }

    /*!{json: "Response"}!*/
    public class GetAccountingStorage
    {
        [JsonProperty("period")]
        public string Period;

        [JsonProperty("storage")]
        public long Storage;
    }

    /*!{json: "Response"}!*/
    public class CmdGetAccountingResponse
    {
        /// <summary>
        /// Per-device traffic and per-period storage are separate lists, and each has its own
        /// periods.
        /// </summary>
        [JsonProperty("data")]
        public List<GetAccountingDevice> Data;

        [JsonProperty("storage")]
        public List<GetAccountingStorage> Storage;
    }
}
