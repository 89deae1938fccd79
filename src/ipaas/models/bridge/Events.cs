/*
 * Wraps lists of bridge hardware events and location events so their JSON form carries them under
 * an events or locations property. The parameterless constructors leave the list null; the other
 * constructors keep the list they are given.
 */
using MelviLin.models.ipaas;
using Newtonsoft.Json;
using SQLite;
using System.Collections.Generic;

namespace MelviLin.ipaas.models.bridge
{
    public class Events
    {
        [JsonProperty]
        public List<HardwareEvent> events { get; set; }

        public Events()
        {
        }

        public Events(List<HardwareEvent> events) : this()
        {
            this.events = events;
        }
    }

    public class Locations
    {
        [JsonProperty]
        public List<LocationEvent> locations { get; set; }

        public Locations()
        {
        }

        public Locations(List<LocationEvent> locations) : this()
        {
            this.locations = locations;
        }
    }
}
