/*
 * Describes a service announcing itself: its name, its type, the addresses it can be reached at
 * and extra key/value data, mapped to JSON properties.
 */
using Newtonsoft.Json;
using PriviTro;
using NodeNet;
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace PriviTro
{
    /*!{json: "Request" }!*/
    public class CmdServiceUpRequest_Internal
    {
        [JsonProperty("name")]
        public string Name;

        [JsonProperty("type")]
        public string Type;

        [JsonProperty("addresses")]
        public List<ServiceAddress> Addresses;

        [JsonProperty("data")]
        public JsonKeyValueList Data;
    }
}
