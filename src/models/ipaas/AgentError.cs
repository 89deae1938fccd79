/*
 * Holds one error entry of an agent status report as three JSON strings. The only constructor
 * takes all three values.
 */
using Newtonsoft.Json;
using SQLite;

namespace MelviLin.models.ipaas
{
    public class AgentError
    {
        [JsonProperty]
        public string type { get; set; }

        [JsonProperty]
        public string title { get; set; }

        [JsonProperty]
        public string message { get; set; }
        public AgentError(string type, string title, string message)
        {
            this.type = type;
            this.title = title;
            this.message = message;
        }
    }
}
