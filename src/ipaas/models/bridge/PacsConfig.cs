/*
 * Carries a cardholder id field name and two lists of event names, one to include and one to
 * exclude, in a shape Json.NET can read and write.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MelviLin.ipaas.models.bridge
{
    /// <summary>
    /// Cardholder Id Field - badge_id_field_name - cardholderId
    /// Events to Include - filterEvents - eventsIncluded
    /// Events to Exclude - excludeEvents - eventsExcluded
    /// </summary>
    public class PacsConfig
    {
        [JsonProperty]
        public string cardholderIdField { get; set; }

        [JsonProperty]
        public List<string> eventsIncluded { get; set; }

        [JsonProperty]
        public List<string> eventsExcluded { get; set; }

        public PacsConfig()
        {

        }

        /// <summary>
        /// Stores the given lists by reference rather than copying them, so later changes to those
        /// lists show through this object, and null lists stay null.
        /// </summary>
        public PacsConfig(string cardholderIdField, List<string> eventsIncluded, List<string> eventsExcluded) : this()
        {
            this.cardholderIdField = cardholderIdField;
            this.eventsIncluded = eventsIncluded;
            this.eventsExcluded = eventsExcluded;
        }
    }
}
