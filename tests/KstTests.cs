/*
 * Checks that cost-centre CSV files are grouped per device by the number before the dash in their
 * name and imported into that device's KST cache. Files without such a number, or with one too
 * large, are passed over; GetKSTs reads the files into d.KSTs and renames each to .bak.
 */
using System.IO;
using System.Linq;
using RENSALIN;
using Xunit;

namespace Tests
{
    public class KstTests
    {
        [Fact]
        public void Devices_ImportsKstFilesFromAFolder()
        {
            string dir = TestUtil.NewDir();
            // Number 1 is in both 12- files, yet only three entries result and kst[1] shows 12-a's
            // values; "kaputt;1" yields no entry, "nl" in the fourth field gives NoLimit, and 30
            // gives a limit of 30.
            TestUtil.Write(dir, "12-a.csv", "1;Y;N;nl;2;500;20\n2;N;Y;30;1;10;1\nkaputt;1\n");
            TestUtil.Write(dir, "12-b.csv", "1;N;N;40;3;480;5\n3;Y;Y;0;1;7;7\n");
            TestUtil.Write(dir, "x.csv", "1;Y;Y;nl;1;1;1\n");

            Devices devices = new Devices();
            devices.SearchKstSticks(dir);
            Assert.Single(devices.Items);
            Device d = devices[(ushort)12];
            // A device known only from files has no IP.
            Assert.Null(d.IP);
            Assert.Equal(2, d.KSTFiles.Count);

            string message = null;
            d.GetKSTsFinished += (sender, m) => message = m;
            d.GetKSTs();

            Assert.Equal("Fertig", message);

            KST_Cache kst = d.KSTs;
            Assert.Equal(3, kst.Items.Count);
            Assert.Equal(500u, kst[1].TotalCounter);
            Assert.Equal(20u, kst[1].PeriodCounter);
            Assert.True(kst[1].AllowPIN);
            Assert.Equal(Device.NoLimit, kst[1].Limit);
            Assert.Equal(30, kst[2].Limit);
            Assert.True(kst[3].AllowCard);
            Assert.Null(kst[4]);
            // Imported files are dropped from KSTFiles and kept as .bak.
            Assert.Empty(d.KSTFiles);
            Assert.True(File.Exists(Path.Combine(dir, "12-a.csv.bak")));
            Assert.False(File.Exists(Path.Combine(dir, "12-a.csv")));
        }

        [Fact]
        public void Devices_SearchesSticksPastOtherCsvFiles()
        {
            // Under Mono the root "/" is the drive whose RENSALIN\KST folder is searched.
            string top = "/RENSALIN", dir = Path.Combine(top, "KST");
            // /RENSALIN must be absent at the start, and the whole tree is removed afterwards.
            Assert.False(Directory.Exists(top), top + " is there already");
            Directory.CreateDirectory(dir);
            try
            {
                TestUtil.Write(dir, "liste.csv", "1;Y;Y;nl;1;1;1\n");
                TestUtil.Write(dir, "12-a.csv", "1;Y;Y;nl;1;1;1\n");
                // liste.csv has no device number and 70000 is above the 65535 a ushort device
                // number can hold, so only 12 is found.
                TestUtil.Write(dir, "70000-b.csv", "1;Y;Y;nl;1;1;1\n");

                Devices devices = new Devices();
                devices.SearchKstSticks();
                Assert.Equal(new ushort[] { 12 }, devices.Items.Select(d => d.DeviceNo));
                Assert.Single(devices[(ushort)12].KSTFiles);

                DeviceCollection collection = new DeviceCollection();
                collection.SearchKstSticks();
                Assert.Equal(new ushort[] { 12 }, collection.Select(d => d.DeviceNo));
            }
            finally
            {
                Directory.Delete(top, true);
            }
        }
    }
}
