using System.Linq;
using RENSALIN;
using Xunit;

namespace Tests
{
    public class SnmpTests
    {
        // A v1 GetResponse as an agent sends it, written by hand: the sequences with the
        // two-byte long-form length (0x82) older agents always write, request id 234 (a leading
        // 00 keeps it positive), prtMarkerLifeCount.1.1 = Counter32 3000000000 (top bit set, so
        // again a leading 00) and sysName.0 = "Flur 2.OG".
        const string AgentResponse =
            "3082004B" + "020100" + "04067075626C6963" +
            "A282003C" + "020200EA" + "020100" + "020100" +
            "3082002E" +
            "3015" + "060C2B060102012B0A0201040101" + "410500B2D05E00" +
            "3015" + "06082B06010201010500" + "0409466C757220322E4F47";

        static byte[] Bytes(string hex)
        {
            return Tools.ConvertToByteArray(hex);
        }

        static string Hex(byte[] b)
        {
            return Tools.ConvertToHexString(b);
        }

        [Fact]
        public void SNMPMessage_BinaryParsedBack_KeepsIdCommandErrorsAndBindings()
        {
            // 200 bytes of text make the enclosing lengths long-form: 0x81, and 0x82 for the message.
            string descr = string.Concat(Enumerable.Repeat("Kopierer Flur 2.OG; ", 10));
            SNMPValue counter = new SNMPValue();
            counter.OID.Value = ASN1Value.String2OID("1.3.6.1.2.1.43.10.2.1.4.1.1");
            counter.Value = new ASN1Value(ASN_PDU.Counter32, 123456);
            SNMPValue text = new SNMPValue() { OID = new ASN1Value(ASN_PDU.OBJECT_IDENTIFIER, "1.3.6.1.2.1.1.1.0") };
            text.Value = new ASN1Value(ASN_PDU.OCTET_STRING, descr);
            SNMPMessage m = new SNMPMessage() { Command = ASN_PDU.SNMP_GetResponse, RequestId = 40000, CommunityString = "intern", ErrorStatus = 5, ErrorIndex = 2 };
            m.Values.Add(counter);
            m.Values.Add(text);

            byte[] bytes = m.Binary;
            Assert.Equal("3082", Hex(bytes.Take(2).ToArray()));

            SNMPMessage back = new SNMPMessage(bytes);
            Assert.Equal(ASN_PDU.SNMP_GetResponse, back.Command);
            Assert.Equal("intern", back.CommunityString);
            Assert.Equal(40000, back.RequestId);
            Assert.Equal(5, back.ErrorStatus);
            Assert.Equal(2, back.ErrorIndex);
            Assert.Equal(2, back.Values.Count);
            Assert.Equal("1.3.6.1.2.1.43.10.2.1.4.1.1", ASN1Value.OID2String(back.Values[0].OID.Value));
            Assert.Equal(123456, back.Values[0].Value.ToInteger());
            Assert.Equal(ASN_PDU.OCTET_STRING, back.Values[1].Value.Type);
            Assert.Equal(descr, back.Values[1].Value.Text);
        }

        [Fact]
        public void SNMPMessage_AgentGetResponse_GivesValuesAndTextsAsCallersSplitThem()
        {
            SNMPMessage m = new SNMPMessage(Bytes(AgentResponse));

            Assert.Equal(ASN_PDU.SNMP_GetResponse, m.Command);
            Assert.Equal(234, m.RequestId);
            Assert.Equal(0, m.ErrorStatus);
            Assert.Equal(2, m.Values.Count);
            Assert.Equal(ASN_PDU.Counter32, m.Values[0].Value.Type);
            Assert.Equal("3000000000", m.Values[0].Value.Text);
            Assert.Equal("Flur 2.OG", m.Values[1].Value.Text);

            string oid = m.Values[0].OID.Text;
            Assert.Equal("OID: 1.3.6.1.2.1.43.10.2.1.4.1.1", oid);
            Assert.Equal("1.3.6.1.2.1.43.10.2.1.4.1.1", oid.Split(' ')[1]);           // NetScanner, CopierSearcher
            Assert.Equal("1.3.6.1.2.1.1.5.0", m.Values[1].OID.Text.Split(':')[1].Trim()); // SNMP_Communication
        }

        [Fact]
        public void SNMPValue_FromHexBindingOrDottedOid()
        {
            // Full binding: prtMarkerLifeCount.1.1 = Counter32 1234
            SNMPValue v = new SNMPValue("3012060C2B060102012B0A0201040101410204D2");
            Assert.Equal("OID: 1.3.6.1.2.1.43.10.2.1.4.1.1", v.OID.Text);
            Assert.Equal("1234", v.Value.Text);

            // The binding without its SEQUENCE header: OID TLV first, then the value
            v = new SNMPValue("060C2B060102012B0A02010401020500");
            Assert.Equal("OID: 1.3.6.1.2.1.43.10.2.1.4.1.2", v.OID.Text);
            Assert.Equal(ASN_PDU.NULL, v.Value.Type);

            // Dotted: what stands before "1.3.6." is cut off; the value is NULL as in a request
            v = new SNMPValue("2.1.3.6.1.2.1.1.5.0");
            Assert.Equal("300C06082B060102010105000500", Hex(v.ToASN1Value().Binary));

            // Dotted without "1.3.6.": taken as it is
            Assert.Equal("OID: 1.0.8802.1.1.2.1.3.2.0", new SNMPValue("1.0.8802.1.1.2.1.3.2.0").OID.Text);
        }

        [Fact]
        public void ASN1Value_IntegerEdgeCases_MinimalTwosComplementBothWays()
        {
            Assert.Equal("0201FF", Hex(new ASN1Value(ASN_PDU.INTEGER, -1).Binary));
            Assert.Equal("02020080", Hex(new ASN1Value(ASN_PDU.INTEGER, 128).Binary));
            Assert.Equal("0202FF7F", Hex(new ASN1Value(ASN_PDU.INTEGER, -129).Binary));
            Assert.Equal("020480000000", Hex(new ASN1Value(ASN_PDU.INTEGER, int.MinValue).Binary));
            Assert.Equal("410500FFFFFFFF", Hex(new ASN1Value(ASN_PDU.Counter32, -1).Binary));

            Assert.Equal("-129", new ASN1Value(ASN_PDU.INTEGER, Bytes("FF7F")).Text);
            // An agent that leaves out the leading 00 of an unsigned type
            Assert.Equal("4294967295", new ASN1Value(ASN_PDU.Counter32, Bytes("FFFFFFFF")).Text);
            // Larger than int: Text keeps the number, ToInteger its low 32 bits
            ASN1Value large = new ASN1Value(ASN_PDU.INTEGER, Bytes("0080000001"));
            Assert.Equal("2147483649", large.Text);
            Assert.Equal(int.MinValue + 1, large.ToInteger());
        }

        [Fact]
        public void ASN1Value_OidWithMultiByteArcs_BothWays()
        {
            // X.690's example {2 999 3}: the first two arcs share one two-byte number
            Assert.Equal("883703", Hex(ASN1Value.String2OID("2.999.3")));
            Assert.Equal("2.999.3", ASN1Value.OID2String(Bytes("883703")));

            // Arcs of two (2699), three (16384) and five bytes (the largest arc)
            const string oid = "1.3.6.1.4.1.2699.16384.4294967295";
            byte[] b = ASN1Value.String2OID(oid);
            Assert.Equal("2B06010401950B8180008FFFFFFF7F", Hex(b));
            Assert.Equal(oid, ASN1Value.OID2String(b));
        }

        [Fact]
        public void ASN1Value_BinaryOctetString_GivesHexText()
        {
            // A MAC that is no UTF-8, one that is but holds control characters, and a C string
            // whose trailing NUL is dropped
            Assert.Equal("001BA9123456", new ASN1Value(ASN_PDU.OCTET_STRING, Bytes("001BA9123456")).Text);
            Assert.Equal("080027123456", new ASN1Value(ASN_PDU.OCTET_STRING, Bytes("080027123456")).Text);
            Assert.Equal("Flur", new ASN1Value(ASN_PDU.OCTET_STRING, Bytes("466C757200")).Text);
        }

        [Fact]
        public void SNMPMessage_MalformedOrTruncated_StaysEmpty()
        {
            byte[] full = Bytes(AgentResponse);
            byte[] cut = full.Take(full.Length - 1).ToArray();
            byte[] innerCut = (byte[])cut.Clone();
            innerCut[3] = 0x4A;     // outer length fits again, the PDU still claims one byte more

            byte[][] bad =
            {
                null, new byte[0], Bytes("30"),
                cut, innerCut,
                Bytes("3080020100"),            // indefinite length
                Bytes("3084FFFFFFFF020100"),    // length far past the end
                Bytes("1F810100"),              // multi-byte tag
                Bytes("0203010203")             // no SEQUENCE
            };
            foreach (byte[] b in bad)
            {
                SNMPMessage m = new SNMPMessage(b);
                Assert.Equal(ASN_PDU.SNMP_GetRequest, m.Command);
                Assert.Equal(0, m.RequestId);
                Assert.Empty(m.Values);
            }
        }

        [Fact]
        public void SNMPMessage_ErrorStatusReply_ReadsErrorFields()
        {
            // v1 answer noSuchName (2) on the first binding, which comes back with NULL
            SNMPMessage m = new SNMPMessage(Bytes(
                "3026" + "020100" + "04067075626C6963" +
                "A219" + "020105" + "020102" + "020101" +
                "300E" + "300C" + "06082B06010201010500" + "0500"));

            Assert.Equal(5, m.RequestId);
            Assert.Equal(2, m.ErrorStatus);
            Assert.Equal(1, m.ErrorIndex);
            Assert.Single(m.Values);
            Assert.Equal("", m.Values[0].Value.Text);
        }
    }
}
