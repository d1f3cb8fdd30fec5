using System;
using System.Collections.Generic;
using System.Net;
using System.Numerics;
using System.Text;

namespace RENSALIN
{
    /// <summary>
    /// One BER element: tag (Type), content bytes (Value) and the whole TLV (Binary).
    /// </summary>
    public class ASN1Value
    {
        public ASN_PDU Type = ASN_PDU.NULL;

        private byte[] _value = new byte[0];

        /// <summary>
        /// Content bytes without tag and length; never null (null is stored as empty).
        /// </summary>
        public byte[] Value
        {
            get { return _value; }
            set { _value = value ?? new byte[0]; }
        }

        /// <summary>
        /// Empty NULL element, the value of a binding in a request
        /// </summary>
        public ASN1Value()
        {
        }

        /// <summary>
        /// A dotted OID for OBJECT_IDENTIFIER, UTF-8 text for every other type
        /// </summary>
        public ASN1Value(ASN_PDU type, string text)
        {
            Type = type;
            if (text == null) return;
            Value = (type == ASN_PDU.OBJECT_IDENTIFIER) ? String2OID(text) : Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// INTEGER (and other types) as minimal two's complement, the unsigned application types
        /// as unsigned number; NULL and the v2 exceptions stay empty.
        /// </summary>
        public ASN1Value(ASN_PDU type, int number)
        {
            Type = type;
            switch (type)
            {
                case ASN_PDU.NULL:
                case ASN_PDU.noSuchObject:
                case ASN_PDU.noSuchInstance:
                case ASN_PDU.endOfMibView:
                    return;
                case ASN_PDU.Counter32:
                case ASN_PDU.Gauge32:
                case ASN_PDU.TimeTicks:
                case ASN_PDU.Counter64:
                    Value = BigEndian(new BigInteger((uint)number));
                    return;
            }
            Value = BigEndian(new BigInteger(number));
        }

        public ASN1Value(ASN_PDU type, byte[] value)
        {
            Type = type;
            Value = value;
        }

        /// <summary>
        /// Tag, length (short form up to 127, else 0x81..0x84 and the length bytes) and content
        /// </summary>
        public byte[] Binary
        {
            get
            {
                int len = _value.Length;
                List<byte> b = new List<byte>(len + 6);
                b.Add((byte)Type);
                if (len < 0x80)
                    b.Add((byte)len);
                else
                {
                    int n = (len > 0xFFFFFF) ? 4 : (len > 0xFFFF) ? 3 : (len > 0xFF) ? 2 : 1;
                    b.Add((byte)(0x80 | n));
                    for (int i = n - 1; i >= 0; i--)
                        b.Add((byte)(len >> (8 * i)));
                }
                b.AddRange(_value);
                return b.ToArray();
            }
        }

        /// <summary>
        /// Readable form: INTEGER signed decimal; Counter32, Gauge32, TimeTicks, Counter64 unsigned
        /// decimal; OCTET_STRING its text, or hex ("001BA9123456") when it is binary (e.g. a MAC);
        /// OBJECT_IDENTIFIER "OID: 1.3.6..."; IpAddress dotted quad; NULL empty; the v2 exceptions
        /// their name; anything else hex.
        /// </summary>
        public string Text
        {
            get
            {
                switch (Type)
                {
                    case ASN_PDU.INTEGER:
                        return Number(false).ToString();
                    case ASN_PDU.Counter32:
                    case ASN_PDU.Gauge32:
                    case ASN_PDU.TimeTicks:
                    case ASN_PDU.Counter64:
                        return Number(true).ToString();
                    case ASN_PDU.OCTET_STRING:
                        return Printable(_value) ?? Tools.ConvertToHexString(_value);
                    case ASN_PDU.OBJECT_IDENTIFIER:
                        return "OID: " + OID2String(_value);
                    case ASN_PDU.IpAddress:
                        if (_value.Length == 4) return new IPAddress(_value).ToString();
                        break;
                    case ASN_PDU.NULL:
                        return "";
                    case ASN_PDU.noSuchObject:
                    case ASN_PDU.noSuchInstance:
                    case ASN_PDU.endOfMibView:
                        return Type.ToString();
                }
                return Tools.ConvertToHexString(_value);
            }
        }

        /// <summary>
        /// The number of INTEGER, Counter32, Gauge32, TimeTicks or Counter64 (its low 32 bits when it
        /// does not fit); 0 for every other type.
        /// </summary>
        public int ToInteger()
        {
            switch (Type)
            {
                case ASN_PDU.INTEGER:
                case ASN_PDU.Counter32:
                case ASN_PDU.Gauge32:
                case ASN_PDU.TimeTicks:
                case ASN_PDU.Counter64:
                    return unchecked((int)(uint)(Number(Type != ASN_PDU.INTEGER) & uint.MaxValue));
            }
            return 0;
        }

        /// <summary>
        /// Content as big-endian two's complement (INTEGER) or unsigned number
        /// </summary>
        private BigInteger Number(bool unsigned)
        {
            // BigInteger reads little-endian two's complement; the extra top byte gives the sign.
            byte[] b = new byte[_value.Length + 1];
            for (int i = 0; i < _value.Length; i++)
                b[i] = _value[_value.Length - 1 - i];
            if (!unsigned && _value.Length > 0 && _value[0] >= 0x80)
                b[_value.Length] = 0xFF;
            return new BigInteger(b);
        }

        private static byte[] BigEndian(BigInteger n)
        {
            byte[] b = n.ToByteArray();     // minimal two's complement, little-endian
            Array.Reverse(b);
            return b;
        }

        /// <summary>
        /// The bytes as text when they are valid UTF-8 without control characters (trailing NULs
        /// of C strings dropped), else null
        /// </summary>
        private static string Printable(byte[] b)
        {
            int n = b.Length;
            while (n > 1 && b[n - 1] == 0) n--;
            string s;
            try
            {
                s = new UTF8Encoding(false, true).GetString(b, 0, n);
            }
            catch (ArgumentException)
            {
                return null;
            }
            foreach (char c in s)
                if (char.IsControl(c) && c != '\t' && c != '\r' && c != '\n') return null;
            return s;
        }

        /// <summary>
        /// Content bytes of a dotted OID ("1.3.6.1.2.1.1.1"), arcs in base 128; a label before it
        /// ("OID: ...") and a leading dot are skipped. Throws FormatException on bad text.
        /// </summary>
        public static byte[] String2OID(string oid)
        {
            List<byte> bytes = new List<byte>();
            if (oid == null) return bytes.ToArray();
            string s = oid.Trim();
            s = s.Substring(s.LastIndexOfAny(new char[] { ' ', ':' }) + 1).TrimStart('.');
            if (s.Length == 0) return bytes.ToArray();

            string[] parts = s.Split('.');
            ulong[] arcs = new ulong[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                arcs[i] = uint.Parse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
            if (arcs[0] > 2 || (arcs.Length > 1 && arcs[0] < 2 && arcs[1] >= 40))
                throw new FormatException("Invalid OID: " + oid);

            // The first two arcs share one number: 40 * first + second.
            AddArc(bytes, arcs[0] * 40 + (arcs.Length > 1 ? arcs[1] : 0));
            for (int i = 2; i < arcs.Length; i++)
                AddArc(bytes, arcs[i]);
            return bytes.ToArray();
        }

        private static void AddArc(List<byte> bytes, ulong arc)
        {
            int start = bytes.Count;
            bytes.Add((byte)(arc & 0x7F));
            while ((arc >>= 7) != 0)
                bytes.Insert(start, (byte)(0x80 | (arc & 0x7F)));
        }

        /// <summary>
        /// Dotted text of OID content bytes; an unfinished last arc is left out
        /// </summary>
        public static string OID2String(byte[] oid)
        {
            StringBuilder sb = new StringBuilder();
            if (oid == null) return "";
            ulong arc = 0;
            foreach (byte b in oid)
            {
                arc = (arc << 7) | (uint)(b & 0x7F);
                if ((b & 0x80) != 0) continue;
                if (sb.Length == 0)
                {
                    ulong first = (arc < 80) ? arc / 40 : 2;
                    sb.Append(first).Append('.').Append(arc - 40 * first);
                }
                else
                    sb.Append('.').Append(arc);
                arc = 0;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads one element at pos and moves pos behind it. Null when the bytes up to end hold no
        /// complete element (too short, multi-byte tag, indefinite or oversized length).
        /// </summary>
        internal static ASN1Value Read(byte[] data, ref int pos, int end)
        {
            if (pos + 2 > end || (data[pos] & 0x1F) == 0x1F) return null;
            int p = pos + 2;
            long len = data[pos + 1];
            if (len == 0x80) return null;
            if (len > 0x80)
            {
                int n = (int)len & 0x7F;
                if (n > 4 || p + n > end) return null;
                len = 0;
                for (int i = 0; i < n; i++)
                    len = (len << 8) | data[p++];
            }
            if (len > end - p) return null;

            byte[] value = new byte[len];
            Array.Copy(data, p, value, 0, (int)len);
            ASN1Value v = new ASN1Value((ASN_PDU)data[pos], value);
            pos = p + (int)len;
            return v;
        }
    }
}
