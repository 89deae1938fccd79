/*
 * Holds one location event as plain settable properties, an integer Id and seven strings, with no
 * attributes or logic of its own.
 */
namespace MelviLin.ipaas.models.bridge
{
    public class LocationEvent
    {
        public int Id { get; set; }
        public string type { get; set; }
        public string arrivalTime { get; set; }
        public string badgeId { get; set; }
        public string cardholderId { get; set; }
        public string deviceId { get; set; }
        public string panelId { get; set; }
        public string deviceUid { get; set; }
    }
}
