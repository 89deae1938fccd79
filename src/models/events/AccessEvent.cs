/*
 * Stores one access event as a row of the AccessEvent table, and sqlite-net assigns Id on insert
 * because of AutoIncrement. DynamicLocation copies several of these strings into the outgoing
 * location payload.
 */
using SQLite;

namespace MelviLin.models.events
{
    [Table("AccessEvent")]
    public class AccessEvent
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Column("type")]
        public string type { get; set; }

        [Column("arrivalTime")]
        public string arrivalTime { get; set; }

        [Column("badgeId")]
        public string badgeId { get; set; }

        [Column("deviceId")]
        public string deviceId { get; set; }

        [Column("panelId")]
        public string panelId { get; set; }

        [Column("readerId")]
        public string readerId { get; set; }

        /// <summary>
        /// Puts each field on its own line after a leading newline and ends with a blank line, so
        /// events logged one after another stay apart. Id is left out.
        /// </summary>
        public override string ToString()
        {
            return "\ntype="+type+"\narrivalTime="+arrivalTime+"\nbadgeId="+badgeId+"\ndeviceId="+deviceId+"\npanelId="+panelId+"\nreaderId="+this.readerId+"\n\n";
        }
    }
}
