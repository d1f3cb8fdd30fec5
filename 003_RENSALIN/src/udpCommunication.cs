/*
 * Builds request packets for networked card devices, sends them through a udpSocket and parses the
 * replies into card data, error descriptions, IP addresses and device identity. Each device
 * request constructs a udpBuffer from target address, site code, READ or WRIT command, group and
 * subcommand, and fills its data area. It then passes the buffer by reference to DoPacket, calls
 * DecodePacket and checks the reply's data length; a failed send or decode yields null or false.
 * CardInfo converts between the five-byte card image and typed fields, and the public SiteCode
 * field supplies the site code for overloads that omit it.
 */
using System;
using System.Collections.Generic;

using System.Net.Sockets;
using System.Net;


namespace RENSALIN
{
    public class udpCommunication
    {
        /// <summary>
        /// Card type codes fit in five bits, matching the 31 mask used when a card image is
        /// decoded.
        /// </summary>
        public enum CardTypes
        {
            None = 0,
            gMinus = 0x01,
            pPlus = 0x02,
            Program = 0x03,
            pMinus = 0x04,
            AB = 0x05,
            CB = 0x06,
            AV = 0x07,
            GB = 0x08,
            Clear = 0x09,
            Setup = 0x0a,
            gPlus = 0x0b,
            Kst = 0x0c,
            PB = 0x0d,
            HardwareTest = 0x0e,
            OnlineKST = 0x0f,
            idCard = 0x10,
            freeMinus = 0x11,
            freePlus = 0x12,
            PaysiPunkte = 0x13,
            PaysiGeld = 0x14
        }

        /// <summary>
        /// Maps a card type to a two-character code; None or an unlisted value yields an empty
        /// string. Some codes agree with GetCardTypeString, e.g. Clear gives M8 in both tables.
        /// </summary>
        public static string GetInternalCardtypeID(CardTypes type)
        {
            switch (type)
            {
                case CardTypes.gMinus:
                    return "S-";

                case CardTypes.pPlus:
                    return "S+";

                case CardTypes.Program:
                    return "SP";

                case CardTypes.pMinus:
                    return "SM";

                case CardTypes.AB:
                    return "M0";

                case CardTypes.CB:
                    return "M1";

                case CardTypes.AV:
                    return "M2";

                case CardTypes.GB:
                    return "M7";

                case CardTypes.Clear:
                    return "M8";

                case CardTypes.Setup:
                    return "MP";

                case CardTypes.gPlus:
                    return "SC";

                case CardTypes.Kst:
                    return "SK";

                case CardTypes.PB:
                    return "M6";

                case CardTypes.HardwareTest:
                    return "MT";

                case CardTypes.OnlineKST:
                    return "OK";

                case CardTypes.idCard:
                    return "ID";

                case CardTypes.freeMinus:
                    return "F-";

                case CardTypes.freePlus:
                    return "F+";

                case CardTypes.PaysiPunkte:
                    return "PP";

                case CardTypes.PaysiGeld:
                    return "PG";
            }

            return "";
        }

        /// <summary>
        /// Maps card types to the short labels that CardInfo stores in TypeID and prints in
        /// ToString; like the other table, it falls back to an empty string.
        /// </summary>
        public static string GetCardTypeString(CardTypes type)
        {
            switch (type)
            {
                case CardTypes.gMinus:
                    return "G-";

                case CardTypes.pPlus:
                    return "P+";

                case CardTypes.Program:
                    return "P";

                case CardTypes.pMinus:
                    return "P-";

                case CardTypes.AB:
                    return "AB";

                case CardTypes.CB:
                    return "CB";

                case CardTypes.AV:
                    return "AV";

                case CardTypes.GB:
                    return "GB";

                case CardTypes.Clear:
                    return "M8";

                case CardTypes.Setup:
                    return "S";

                case CardTypes.gPlus:
                    return "G+";

                case CardTypes.Kst:
                    return "K";

                case CardTypes.PB:
                    return "PB";

                case CardTypes.HardwareTest:
                    return "HT";

                case CardTypes.OnlineKST:
                    return "OK";

                case CardTypes.idCard:
                    return "ID";

                case CardTypes.freeMinus:
                    return "F-";

                case CardTypes.freePlus:
                    return "F+";

                case CardTypes.PaysiPunkte:
                    return "PP";

                case CardTypes.PaysiGeld:
                    return "PG";
            }

            return "";
        }

        public class CardInfo
        {
            /// <summary>
            /// Joins number, type label, value and site code with semicolons, e.g. a pPlus card No
            /// 42 with value 20 at site 7 gives No=42;P+;Value=20;SiteCode=7. Kst cards show
            /// CostCentre instead of a value, and money types format the value as currency in the
            /// current culture.
            /// </summary>
            public override string ToString()
            {
                return String.Join(";", new String[] { "No=" + No
                                                    , this.TypeID
                                                    , (Type == CardTypes.Kst) ? "KST=" + CostCentre : "Value=" + ((IsMoneyType) ? Value.ToString("C") : Value.ToString())
                                                    , "SiteCode=" + SiteCode }
                        );
            }

            public CardTypes Type;
            public string TypeID = "";
            public uint No;
            public ushort SiteCode;

            public decimal Value;

            public uint CostCentre;

            public CardInfo()
            {
            }
            /// <summary>
            /// Decodes a five-byte card image, and any other length leaves every field at its
            /// default, so Type stays None. The low five bits of byte 0 give the type and the top
            /// three bits select the layout; a layout above 1 leaves No and SiteCode at zero.
            /// </summary>
            public CardInfo(byte[] data)
            {
                if (data.Length != 5)
                    return;

                Type = (CardTypes)(data[0] & 31u);
                TypeID = GetCardTypeString(Type);

                if ((data[0] >> 5) == 0)
                { // Standard cards
                    // In the standard layout, No is 18 bits: bytes 1 and 2 give the low 16 and the
                    // top two bits of byte 4 give bits 16 and 17. SiteCode is 14 bits from byte 3
                    // and the low six bits of byte 4. For 01 34 12 07 41 this gives gMinus, No
                    // 0x11234 and SiteCode 0x107.
                    No = (uint)data[1] | ((uint)data[2] << 8) | ((data[4] & 192u) << 10);
                    SiteCode = (ushort)((uint)data[3] | ((data[4] & 63) << 8));
                }
                else if ((data[0] >> 5) == 1)
                { // Other Cards
                    // In the other layout, bytes 1 to 4 form a little-endian 32-bit number and
                    // SiteCode stays zero.
                    No = (uint)data[1] | ((uint)data[2] << 8) | ((uint)data[3] << 16) | ((uint)data[4] << 24);
                }
            }

            /// <summary>
            /// Reverses the constructor, choosing the layout by type rather than by the decoded
            /// format bits. Every type except idCard uses the standard layout, so the example image
            /// above re-encodes to the same five bytes. idCard sets flag 0x20 in byte 0 and writes
            /// No as four little-endian bytes.
            /// </summary>
            public byte[] Binary { get { if (IsHoerType) return new byte[5] { (byte)Type, (byte)(No & 0xff), (byte)((No >> 8) & 0xff), (byte)(SiteCode & 0xff), (byte)(((SiteCode >> 8) & 0x3f) + (((No >> 16) & 0x3) << 6))}; else return new byte[5] { (byte)((byte)Type | 0x20), (byte)(No & 0xff), (byte)((No >> 8) & 0xff), (byte)((No >> 16) & 0xff), (byte)((No >> 24) & 0xff) }; } }
            /// <summary>
            /// True for types whose value counts upward when charged; SubCardValue and TestCharge
            /// reverse their direction for these.
            /// </summary>
            public bool IsChargeDirectionUp { get { return (Type == CardTypes.gPlus || Type == CardTypes.pPlus || Type == CardTypes.Kst); } }
            /// <summary>
            /// Money values travel on the wire in thousandths, so these two types are scaled by
            /// 1000 in both directions.
            /// </summary>
            public bool IsMoneyType { get { return (Type == CardTypes.gPlus || Type == CardTypes.gMinus); } }
            public bool IsHoerType { get { return (Type != CardTypes.idCard); } }
            /// <summary>
            /// Only these types accept add and subtract in ChangeCardValue; all other types may
            /// only be set.
            /// </summary>
            public bool IsCustomerCard
            {
                get
                {
                    return (Type == CardTypes.gPlus ||
                            Type == CardTypes.gMinus ||
                            Type == CardTypes.pPlus ||
                            Type == CardTypes.pMinus ||
                            Type == CardTypes.freePlus ||
                            Type == CardTypes.freeMinus ||
                            Type == CardTypes.Kst ||
                            Type == CardTypes.idCard ||
                            Type == CardTypes.PaysiGeld ||
                            Type == CardTypes.PaysiPunkte ||
                            Type == CardTypes.Program
                            );
                }
            }
        }

        udpSocket _s;

        /// <summary>
        /// Default site code used by every overload that takes no SiteCode argument.
        /// </summary>
        public ushort SiteCode = 0;

        public udpCommunication(udpSocket socket)
        {
            _s = socket;
        }

        #region Cards

        public CardInfo GetCardInfo(IPAddress ip)
        {
            return GetCardInfo(ip, this.SiteCode);
        }

        /// <summary>
        /// Reads the card at the device with group 0xe0, subcommand 0x01. The reply must hold
        /// exactly 10 data bytes: the card image in 0 to 4, a three-byte value in 5 to 7 and two
        /// characters in 8 and 9.
        /// </summary>
        public CardInfo GetCardInfo(IPAddress ip, ushort SiteCode)
        {
            udpBuffer b = new udpBuffer(ip, SiteCode, udpCommand.READ, 0xe0, 0x01);

            if (!_s.DoPacket(ref b))
                return null;

            if (!b.DecodePacket())
                return null;

            if (b.DataLength != 10)
                return null;

            // A type field with all five bits set (31) is treated as no card present and yields
            // null.
            if ((b.buffer[b.DataStart] & 0x1f) == 31)
                return null;

            CardInfo info = new CardInfo(b.GetDataBytes(0, 5));
            // The device's own two characters replace the label the constructor derived from the
            // type.
            info.TypeID = ((char)(b.GetData(8, 1))).ToString() + ((char)(b.GetData(9, 1))).ToString();
            // e.g. a raw value of 12500 becomes 12.5 on a gMinus card and stays 12500 on a pPlus
            // card.
            info.Value = ((decimal)b.GetData(5, 3)) / (info.IsMoneyType ? 1000 : 1);

            return info;
        }

        /// <summary>
        /// Shared worker for set, subtract and add, chosen by subcommand 0x21, 0x22 or 0x23. It
        /// sends the card image plus the scaled amount, then rebuilds the card from the eight-byte
        /// reply, taking TypeID from the local table rather than from the device.
        /// </summary>
        CardInfo ChangeCardValue(IPAddress ip, ushort SiteCode, CardInfo cardinfo, decimal value, byte subcommand)
        {
            if (cardinfo == null || cardinfo.Type == CardTypes.None)
                return null;

            // A zero amount is rejected for add and subtract, while setting a card to zero is
            // allowed.
            if (subcommand != 0x21 && value == 0.0m)
                return null;

            udpBuffer b = new udpBuffer(ip, SiteCode, udpCommand.WRIT, 0xe0, subcommand);

            if (cardinfo.IsCustomerCard)
            {
                b.SetData(0, cardinfo.Binary);
                // The amount is scaled and truncated toward zero, e.g. 12.3456 on a money card
                // sends 12345. Only the low 24 bits are kept, and an amount that is negative or
                // beyond the uint range after scaling makes the cast throw OverflowException.
                b.SetData(5, ((uint)(value * (cardinfo.IsMoneyType ? 1000 : 1))) & 0xffffff);
                b.DataLength = 8;
            }
            else
            {
                // Cards outside the customer types only accept a set.
                if (subcommand != 0x21)
                    return null;

                b.SetData(0, cardinfo.Binary);
                b.SetData(5, ((uint)(value * (cardinfo.IsMoneyType ? 1000 : 1))) & 0xffffff);
                b.DataLength = 8;
            }

            if (!_s.DoPacket(ref b))
                return null;

            if (!b.DecodePacket())
                return null;

            if (b.DataLength != 8)
                return null;

            
            CardInfo rinfo = new CardInfo(b.GetDataBytes(0, 5));
            rinfo.TypeID = GetCardTypeString(rinfo.Type);
            rinfo.Value = ((decimal)b.GetData(5, 3)) / (rinfo.IsMoneyType ? 1000 : 1);

            //Value has not changed
            if (rinfo.Value == cardinfo.Value && subcommand != 0x21)
            {
                // Add and subtract must change the value, so an unchanged reply throws instead of
                // returning null; a set is never checked this way.
                throw new Exception("Value of card could not be changed (card value=" + cardinfo.Value + " / change value=" + value + ")");
            }


            return rinfo;
        }

        /// <summary>
        /// Writes the card's own current value back as the set value.
        /// </summary>
        public CardInfo SetCardValue(IPAddress ip, CardInfo cardinfo)
        {
            return SetCardValue(ip, this.SiteCode, cardinfo, cardinfo.Value);
        }

        public CardInfo SetCardValue(IPAddress ip, CardInfo cardinfo, decimal set_value)
        {
            return SetCardValue(ip, this.SiteCode, cardinfo, set_value);
        }

        public CardInfo SetCardValue(IPAddress ip, ushort SiteCode, CardInfo cardinfo, decimal set_value)
        {
            return ChangeCardValue(ip, SiteCode, cardinfo, set_value, 0x21);
        }

        /// <summary>
        /// Without an amount, the whole current value of cardinfo is passed as the amount to
        /// charge.
        /// </summary>
        public CardInfo SubCardValue(IPAddress ip, CardInfo cardinfo)
        {
            return SubCardValue(ip, this.SiteCode, cardinfo, cardinfo.Value);
        }

        public CardInfo SubCardValue(IPAddress ip, CardInfo cardinfo, decimal sub_value)
        {
            return SubCardValue(ip, this.SiteCode, cardinfo, sub_value);
        }

        /// <summary>
        /// Charging moves the counter in the card's charge direction: count-up types (gPlus, pPlus,
        /// Kst) send the add subcommand 0x23, and all others send 0x22.
        /// </summary>
        public CardInfo SubCardValue(IPAddress ip, ushort SiteCode, CardInfo cardinfo, decimal sub_value)
        {
            if (cardinfo.IsChargeDirectionUp)
                return ChangeCardValue(ip, SiteCode, cardinfo, sub_value, 0x23);
            else
                return ChangeCardValue(ip, SiteCode, cardinfo, sub_value, 0x22);
        }

        /// <summary>
        /// Without an amount, cardinfo.Value itself is sent as the amount to add.
        /// </summary>
        public CardInfo AddCardValue(IPAddress ip, CardInfo cardinfo)
        {
            return AddCardValue(ip, this.SiteCode, cardinfo, cardinfo.Value);
        }

        public CardInfo AddCardValue(IPAddress ip, CardInfo cardinfo, decimal add_value)
        {
            return AddCardValue(ip, this.SiteCode, cardinfo, add_value);
        }

        public CardInfo AddCardValue(IPAddress ip, ushort SiteCode, CardInfo cardinfo, decimal add_value)
        {
            return ChangeCardValue(ip, SiteCode, cardinfo, add_value, 0x23);
        }

        public decimal TestCharge(IPAddress ip, CardInfo cardinfo, decimal sub_value)
        {
            return TestCharge(ip, this.SiteCode, cardinfo, sub_value);
        }

        /// <summary>
        /// Computes locally, without sending a packet, the value a charge would leave: gMinus 10
        /// charged 3 gives 7, and gPlus 10 charged 3 gives 13.
        /// </summary>
        public decimal TestCharge(IPAddress ip, ushort SiteCode, CardInfo cardinfo, decimal sub_value)
        {
            if (!cardinfo.IsChargeDirectionUp)
                return (cardinfo.Value - sub_value);
            else
                return (cardinfo.Value + sub_value);
        }

        public bool ReturnCard(IPAddress ip)
        {
            return ReturnCard(ip, this.SiteCode);
        }

        /// <summary>
        /// Sends WRIT with group 0xe0, subcommand 0x41, and succeeds only when the reply is exactly
        /// the two characters OK.
        /// </summary>
        public bool ReturnCard(IPAddress ip, ushort SiteCode)
        {
            udpBuffer b = new udpBuffer(ip, SiteCode, udpCommand.WRIT, 0xe0, 0x41);

            if (!_s.DoPacket(ref b))
                return false;

            if (!b.DecodePacket())
                return false;

            if (b.DataLength != 2)
                return false;

            return b.GetDataString(0x00).Equals("OK");
        }

        public CardErrorInfo GetCardErrorInfo(IPAddress ip)
        {
            return GetCardErrorInfo(ip, this.SiteCode);
        }

        /// <summary>
        /// Immutable pair of message text and numeric code, built by GetCardErrorInfo.
        /// </summary>
        public class CardErrorInfo
        {
            string _text;
            uint _code;

            public string Text { get { return _text; } }
            public uint Code { get { return _code; } }

            public CardErrorInfo(string text, uint code)
            {
                _text = text;
                _code = code;
            }
        }

        /// <summary>
        /// Requests the card error state with subcommand 0x0f, and a reply of exactly four data
        /// bytes means no error, code 0. Otherwise byte 0 is the code; bytes 1 to 4 carry a card
        /// number for codes 4, 11 and 12, and bytes 5 and 6 a device number for code 12.
        /// </summary>
        public CardErrorInfo GetCardErrorInfo(IPAddress ip, ushort SiteCode)
        {
            udpBuffer b = new udpBuffer(ip, SiteCode, udpCommand.WRIT, 0xe0, 0x0f);

            if (!_s.DoPacket(ref b))
                return null;

            if (!b.DecodePacket())
                return null;


            if (b.DataLength == 4)
                return new CardErrorInfo("No Error", 0);

            uint errorcode = (uint)b.GetData(0, 1);

            switch (errorcode)
            {
                case 1:
                    return new CardErrorInfo("Unknown card", errorcode);
                case 2:
                    return new CardErrorInfo("Card defect", errorcode);
                case 3:
                    return new CardErrorInfo("Wrong site code", errorcode);
                case 4:
                    return new CardErrorInfo("Wrong card (" + b.GetData(1, 4) + ")", errorcode);
                case 11:
                    return new CardErrorInfo("Card " + b.GetData(1, 4) + " blocked ", errorcode);
                case 12:
                    return new CardErrorInfo("Card " + b.GetData(1, 4) + " empty-marked at device " + b.GetData(5, 2), errorcode);
            }

            // Codes without a text get code 0xffff here, not the code the device sent.
            return new CardErrorInfo("Unknown error", 0xffffu);
        }

        #endregion Cards

        #region Network

        /// <summary>
        /// grp_com packs the group in the high byte and the command in the low byte, e.g. 0x0102
        /// selects group 1, command 2.
        /// </summary>
        public IPAddress GetIPAddress(IPAddress ip, ushort grp_com)
        {
            return GetIPAddress(ip, this.SiteCode, (byte)((grp_com >> 8) & 0xff), (byte)(grp_com & 0xff));
        }

        public IPAddress GetIPAddress(IPAddress ip, byte grp, byte com)
        {
            return GetIPAddress(ip, this.SiteCode, grp, com);
        }

        /// <summary>
        /// Expects exactly four data bytes and returns them as an IPv4 address in the order
        /// received.
        /// </summary>
        public IPAddress GetIPAddress(IPAddress ip, ushort SiteCode, byte grp, byte com)
        {
            udpBuffer b = new udpBuffer(ip, SiteCode, udpCommand.READ, grp, com);

            if (!_s.DoPacket(ref b))
                return null;

            if (!b.DecodePacket())
                return null;

            if (b.DataLength != 4)
                return null;

            return new IPAddress(b.GetDataBytes(0, 4));
        }

        public IPAddress SetIPAddress(IPAddress ip, ushort grp_com, IPAddress value)
        {
            return SetIPAddress(ip, this.SiteCode, (byte)((grp_com >> 8) & 0xff), (byte)(grp_com & 0xff), value);
        }

        public IPAddress SetIPAddress(IPAddress ip, byte grp, byte com, IPAddress value)
        {
            return SetIPAddress(ip, this.SiteCode, grp, com, value);
        }

        /// <summary>
        /// A null value returns null without sending anything. Otherwise the address bytes are
        /// written and the address echoed in the four-byte reply is returned.
        /// </summary>
        public IPAddress SetIPAddress(IPAddress ip, ushort SiteCode, byte grp, byte com, IPAddress value)
        {
            if (value == null)
                return null;

            udpBuffer b = new udpBuffer(ip, SiteCode, udpCommand.WRIT, grp, com);
            b.SetData(0, value.GetAddressBytes());
            b.DataLength = 4;

            if (!_s.DoPacket(ref b))
                return null;

            if (!b.DecodePacket())
                return null;

            if (b.DataLength != 4)
                return null;

            return new IPAddress(b.GetDataBytes(0, 4));
        }
        #endregion Network

        #region DeviceAuthentification
        /// <summary>
        /// Immutable result of AuthenticateDevice.
        /// </summary>
        public class DeviceAuthentificationInfo
        {
            uint _protver;
            public uint ProtocolVersion { get { return _protver; } }

            uint _decpos;
            public uint DecimalPositions { get { return _decpos; } }

            string _mac;
            public string MAC_Address { get { return _mac; } }

            uint _no;
            public uint DeviceNo { get { return _no; } }

            public DeviceAuthentificationInfo(uint protocolversion, uint decimalpositions, string macaddress, uint deviceno)
            {
                _protver = protocolversion;
                _decpos = decimalpositions;
                _mac = macaddress;
                _no = deviceno;
            }
        }

        public DeviceAuthentificationInfo AuthenticateDevice(IPAddress ip, ref byte[] randombytes)
        {
            return AuthenticateDevice(ip, this.SiteCode, ref randombytes);
        }

        /// <summary>
        /// Sends byte 0x01 followed by a 23-byte challenge, checks the reply's first 13 bytes
        /// against a transform of the challenge, then unmasks the device's identity from the rest.
        /// randombytes is passed by ref so a generated challenge is handed back to the caller.
        /// </summary>
        public DeviceAuthentificationInfo AuthenticateDevice(IPAddress ip, ushort SiteCode, ref byte[] randombytes)
        {
            // A null challenge is replaced by 23 fresh nonzero random bytes.
            if (randombytes == null)
            {
                randombytes = new byte[23];
                using (System.Security.Cryptography.RNGCryptoServiceProvider random = new System.Security.Cryptography.RNGCryptoServiceProvider())
                    random.GetNonZeroBytes(randombytes);
            }

            if (randombytes.Length != 23)
                throw new Exception("Length of random is not 23 (length = " + randombytes.Length + ")");

            // Caller-supplied challenges must also be 23 bytes with no zero byte; otherwise an
            // exception is thrown before anything is sent.
            for (int c = 0; c < 23; c++)
            {
                if (randombytes[c] == 0)
                    throw new Exception("All random bytes must be greather than zero. We suggest use of System.Security.Cryptography.RNGCryptoServiceProvider().GetNonZeroBytes()");
            }

            udpBuffer b = new udpBuffer(ip, SiteCode, udpCommand.READ, 0x00, 0x05);

            // The challenge is copied directly into the buffer after data byte 0, which SetData
            // then sets to 0x01; DataLength 24 covers both.
            randombytes.CopyTo(b.buffer, b.DataStart + 1);

            b.SetData(0, (byte)0x01);
            b.DataLength = 24;

            if (!_s.DoPacket(ref b))
                return null;

            if (!b.DecodePacket())
                return null;

            if (b.DataLength != 24)
                return null;

            // The reply must carry 24 data bytes with 0x01 in byte 0.
            if (b.GetData(0, 1) != 0x01)
                return null;

            byte[] comprandom = new byte[23];
            randombytes.CopyTo(comprandom, 0);

            // The first 13 challenge bytes are XORed with 0x5a and nibble-swapped, e.g. 0x12
            // becomes 0x48 and then 0x84; bytes 13 to 22 stay as sent.
            for (int c = 0; c <= 12; c++)
            {
                comprandom[c] ^= 0x5a;

                byte high = (byte)(comprandom[c] >> 4);
                byte low = (byte)(comprandom[c] << 4);

                comprandom[c] = (byte)(high + low);
            }

            // Reply data bytes 1 to 13 must equal those 13 transformed bytes; any mismatch rejects
            // the device with null.
            for (int c = 1; c <= 13; c++)
            {
                if (comprandom[c - 1] != b.buffer[b.DataStart + c]) return null;
            }

            // Reply data bytes 14 to 23 are unmasked in place by subtracting challenge bytes 13 to
            // 22, with the byte arithmetic wrapping modulo 256.
            for (int c = 14; c <= 23; c++)
            {
                b.buffer[b.DataStart + c] -= comprandom[c - 1];
            }

            // After unmasking, data byte 15 is the protocol version, byte 14 the decimal
            // positions, bytes 16 to 21 the MAC rendered as hex and bytes 22 and 23 the device
            // number.
            return new DeviceAuthentificationInfo(
                (uint)b.GetData(0x0f, 1),
                (uint)b.GetData(0x0e, 1),
                Tools.ConvertToHexString(b.GetDataBytes(0x10, 6)),
                (uint)b.GetData(0x16, 2));
        }
        #endregion DeviceAuthentification
    }
}
