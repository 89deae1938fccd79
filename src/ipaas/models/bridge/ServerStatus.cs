/*
 * Maps a status row to the ServerStatus table. Because pacsType has no Column attribute,
 * sqlite-net names its column after the property.
 */
using SQLite;

namespace MelviLin.ipaas.models.bridge
{
    [Table("ServerStatus")]
    public class ServerStatus
    {
        [Column("status")]
        public string status { get; set; }

        [Column("lastAccessEventTime")]
        public string lastAccessEventTime { get; set; }

        [Column("lastHardwareEventTime")]
        public string lastHardwareEventTime { get; set; }

        public string pacsType { get; set; }
    }
}
