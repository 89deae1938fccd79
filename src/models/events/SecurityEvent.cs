/*
 * Stores a security event as a row of the SecurityEvent table and keeps its details as a JSON
 * string in the props column.
 */
using System.Collections.Generic;
using SQLite;
using Newtonsoft.Json;

namespace MelviLin.models.events
{
    [Table("SecurityEvent")]
    public class SecurityEvent
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Column("type")]
        public string type { get; set; }

        [Column("arrivalTime")]
        public string arrivalTime { get; set; }

        [Column("props")]
        public string props { get; set; }


        /// <summary>
        /// Each get parses props again, so editing the returned dictionary changes nothing until it
        /// is assigned back. The setter replaces props with the serialized dictionary.
        /// </summary>
        public Dictionary<string,string> details { 
            get
            {
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(this.props);
            }

            set
            {
                this.props = JsonConvert.SerializeObject(value);
            } 
        }

    }
}
