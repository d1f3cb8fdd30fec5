using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// The copier's agent: snmpd with the config from stubs/snmpd (copied beside the tests), written
    /// with the given address into a temp folder, run in the foreground and ended by its pid.
    /// </summary>
    public class SnmpAgent : IDisposable
    {
        public const string Address = "127.0.0.5";
        readonly string _dir = TestUtil.NewDir();
        readonly string _address, _community, _netns;
        Process _p;

        public SnmpAgent() : this(Address, "127.0.0.0/8", null) { }

        internal SnmpAgent(string address, string community, string netns)
        {
            _address = address; _community = community; _netns = netns;
            Start(null);
        }

        public int Pid { get { return _p.Id; } }

        /// <summary>Starts again with the config changed by edit (null: as in stubs/)</summary>
        public void Start(Func<string, string> edit)
        {
            Stop();
            string conf = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "snmpd.conf"))
                .Replace("udp:127.0.0.5:161", "udp:" + _address + ":161").Replace("127.0.0.0/8", _community);
            string file = TestUtil.Write(_dir, "snmpd.conf", edit == null ? conf : edit(conf));
            string args = "-f -Lo -C -m \"\" -c " + file + " -p " + Path.Combine(_dir, "snmpd.pid");
            ProcessStartInfo si = _netns == null ? new ProcessStartInfo("snmpd", args) : new ProcessStartInfo("ip", "netns exec " + _netns + " snmpd " + args);
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true;
            si.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = _dir;
            ManualResetEvent ready = new ManualResetEvent(false);
            _p = new Process() { StartInfo = si };
            _p.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("NET-SNMP version")) ready.Set(); };
            _p.Start();
            _p.BeginOutputReadLine();
            if (!ready.WaitOne(10000)) throw new Exception("snmpd did not start: " + file);
        }

        void Stop()
        {
            if (_p == null) return;
            _p.Kill();
            _p.WaitForExit();
            _p = null;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Runs a command and returns its output (stdout and stderr); ends it by its pid after the timeout</summary>
        public static string Run(string file, string args, int timeout = 30000)
        {
            ProcessStartInfo si = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(si))
            {
                System.Threading.Tasks.Task<string> err = p.StandardError.ReadToEndAsync();
                System.Threading.Tasks.Task<string> output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(timeout)) p.Kill();
                p.WaitForExit();
                return output.Result + err.Result;
            }
        }
    }

    /// <summary>
    /// Two network namespaces joined by a veth pair: rs6a holds the agent at 10.66.0.5 and a host
    /// without one at 10.66.0.6, the searches run in rs6b (10.66.0.1). Deleted at the end.
    /// </summary>
    public class SnmpNamespace : IDisposable
    {
        public readonly SnmpAgent Agent;

        public SnmpNamespace()
        {
            Dispose();
            foreach (string cmd in new string[] {
                "netns add rs6a", "netns add rs6b",
                "link add rs6a0 netns rs6a type veth peer name rs6b0 netns rs6b",
                "-n rs6a addr add 10.66.0.5/24 dev rs6a0", "-n rs6a addr add 10.66.0.6/24 dev rs6a0",
                "-n rs6b addr add 10.66.0.1/24 dev rs6b0",
                "-n rs6a link set rs6a0 up", "-n rs6a link set lo up",
                "-n rs6b link set rs6b0 up", "-n rs6b link set lo up" })
                SnmpAgent.Run("ip", cmd);
            Agent = new SnmpAgent("10.66.0.5", "10.66.0.0/24", "rs6a");
        }

        /// <summary>Runs C# statements in rs6b with the library (csharp shell of Mono) and returns the output</summary>
        public string RunInside(string code, int timeout)
        {
            string script = TestUtil.Write(TestUtil.NewDir(), "job.cs", "using System.Net; using System.Threading; using RENSALIN;\n" + code);
            string lib = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RENSALIN.dll");   // with the stand-ins beside it
            return SnmpAgent.Run("ip", "netns exec rs6b csharp -r:" + lib + " -r:System.Windows.Forms " + script, timeout);
        }

        public void Dispose()
        {
            if (Agent != null) Agent.Dispose();
            SnmpAgent.Run("ip", "netns delete rs6a");
            SnmpAgent.Run("ip", "netns delete rs6b");
        }
    }
}
