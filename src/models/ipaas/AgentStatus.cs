/*
 * Builds the status body that is sent as a heartbeat: a state name, a health flag and a list of
 * errors.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelviLin.models.ipaas
{
    public class AgentStatus
    {
        [JsonProperty]
        public string currentState { get; set; }

        [JsonProperty]
        public bool targetConnectionIsHealthy { get; set; }

        [JsonProperty]
        public List<AgentError> errors { get; set; }

        /// <summary>
        /// Creating the list here lets every AddError overload append without a null check, and the
        /// two-argument constructor also runs through this one.
        /// </summary>
        public AgentStatus()
        {
            this.errors = new List<AgentError>();
        }
        public AgentStatus(string state, bool targetConnectionIsHealthy) : this()
        {
            this.currentState = state;
            this.targetConnectionIsHealthy = targetConnectionIsHealthy;
        }


        public void AddError(string type, string title, string message)
        {
            AgentError error = new AgentError(type, title, message);
            this.errors.Add(error);
        }
        public void AddError(AgentError error)
        {
            this.errors.Add(error);
        }
        /// <summary>
        /// Appends the given errors after any entries already present and keeps their order.
        /// </summary>
        public void AddErrors(List<AgentError> errors)
        {
            this.errors.AddRange(errors);
        }
    }
}
