/*
 * Encodes and decodes SNMP messages by nesting ASN1Message and ASN1Value. The outer sequence holds
 * a version, a community string and a PDU, and the PDU holds three integers followed by a sequence
 * of OID/value bindings. Every static RequestOID overload ends in the one taking an array and a
 * request id. That overload builds a request with community "public" and one NULL-typed binding
 * per OID, then sends its Binary through the given snmpSocket. The byte-array constructor parses a
 * reply into the same fields, and Binary turns the fields back into bytes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace RENSALIN
{
    /// <summary>
    /// Klasse zur Beschaffung von Informationen mit SNMP
    /// </summary>
    public class SNMPMessage
    {
        /// <summary>
        /// The version is encoded as a single byte; only 0 is defined.
        /// </summary>
        public enum SNMP_Version
        {
            Version_1 = 0
        }

        /// <summary>
        /// The request id comes from SNMP_OIDs.IndexOf, so OID_sysDescr sends 23 and an OID missing
        /// from that table sends -1.
        /// </summary>
        public static void RequestOID(snmpSocket s, IPAddress ip, string OID, ASN_PDU RequestType)
        {
            RequestOID(s, ip, OID, RequestType, SNMP_OIDs.IndexOf(OID));
        }

        public static void RequestOID(snmpSocket s, IPAddress ip, string OID, ASN_PDU RequestType, int requestid)
        {
            RequestOID(s, ip, new string[] { OID }, RequestType, requestid);
        }

        /// <summary>
        /// A null or empty list sends nothing. Otherwise the first OID determines the request id.
        /// </summary>
        public static void RequestOID(snmpSocket s, IPAddress ip, List<string> OIDlist, ASN_PDU RequestType)
        {
            if (OIDlist == null || OIDlist.Count == 0) return;
            RequestOID(s, ip, OIDlist, RequestType, SNMP_OIDs.IndexOf(OIDlist[0]));
        }

        public static void RequestOID(snmpSocket s, IPAddress ip, List<string> OIDlist, ASN_PDU RequestType, int requestid)
        {
            RequestOID(s, ip, OIDlist.ToArray(), RequestType, requestid);
        }

        public static void RequestOID(snmpSocket s, IPAddress ip, string[] OIDlist, ASN_PDU RequestType)
        {
            if (OIDlist == null || OIDlist.Length == 0) return;
            RequestOID(s, ip, OIDlist, RequestType, SNMP_OIDs.IndexOf(OIDlist[0]));
        }

        /// <summary>
        /// Each OID string is converted by ASN1Value.String2OID, and its value is typed NULL
        /// because a request carries no values. Error status and error index are sent as 0.
        /// </summary>
        public static void RequestOID(snmpSocket s, IPAddress ip, string[] OIDlist, ASN_PDU RequestType, int requestid)
        {
            if (OIDlist == null || OIDlist.Length == 0) return;

            SNMPMessage m = new SNMPMessage();

            m.CommunityString = "public";
            m.Command = RequestType;
            m.ErrorStatus = 0;
            m.ErrorIndex = 0;
            m.RequestId = requestid;

            foreach (string OID in OIDlist)
            {
                SNMPValue s1 = new SNMPValue();
                s1.OID.Value = ASN1Value.String2OID(OID);
                s1.Value.Type = ASN_PDU.NULL;
                m.Values.Add(s1);
            }

            s.SendPacket(ip, m.Binary);
        }

        /// <summary>
        /// Defaults describe an outgoing GetRequest. Version defaults to Version_1, the enum's zero
        /// value.
        /// </summary>
        public string CommunityString = "public";
        public ASN_PDU Command = ASN_PDU.SNMP_GetRequest;
        public List<SNMPValue> Values = new List<SNMPValue>();
        public SNMP_Version Version;
        public int RequestId;
        public int ErrorStatus;
        public int ErrorIndex;

        /// <summary>
        /// Leere Message erzeugen
        /// </summary>
        public SNMPMessage()
        {
        }

        /// <summary>
        /// Message aus ASN.1-kodiertem Byte-String erstellen
        /// </summary>
        public SNMPMessage(params byte[] data)
        {
            // Expects an outer sequence of exactly three parts: a one-byte integer version, an
            // octet-string community and a PDU. Any mismatch returns at once and keeps the fields
            // set so far. For example, a bad community part leaves Version read but
            // CommunityString still "public".
            ASN1Message m = new ASN1Message(data);

            if (m.Type != ASN_PDU.SEQUENCE) return;
            if (m.Values.Count != 3) return;
            int Pos = 0;
            if (m.Values[Pos].Type != ASN_PDU.INTEGER || m.Values[Pos].Value.Length != 1) return;
            Version = (SNMP_Version)m.Values[Pos].Value[Pos];
            Pos = 1;
            if (m.Values[Pos].Type != ASN_PDU.OCTET_STRING) return;
            CommunityString = m.Values[Pos].Text;
            Pos = 2;
            // Command takes the third part's type even when it matches no case below; in that case
            // Values stays empty.
            Command = m.Values[Pos].Type;

            switch (Command)
            {
                case ASN_PDU.SNMP_GetRequest:
                case ASN_PDU.SNMP_GetNextRequest:
                case ASN_PDU.SNMP_GetResponse:
                case ASN_PDU.SNMP_SetRequest:
                case ASN_PDU.SNMP_Trap:
                case ASN_PDU.SNMP_GetBulkRequest:
                case ASN_PDU.SNMP_InformRequest:
                case ASN_PDU.SNMP_SNMPv2_Trap:
                    if (m.Values[Pos].Value.Length == 0) return;
                    // The PDU is parsed again from its own bytes. It must carry the same type and
                    // exactly four parts: request id, error status, error index and the binding
                    // sequence.
                    ASN1Message pdu = new ASN1Message(m.Values[Pos].Binary);
                    if (pdu.Type != Command) return;
                    if (pdu.Values.Count != 4) return;
                    Pos = 0;
                    if (pdu.Values[Pos].Type != ASN_PDU.INTEGER) return;
                    // The three integers are read through their Text form and converted with
                    // Convert.ToInt32.
                    RequestId = Convert.ToInt32(pdu.Values[Pos].Text);
                    Pos = 1;
                    if (pdu.Values[Pos].Type != ASN_PDU.INTEGER) return;
                    ErrorStatus = Convert.ToInt32(pdu.Values[Pos].Text);
                    Pos = 2;
                    if (pdu.Values[Pos].Type != ASN_PDU.INTEGER) return;
                    ErrorIndex = Convert.ToInt32(pdu.Values[Pos].Text);
                    Pos = 3;
                    if (pdu.Values[Pos].Type != ASN_PDU.SEQUENCE || pdu.Values[Pos].Value.Length == 0) return;
                    ASN1Message bindings = new ASN1Message(pdu.Values[Pos].Binary);
                    if (bindings.Type != ASN_PDU.SEQUENCE) return;
                    // Only bindings that are sequences of exactly two parts, with an OID first,
                    // become SNMPValue entries. Other entries are skipped without error.
                    foreach (ASN1Value v in bindings.Values)
                        if (v.Type == ASN_PDU.SEQUENCE)
                        {
                            ASN1Message binding = new ASN1Message(v.Binary);
                            if (binding.Values.Count == 2 && binding.Values[0].Type == ASN_PDU.OBJECT_IDENTIFIER)
                            {
                                SNMPValue s = new SNMPValue();
                                s.OID.Type = ASN_PDU.OBJECT_IDENTIFIER;
                                s.OID.Value = binding.Values[0].Value;
                                s.Value.Type = binding.Values[1].Type;
                                s.Value.Value = binding.Values[1].Value;
                                Values.Add(s);
                            }
                        }
                    break;
            }
        }

        /// <summary>
        /// Built inside out on every read: first the binding sequence, then the PDU tagged with
        /// Command holding three integers and the bindings, then the outer sequence with version,
        /// community and PDU.
        /// </summary>
        public byte[] Binary
        {
            get
            {
                ASN1Message bindings = new ASN1Message();

                bindings.Type = ASN_PDU.SEQUENCE;

                foreach (SNMPValue v in Values)
                    bindings.Values.Add(v.ToASN1Value());

                ASN1Message pdu = new ASN1Message();
                pdu.Type = Command;

                pdu.Values.Add(new ASN1Value(ASN_PDU.INTEGER, RequestId));
                pdu.Values.Add(new ASN1Value(ASN_PDU.INTEGER, ErrorStatus));
                pdu.Values.Add(new ASN1Value(ASN_PDU.INTEGER, ErrorIndex));

                pdu.Values.Add(bindings.ToASN1Value());

                ASN1Message message = new ASN1Message();
                message.Type = ASN_PDU.SEQUENCE;

                message.Values.Add(new ASN1Value(ASN_PDU.INTEGER, new byte[] { (byte)Version }));
                message.Values.Add(new ASN1Value(ASN_PDU.OCTET_STRING, CommunityString));

                message.Values.Add(pdu.ToASN1Value());

                return message.Binary;

            }
        }
    }
}
