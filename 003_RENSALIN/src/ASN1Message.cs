using System.Collections.Generic;

namespace RENSALIN
{
    /// <summary>
    /// A constructed BER element (SEQUENCE or PDU) with its direct children in Values
    /// </summary>
    public class ASN1Message
    {
        public ASN_PDU Type;
        public List<ASN1Value> Values = new List<ASN1Value>();

        /// <summary>
        /// Empty SEQUENCE
        /// </summary>
        public ASN1Message()
        {
            Type = ASN_PDU.SEQUENCE;
        }

        /// <summary>
        /// Parses one element and, when it is constructed, its children; bytes behind it are
        /// ignored. Never throws: input that is no complete element leaves Type 0 and Values
        /// empty, so callers checking Type and Values.Count drop it.
        /// </summary>
        public ASN1Message(byte[] data)
        {
            if (data == null) return;
            int pos = 0;
            ASN1Value element = ASN1Value.Read(data, ref pos, data.Length);
            if (element == null) return;

            // Bit 0x20 marks a constructed element (SEQUENCE 0x30, PDUs 0xA0..0xA7).
            if (((byte)element.Type & 0x20) != 0)
            {
                byte[] content = element.Value;
                pos = 0;
                while (pos < content.Length)
                {
                    ASN1Value v = ASN1Value.Read(content, ref pos, content.Length);
                    if (v == null)
                    {
                        Values.Clear();
                        return;
                    }
                    Values.Add(v);
                }
            }
            Type = element.Type;
        }

        /// <summary>
        /// The element as one value: the children's TLVs in a row are its content
        /// </summary>
        public ASN1Value ToASN1Value()
        {
            List<byte> content = new List<byte>();
            foreach (ASN1Value v in Values)
                content.AddRange(v.Binary);
            return new ASN1Value(Type, content.ToArray());
        }

        public byte[] Binary
        {
            get { return ToASN1Value().Binary; }
        }
    }
}
