/*
 * Holds the settings, counter readings and connection objects of one copier, and builds the binary
 * request used to read its counters. CreateQuestion reads the comma-separated Cnt strings, stores
 * how many entries each one holds in the matching Anz fields, and packs their hex digits together
 * with No into Question. It must be called again after any Cnt string or No changes, because
 * nothing else updates Question. Clone gives an independent copy of the data fields, but the copy
 * has no socket objects.
 */
using System;
using System.Net;

namespace RENSALIN
{
    public class CopierData
    {
        /// <summary>
        /// The four Counters objects and Customer start non-null here, but Clone sets them to null
        /// in the copy when the source's are null.
        /// </summary>
        public Counters Total = new Counters();
        public Counters Periode = new Counters();
        public Counters Week = new Counters();
        public Counters Day = new Counters();
        public Customer Customer = new Customer();

        /// <summary>
        /// Clone does not carry these over, so a copy starts with both set to null.
        /// </summary>
        public udpSocket sockUDP;
        public snmpSocket sockSNMP;

        public DateTime InUsage;
        public bool AltView;
        public byte AltViewPos;
        public bool PlusView;

        public bool prc_prints_equ;
        public bool bColor;

        /// <summary>
        /// Defaults to 1. CreateQuestion writes it as four hex digits, so 26 becomes "001A".
        /// </summary>
        public ushort No;
        public string Model;
        public string Group;
        public string Info;

        public string ErrorMessage;

        public IPAddress IP;

        /// <summary>
        /// Each Cnt string is a comma-separated list of hex fragments. CreateQuestion removes the
        /// commas, appends the fragments in a fixed order and reads every two characters as one
        /// byte.
        /// </summary>
        public string CntTotal;
        public string CntA3;
        public string CntCP_1CL;
        public string CntCP_FCL;
        public string CntPrt_SW;
        public string CntPrt_FCL;
        public string CntScn;
        public string CntFax;

        /// <summary>
        /// CreateQuestion sets each of these to the number of comma-separated entries in the
        /// matching Cnt string, or to 0 when that string is null or blank. It never writes
        /// AnzCP_1CL; the CntCP_1CL entries are added to AnzCP_FCL instead.
        /// </summary>
        public byte AnzTotal;
        public byte AnzA3;
        public byte AnzCP_1CL;
        public byte AnzCP_FCL;
        public byte AnzPrt_SW;
        public byte AnzPrt_FCL;
        public byte AnzScn;
        public byte AnzFax;

        /// <summary>
        /// Null until CreateQuestion first runs, then holds the bytes it built.
        /// </summary>
        public byte[] Question;
        public byte[] LastAnswer;
        public long[] LastCounters; // Last counter reading

        public UInt32 lstA3;
        public UInt32 lstCP_1CL;
        public UInt32 lstCP_FCL;
        public UInt32 lstPRT_SW;
        public UInt32 lstPRT_FCL;
        public UInt32 lstSCN;
        public UInt32 lstTOT;

        public bool firstAns;

        public bool CanonCounterStart;

        public UInt16 pckCntSNMP;
        public UInt16 pckCntUDP;

        public DateTime UsedSince;

        public UInt32 CntTO;
        public bool CntDblClk;
        public bool CntSepA3;
        public bool Equ_Prt_Cp;
        public bool Equ_1CL_SW;
        public string Pricelist;
        public bool SNMP;

        public IPAddress cbIP;
        public byte cbIF;
        public bool cbRelOn;

        /// <summary>
        /// Clone does not assign this, so a copy starts with it null.
        /// </summary>
        public Canon sockCanon;

        public CopierData()
        {
            this.No = 1;
            this.Model = "";
            this.Info = "";
            this.ErrorMessage = "";

            this.pckCntSNMP = 0;
            this.pckCntUDP = 0;

            // Set to the creation time; Clone then overwrites it with the source's value.
            this.UsedSince = DateTime.Now;

            this.IP = new IPAddress(0);
            this.cbIP = new IPAddress(0);
            this.AltView = false;
            this.AltViewPos = 0;
            this.PlusView = true;

            this.firstAns = true;
            this.CanonCounterStart = true;

            this.cbRelOn = false;
        }

        /// <summary>
        /// Creates the copy through the constructor and then overwrites its fields. Counters and
        /// Customer are copied through their own Clone, and byte arrays are copied into new arrays.
        /// LastCounters, CanonCounterStart and sockCanon are not assigned, so the copy keeps the
        /// constructor's values for them: null, true and null.
        /// </summary>
        public CopierData Clone()
        {
            CopierData newData = new CopierData();
            newData.Total = null;
            if (this.Total != null)
                newData.Total = this.Total.Clone();
            newData.Periode = null;
            if (this.Periode != null)
                newData.Periode = this.Periode.Clone();
            newData.Week = null;
            if (this.Week != null)
                newData.Week = this.Week.Clone();
            newData.Day = null;
            if (this.Day != null)
                newData.Day = this.Day.Clone();
            newData.Customer = null;
            if (this.Customer != null)
                newData.Customer = this.Customer.Clone();

            // The copy starts without sockets; both fields end up null.
            newData.sockUDP = null;
            if (newData.sockUDP != null)
                newData.sockUDP = new udpSocket();

            newData.sockSNMP = null;
            if (newData.sockSNMP != null)
                newData.sockSNMP = new snmpSocket();

            newData.InUsage = this.InUsage;
            newData.AltView = this.AltView;
            newData.AltViewPos = this.AltViewPos;
            newData.PlusView = this.PlusView;

            newData.prc_prints_equ = this.prc_prints_equ;
            newData.bColor = this.bColor;

            newData.No = this.No;
            newData.Model = null;
            if (this.Model != null)
                newData.Model = this.Model.Clone() as String;
            newData.Group = null;
            if (this.Group != null)
                newData.Group = this.Group.Clone() as String;
            newData.Info = null;
            if (this.Info != null)
                newData.Info = this.Info.Clone() as String;

            newData.ErrorMessage = null;
            if (this.ErrorMessage != null)
                newData.ErrorMessage = this.ErrorMessage.Clone() as String;

            // IP and cbIP copy the reference, so the copy shares the same IPAddress objects as the
            // source.
            newData.IP = this.IP;

            newData.CntTotal = null;
            if (this.CntTotal != null)
                newData.CntTotal = this.CntTotal.Clone() as String;
            newData.CntA3 = null;
            if (this.CntA3 != null)
                newData.CntA3 = this.CntA3.Clone() as String;
            newData.CntCP_1CL = null;
            if (this.CntCP_1CL != null)
                newData.CntCP_1CL = this.CntCP_1CL.Clone() as String;
            newData.CntCP_FCL = null;
            if (this.CntCP_FCL != null)
                newData.CntCP_FCL = this.CntCP_FCL.Clone() as String;
            newData.CntPrt_SW = null;
            if (this.CntPrt_SW != null)
                newData.CntPrt_SW = this.CntPrt_SW.Clone() as String;
            newData.CntPrt_FCL = null;
            if (this.CntPrt_FCL != null)
                newData.CntPrt_FCL = this.CntPrt_FCL.Clone() as String;
            newData.CntScn = null;
            if (this.CntScn != null)
                newData.CntScn = this.CntScn.Clone() as String;
            newData.CntFax = null;
            if (this.CntFax != null)
                newData.CntFax = this.CntFax.Clone() as String;

            newData.AnzTotal = this.AnzTotal;
            newData.AnzA3 = this.AnzA3;
            newData.AnzCP_1CL = this.AnzCP_1CL;
            newData.AnzCP_FCL = this.AnzCP_FCL;
            newData.AnzPrt_SW = this.AnzPrt_SW;
            newData.AnzPrt_FCL = this.AnzPrt_FCL;
            newData.AnzScn = this.AnzScn;
            newData.AnzFax = this.AnzFax;

            newData.Question = null;
            // Array.Clone gives a new array with the same bytes, so changing the copy's Question
            // or LastAnswer leaves the source unchanged.
            if (this.Question != null)
                newData.Question = this.Question.Clone() as byte[];
            newData.LastAnswer = null;
            if (this.LastAnswer != null)
                newData.LastAnswer = this.LastAnswer.Clone() as byte[];

            newData.lstA3 = this.lstA3;
            newData.lstCP_1CL = this.lstCP_1CL;
            newData.lstCP_FCL = this.lstCP_FCL;
            newData.lstPRT_SW = this.lstPRT_SW;
            newData.lstPRT_FCL = this.lstPRT_FCL;
            newData.lstSCN = this.lstSCN;
            newData.lstTOT = this.lstTOT;

            newData.firstAns = this.firstAns;

            newData.pckCntSNMP = this.pckCntSNMP;
            newData.pckCntUDP = this.pckCntUDP;

            newData.UsedSince = this.UsedSince;

            newData.CntTO = this.CntTO;
            newData.CntDblClk = this.CntDblClk;
            newData.CntSepA3 = this.CntSepA3;
            newData.Equ_Prt_Cp = this.Equ_Prt_Cp;
            newData.Equ_1CL_SW = this.Equ_1CL_SW;
            newData.Pricelist = null;
            if (this.Pricelist != null)
                newData.Pricelist = this.Pricelist.Clone() as String;
            newData.SNMP = this.SNMP;

            newData.cbIP = this.cbIP;
            newData.cbIF = this.cbIF;
            newData.cbRelOn = this.cbRelOn;
                        
            return newData;
        }

        /// <summary>
        /// Builds Question as nested blocks, innermost first. It starts with the joined counter
        /// fragments, then adds fixed pieces and No around them. Each wrapper prefix is followed by
        /// a two-byte big-endian count of the bytes inside it.
        /// </summary>
        public void CreateQuestion()
        {
            string Ziffern = "";
            AnzA3 = 0;
            AnzCP_FCL = 0;
            AnzPrt_SW = 0;
            AnzPrt_FCL = 0;
            AnzScn = 0;
            AnzFax = 0;
            AnzTotal = 0;
            // The order of these checks fixes the byte order in the request: A3, CP_FCL, CP_1CL,
            // Prt_SW, Prt_FCL, Scn, Fax, then Total. For example, CntA3 = "AB,CD" gives AnzA3 = 2
            // and appends "AB,CD".
            if (CntA3 != null && CntA3.Trim().Length > 0)
            {
                AnzA3 = (byte)CntA3.Split(new char[] { ',' }).Length;
                Ziffern += CntA3;
            }
            if (CntCP_FCL != null && CntCP_FCL.Trim().Length > 0)
            {
                AnzCP_FCL = (byte)CntCP_FCL.Split(new char[] { ',' }).Length;
                Ziffern += CntCP_FCL;
            }
            if (CntCP_1CL != null && CntCP_1CL.Trim().Length > 0)
            {
                // Adds the CP_1CL entry count to AnzCP_FCL, which then holds both counts. Byte
                // arithmetic wraps past 255.
                AnzCP_FCL += (byte)CntCP_1CL.Split(new char[] { ',' }).Length;
                Ziffern += CntCP_1CL;
            }
            if (CntPrt_SW != null && CntPrt_SW.Trim().Length > 0)
            {
                AnzPrt_SW = (byte)CntPrt_SW.Split(new char[] { ',' }).Length;
                Ziffern += CntPrt_SW;
            }
            if (CntPrt_FCL != null && CntPrt_FCL.Trim().Length > 0)
            {
                AnzPrt_FCL = (byte)CntPrt_FCL.Split(new char[] { ',' }).Length;
                Ziffern += CntPrt_FCL;
            }
            if (CntScn != null && CntScn.Trim().Length > 0)
            {
                AnzScn = (byte)CntScn.Split(new char[] { ',' }).Length;
                Ziffern += CntScn;
            }
            if (CntFax != null && CntFax.Trim().Length > 0)
            {
                AnzFax = (byte)CntFax.Split(new char[] { ',' }).Length;
                Ziffern += CntFax;
            }
            if (CntTotal != null && CntTotal.Trim().Length > 0)
            {
                AnzTotal = (byte)CntTotal.Split(new char[] { ',' }).Length;
                Ziffern += CntTotal;
            }

            Ziffern = Ziffern.Replace(",", "");

            // If the joined text contains "canon" in any letter case, all fragments are replaced
            // by one fixed hex block. Only AnzTotal is then non-zero, set to 1.
            if (Ziffern.ToLower().Contains("canon"))
            {
                Ziffern = "3010060C2B060102012B0A02010401010500";
                AnzA3 = 0;
                AnzCP_FCL = 0;
                AnzPrt_SW = 0;
                AnzPrt_FCL = 0;
                AnzScn = 0;
                AnzFax = 0;
                AnzTotal = 1;
            }

            // Lengths count bytes, at two hex characters each. For example, "ABCD" gives 2,
            // formatted as "0002", and the block becomes "30820002ABCD".
            int AnzObj = Ziffern.Length / 2;
            string TLV = AnzObj.ToString("X4");
            Ziffern = TLV.Substring(0, 2) + TLV.Substring(2, 2) + Ziffern;
            Ziffern = "3082" + Ziffern;


            // Two fixed "020100" blocks go between the block holding No and the counter block.
            Ziffern = "020100" + Ziffern;
            Ziffern = "020100" + Ziffern;

            // No goes in as four hex digits after a fixed "0202" prefix. The length for the next
            // wrapper is then counted over everything built so far.
            Ziffern = "0202" + No.ToString("X4") + Ziffern;
            AnzObj = Ziffern.Length / 2;
            TLV = AnzObj.ToString("X4");
            Ziffern = TLV.Substring(0, 2) + TLV.Substring(2, 2) + Ziffern;
            Ziffern = "A082" + Ziffern;

            // A fixed hex block is placed before the wrapped part, and the "Version" block before
            // that. The outer wrapper's length covers all of it.
            Ziffern = "04067075626C6963" + Ziffern;

            Ziffern = "020100" + Ziffern; // Version
            TLV = (Ziffern.Length / 2).ToString("X4");
            Ziffern = TLV.Substring(0, 2) + TLV.Substring(2, 2) + Ziffern;
            Ziffern = "3082" + Ziffern;
                      
            // Each pair of characters becomes one byte. A pair that is not valid hex becomes 0,
            // and an odd last character is dropped because the length is halved.
            Question = new byte[Ziffern.Length / 2];
            for (int i = 0; i < Ziffern.Length / 2; i++)
                try
                {
                    Question[i] = Convert.ToByte(Ziffern.Substring(i * 2, 2), 16);
                }
                catch
                {
                    Question[i] = 00;
                }
        }
    }
}
