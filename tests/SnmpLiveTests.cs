/*
 * Runs the library's SNMP code against a live snmpd. SnmpLiveTests share one SnmpAgent fixture on
 * loopback, plus an address where nothing answers. SnmpSearchTests share an SnmpNamespace fixture
 * whose searches run as C# scripts inside a network namespace and are checked by the lines they
 * print. Requests run on background threads joined with a time limit, so a hang fails an assertion
 * instead of blocking the run. One test pauses and resumes the agent with kill to control when
 * replies arrive, and restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using RENSALIN;
using Renroren_Manager;
using Xunit;

namespace Tests
{
    /// <summary>The SNMP jobs against snmpd at 127.0.0.5; 127.0.0.6 is an address where nothing answers.</summary>
    public class SnmpLiveTests : IClassFixture<SnmpAgent>
    {
        static readonly IPAddress Agent = IPAddress.Parse(SnmpAgent.Address), Silent = IPAddress.Parse("127.0.0.6");
        const string Name1 = SNMP_OIDs.OID_prtGeneralPrinterName + ".1", Count1 = SNMP_OIDs.OID_prtMarkerLifeCount + ".1.1";
        readonly SnmpAgent _agent;

        public SnmpLiveTests(SnmpAgent agent)
        {
            _agent = agent;
        }

        /// <summary>
        /// RequestOIDs on a UI thread of its own (one with a message queue, as the program's main
        /// thread), which it pumps while waiting
        /// </summary>
        static Thread StartRequest(SNMP_Communication c, IPAddress ip, Dictionary<string, string> oids, bool getnext)
        {
            // IsBackground lets a hung request be abandoned when Request gives up after five
            // seconds.
            Thread t = new Thread(() => { Application.DoEvents(); c.RequestOIDs(ip, oids, getnext); }) { IsBackground = true };
            t.Start();
            return t;
        }

        /// <summary>false when the request hangs</summary>
        static bool Request(SNMP_Communication c, IPAddress ip, Dictionary<string, string> oids, bool getnext)
        {
            return StartRequest(c, ip, oids, getnext).Join(5000);
        }

        static bool WaitFor(Func<bool> done)
        {
            // Polls every 100 ms up to 100 times, about ten seconds, then checks once more so the
            // result reflects the final state.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            return done();
        }

        [Fact]
        public void RenrorenManager_GetsGetNextsAndEndsAfterTheTimeout()
        {
            SNMP_Communication c = new SNMP_Communication();

            Dictionary<string, string> get = new Dictionary<string, string> { { Name1, null }, { Count1, null } };
            Assert.True(Request(c, Agent, get, false));
            Assert.Equal("Office MFP 4500 Series", get[Name1]);
            Assert.Equal("12345", get[Count1]);

            // GetNext from the cover description column returns the first OID below it, .1.1, in
            // place of the key asked for; the dictionary ends with that one entry.
            Dictionary<string, string> next = new Dictionary<string, string> { { SNMP_OIDs.OID_prtCoverDescription, null } };
            Assert.True(Request(c, Agent, next, true));
            Assert.Equal("Front Cover", Assert.Single(next, kvp => kvp.Key == SNMP_OIDs.OID_prtCoverDescription + ".1.1").Value);
            Assert.Single(next);

            Dictionary<string, string> silent = new Dictionary<string, string> { { Name1, null } };
            Stopwatch sw = Stopwatch.StartNew();
            // With no answer the request still returns within Request's limit, takes at least 150
            // ms and leaves the value null.
            Assert.True(Request(c, Silent, silent, false));
            Assert.True(sw.ElapsedMilliseconds >= 150, sw.ElapsedMilliseconds + " ms");
            Assert.Null(silent[Name1]);
        }

        [Fact]
        public void SnmpShadow_TakesNameSerialNoAndMacFromTheAgent()
        {
            snmpShadow s = new snmpShadow(Agent);
            int finished = 0;
            s.OnInitialisationFinished += sender => Interlocked.Increment(ref finished);

            // The shadow fills Name, SerialNo and MAC asynchronously; NoMac and NoSerial are its
            // values before the agent answers.
            Assert.True(WaitFor(() => s.MAC != "NoMac" && s.SerialNo != "NoSerial"), s.MAC + " " + s.SerialNo);
            Assert.Equal("Office MFP 4500", s.Name);
            Assert.Equal("SN4500-0815", s.SerialNo);
            Assert.Equal("001BA9123456", s.MAC);
            Assert.True(WaitFor(() => finished > 0));

            // The ping timer keeps it online while the agent answers; between two pings it may be
            // off for a moment.
            Thread.Sleep(2000);
            Stopwatch sw = Stopwatch.StartNew();
            while (!s.IsOnline && sw.ElapsedMilliseconds < 300) Thread.Sleep(10);
            Assert.True(s.IsOnline);
            // The initialisation-finished event fires exactly once, even after the ping timer has
            // run for two seconds.
            Assert.Equal(1, finished);
        }

        [Fact]
        public void SnmpCopierCollection_InitialisesAndListsOpenCovers()
        {
            snmpCopierCollection copiers = new snmpCopierCollection();
            copiers.Add(Agent, new snmpCopier(Agent));
            try
            {
                Assert.True(WaitFor(() => copiers.AllInitialisationFinished));
                Assert.True(copiers[Agent].InitFinished);

                // Restarts the agent with the cover state of entry .1.2 changed from 4 to 3, which
                // GetAllStates then reports as an open cover.
                _agent.Start(conf => conf.Replace(SNMP_OIDs.OID_prtCoverState + ".1.2 integer 4", SNMP_OIDs.OID_prtCoverState + ".1.2 integer 3"));
                copiers.GetAllStates();
                Assert.True(WaitFor(() => copiers.lstCoverOpen.Count > 0));
                Assert.Equal(new[] { "Toner Cover" }, copiers.lstCoverOpen);
                Assert.Equal(new[] { "Toner Cover" }, copiers[Agent].lstOpenCover);
            }
            finally
            {
                // The agent gets its stock config back even when an assertion fails, so the shared
                // class fixture stays usable for the other tests.
                _agent.Start(null);
            }
            // Once the cover reads closed again, both the collection's list and the copier's list
            // empty.
            copiers.GetAllStates();
            Assert.True(WaitFor(() => copiers.lstCoverOpen.Count == 0));
            Assert.Empty(copiers[Agent].lstOpenCover);
        }

        /// <summary>Bytes waiting in the agent's receive queue (/proc/net/udp)</summary>
        static int AgentQueue()
        {
            foreach (string line in File.ReadAllLines("/proc/net/udp"))
            {
                string[] cols = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Field 1 is the local address:port; the part after the colon in field 4 (tx:rx,
                // hex) is the receive queue in bytes.
                if (cols[1] == "0500007F:00A1") return Convert.ToInt32(cols[4].Split(':')[1], 16);
            }
            return -1;
        }

        [Fact]
        public void SnmpCommunication_EndsOnErrorRepliesAndTakesOnlyTheAnswerToItsLastRequest()
        {
            SNMP_Communication c = new SNMP_Communication();

            // noSuchName for the second OID: the reply is not taken, the request ends by the timeout
            Dictionary<string, string> error = new Dictionary<string, string> { { Name1, null }, { Name1 + "9", null } };
            Assert.True(Request(c, Agent, error, false));
            Assert.Null(error[Name1]);

            // The agent held: the first request times out, its answer comes while the second waits
            kill(_agent.Pid, SIGSTOP);
            try
            {
                Dictionary<string, string> first = new Dictionary<string, string> { { Name1, null } };
                Assert.True(Request(c, Agent, first, false));
                Assert.Null(first[Name1]);
                // Bytes the paused agent already holds from the first request; a rise means the
                // second request has arrived too.
                int queued = AgentQueue();

                Dictionary<string, string> second = new Dictionary<string, string> { { Count1, null } };
                Thread t = StartRequest(c, Agent, second, false);
                Assert.True(WaitFor(() => AgentQueue() > queued));
                // Resuming the agent releases both answers; the second value is set, so the late
                // reply to the first request was not taken for it.
                kill(_agent.Pid, SIGCONT);
                Assert.True(t.Join(5000));
                Assert.Equal("12345", second[Count1]);
            }
            finally
            {
                // SIGCONT again in finally, so a failed assertion never leaves the shared agent
                // stopped; SIGCONT to a running process has no effect.
                kill(_agent.Pid, SIGCONT);
            }
        }

        /// <summary>
        /// Linux values of SIGCONT and SIGSTOP, sent through libc's kill by P/Invoke.
        /// </summary>
        const int SIGCONT = 18, SIGSTOP = 19;

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int kill(int pid, int sig);

        [Fact]
        public void OidRequests_GoInBatchesOfEightOfOneKindAndAreRoutedByTheirPacketId()
        {
            OID_RequestsCollection l = new OID_RequestsCollection();
            // Ten GetNext OIDs, then a plain Get, then an eleventh GetNext added after it.
            for (int i = 1; i <= 10; i++) l.Add("1.3.6.1.2.1.43.5.1.1." + i, true);
            l.Add(SNMP_OIDs.OID_ifPhysAddress + ".1", false);
            l.Add("1.3.6.1.2.1.43.5.1.1.11", true);

            // The batch takes eight of the eleven GetNext OIDs and leaves out the Get, since a
            // batch holds one kind.
            OID_RequestsCollection first = l.ElementsToRequest(8);
            Assert.Equal(8, first.Count);
            Assert.All(first, o => Assert.True(o.UseGetNext));
            foreach (OID_RequestData o in first) o.packet_id = 1;
            // GetOIDs(1) returns the entries with packet_id 1 whose RefreshValue is still true;
            // clearing RefreshValue empties it.
            Assert.Equal(first, l.GetOIDs(1));
            foreach (OID_RequestData o in first) o.RefreshValue = false;
            Assert.Empty(l.GetOIDs(1));

            OID_RequestsCollection second = l.ElementsToRequest(8);
            // With the first eight done, the next batch is the remaining three GetNext OIDs,
            // including the .11 one added after the Get.
            Assert.Equal(new[] { "1.3.6.1.2.1.43.5.1.1.9", "1.3.6.1.2.1.43.5.1.1.10", "1.3.6.1.2.1.43.5.1.1.11" }, second.RequestedOIDs);
            foreach (OID_RequestData o in second) o.RefreshValue = false;
            // The Get OID comes out only when every GetNext entry is done.
            Assert.Equal(new[] { SNMP_OIDs.OID_ifPhysAddress + ".1" }, l.ElementsToRequest(8).RequestedOIDs);
        }
    }

    /// <summary>The searches, run only inside the namespaces rs6a/rs6b (10.66.0.0/24)</summary>
    public class SnmpSearchTests : IClassFixture<SnmpNamespace>
    {
        readonly SnmpNamespace _ns;

        public SnmpSearchTests(SnmpNamespace ns)
        {
            _ns = ns;
        }

        /// <summary>
        /// Keeps the output lines that start with one of the prefixes, dropping the csharp shell's
        /// other output.
        /// </summary>
        static string[] Lines(string output, params string[] prefixes)
        {
            return output.Split('\n').Where(l => prefixes.Any(p => l.StartsWith(p))).ToArray();
        }

        [Fact]
        public void CopierSearcher_FindsOnlyTheAgentAndThenFinishes()
        {
            string output = _ns.RunInside(@"
                ManualResetEvent done = new ManualResetEvent(false);
                CopierSearcher cs = new CopierSearcher();
                foreach (CopierSearcher.Network n in cs.SearchNetworks) Console.WriteLine(""network "" + n.LocalIP + ""/"" + n.Netmask);
                cs.OnNewCopierFound += ip => Console.WriteLine(""found "" + ip);
                cs.OnFinishedSearch += s => { Console.WriteLine(""finished""); done.Set(); };
                cs.StartNewSearch();
                done.WaitOne(30000);
                Thread.Sleep(1000);
                Console.WriteLine(""searching "" + cs.IsStillSearching);", 60000);

            Assert.Equal(new[] { "network 10.66.0.1/255.255.255.0", "found 10.66.0.5", "finished", "searching False" },
                Lines(output, "network", "found", "finished", "searching"));
        }

        [Fact]
        public void NetScanner_ReportsTheAgentsHostWithSnmpAndItsPortChecks()
        {
            string output = _ns.RunInside(@"
                NetScanner.HostCollection hosts = NetScanner.SearchHosts(IPAddress.Parse(""10.66.0.0""), 24, null);
                for (int i = 0; i < hosts.Count; i++)
                    Console.WriteLine(""host "" + hosts[i].IP + "" SNMP "" + hosts[i].SNMP + "" 515 "" + hosts[i].Port515 + "" 631 "" + hosts[i].Port631
                        + "" 9100 "" + hosts[i].Port9100 + "" 60970 "" + hosts[i].Port60970 + "" done "" + hosts[i].DetectionFinished);
                Console.WriteLine(""returned"");", 180000);

            Assert.Equal(new[] {
                "host 10.66.0.1 SNMP False 515 False 631 False 9100 False 60970 False done True",
                "host 10.66.0.5 SNMP True 515 False 631 False 9100 False 60970 False done True",
                "host 10.66.0.6 SNMP False 515 False 631 False 9100 False 60970 False done True",
                "returned" }, Lines(output, "host", "returned"));
        }
    }
}
