/*
 * Packs a security event into the incident message sent to the platform, with a header that names
 * the source system as both address and type.
 */
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Newtonsoft.Json;
using MelviLin.models.events;

namespace MelviLin.models.ipaas
{
    public class ItsmMessage
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        [JsonProperty]
        public Header header { get; set; }
        [JsonProperty]
        public SourceSystemIncidentInfo sourceSystemIncidentInfo { get; set; }
        [JsonProperty]
        public SortedDictionary<string, string> incidentDetails { get; set; }

        public ItsmMessage()
        {
            this.header = new Header();
        }
        /// <summary>
        /// Reads details twice, so props is parsed twice. The UniqueID key must be present, or the
        /// indexer throws KeyNotFoundException. The sorted copy orders the incident details by key,
        /// so Alarm comes before UniqueID.
        /// </summary>
        public ItsmMessage(string systemName, SecurityEvent securityEvent) : this()
        {
            this.header.sourceAddress = systemName;
            this.header.sourceSystemType = systemName + " - Security";
            this.sourceSystemIncidentInfo = new SourceSystemIncidentInfo(securityEvent.details["UniqueID"]);
            this.incidentDetails = new SortedDictionary<string, string>(securityEvent.details);
        }
    }
}
