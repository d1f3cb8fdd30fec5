/*
 * Sends one SNMP get or get-next request to one host and blocks the caller until a matching reply
 * arrives or a 200 ms timer fires, pumping Windows Forms messages while it waits. RequestOIDs
 * fills _l, sends the packet and waits, and the receive handler writes reply values into _l and
 * ends the wait. The two share _ip, _l, both flags and the request counter. Afterwards the
 * contents of _l replace the caller's dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENSALIN;
using System.Net;
using System.Windows.Forms;

namespace Renroren_Manager
{
    public class SNMP_Communication
    {
        private snmpSocket _s;
        private IPAddress _ip;
        private Timer _t = new Timer();
        private Dictionary<string, string> _l = new Dictionary<string, string>();
        private bool _wait;
        private bool _answered;
        private int requestid=1;

        public SNMP_Communication()
        {
            _s = new snmpSocket();
            _s.OnReceive += new snmpSocket.EventDelegate(_s_OnReceive);
            _t.Interval = 200;
            _t.Tick += new EventHandler(_t_Tick);
        }

        void _s_OnReceive(object sender, snmpEventArgs e)
        {
            if (e.ip.Equals(_ip))
            {
                SNMPMessage m = new SNMPMessage(e.Data);
                // The counter was incremented after use, so a reply must carry requestid-1: the
                // first request uses 1, the counter becomes 2, and a reply with id 1 matches.
                // Replies with a non-zero error status are ignored, so the timer ends the wait.
                if ((m.RequestId == requestid-1) && (m.ErrorStatus == 0))
                {
                    // For get-next, _l starts empty, so the reply's OIDs become new keys. For get,
                    // _l already holds the requested keys, so only those keys are updated and any
                    // other OIDs are dropped.
                    bool first = (_l.Count == 0);

                    foreach (SNMPValue v in m.Values)
                    {
                        string s = v.OID.Text;
                        // Only the segment after the first colon is kept, trimmed.
                        s = s.Contains(":") ? s.Split(':')[1].Trim() : s;
                        string a = v.Value.Text;

                        if (first)
                        {
                            _l.Add(s, a);
                        }
                        else
                        {
                            if (_l.ContainsKey(s))
                            {
                                _l[s] = a;
                            }
                        }
                    }
                    _answered = true;
                    _wait = false;
                    return;
                }
            }
        }

        /// <summary>
        /// A timeout ends the wait without setting _answered, so RequestOIDs returns false.
        /// </summary>
        void _t_Tick(object sender, EventArgs e)
        {
            _t.Stop();
            _wait = false;
        }

        public bool RequestOIDs(IPAddress ip, Dictionary<string,string> oid_list, bool getnext)
        {
            _ip = ip;
            SNMPMessage m = new SNMPMessage();
            m.RequestId = requestid++;
            m.Command = getnext ? ASN_PDU.SNMP_GetNextRequest : ASN_PDU.SNMP_GetRequest;
            _l.Clear();
            foreach (KeyValuePair<string, string> kvp in oid_list)
            {
                if (!getnext)
                {
                    _l.Add(kvp.Key, null);
                }
                SNMPValue v = new SNMPValue();
                v.OID.Value = ASN1Value.String2OID(kvp.Key);
                m.Values.Add(v);
            }
            _answered = false;
            _s.SendPacket(_ip, m.Binary);
            _wait = true;
            // Der Timer gehört dem Thread, der ihn startet: die Warteschleife lässt seinen Tick zu
            _t.Start();
            while (_wait) { Application.DoEvents(); System.Threading.Thread.Sleep(50); };
            _t.Stop();
            // On timeout, a get leaves the requested keys with null values, and a get-next leaves
            // the dictionary empty.
            oid_list.Clear();
            foreach (KeyValuePair<string, string> kvp in _l)
            {
                oid_list.Add(kvp.Key, kvp.Value);
            }
            return (_answered);
        }
    }
}
