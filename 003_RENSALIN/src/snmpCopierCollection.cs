using System.Collections.Generic;
using System.Net;

namespace RENSALIN 
{
    /// <summary>
    /// Liste, die die variablen IPs verwaltet, für die entsprechenden Recorder muss alles gemanaged werden
    /// </summary>
    public class snmpCopierCollection : Dictionary<IPAddress, snmpCopier>
    {
        /// <summary>
        /// Frage alle nach ihrem Status
        /// </summary>
        public void GetAllStates()
        {
            // Only requests state from each copier; replies arrive asynchronously, so this returns
            // before the states are known.
            foreach (KeyValuePair<IPAddress, snmpCopier> item in this)
            {
                item.Value.GetState();
            }
        }

        /// <summary>
        /// Variable, um zurückzugeben, welche Recorder ggf. Probleme mit der Cover haben
        /// </summary>
        public System.Collections.Generic.List<string> lstCoverOpen
        {
            // Built fresh on every read, so repeated reads enumerate every copier again.
            get
            {
                System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
                foreach (KeyValuePair<IPAddress, snmpCopier> item in this)
                {
                    list.AddRange(item.Value.lstOpenCover);
                }
                return list;
            }
        }

        /// <summary>
        /// Erfrage, ob alle Recorder initialisiert worden sind
        /// </summary>
        public bool AllInitialisationFinished
        {
            get
            {
                // True for an empty collection.
                foreach (KeyValuePair<IPAddress, snmpCopier> item in this)
                {
                    if (item.Value.InitFinished == false)
                        return false;
                }
                return true;
            }
        }
    }
}
