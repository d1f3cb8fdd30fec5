/*
 * Exercises the UDP device classes against a Python stub that runs under `ip netns exec` in
 * namespace rs7dev and keeps its whole state in a key=value file, which the tests rewrite to steer
 * the device and read back to check what it was told. DeviceStandIn is an xUnit class fixture: its
 * constructor builds the namespace and veth link, starts the stub and opens the one udpSocket the
 * class's tests share, and Dispose kills the stub and deletes the namespace. Tests needing another
 * namespace or executable path call RunInner, which reruns one test in a child runner with
 * RS7_INNER set; there the fixture does nothing and the test takes its inner branch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RENSALIN;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The device stand-in (stubs/rensalin_device.py) in network namespace rs7dev, reached from here
    /// over the veth pair rs7a (10.77.0.1) / rs7b (10.77.0.2); started and stopped by its pid.
    /// A run started by RunInner uses the outer run's namespaces and starts nothing.
    /// </summary>
    public class DeviceStandIn : IDisposable
    {
        /// <summary>
        /// True in a child run started by RunInner; the constructor and Dispose then return at
        /// once, leaving StateFile, Socket and process null, so inner test branches must not touch
        /// them.
        /// </summary>
        public static readonly bool Inner = Environment.GetEnvironmentVariable("RS7_INNER") != null;
        public static readonly IPAddress IP = IPAddress.Parse("10.77.0.2");
        /// <summary>
        /// Path of the key=value file the stub reads its state from; Start appends the stub's
        /// standard output beside it as StateFile + ".log".
        /// </summary>
        public string StateFile;
        /// <summary>
        /// Shared by every test of a fixture, so an OnReceive handler a test adds stays attached
        /// until that test removes it.
        /// </summary>
        public udpSocket Socket;
        Process process;

        public DeviceStandIn()
        {
            if (Inner) return;
            // Leftovers of an aborted run are deleted first, joined by ';' with errors hidden so
            // their absence does not matter; every later step is chained by '&&', so any failing
            // step makes Sh throw and the fixture is not built.
            Sh("ip netns del rs7dev 2>/dev/null; ip link del rs7a 2>/dev/null; ip netns add rs7dev && ip link add rs7a type veth peer name rs7b netns rs7dev" +
               " && ip addr add 10.77.0.1/24 dev rs7a && ip link set rs7a up && ip -n rs7dev addr add 10.77.0.2/24 dev rs7b" +
               " && ip -n rs7dev link set rs7b up");
            // Starts empty; each test writes the state it needs with State or Set before talking
            // to the device.
            StateFile = TestUtil.Write(TestUtil.NewDir(), "device.state", "");
            // Start returns only after the stub has printed its listening line, so Socket can be
            // used at once.
            process = Start("rs7dev", "10.77.0.2", StateFile);
            Socket = new udpSocket();
        }

        public void Dispose()
        {
            if (Inner) return;
            // Stop waits for the exit before the namespace goes; deleting rs7dev also removes rs7b
            // and with it its veth peer rs7a.
            Stop(process);
            Sh("ip netns del rs7dev");
        }

        /// <summary>Gives the stand-in a whole new state.</summary>
        public void State(params string[] lines)
        {
            // The new content is written aside and then swapped in with File.Replace instead of
            // being written in place, so the stub does not read a half-written state.
            File.WriteAllLines(StateFile + ".new", lines);
            File.Replace(StateFile + ".new", StateFile, null);
        }

        public string Get(string key)
        {
            // Returns the rest of the first line that starts with key plus '=', or null when there
            // is none; for "card_value=12500" and key "card_value" the result is "12500". The '='
            // keeps a key from matching a longer key with the same start.
            return File.ReadAllLines(StateFile).Where(l => l.StartsWith(key + "=")).Select(l => l.Substring(key.Length + 1)).FirstOrDefault();
        }

        /// <summary>Changes one key, as a hand at the device would (inserting a card...).</summary>
        public void Set(string key, string value)
        {
            // Drops every line of that key and appends the new pair at the end, keeping the other
            // lines in their order, then writes the result through State.
            State(File.ReadAllLines(StateFile).Where(l => !l.StartsWith(key + "=")).Concat(new[] { key + "=" + value }).ToArray());
        }

        public static Process Start(string netns, string address, string stateFile)
        {
            string stub = Path.Combine(RepoDir, "stubs", "rensalin_device.py");
            Process p = Process.Start(new ProcessStartInfo("ip", "netns exec " + netns + " python3 -u " + stub + " " + stateFile + " " + address)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            ManualResetEvent ready = new ManualResetEvent(false);
            string errors = "";
            // Each output line goes to the .log beside the state file; the first line starting
            // with "listening" releases the wait below.
            p.OutputDataReceived += (s, e) =>
            {
                // Data is null once the output stream closes.
                if (e.Data == null) return;
                File.AppendAllText(stateFile + ".log", e.Data + "\n");
                if (e.Data.StartsWith("listening")) ready.Set();
            };
            // Standard error is gathered only for the exception text if the stub never gets ready.
            p.ErrorDataReceived += (s, e) => errors += e.Data + "\n";
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Up to 10 s for the stub to start; on timeout it is killed and the collected errors
            // are thrown.
            if (!ready.WaitOne(10000))
            {
                Stop(p);
                throw new Exception("device stand-in did not start: " + errors);
            }
            return p;
        }

        public static void Stop(Process p)
        {
            // Kill only if the process still runs; WaitForExit in either case so the caller goes
            // on only after it has ended, e.g. before the namespace it ran in is deleted.
            if (!p.HasExited) p.Kill();
            p.WaitForExit();
        }

        public static string RepoDir
        {
            get
            {
                // Walks up from the test assembly's directory to the first one holding
                // stubs/rensalin_device.py. TrimEnd('/') is needed because BaseDirectory ends in
                // '/': GetDirectoryName("/repo/tests/bin/") gives "/repo/tests/bin" again, while
                // after trimming it gives "/repo/tests".
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "rensalin_device.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        public static string Sh(string command)
        {
            // The command goes to sh -c inside double quotes, so it may use ';', '&&',
            // redirections and $(...) but must not hold a double quote itself. Output is stdout
            // then stderr, each read whole before waiting for the exit; a non-zero exit throws
            // with the command and that output.
            Process p = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception(command + ": " + output);
            return output;
        }

        /// <summary>
        /// Runs one test of this assembly again in its own process (with RS7_INNER set), inside the
        /// network namespace when one is named, and from a copy of the test runner in exeDir when one
        /// is named (Application.ExecutablePath then lies there).
        /// </summary>
        public static void RunInner(string method, string netns, string exeDir)
        {
            // The first command-line argument is the runner executable of this run; the child is
            // started with the same runner.
            string runner = Path.GetFullPath(Environment.GetCommandLineArgs()[0]);
            if (exeDir != null)
            {
                // Every file beside the runner is copied into exeDir, so the copy starts with its
                // dependencies and Application.ExecutablePath points into exeDir, where the caller
                // has put files such as Renroren.ini. File.Copy does not overwrite, so exeDir must
                // not hold those files already.
                foreach (string f in Directory.GetFiles(Path.GetDirectoryName(runner)))
                    File.Copy(f, Path.Combine(exeDir, Path.GetFileName(f)));
                runner = Path.Combine(exeDir, Path.GetFileName(runner));
            }
            // Runs only the named test from the Tests.dll beside this assembly; the name must be
            // fully qualified, as in "Tests.DeviceTests.Search_FindsTheDeviceInANamespace".
            string args = runner + " " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tests.dll") + " -method " + method;
            // With a namespace the child is started through ip netns exec and sees only that
            // namespace's network; with null it stays in the current one.
            ProcessStartInfo psi = netns == null ? new ProcessStartInfo("mono", args) : new ProcessStartInfo("ip", "netns exec " + netns + " mono " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Makes the child's fixture inert and sends the test into its inner branch.
            psi.EnvironmentVariables["RS7_INNER"] = "1";
            Process p = Process.Start(psi);
            string error = "";
            // Standard error is read through its own event while standard output is read to the
            // end, so neither pipe can fill up and block the child.
            p.ErrorDataReceived += (s, e) => error += e.Data + "\n";
            p.BeginErrorReadLine();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Passes only if the child exited with 0 and its summary shows exactly one test with
            // no error or failure, so a misspelt method that runs nothing fails too; the message
            // carries the child's output and errors.
            Assert.True(p.ExitCode == 0 && output.Contains("Total: 1, Errors: 0, Failed: 0"), output + error);
        }
    }

    /// <summary>
    /// One DeviceStandIn serves all tests of this class and they run one after another, so each
    /// test sets the whole state it needs before using the device.
    /// </summary>
    public class DeviceTests : IClassFixture<DeviceStandIn>
    {
        readonly DeviceStandIn S;
        readonly IPAddress ip = DeviceStandIn.IP;
        /// <summary>
        /// Base state most tests load with S.State(Box). Card values are held in thousandths:
        /// card_value 12500 reads back as 12.5, and a value of 20 is written as "20000".
        /// </summary>
        static readonly string[] Box = { "sitecode=1234", "deviceno=7", "name=Box Flur", "mac=0012AB34CD56", "version=2.31",
            "decimals=2", "protocol=3", "card_no=4711", "card_type=1", "card_sitecode=1234", "card_value=12500", "card_error=0",
            "ip.1201=192.168.1.50" };

        public DeviceTests(DeviceStandIn standIn)
        {
            S = standIn;
        }

        /// <summary>
        /// Polls every 20 ms until the condition holds or ms milliseconds have passed, and never
        /// fails by itself: the caller's next Assert checks the outcome.
        /// </summary>
        static void WaitFor(Func<bool> condition, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
        }

        [Fact]
        public void UdpCommunication_CardOperations()
        {
            S.State(Box);
            // SiteCode 1234 equals the stub's sitecode; with another code the stub gives no
            // answer, as the timeout test shows.
            udpCommunication uc = new udpCommunication(S.Socket) { SiteCode = 1234 };

            udpCommunication.CardInfo card = uc.GetCardInfo(ip);
            Assert.Equal(4711u, card.No);
            Assert.Equal(1234, card.SiteCode);
            // card_type=1 is read as CardTypes.gMinus with TypeID "S-".
            Assert.Equal(udpCommunication.CardTypes.gMinus, card.Type);
            Assert.Equal("S-", card.TypeID);
            Assert.Equal(12.5m, card.Value);

            // Value steps: set 20 (stored "20000"), minus 2.5 gives 17.5, plus 1 gives 18.5
            // (stored "18500").
            card = uc.SetCardValue(ip, card, 20m);
            Assert.Equal(20m, card.Value);
            Assert.Equal("20000", S.Get("card_value"));
            card = uc.SubCardValue(ip, card, 2.5m);
            Assert.Equal(17.5m, card.Value);
            card = uc.AddCardValue(ip, card, 1m);
            Assert.Equal(18.5m, card.Value);
            Assert.Equal("18500", S.Get("card_value"));
            // TestCharge answers 18.5 − 3 = 15.5 without booking it: card_value is still "18500"
            // afterwards.
            Assert.Equal(15.5m, uc.TestCharge(ip, card, 3m));
            Assert.Equal("18500", S.Get("card_value"));

            Assert.Equal("No Error", uc.GetCardErrorInfo(ip).Text);
            // card_error 11 makes GetCardInfo return null and the error text name the blocked
            // card; setting it back to 0 lets the later steps work.
            S.Set("card_error", "11");
            Assert.Null(uc.GetCardInfo(ip));
            Assert.Equal("Card 4711 blocked ", uc.GetCardErrorInfo(ip).Text);
            S.Set("card_error", "0");

            // After ReturnCard the stub holds card_no 0, and GetCardInfo then returns a card with
            // No 0 rather than null.
            Assert.True(uc.ReturnCard(ip));
            Assert.Equal("0", S.Get("card_no"));
            Assert.Equal(0u, uc.GetCardInfo(ip).No);

            // The address stored under ip.1201 is read and then replaced; SetIPAddress returns the
            // address now held, and the state file shows it.
            Assert.Equal(IPAddress.Parse("192.168.1.50"), uc.GetIPAddress(ip, 0x1201));
            Assert.Equal(IPAddress.Parse("192.168.1.60"), uc.SetIPAddress(ip, 0x1201, IPAddress.Parse("192.168.1.60")));
            Assert.Equal("192.168.1.60", S.Get("ip.1201"));

            byte[] random = null;
            udpCommunication.DeviceAuthentificationInfo auth = uc.AuthenticateDevice(ip, ref random);
            // Protocol version, decimal positions, MAC and device number come from Box's protocol,
            // decimals, mac and deviceno.
            Assert.Equal(3u, auth.ProtocolVersion);
            Assert.Equal(2u, auth.DecimalPositions);
            Assert.Equal("0012AB34CD56", auth.MAC_Address);
            Assert.Equal(7u, auth.DeviceNo);

            // An answer to another challenge is refused: the receive loop is held on an unrelated
            // reply until the answer to an earlier challenge waits ahead of the right one.
            ManualResetEvent hold = new ManualResetEvent(false);
            // The gate handler blocks the socket's receive thread in hold.WaitOne once the reply
            // to name arrives; removing the handler afterwards does not free the thread already
            // inside it.
            udpSocket.OnReceiveEvent gate = (s, e) => hold.WaitOne();
            S.Socket.OnReceive += gate;
            udpBuffer name = new udpBuffer(ip, udpCommand.READ, 0, 1);
            S.Socket.SendPacket(name);
            // Waits until the reply to name has been taken, i.e. until the receive thread is
            // parked in gate.
            WaitFor(() => name.GotAnswer, 2000);
            S.Socket.OnReceive -= gate;
            // other carries site code 1234 and 24 data bytes, byte 0 set to 1 and the rest filled
            // with n * 7 (7, 14, … 161); its reply queues behind the parked thread as the answer
            // to an earlier challenge.
            udpBuffer other = new udpBuffer(ip, 1234, udpCommand.READ, 0, 5);
            for (uint n = 1; n <= 23; n++) other.SetData(n, (byte)(n * 7));
            other.SetData(0, (byte)1);
            other.DataLength = 24;
            S.Socket.SendPacket(other);
            // The timer sets hold 200 ms later, during AuthenticateDevice's wait, so the queued
            // reply to other is received before the one to its own challenge and the call returns
            // null; the timer is disposed only after the call.
            using (new System.Threading.Timer(x => hold.Set(), null, 200, Timeout.Infinite))
                Assert.Null(uc.AuthenticateDevice(ip, ref random));
        }

        [Fact]
        public void UdpCommunication_RefusedCardChanges()
        {
            S.State(Box);
            udpCommunication uc = new udpCommunication(S.Socket) { SiteCode = 1234 };
            udpCommunication.CardInfo card = uc.GetCardInfo(ip);
            // 12.5 − 20 would leave −7.5: the call throws and card_value stays 12500.
            Assert.Throws<Exception>(() => uc.SubCardValue(ip, card, 20m));
            Assert.Equal("12500", S.Get("card_value"));
            // A card number other than the one in the device (4711) makes AddCardValue return null
            // without booking anything.
            card.No = 4712;
            Assert.Null(uc.AddCardValue(ip, card, 1m));
            Assert.Equal("12500", S.Get("card_value"));
        }

        [Fact]
        public void UdpBuffer_EncodesWithTheSiteCodeOrSendsPlain()
        {
            // Built with site code 1234; EncodePacket must change the 24 data bytes from offset 7.
            udpBuffer b = new udpBuffer(ip, 1234, udpCommand.WRIT, 0xE0, 0x21);
            b.SetData(0, new byte[] { 1, 0x67, 0x12, 0xD2, 4, 0x10, 0x27, 0 });
            b.DataLength = 8;
            byte[] plain = (byte[])b.buffer.Clone();
            b.EncodePacket();
            Assert.NotEqual(plain.Skip(7).Take(24), b.buffer.Skip(7).Take(24));
            // received gets a copy of the encoded bytes; decoding with the wrong site code 4321
            // returns false and leaves every byte as it was, while 1234 restores bytes 4 to 30 of
            // the plain packet.
            udpBuffer received = new udpBuffer() { ip = ip };
            b.buffer.CopyTo(received.buffer, 0);
            Assert.False(received.DecodePacket(4321));
            Assert.Equal(b.buffer, received.buffer);
            Assert.True(received.DecodePacket(1234));
            Assert.Equal(plain.Skip(4).Take(27), received.buffer.Skip(4).Take(27));

            // Built without a site code: the command name stays readable ASCII after encoding, and
            // any site code, here 4321, decodes it.
            b = new udpBuffer(ip, udpCommand.READ, 0, 1);
            b.SetData(0, (byte)7);
            b.EncodePacket();
            Assert.Equal("READ", System.Text.Encoding.ASCII.GetString(b.buffer, 0, 4));
            b.buffer.CopyTo(received.buffer, 0);
            Assert.True(received.DecodePacket(4321));
            Assert.Equal(7, received.GetData(0, 1));
            // One flipped bit in byte 9 must make DecodePacket fail, so a changed byte is
            // detected.
            b.buffer[9] ^= 1;
            b.buffer.CopyTo(received.buffer, 0);
            Assert.False(received.DecodePacket(0));
        }

        [Fact]
        public void UdpBuffer_HoldsFullLowercaseAndLongPackets()
        {
            // A 24-character string fills the whole data area, and GetDataString still returns all
            // 24 characters.
            udpBuffer full = new udpBuffer(ip, udpCommand.DATA, 0, 1);
            full.SetData(0, Encoding.ASCII.GetBytes(new string('z', 24)));
            full.EncodePacket();
            Assert.Equal(new string('z', 24), full.GetDataString(0));

            // With the lowercase read command, GetDataString gives back 24 characters even after
            // MaxDataLength characters were written.
            udpBuffer low = new udpBuffer(ip, udpCommand.read, 0, 1);
            low.SetData(0, Encoding.ASCII.GetBytes(new string('x', (int)low.MaxDataLength)));
            Assert.Equal(new string('x', 24), low.GetDataString(0));

            // This constructor builds a buffer for 250 data bytes; encoding and decoding run in
            // tasks with a 5 s limit so a hang fails the test instead of stopping the run.
            udpBuffer big = new udpBuffer(ip, udpCommand.WRIT, 0, 1, 250, false);
            big.SetData(0, Encoding.ASCII.GetBytes(new string('y', 250)));
            Assert.True(Task.Run(() => big.EncodePacket()).Wait(5000), "EncodePacket hangs");
            udpBuffer received = new udpBuffer(ip, udpCommand.DATA, 0, 1, 250, false);
            big.buffer.CopyTo(received.buffer, 0);
            Task<bool> decoded = Task.Run(() => received.DecodePacket());
            Assert.True(decoded.Wait(5000) && decoded.Result, "DecodePacket hangs or fails");
            Assert.Equal(new string('y', 250), received.GetDataString(0));

            // Command word 0x1301: GetCommand returns it whole, and Group is its high byte, 0x13.
            received.SetCommand(udpCommand.READ, (ushort)0x1301);
            Assert.Equal(0x1301, received.GetCommand());
            Assert.Equal(0x13, received.Group);
        }

        [Fact]
        public void UdpSocket_TakesACardReplyOnlyForTheSameCard()
        {
            IPAddress box = IPAddress.Parse("127.0.0.19");
            using (UdpClient device = new UdpClient(new IPEndPoint(box, 0)))
            {
                device.Client.ReceiveTimeout = 2000;
                udpBuffer request = new udpBuffer(box, udpCommand.WRIT, 0xE0, 0x21);
                request.SetData(0, new byte[] { 1, 0x67, 0x12, 0xD2, 4, 0x10, 0x27, 0 });
                request.DataLength = 8;
                S.Socket.SendPacket(box, ((IPEndPoint)device.Client.LocalEndPoint).Port, request);
                IPEndPoint from = null;
                // sent holds the request exactly as the socket put it on the wire.
                byte[] sent = device.Receive(ref from);
                // first the answer for card 0x1268, then the one for the requested card 0x1267
                foreach (byte card in new byte[] { 0x68, 0x67 })
                {
                    // Each reply copies the request's 24 data bytes from offset 7 and changes only
                    // byte 8; the first reply, for another card, must leave request unanswered
                    // after 500 ms, and the second must be taken.
                    udpBuffer reply = new udpBuffer(box, udpCommand.DATA, 0xE0, 0x21);
                    Array.Copy(sent, 7, reply.buffer, 7, 24);
                    reply.buffer[8] = card;
                    reply.DataLength = 8;
                    reply.EncodePacket();
                    device.Send(reply.buffer, reply.buffer.Length, from);
                    WaitFor(() => request.GotAnswer, 500);
                    Assert.Equal(card == 0x67, request.GotAnswer);
                }
            }
        }

        [Fact]
        public void UdpSocket_MatchesRepliesByAddressCommandAndIndex()
        {
            // groups=5,10 gives the stub two entries to answer with.
            S.State(Box.Concat(new[] { "groups=5,10" }).ToArray());
            udpBuffer[] requests = new udpBuffer[3];
            IPAddress[] to = { IPAddress.Parse("10.77.0.9"), ip, ip };
            for (int i = 0; i < 3; i++)
            {
                // All three requests share command, group 19 and index 65; the two sent to the
                // stub differ only in data byte 0 (0 and 1).
                requests[i] = new udpBuffer(to[i], udpCommand.READ, 19, 65);
                requests[i].SetData(0, (byte)(i == 2 ? 1 : 0));
                requests[i].DataLength = 2;
                S.Socket.SendPacket(requests[i]);
            }
            WaitFor(() => requests[1].GotAnswer && requests[2].GotAnswer, 2000);
            // Each reply lands in its own request: data byte 0 of 0 gets 5 and 1 gets 10, read at
            // data offset 2.
            Assert.Equal(5, requests[1].GetData(2, 2));
            Assert.Equal(10, requests[2].GetData(2, 2));
            Thread.Sleep(200);
            Assert.False(requests[0].GotAnswer);
        }

        [Fact]
        public void UdpSocket_TimesOutWithoutAnAnswer()
        {
            S.State(Box);
            udpBuffer b = new udpBuffer(IPAddress.Parse("10.77.0.9"), udpCommand.READ, 0, 1);
            Stopwatch sw = Stopwatch.StartNew();
            Assert.False(S.Socket.DoPacket(b.ip, ref b, 200));
            Assert.InRange(sw.ElapsedMilliseconds, 190, 1000);

            // the device cannot decode a request encoded with another site code and stays silent
            Assert.Null(new udpCommunication(S.Socket) { SiteCode = 4321 }.GetCardInfo(ip));
            Assert.NotNull(new udpCommunication(S.Socket) { SiteCode = 1234 }.GetCardInfo(ip));
        }

        [Fact]
        public void Device_ReadsDetailsAndReportsCards()
        {
            S.State(Box);
            // No card at the start, so the card events below come only from the Set calls.
            S.Set("card_no", "0");
            // The Device works on its own after construction; the test only waits for
            // IsAuthenticated and InitFinished.
            Device d = new Device(ip, S.Socket);
            WaitFor(() => d.IsAuthenticated, 10000);
            // Site code, number, name, MAC and version come from the Box state.
            Assert.Equal(1234, d.SiteCode);
            Assert.Equal(7, d.DeviceNo);
            Assert.Equal("Box Flur", d.DeviceName);
            Assert.Equal("0012AB34CD56", d.MAC);
            Assert.Equal("2.31", d.SoftwareVersion);
            WaitFor(() => d.InitFinished, 5000);
            Assert.True(d.InitFinished);

            // Events are queued and taken with a 5 s limit each, so their order is checked and the
            // test waits only as long as needed.
            BlockingCollection<string> events = new BlockingCollection<string>();
            udpCommunication.CardInfo inserted = null;
            // a failing handler does not stop the polling
            Device.CardInserted onInserted = c => { inserted = c; events.Add("inserted " + c.No + " " + c.Value); throw new InvalidOperationException("handler"); };
            Device.CardValueChanged onChanged = c => events.Add("changed " + c.Value);
            Device.CardRemoved onRemoved = () => events.Add("removed");
            d.OnCardInserted += onInserted;
            d.OnCardValueChanged += onChanged;
            d.OnCardRemoved += onRemoved;
            try
            {
                string e;
                S.Set("card_no", "4711");
                Assert.True(events.TryTake(out e, 5000));
                Assert.Equal("inserted 4711 12.5", e);
                // 12.5 − 2.5 = 10, which must also arrive as a changed event.
                Assert.Equal(10m, d.SubCardValue(inserted, 2.5m).Value);
                Assert.True(events.TryTake(out e, 5000));
                Assert.Equal("changed 10", e);
                S.Set("card_no", "0");
                Assert.True(events.TryTake(out e, 5000));
                Assert.Equal("removed", e);
            }
            finally
            {
                // Handlers are detached even when an assert fails, so they add nothing to events
                // after the test.
                d.OnCardInserted -= onInserted;
                d.OnCardValueChanged -= onChanged;
                d.OnCardRemoved -= onRemoved;
            }
        }

        [Fact]
        public void Devices_GetsCostCentresFromTheDevice()
        {
            // Three cost centres in kst.1 to kst.3; their first four fields come back as period
            // counter, total counter, AllowPIN and AllowCard.
            S.State(Box.Concat(new[] { "groups=5,10,0", "kst.1=20,500,Y,N,1,1", "kst.2=7,80,N,Y,0,256", "kst.3=300000,400000,Y,Y,2,300" }).ToArray());
            Devices devices = new Devices();
            devices.AddDevice(ip, "Test");
            Device d = devices.Items[0];
            WaitFor(() => d.IsAuthenticated, 10000);
            List<int> progress = new List<int>();
            string message = null;
            d.KstProgress += (sender, p) => progress.Add(p);
            d.GetKSTsFinished += (sender, m) => message = m;

            // The asserts follow at once, so GetAllKSTs is expected to have raised GetKSTsFinished
            // and every KstProgress before it returns.
            devices.GetAllKSTs();

            Assert.Equal("3 Kostenstellen abgerufen", message);
            // 260 progress reports, the last at 100.
            Assert.Equal(256 + 4, progress.Count);
            Assert.Equal(100, progress.Last());
            Assert.Equal(3, d.KSTs.KST_No);
            Assert.True(d.KSTs.KST_Enabled);
            Assert.Equal(new ushort[] { 1, 2, 3 }, d.KSTs.Items.Select(k => k.No));
            KST_Data k1 = d.KSTs[1], k2 = d.KSTs[2], k3 = d.KSTs[3];
            // Stored groups 1, 0 and 2 come back as 2, 1 and 3; stored limits 1, 256 and 300 come
            // back as 100, Device.NoLimit and 440.
            Assert.Equal(new object[] { 20u, 500u, true, false, (ushort)2, (ushort)100 }, new object[] { k1.PeriodCounter, k1.TotalCounter, k1.AllowPIN, k1.AllowCard, k1.Group, k1.Limit });
            Assert.Equal(new object[] { false, true, (ushort)1, Device.NoLimit }, new object[] { k2.AllowPIN, k2.AllowCard, k2.Group, k2.Limit });
            Assert.Equal(new object[] { 300000u, 400000u, (ushort)3, (ushort)440 }, new object[] { k3.PeriodCounter, k3.TotalCounter, k3.Group, k3.Limit });
        }

        [Fact]
        public void Search_FindsTheDeviceInANamespace()
        {
            IPAddress found = IPAddress.Parse("10.77.0.4");
            if (!DeviceStandIn.Inner)
            {
                // ip netns exec lays the files of /etc/netns/<name> over those in /etc, so inside
                // rs7srch the host's own name resolves to 10.77.0.3.
                string hosts = "/etc/netns/rs7srch";
                DeviceStandIn.Sh("ip netns del rs7srch 2>/dev/null; ip netns del rs7sdev 2>/dev/null; ip netns add rs7srch && ip netns add rs7sdev" +
                    " && ip link add rs7s netns rs7srch type veth peer name rs7t netns rs7sdev" +
                    " && ip -n rs7srch addr add 10.77.0.3/24 dev rs7s && ip -n rs7srch link set rs7s up && ip -n rs7srch link set lo up" +
                    " && ip -n rs7srch route add default dev rs7s && ip -n rs7sdev addr add 10.77.0.4/24 dev rs7t && ip -n rs7sdev link set rs7t up" +
                    " && mkdir -p " + hosts + " && printf '127.0.0.1 localhost\\n10.77.0.3 %s\\n' $(hostname) > " + hosts + "/hosts");
                Process p = DeviceStandIn.Start("rs7sdev", "0.0.0.0", TestUtil.Write(TestUtil.NewDir(), "device.state", string.Join("\n", Box)));
                try
                {
                    // The child runs inside rs7srch, where the only device reachable is the one in
                    // rs7sdev.
                    DeviceStandIn.RunInner("Tests.DeviceTests.Search_FindsTheDeviceInANamespace", "rs7srch", null);
                }
                finally
                {
                    DeviceStandIn.Stop(p);
                    // rmdir removes /etc/netns only when it is empty, and '|| true' keeps that
                    // case from failing the cleanup.
                    DeviceStandIn.Sh("ip netns del rs7srch; ip netns del rs7sdev; rm -r " + hosts + "; rmdir /etc/netns 2>/dev/null || true");
                }
                return;
            }
            // Inner run, inside rs7srch (10.77.0.3, which the host name resolves to there).
            Devices devices = new Devices();
            devices.SearchOnlineDevices(1000);
            Assert.Equal(new[] { found }, devices.Items.Select(x => x.IP));
            Assert.Equal("Broadcast", devices.Items[0].FoundHere);

            DeviceCollection collection = new DeviceCollection();
            // DeviceCollection must find the same single device.
            collection.SearchOnlineDevices(1000);
            Assert.Equal(new[] { found }, collection.Select(x => x.IP));

            udpSearcher searcher = new udpSearcher();
            BlockingCollection<udpSearcher.NewDeviceEventArgs> news = new BlockingCollection<udpSearcher.NewDeviceEventArgs>();
            // Found devices arrive as events, and Modell carries the stub's name value.
            searcher.OnNewDeviceFound += e => news.Add(e);
            searcher.StartNewSearch();
            udpSearcher.NewDeviceEventArgs n;
            Assert.True(news.TryTake(out n, 5000));
            Assert.Equal(found, n.IP);
            Assert.Equal("Box Flur", n.Modell);
            // After 500 ms more, KnownIPs must still hold the address once only, however often the
            // device answered.
            Thread.Sleep(500);
            Assert.Equal(new[] { found }, searcher.KnownIPs);
        }

        [Fact]
        public void DongleLicense_ReportsMissingAndFaultyKeyFile()
        {
            if (!DeviceStandIn.Inner)
            {
                // The fixture's stub gets site code 999 and a MAC; it keeps serving from rs7dev
                // while the child runs, since this test waits in RunInner.
                S.State("sitecode=999", "deviceno=1", "mac=00A0B1C2D3E4", "decimals=0", "protocol=1");
                string dir = TestUtil.NewDir();
                TestUtil.Write(dir, "Renroren.ini", "[Renroren]\nDongle-IP=10.77.0.2\n");
                DeviceStandIn.RunInner("Tests.DeviceTests.DongleLicense_ReportsMissingAndFaultyKeyFile", null, dir);
                return;
            }
            // Inner run, from a runner copied beside Renroren.ini.
            string ini = ConfigDir.GetPath("Renroren.ini", "Renroren", Application.ExecutablePath);
            // The Dongle-IP comes from the Renroren.ini beside the copied runner.
            udpSocket socket = new udpSocket();
            IPAddress dongle = new Copiers(ini).DongleIP;
            string result = null;
            // Without Licence.Key the check fails with the not-found message alone.
            Assert.False(DongleLicense.GetString(ref result, socket, dongle, "LizenzManager"));
            Assert.Equal("Lizenz-Datei nicht gefunden (Licence.Key)", result);

            // With a Licence.Key the check rejects, the result reports the dongle as reachable,
            // shows the state's MAC written with dashes, and names the licence file faulty.
            TestUtil.Write(Path.GetDirectoryName(Application.ExecutablePath), "Licence.Key", "SerNo=12345\nKey=00112233445566778899AABBCCDDEEFF\n");
            Assert.False(DongleLicense.GetString(ref result, socket, dongle, "LizenzManager"));
            Assert.Equal("Der Dongle ist erreichbar\n\nMAC-Adresse: 00-A0-B1-C2-D3-E4\n\nLizenz-Datei fehlerhaft\n", result);
        }
    }
}
