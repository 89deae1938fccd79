/*
 * Wraps a reader list with a header whose source type ends in " - Config".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelviLin.models.ipaas
{
    public class ReaderMessage
    {
        [JsonProperty]
        public Header header { get; set; }
        [JsonProperty]
        public List<Reader> readerList { get; set; }

        public ReaderMessage()
        {
            this.header = new Header();
            this.header.sourceSystemType = "OnGuard - Config";
        }
        /// <summary>
        /// Replaces the header made by this() with a new one, which has a fresh request id. The
        /// sourceAddress field is left unset.
        /// </summary>
        public ReaderMessage(string systemName, List<Reader> readers) : this()
        {
            this.header = new Header();
            this.header.sourceSystemType = systemName + " - Config";
            this.readerList = readers;
        }
    }
}
