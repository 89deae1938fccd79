/*
 * Describes one reader as six string properties, each marked for JSON serialization.
 */
using Newtonsoft.Json;

namespace MelviLin.ipaas.models.bridge
{
    public class PACSReader
    {
        [JsonProperty]
        public string id { get; set; }

        [JsonProperty]
        public string deviceUid { get; set; }

        [JsonProperty]
        public string readerId { get; set; }

        [JsonProperty]
        public string panelId { get; set; }

        [JsonProperty]
        public string description { get; set; }

        [JsonProperty]
        public string status { get; set; }
        
        public PACSReader()
        {
        }

        /// <summary>
        /// Copies each argument into the property of the same name. Chaining to this() runs the
        /// empty constructor first, which sets nothing, so an argument passed as null stays null.
        /// </summary>
        public PACSReader(string id, string deviceUid, string readerId, string panelId, string description, string status) : this()
        {
            this.id = id;
            this.deviceUid = deviceUid;
            this.readerId = readerId;
            this.panelId = panelId;
            this.description = description;
            this.status = status;
        }
    }
}
