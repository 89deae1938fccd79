/*
 * Turns an access event into the location record sent to the platform, and gives each record its
 * own random GUID id.
 */
using System;

using Newtonsoft.Json;
using MelviLin.models.events;

namespace MelviLin.models.ipaas
{
    public class DynamicLocation
    {
        [JsonProperty]
        public string id { get; set; }
        [JsonProperty]
        public string badgeId { get; set; }
        [JsonProperty]
        public string readerId { get; set; }
        [JsonProperty]
        public string type { get; set; }
        [JsonProperty]
        public string direction { get; set; }
        [JsonProperty]
        public string source { get; set; }
        [JsonProperty]
        public string arrivalTime { get; set; }

        /// <summary>
        /// Sets defaults before the public constructor body runs. Direction stays INBOUND because
        /// nothing else sets it, while the UNKNOWN source is overwritten by the caller's value.
        /// </summary>
        private DynamicLocation()
        {
            this.source = "UNKNOWN";
            this.id = Guid.NewGuid().ToString();
            this.direction = "INBOUND";
        }

        /// <summary>
        /// Copies badge, reader, type and arrival time from the access event. The event's deviceId
        /// and panelId are not carried over.
        /// </summary>
        public DynamicLocation(string source, AccessEvent accessEvent) : this()
        {
            this.source = source;
            this.badgeId = accessEvent.badgeId;
            this.readerId = accessEvent.readerId;
            this.type = accessEvent.type;
            this.arrivalTime = accessEvent.arrivalTime;
        }
    }
}
