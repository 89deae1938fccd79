/*
 * Wraps a list of PACSReader objects under a readerList JSON property, and the constructor keeps
 * the list exactly as given.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MelviLin.ipaas.models.bridge
{
    public class ReaderList
    {
        [JsonProperty]
        public List<PACSReader> readerList { get; set; }

        public ReaderList()
        {
        }

        public ReaderList(List<PACSReader> readerList) : this()
        {
            this.readerList = readerList;
        }
    }
}
