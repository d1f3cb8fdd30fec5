/*
 * Tests the Renroren remoting host and its reply parser. A counter database is seeded through
 * DatabaseADO, and Program.Host publishes the object over IPC. A client proxy from
 * Activator.GetObject then reads copier info, resets a copier's period and asks for copier numbers
 * the ini lacks. A second test feeds ExtractKeyVals hand-made reply strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RENSALIN;
using Renroren;
using Xunit;

namespace Tests
{
    public class RemotingTests
    {
        [Fact]
        public void Host_AnswersCopiersInfoAndResetThroughThePublishedObject()
        {
            string dir = TestUtil.NewDir();
            string ini = TestUtil.Write(dir, "Renroren.ini", "[Renroren]\nUseDataBase=1\n[1]\nInfo=Flur, 1. Stock\nModel=MX 2600\n[2]\nInfo=Keller\n");
            Counters c = new Counters();
            c.Copies.A4_sw = 7;
            c.Prints.A3_Color = 2;
            // Seeds copier 1 with 7 + 2 = 9 counts in the folder of the ini, which is why Total
            // and Periode both read 9 below.
            Assert.True(new DatabaseADO() { Server = Path.Combine(dir, "Renroren.cdb") }.IncCounters(1, c));

            Assert.NotNull(Renroren.Program.Host(ini));
            RenrorenRemotingInterface r = (RenrorenRemotingInterface)Activator.GetObject(typeof(RenrorenRemotingInterface),
                "ipc://" + Renroren.Program.PortName + "/" + Renroren.Program.ObjectUri);

            Assert.Equal(new Dictionary<string, string> { { "1", "Flur, 1. Stock" }, { "2", "Keller" } }, RenrorenRemoting.ExtractKeyVals(r.CopierNoInfo()));
            Dictionary<string, string> info = RenrorenRemoting.ExtractKeyVals(r.GetInfo(1));
            Assert.Equal("MX 2600", info["Model"]);
            Assert.Equal("9", info["Total"]);
            Assert.Equal("9", info["Periode"]);

            // Reset clears only the period counter: Periode falls to 0 while Total stays 9, and
            // copier 2, never counted, reads Total 0.
            Assert.Equal("ok", RenrorenRemoting.ExtractKeyVals(r.ResetCopier(1))["Reset"]);
            info = RenrorenRemoting.ExtractKeyVals(r.GetInfo(1));
            Assert.Equal("0", info["Periode"]);
            Assert.Equal("9", info["Total"]);
            Assert.Equal("0", RenrorenRemoting.ExtractKeyVals(r.GetInfo(2))["Total"]);

            // A copier number absent from the ini gets an empty string from both calls rather than
            // a key-value reply.
            Assert.Equal("", r.GetInfo(7));
            Assert.Equal("", r.ResetCopier(7));
        }

        [Fact]
        public void ExtractKeyVals_QuotesSeparatorsAndRepeatedKey()
        {
            Assert.Equal(new Dictionary<string, string> { { "a", "1" }, { "b c", "x,y;z" }, { "d", "2" }, { "e", "" } },
                RenrorenRemoting.ExtractKeyVals(" {a=1, \"b c\"=\"x,y;z\"; d:2;e=\"\"} "));
            // a repeated key ends the parse: the pairs before it stay
            Assert.Equal(new Dictionary<string, string> { { "a", "1" }, { "b", "2" } }, RenrorenRemoting.ExtractKeyVals("{a=1;b=2;a=3;c=4}"));
            Assert.Empty(RenrorenRemoting.ExtractKeyVals("a=1"));
            Assert.Empty(RenrorenRemoting.ExtractKeyVals(""));
        }
    }
}
