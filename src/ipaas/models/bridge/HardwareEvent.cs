using Newtonsoft.Json;
using System.Collections.Generic;

namespace MelviLin.ipaas.models.bridge
{
    /// <summary>
    /// Event as received from the access control system, with its extra fields held as JSON text in
    /// props.
    /// </summary>
    public class HardwareEvent
    {
        public string type { get; set; }

        public string arrivalTime { get; set; }

        public string deviceUid { get; set; }

        public string props { get; set; }

        public string eventText { get; set; }

        public Dictionary<string, string> details
        {
            get
            {
                // Each get parses props again, so edits to the returned dictionary are lost unless
                // it is assigned back. An event without props has no details.
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(this.props ?? "{}");
            }

            set
            {
                this.props = JsonConvert.SerializeObject(value);
            }
        }
    }
}
