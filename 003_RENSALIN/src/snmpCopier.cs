using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace RENSALIN
{
    /// <summary>
    /// SNMP view of one copier by IP: its start asks the general OIDs (InitFinished), GetState()
    /// walks the cover table and lstOpenCover then names the open covers. Replies arrive
    /// asynchronously on the copier's own snmpSocket. Without an address (0.0.0.0) no socket is
    /// opened and nothing is sent.
    /// </summary>
    public class snmpCopier
    {
        /// <summary>
        /// Asked with GetNext, so each answer is the first row of the column
        /// </summary>
        private static readonly string[] OIDsGeneral =
        {
            SNMP_OIDs.OID_prtGeneralPrinterName,
            SNMP_OIDs.OID_sysDescr,
            SNMP_OIDs.OID_prtGeneralSerialNumber
        };

        /// <summary>
        /// A cover walk without an answer for this long is started again by the next GetState()
        /// </summary>
        private static readonly TimeSpan CoverTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Guards against an agent that never leaves the table
        /// </summary>
        private const int MaxCoverRows = 64;

        private readonly IPAddress _ip;
        private readonly snmpSocket _s;
        private readonly object _lock = new object();

        private volatile bool _initFinished;
        private List<string> _covers;       // open covers of the running walk, null when none runs
        private int _coverRows;
        private DateTime _coverSent;

        /// <summary>
        /// True once the copier has answered the general OIDs
        /// </summary>
        public bool InitFinished
        {
            get { return _initFinished; }
        }

        /// <summary>
        /// Descriptions of the covers that were open (coverOpen or interlockOpen) at the last
        /// finished walk. Replaced as a whole, never changed afterwards.
        /// </summary>
        public List<string> lstOpenCover { get; private set; }

        public snmpCopier(IPAddress ip)
        {
            _ip = ip;
            lstOpenCover = new List<string>();
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork || ip.Equals(IPAddress.Any)) return;

            _s = new snmpSocket();
            _s.OnReceive += s_OnReceive;
            RequestGeneral();
        }

        private void RequestGeneral()
        {
            SNMPMessage.RequestOID(_s, _ip, OIDsGeneral, ASN_PDU.SNMP_GetNextRequest, SNMP_OIDs.ID_General);
        }

        /// <summary>
        /// Starts reading the cover table and returns at once; lstOpenCover changes when the walk
        /// is through. Asks the general OIDs again while they are unanswered.
        /// </summary>
        public void GetState()
        {
            if (_s == null) return;
            if (!_initFinished) RequestGeneral();
            lock (_lock)
            {
                // A walk still waiting for its answer is left alone.
                if (_covers != null && DateTime.Now - _coverSent < CoverTimeout) return;
                _covers = new List<string>();
                _coverRows = 0;
                RequestCover(SNMP_OIDs.OID_prtCoverDescription, SNMP_OIDs.OID_prtCoverState);
            }
        }

        private void RequestCover(string description, string state)
        {
            _coverSent = DateTime.Now;
            SNMPMessage.RequestOID(_s, _ip, new string[] { description, state }, ASN_PDU.SNMP_GetNextRequest, SNMP_OIDs.ID_Cover);
        }

        private void s_OnReceive(object sender, snmpEventArgs e)
        {
            if (!_ip.Equals(e.ip)) return;
            SNMPMessage m;
            try
            {
                m = new SNMPMessage(e.Data);
            }
            catch
            {
                return;     // an INTEGER beyond int, not an answer of ours
            }
            if (m.Command != ASN_PDU.SNMP_GetResponse) return;

            if (m.RequestId == SNMP_OIDs.ID_General)
                _initFinished = true;
            else if (m.RequestId == SNMP_OIDs.ID_Cover)
                lock (_lock)
                    CoverAnswer(m);
        }

        /// <summary>
        /// One row of the walk: description and state of the same row, else (end of the table, an
        /// error, a v2 exception) the walk ends and its list becomes lstOpenCover.
        /// </summary>
        private void CoverAnswer(SNMPMessage m)
        {
            if (_covers == null) return;
            if (m.ErrorStatus == 0 && m.Values.Count == 2 && _coverRows < MaxCoverRows)
            {
                string description = ASN1Value.OID2String(m.Values[0].OID.Value);
                string state = ASN1Value.OID2String(m.Values[1].OID.Value);
                string row = description.StartsWith(SNMP_OIDs.OID_prtCoverDescription + ".")
                    ? description.Substring(SNMP_OIDs.OID_prtCoverDescription.Length) : null;

                if (row != null && state == SNMP_OIDs.OID_prtCoverState + row && m.Values[1].Value.Type == ASN_PDU.INTEGER)
                {
                    // PrtCoverStatusTC: other(1), coverOpen(3), coverClosed(4), interlockOpen(5),
                    // interlockClosed(6)
                    int status = m.Values[1].Value.ToInteger();
                    if (status == 3 || status == 5) _covers.Add(m.Values[0].Value.Text);
                    _coverRows++;
                    RequestCover(description, state);
                    return;
                }
            }
            lstOpenCover = _covers;
            _covers = null;
        }
    }
}
