/*
 * Batches access events into one location payload for the platform, under a header that names the
 * source system as both address and type.
 */
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Newtonsoft.Json;
using MelviLin.models.events;


namespace MelviLin.models.ipaas
{
    public class SafetyMessage
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [JsonProperty]
        public Header header { get; set; }

        [JsonProperty]
        public List<DynamicLocation> locations { get; set; }

        public SafetyMessage()
        {
            this.header = new Header {
                sourceSystemType = "UNKNOWN - Access"
            };
        }
        /// <summary>
        /// Builds one DynamicLocation per access event, in the same order, each using systemName as
        /// its source. An empty event list gives an empty locations list, not null.
        /// </summary>
        public SafetyMessage(string systemName, List<AccessEvent> accessEvents) : this()
        {
            this.locations = new List<DynamicLocation>();
            this.header.sourceAddress = systemName;
            this.header.sourceSystemType = systemName + " - Access";

            foreach (AccessEvent ev in accessEvents)
            {
                locations.Add(new DynamicLocation(systemName, ev));
            }
        }
    }
}
