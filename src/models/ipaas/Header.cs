/*
 * Gives every outgoing message a request id made from a new GUID with its dashes removed, which is
 * 32 hex characters. The source type is UNKNOWN until a message sets it.
 */
using System;
using log4net;
using Newtonsoft.Json;

namespace MelviLin.models.ipaas
{
    public class Header
    {
        [JsonProperty]
        public string requestId { get; set; }
        [JsonProperty]
        public string sourceSystemType { get; set; }
        [JsonProperty]
        public string sourceAddress { get; set; }

        public Header()
        {
            this.requestId = Guid.NewGuid().ToString().Replace("-", "");
            this.sourceSystemType = "UNKNOWN";
        }
    }
}
