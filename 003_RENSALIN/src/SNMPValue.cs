/*
 * Holds one SNMP binding as an OID and a value, both ASN1Value, and can build one from text. A
 * string of hex digits is read as an encoded binding; a dotted string is read as an OID with an
 * empty value. ToASN1Value returns the two-part sequence that SNMPMessage.Binary places in its
 * binding list.
 */
using System;
using System.Net.Sockets;

namespace RENSALIN
{
    public class SNMPValue
    {
        public ASN1Value OID = new ASN1Value();
        public ASN1Value Value = new ASN1Value();

        public SNMPValue()
        {
            OID.Type = ASN_PDU.OBJECT_IDENTIFIER;
        }

        /// <summary>
        /// Accepts only the ASCII characters 0–9, a–f and A–F.
        /// </summary>
        public static bool IsHex(char c)
        {
            return
                (c >= '0' && c <= '9') ||
                (c >= 'a' && c <= 'f') ||
                (c >= 'A' && c <= 'F');
        }

        /// <summary>
        /// A string of digits only, such as "1234", passes both tests and is read as hex. Any other
        /// character, including a space, fails both tests, so OID and Value stay empty.
        /// </summary>
        public SNMPValue(string oidstring)
        {
            OID.Type = ASN_PDU.OBJECT_IDENTIFIER;
            bool allHex = true;
            bool allDots = true;
            foreach (char c in oidstring)
            {
                allHex &= IsHex(c);
                allDots &= char.IsDigit(c) || c == '.';
            }

            if (allHex)
            {
                byte[] bytes = Tools.ConvertToByteArray(oidstring.Trim());
                // Empty input or any input that does not convert back to the full hex length leaves
                // OID empty and Value untouched.
                if (bytes.Length == 0 || bytes.Length * 2 != oidstring.Trim().Length) return;
                // A bare OID element is wrapped in a sequence header with a one-byte length. The
                // 127-byte limit keeps that length in a single byte.
                if (bytes[0] == (byte)ASN_PDU.OBJECT_IDENTIFIER)
                {
                    if (bytes.Length > 127) return;
                    byte[] tmpbytes = new byte[bytes.Length + 2];
                    tmpbytes[0] = (byte)ASN_PDU.SEQUENCE;
                    tmpbytes[1] = (byte)(bytes.Length & 0xff);
                    bytes.CopyTo(tmpbytes, 2);
                    bytes = tmpbytes;
                }

                if (bytes[0] == (byte)ASN_PDU.SEQUENCE)
                {
                    ASN1Message m = new ASN1Message(bytes);
                    OID = m.Values[0];
                    Value = m.Values[1];
                }
            }
            else
                if (allDots)
                {
                    // Anything before "1.3.6." is cut off. If "1.3.6." is absent, the string is taken
                    // as it is.
                    int i1 = oidstring.IndexOf("1.3.6.");

                    // For example, "0.1.3.6.1.2.1" becomes "1.3.6.1.2.1".
                    OID = new ASN1Value(ASN_PDU.OBJECT_IDENTIFIER, i1 < 0 ? oidstring : "1.3.6." + oidstring.Substring(i1 + "1.3.6.".Length));
                    Value = new ASN1Value();
                }
        }

        /// <summary>
        /// Wraps OID and Value into one two-part sequence, in that order.
        /// </summary>
        public ASN1Value ToASN1Value()
        {
            ASN1Message m = new ASN1Message()
            {
                Type = ASN_PDU.SEQUENCE,

                Values = { OID, Value }
            };
            return m.ToASN1Value();
        }


    }
}
