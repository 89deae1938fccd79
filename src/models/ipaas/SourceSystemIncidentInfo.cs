/*
 * Holds an incident id and optional metadata. The two-argument constructor sets the id through the
 * one-argument form, and metadata stays null otherwise.
 */
using Newtonsoft.Json;

namespace MelviLin.models.ipaas
{
    public class SourceSystemIncidentInfo
    {
        [JsonProperty]
        public string incidentMetadata { get; set; }
        [JsonProperty]
        public string incidentID { get; set; }
        public SourceSystemIncidentInfo()
        {

        }
        public SourceSystemIncidentInfo(string id) : this()
        {
            this.incidentID = id;
        }
        public SourceSystemIncidentInfo(string id, string metadata) : this(id)
        {
            this.incidentMetadata = metadata;
        }
    }
}
