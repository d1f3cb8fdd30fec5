/*
 * Checks how Copiers reads an ini file and any price-list XML beside it, how CopierData turns its
 * counter entries into an SNMP get request, and how PriceListsCollection writes and reads its XML.
 * The file-based tests each work in a fresh directory from TestUtil.NewDir, so none sees another's
 * files. WriteIni supplies one working copier and one with an unparsable IP and SNMP off. The
 * price-list tests round-trip a collection through SaveToFile and LoadFromFile.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using RENSALIN;
using Xunit;

namespace Tests
{
    public class CopiersTests
    {
        const string VarbindA3 = "3010060C2B060102012B0A02010401020500";
        const string VarbindTotal = "3010060C2B060102012B0A02010401010500";

        /// <summary>
        /// CNT-TOTAL carries a trailing ', ', and the first test expects CntTotal to equal the bare
        /// constant, so Copiers strips it.
        /// </summary>
        static string WriteIni(string dir)
        {
            return TestUtil.Write(dir, "Renroren.ini",
                "[Renroren]\nCopiersPerPage=1\nDongle-IP=127.0.0.2\nInterval=20\nUseDataBase=1\n" +
                "[1]\nInfo=Flur\nModel=MX 2600\nIP=127.0.0.5\nPRICELIST=Schule\nCNT-TOTAL=" + VarbindTotal + ", \nCNT-A3=" + VarbindA3 + "\n" +
                "[2]\nInfo=Keller\nIP=kaputt\nSNMP=0\n");
        }

        [Fact]
        public void Copiers_ReadsIniWithDefaultPriceList()
        {
            string dir = TestUtil.NewDir();
            Copiers c = new Copiers(WriteIni(dir));

            Assert.Equal(2, c.CopArr.Count);
            Assert.Equal(2, c.CopierList.Count);
            Assert.Equal(1, c.CopArr[0].No);
            Assert.Equal("Flur", c.CopArr[0].Info);
            Assert.Equal("MX 2600", c.CopArr[0].Model);
            Assert.Equal(IPAddress.Parse("127.0.0.5"), c.CopArr[0].IP);
            Assert.Equal(VarbindTotal, c.CopArr[0].CntTotal);
            Assert.True(c.CopArr[0].SNMP);
            // Copier 2 has IP=kaputt and SNMP=0: the unparsable address comes back as
            // IPAddress.Any rather than an exception, and SNMP is off.
            Assert.Equal(IPAddress.Any, c.CopArr[1].IP);
            Assert.False(c.CopArr[1].SNMP);
            // The ini says CopiersPerPage=1 and Interval=20, yet 10 and 100 are expected, so
            // Copiers does not take these small values as written.
            Assert.Equal(10u, c.MaxCopiersPerPage);
            Assert.Equal(100u, c.Interval);
            Assert.Equal(IPAddress.Parse("127.0.0.2"), c.DongleIP);
            Assert.True(c.UseDataBase);
            Assert.False(c.AlwaysOnTop);
            // ConfigDir is the ini's directory with a backslash appended.
            Assert.Equal(dir + "\\", c.ConfigDir);
            // With no Renroren.xml beside the ini, exactly one list named Default exists, and its
            // first step's copy_sw_a4 is 0.05.
            Assert.Single(c.prices.PriceLists);
            Assert.Equal(0.05M, c.prices["Default"].Prices[0].copy_sw_a4);
        }

        [Fact]
        public void Copiers_TakesPriceListsFromXmlBeside()
        {
            string dir = TestUtil.NewDir();
            PriceListsCollection lists = new PriceListsCollection();
            lists.PriceLists.Add(new PriceListObject("Schule"));
            lists["Schule"].Add(1, 0.08M);
            lists.SaveToFile(Path.Combine(dir, "Renroren.xml"));

            Copiers c = new Copiers(WriteIni(dir));
            // The loaded lists replace the default, so looking up Default yields null; the
            // copier's Pricelist Schule resolves to the saved 0.08.
            Assert.Null(c.prices["Default"]);
            Assert.Equal(0.08M, c.prices[c.CopArr[0].Pricelist].Prices[0].copy_sw_a4);
        }

        [Fact]
        public void Copiers_MissingFile_LeavesEverythingEmpty()
        {
            Copiers c = new Copiers(Path.Combine(TestUtil.NewDir(), "Renroren.ini"));
            // A missing ini leaves CopArr null and ConfigDir empty, and Sort must cope with the
            // null array without throwing.
            Assert.Null(c.CopArr);
            Assert.Equal("", c.ConfigDir);
            c.Sort();
        }

        [Fact]
        public void CreateQuestion_BuildsGetRequestWithTheCountersInOrder()
        {
            // CntA3 holds two comma-separated entries, so AnzA3 becomes 2 and the request carries
            // three values; No becomes the request id.
            CopierData cd = new CopierData() { No = 7, CntTotal = VarbindTotal, CntA3 = VarbindA3 + "," + VarbindTotal };
            cd.CreateQuestion();

            SNMPMessage m = new SNMPMessage(cd.Question);
            Assert.Equal(ASN_PDU.SNMP_GetRequest, m.Command);
            Assert.Equal("public", m.CommunityString);
            Assert.Equal(7, m.RequestId);
            Assert.Equal(3, m.Values.Count);
            // The first value comes from the first CntA3 entry, and the third carries the total
            // OID.
            Assert.Equal("1.3.6.1.2.1.43.10.2.1.4.1.2", ASN1Value.OID2String(m.Values[0].OID.Value));
            Assert.Equal("1.3.6.1.2.1.43.10.2.1.4.1.1", ASN1Value.OID2String(m.Values[2].OID.Value));
            Assert.Equal(2, cd.AnzA3);
            Assert.Equal(1, cd.AnzTotal);
        }

        [Fact]
        public void CreateQuestion_CanonEntryReplacesAllCounters()
        {
            // A CntTotal of canon discards the CntA3 entry: the request holds only the total OID,
            // AnzA3 is 0 and AnzTotal 1.
            CopierData cd = new CopierData() { CntTotal = "canon", CntA3 = VarbindA3 };
            cd.CreateQuestion();

            SNMPMessage m = new SNMPMessage(cd.Question);
            Assert.Single(m.Values);
            Assert.Equal("1.3.6.1.2.1.43.10.2.1.4.1.1", ASN1Value.OID2String(m.Values[0].OID.Value));
            Assert.Equal(0, cd.AnzA3);
            Assert.Equal(1, cd.AnzTotal);
        }

        [Fact]
        public void PriceLists_SaveAndLoadGiveTheSameListsAndPrices()
        {
            string file = Path.Combine(TestUtil.NewDir(), "Renroren.xml");
            PriceListsCollection lists = new PriceListsCollection();
            // Every flag except sep_print is set, so the load shows that both true values and the
            // default false survive.
            PriceListObject p = new PriceListObject("Schule") { tenth = true, PrintCharge = 1.5M, UsagePeriode = 30, backward = true };
            p.Add(1, 0.05M);
            p.Add(100);
            p.Prices[1].copy_c_a3 = 0.9M;
            p.Prices[1].fax = 0.2M;
            lists.PriceLists.Add(p);
            lists.PriceLists.Add(new PriceListObject("Leer"));
            lists.SaveToFile(file);

            PriceListsCollection back = new PriceListsCollection();
            // LoadFromFile must drop this preloaded list, leaving only the two saved lists.
            back.PriceLists.Add(new PriceListObject("alt"));
            Assert.True(back.LoadFromFile(file));

            Assert.Equal(2, back.PriceLists.Count);
            // The lowercase lookup finds Schule, so the name indexer ignores case.
            PriceListObject q = back["schule"];
            Assert.True(q.tenth);
            Assert.False(q.sep_print);
            Assert.Equal(1.5M, q.PrintCharge);
            Assert.Equal(30, q.UsagePeriode);
            Assert.True(q.backward);
            Assert.Equal(2, q.Prices.Count);
            Assert.Equal(0.05M, q.Prices[0].copy_sw_a4);
            Assert.Equal(100u, q.Prices[1].no);
            Assert.Equal(0.9M, q.Prices[1].copy_c_a3);
            Assert.Equal(0.2M, q.Prices[1].fax);
            // The integer indexer follows saved order: index 1 is the empty Leer list, and index
            // 5, past the end, gives null.
            Assert.Empty(back[1].Prices);
            Assert.Null(back[5]);
        }

        [Fact]
        public void PriceLists_SavedUnderGermanLoadUnderEnglish()
        {
            string file = Path.Combine(TestUtil.NewDir(), "Renroren.xml");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Under de-DE, 1.5 is written with a comma. Reading it back under en-US still
                // gives 1.5, so the XML does not depend on the current culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                PriceListsCollection lists = new PriceListsCollection();
                lists.PriceLists.Add(new PriceListObject("Schule") { PrintCharge = 1.5M });
                lists["Schule"].Add(1, 0.05M);
                lists.SaveToFile(file);

                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                PriceListsCollection back = new PriceListsCollection();
                back.LoadFromFile(file);
                Assert.Equal(1.5M, back["Schule"].PrintCharge);
                Assert.Equal(0.05M, back["Schule"].Prices[0].copy_sw_a4);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
