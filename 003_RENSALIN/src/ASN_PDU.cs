namespace RENSALIN
{
    /// <summary>
    /// BER tags of the elements SNMP uses: universal types, the SNMP application types an agent
    /// answers with, the SNMPv2 exceptions and the PDU tags.
    /// </summary>
    public enum ASN_PDU : byte
    {
        INTEGER = 0x02,
        OCTET_STRING = 0x04,
        NULL = 0x05,
        OBJECT_IDENTIFIER = 0x06,
        SEQUENCE = 0x30,

        // Application types (RFC 2578)
        IpAddress = 0x40,
        Counter32 = 0x41,
        Gauge32 = 0x42,
        TimeTicks = 0x43,
        Opaque = 0x44,
        Counter64 = 0x46,

        // SNMPv2 exceptions in place of a value
        noSuchObject = 0x80,
        noSuchInstance = 0x81,
        endOfMibView = 0x82,

        // PDUs
        SNMP_GetRequest = 0xA0,
        SNMP_GetNextRequest = 0xA1,
        SNMP_GetResponse = 0xA2,
        SNMP_SetRequest = 0xA3,
        SNMP_Trap = 0xA4,
        SNMP_GetBulkRequest = 0xA5,
        SNMP_InformRequest = 0xA6,
        SNMP_SNMPv2_Trap = 0xA7
    }
}
