/*
 * Identifies a reader by its panel id and reader id joined with an underscore, so panel 3 and
 * reader 12 give the id 3_12.
 */
using Newtonsoft.Json;

namespace MelviLin.models.ipaas
{
    public class Reader
    {
        [JsonProperty]
        public string id { get; set; }
        [JsonProperty]
        public string description { get; set; }
        public Reader()
        {
        }

        public Reader(string panelId, string readerId, string description) : this()
        {
            this.id = panelId + "_" + readerId;
            this.description = description;
        }
    }
}
