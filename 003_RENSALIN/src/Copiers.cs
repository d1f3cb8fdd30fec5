using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System;

namespace RENSALIN
{
    /// <summary>
    /// Kopierer-Klasse mit snmp und Daten interface
    /// </summary>
    public class Copiers
    {
        /// <summary>
        /// Receives one snmpCopier per loaded copier, added in the same loop and order as the
        /// CopArr entries.
        /// </summary>
        public List<snmpCopier> CopierList = new List<snmpCopier>();
        /// <summary>
        /// Collects the cbIP addresses of the copiers that have one; the constructor passes an
        /// empty second argument to AddDevice.
        /// </summary>
        public Devices DeviceCollection = new Devices();

        /// <summary>
        /// Array mit allen Daten der Kopierer
        /// </summary>
        public System.Collections.Generic.List<CopierData> CopArr;

        /// <summary>
        /// Collection der Preislisten
        /// </summary>
        public PriceListsCollection prices;
        /// <summary>
        /// Maximale Anzahl der Kopierer pro Seite Anzeigen
        /// </summary>
        public uint MaxCopiersPerPage;
        /// <summary>
        /// IP Adresse des Dongle
        /// </summary>
        public IPAddress DongleIP;
        /// <summary>
        /// Minimumintervall für Counter auslesung
        /// </summary>
        public uint Interval;
        /// <summary>
        /// Soll maximiert starten
        /// </summary>
        public bool MaximizedStart;
        /// <summary>
        /// Soll 'AlwaysOnTop' starten
        /// </summary>
        public bool AlwaysOnTop;
        /// <summary>
        /// Soll eine Datenbank benutzt werden
        /// </summary>
        public bool UseDataBase;
        /// <summary>
        /// Soll zuerst geprüft werden ob Kopierer erreichbar sind
        /// </summary>
        public bool CheckConnection;


        /// <summary>
        /// Set to the number of CopArr entries at the end of the constructor; stays 0 when loading
        /// stops early.
        /// </summary>
        private uint CopyNo = 0;                 // Anzahl der Kopierer
        System.Collections.Generic.Dictionary<System.Net.IPAddress, string> RenrorenBox_MACs = new System.Collections.Generic.Dictionary<System.Net.IPAddress, string>();

        /// <summary>
        /// Anzahl der Undo-Schritte
        /// </summary>
        public uint NoUndoSteps = 100;

        /// <summary>
        /// Empty until the constructor finds the file; then it is the file's directory with a
        /// trailing backslash, so file names can be appended directly.
        /// </summary>
        public string ConfigDir = "";

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="FileName">Name der Konfigurationsdatei</param>
        public Copiers(string FileName)
        {
            // A missing file leaves every field at its default, so CopArr and prices stay null and
            // Sort does nothing.
            if (!System.IO.File.Exists(FileName)) return;
            IniClass ini = new IniClass(FileName);
            // An empty Filename from IniClass counts as an unusable configuration. The user gets
            // an error box asking to set up the copiers first, and loading stops before any
            // setting is read.
            if (ini.Filename.Length == 0)
            {
                System.Windows.Forms.MessageBox.Show("Es konnte Konfigurations-Datei gefunden werden. Bitte erst mit dem Renroren-Manager die Kopierer einrichten.", "Keine Konfiguration gefunden",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }
            ConfigDir = Path.GetDirectoryName(FileName) + '\\';
            // Price lists come from Renroren.xml in the same directory as the INI file when that
            // file exists.
            if (File.Exists(ConfigDir + "Renroren.xml"))
            {
                prices = new PriceListsCollection();
                prices.LoadFromFile(ConfigDir + "Renroren.xml");
            }
            else
            {
                // Without the XML file, a Default list is created instead. It gets a price of
                // 0.05, either as a newly added entry or written into copy_sw_a4 of its first
                // existing entry.
                prices = new PriceListsCollection();
                prices.PriceLists.Add(new PriceListObject("Default"));
                if (prices["Default"].Prices.Count == 0) prices["Default"].Add(1, 0.05M);
                else prices["Default"].Prices[0].copy_sw_a4 = 0.05M;
            }
            // Prefixing "0" lets an empty or null value convert to 0 instead of failing: ""
            // becomes "0", and "12" becomes "012", which is 12. Anything below 2 then falls back
            // to 10 copiers per page.
            MaxCopiersPerPage = Convert.ToUInt32("0"+ini.GetIniValue("Renroren", "CopiersPerPage"));
            if (MaxCopiersPerPage < 2) MaxCopiersPerPage = 10;
            try
            {
                DongleIP = Tools.ParseIP(ini.GetIniValue("Renroren", "Dongle-IP"));
            }
            catch { DongleIP = new IPAddress(0); }
            // Uses the same "0" prefix; values under 40, including a missing entry, become 100, so
            // 30 gives 100 while 40 is kept.
            Interval = Convert.ToUInt32("0" + ini.GetIniValue("Renroren", "Interval"));
            if (Interval < 40) Interval = 100;
            MaximizedStart = ini.GetIniBool("Renroren", "MaximizedStart", false);

            UseDataBase = ini.GetIniBool("Renroren", "UseDataBase", false);
            CheckConnection = ini.GetIniBool("Renroren", "CheckConnection", false);
            AlwaysOnTop = ini.GetIniBool("Renroren", "AlwaysOnTop", false);


            // Every section except "Renroren" describes one copier; with no sections at all,
            // CopArr stays an empty list.
            string[] Secs = null;
            ini.GetSections(ref Secs);                  // Sections Feld holen
            CopArr = new System.Collections.Generic.List<CopierData>();
            if (Secs == null) return;

            System.Collections.ArrayList CopierNo = new System.Collections.ArrayList();
            CopierNo.InsertRange(0, Secs);
            // Removes the global settings section by exact, case-sensitive name so it is not read
            // as a copier.
            CopierNo.Remove("Renroren");

            for (int i = 0; i < CopierNo.Count; i++)
            {
                // The entry is added before its fields are filled, so each remaining section
                // yields one CopierData even when single reads fall back.
                CopierData CpD = new CopierData();
                CopArr.Add(CpD);

                // The section name is the copier number. A name that is not a number from 0 to
                // 65535, such as "A" or "70000", becomes 65535, which sorts such copiers last.
                try { CpD.No = Convert.ToUInt16(CopierNo[i]); }
                catch { CpD.No = 65535; }

                // The numbered fallbacks apply only when GetIniValue throws. The index is cast to
                // byte, so for the 256th section i + 1 = 256 wraps to 0.
                try { CpD.Info = ini.GetIniValue(CopierNo[i].ToString(), "Info"); }
                catch { CpD.Info = "Kopierer " + ((byte)(i + 1)).ToString(); }

                try { CpD.cbIF = Convert.ToByte(ini.GetIniValue(CopierNo[i].ToString(), "cbIF")); }
                catch { CpD.cbIF = 1; }
                try { CpD.cbIP = Tools.ParseIP(ini.GetIniValue(CopierNo[i].ToString(), "cbIP")); }
                catch { CpD.cbIP = new IPAddress(0); }

                CpD.SNMP = ini.GetIniBool(CopierNo[i].ToString(), "SNMP", true);
                CpD.PlusView = ini.GetIniBool(CopierNo[i].ToString(), "PLUSVIEW", false);
                // AltViewPos becomes 1 for PlusView copiers and 0 otherwise.
                CpD.AltViewPos = Convert.ToByte(CpD.PlusView);
                try { CpD.Model = ini.GetIniValue(CopierNo[i].ToString(), "Model"); }
                catch { CpD.Model = "Modell " + ((byte)(i + 1)).ToString(); }
                try { CpD.Group = ini.GetIniValue(CopierNo[i].ToString(), "Group"); }
                catch { CpD.Group = ""; }
                try { CpD.Pricelist = ini.GetIniValue(CopierNo[i].ToString(), "PRICELIST"); }
                catch { CpD.Pricelist = ""; }
                
                try { CpD.IP = Tools.ParseIP(ini.GetIniValue(CopierNo[i].ToString(), "IP")); }
                catch { CpD.IP = new IPAddress(0); }
                
                // Counter lists are normalised by trimming, dropping all spaces and stripping
                // trailing commas, so " 1, 2, 3, " becomes "1,2,3". If the read or the trimming
                // throws, the list is empty.
                try { CpD.CntTotal = ini.GetIniValue(CopierNo[i].ToString(), "CNT-TOTAL").Trim().Replace(" ", "").TrimEnd(new char[] { ',' }); }
                catch { CpD.CntTotal = ""; }
                
                try { CpD.CntA3 = ini.GetIniValue(CopierNo[i].ToString(), "CNT-A3").Trim().Replace(" ", "").TrimEnd(new char[] { ',' }); }
                catch { CpD.CntA3 = ""; }
                
                // From here on, the fallback also sets the matching Anz count to 0.
                try { CpD.CntCP_1CL = ini.GetIniValue(CopierNo[i].ToString(), "CNT-CP-1CL").Trim().Replace(" ", "").TrimEnd(new char[] { ',' }); }
                catch { CpD.CntCP_1CL = ""; CpD.AnzCP_1CL = 0; }
                
                try { CpD.CntCP_FCL = ini.GetIniValue(CopierNo[i].ToString(), "CNT-CP-FCL").Trim().Replace(" ", "").TrimEnd(new char[] { ',' }); }
                catch { CpD.CntCP_FCL = ""; CpD.AnzCP_FCL = 0; }
                
                try { CpD.CntPrt_SW = ini.GetIniValue(CopierNo[i].ToString(), "CNT-PRT-SW").Trim().Replace(" ", "").TrimEnd(new char[] { ',' }); }
                catch { CpD.CntPrt_SW = ""; CpD.AnzPrt_SW = 0; }
                
                try { CpD.CntPrt_FCL = ini.GetIniValue(CopierNo[i].ToString(), "CNT-PRT-FCL").Trim().Replace(" ", "").TrimEnd(new char[] { ',' }); }
                catch { CpD.CntPrt_FCL = ""; CpD.AnzPrt_FCL = 0; }
                
                try { CpD.CntScn = ini.GetIniValue(CopierNo[i].ToString(), "CNT-SCN").Trim().Replace(" ", "").TrimEnd(new char[] { ',' }); }
                catch { CpD.CntScn = ""; CpD.AnzScn = 0; }
                
                try { CpD.CntFax = ini.GetIniValue(CopierNo[i].ToString(), "CNT-FAX").Trim().Replace(" ", "").TrimEnd(new char[] { ',' }); }
                catch { CpD.CntFax = ""; CpD.AnzFax = 0; }
                
                // CNT-TO is a plain number; any conversion failure gives 0.
                try { CpD.CntTO = Convert.ToUInt32(ini.GetIniValue(CopierNo[i].ToString(), "CNT-TO")); }
                catch { CpD.CntTO = 0; }

                // These flags pass true as the last GetIniBool argument, where PlusView and the
                // global flags pass false.
                CpD.bColor = ini.GetIniBool(CopierNo[i].ToString(), "ShowAsColor", true);
                
                CpD.CntDblClk = ini.GetIniBool(CopierNo[i].ToString(), "CNT-DBLCLK", true);

                CpD.CntSepA3 = ini.GetIniBool(CopierNo[i].ToString(), "CNT-SEP-A3", true);
                
                CpD.Equ_Prt_Cp = ini.GetIniBool(CopierNo[i].ToString(), "EQU-PRT-CP", true);
                
                CpD.Equ_1CL_SW = ini.GetIniBool(CopierNo[i].ToString(), "EQU-1CL-SW", true);

                // Runs only after every field of this entry has been read.
                CpD.CreateQuestion();

                snmpCopier snmp = new snmpCopier(CpD.IP);
                CopierList.Add(snmp);
                if (CpD.cbIP != null && !CpD.cbIP.Equals(IPAddress.Parse("0.0.0.0"))) DeviceCollection.AddDevice(CpD.cbIP, "");
            }
            CopyNo = (uint)CopArr.Count;
        }

        public void Sort()
        {
            // Only CopArr is reordered. CopierList keeps the load order, so after sorting the two
            // lists no longer line up by index.
            if (CopArr != null) CopArr.Sort(CompareCopierData);
        }

        /// <summary>
        /// Orders null entries first and the rest by ascending No. For example, No 3 against No 1
        /// returns 1, so 1 comes first, and 65535 fallbacks end up last.
        /// </summary>
        static int CompareCopierData(CopierData x, CopierData y)
        {
            if (x == null)
                if (y == null)
                    return 0;
                else
                    return -1;
            else if (y == null)
                return 1;
            else if (x.No == y.No)
                return 0;
            else if (x.No >= y.No)
                return 1;
            else
                return -1;
        }
    }
}
