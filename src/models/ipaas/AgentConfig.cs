/*
 * Holds an agent's settings with value equality, so two instances are equal only when every
 * property matches, with the event list compared by content and order. GetHashCode folds every
 * property into one number and uses DeepHash for the list, so equal lists give equal hashes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace MelviLin.models.ipaas
{
    public class AgentConfig : IEquatable<AgentConfig>
    {
        public bool enabled { get; set; }
        public int submit_frequency { get; set; }
        public int heart_beat_frequency { get; set; }
        public int config_request_frequency { get; set; }
        public string badge_id_field_name { get; set; }
        public string log_level { get; set; }
        public List<string> filterEvents { get; set; }
        public bool excludeEvents { get; set; }
        public bool security_feed_enabled { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as AgentConfig);
        }

        public bool Equals(AgentConfig other)
        {
            // The lists match when both references are the same (including both null) or both hold
            // the same strings in the same order; a null list never equals an empty one.
            return other != null &&
                   enabled == other.enabled &&
                   submit_frequency == other.submit_frequency &&
                   heart_beat_frequency == other.heart_beat_frequency &&
                   config_request_frequency == other.config_request_frequency &&
                   badge_id_field_name == other.badge_id_field_name &&
                   log_level == other.log_level &&
                   (filterEvents == other.filterEvents ||
                    (filterEvents != null && other.filterEvents != null && filterEvents.SequenceEqual(other.filterEvents))) &&
                   excludeEvents == other.excludeEvents &&
                   security_feed_enabled == other.security_feed_enabled;
        }

        public override int GetHashCode()
        {
            var hashCode = -1679783154;
            hashCode = hashCode * -1521134295 + enabled.GetHashCode();
            hashCode = hashCode * -1521134295 + submit_frequency.GetHashCode();
            hashCode = hashCode * -1521134295 + heart_beat_frequency.GetHashCode();
            hashCode = hashCode * -1521134295 + config_request_frequency.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(badge_id_field_name);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(log_level);
            // Hashing the list by content rather than by reference lets two instances with
            // separate but equal lists share a hash, as Equals requires.
            hashCode = hashCode * -1521134295 + DeepHash(filterEvents);
            hashCode = hashCode * -1521134295 + excludeEvents.GetHashCode();
            hashCode = hashCode * -1521134295 + security_feed_enabled.GetHashCode();
            return hashCode;
        }

        /// <summary>
        /// will do a hashcode on the parameter, but xor the values within it
        /// </summary>
        /// <param name="values">list of strings</param>
        /// <returns></returns>
        private int DeepHash(List<string> values) {
            // Null and empty lists both hash to 0. Every element must be non-null, because
            // GetHashCode is called on each one.
            int result = 0;
            if (values == null) {
                return result;
            }
            foreach (string value in values) {
                result ^= value.GetHashCode();
                // Shifting after each XOR makes the result depend on order, so ["a","b"] and
                // ["b","a"] usually hash differently, in line with the order-sensitive
                // SequenceEqual.
                result = (result << 7) | (result >> 25);
            }
            return result;
        }
    }
}
