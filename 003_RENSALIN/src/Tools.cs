/*
 * Static helpers shared by the library, none of which keeps state. GetEmbeddedStream finds a
 * manifest resource of the entry assembly by file name, and LoadEmbeddedDLL and SetIcon build on
 * it to write a native DLL next to the program or to set a form icon. ParseIP, IPAddressComparer
 * and the hex conversions handle addresses and byte strings, and ConvertToHexString also feeds
 * GetRemoteMAC. NetworkAdapterInfo lists the local IPv4 addresses, FloodPing sweeps a subnet with
 * parallel pings, and GetRemoteMAC reads the system ARP table through iphlpapi on Windows or
 * /proc/net/arp elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace RENSALIN
{
    /// <summary>
    /// Hilfsfunktionen der Bibliothek
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// Ist der Wert einer der angegebenen
        /// </summary>
        public static bool IsIn<T>(this T value, params T[] set)
        {
            // Array.IndexOf compares with the default equality of T, so 3.IsIn(1, 2, 3) is true
            // and an empty set gives false.
            return Array.IndexOf(set, value) >= 0;
        }

        /// <summary>
        /// IP-Adresse aus Text; wirft bei ungültigem Text
        /// </summary>
        public static IPAddress ParseIP(string text)
        {
            // Whitespace around the text is trimmed first; a null text throws before any parsing.
            return IPAddress.Parse(text.Trim());
        }

        /// <summary>
        /// Hex-Text ("00A1FF") in Bytes
        /// </summary>
        public static byte[] ConvertToByteArray(string hex)
        {
            // Two hex digits make one byte, so "00A1FF" gives { 0x00, 0xA1, 0xFF }; an odd last
            // digit is dropped and a non-hex pair throws FormatException.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Bytes als Hex-Text ("00A1FF")
        /// </summary>
        public static string ConvertToHexString(byte[] bytes)
        {
            // BitConverter writes "00-A1-FF" in upper case, and removing the dashes gives the form
            // that ConvertToByteArray reads back.
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Eingebettete Ressource des Programms mit dem Namen der Datei, sonst null
        /// </summary>
        public static Stream GetEmbeddedStream(string filename)
        {
            Assembly ass = Assembly.GetEntryAssembly();
            if (ass == null) return null;
            // Backslashes become slashes so that Path.GetFileName strips folders on any platform.
            // The leading dot keeps "x.dll" from matching a resource that ends in "myx.dll", while
            // "lib\x.dll" still matches "RENSALIN.x.dll".
            string name = "." + Path.GetFileName(filename.Replace('\\', '/'));
            // The first matching resource in manifest order wins.
            foreach (string res in ass.GetManifestResourceNames())
                if (res.EndsWith(name, StringComparison.OrdinalIgnoreCase))
                    return ass.GetManifestResourceStream(res);
            return null;
        }

        /// <summary>
        /// Schreibt eine eingebettete native DLL neben das Programm und gibt ihren Pfad zurück;
        /// ist keine eingebettet, geschieht nichts
        /// </summary>
        public static void LoadEmbeddedDLL(ref string filename, string dll)
        {
            Stream stream = GetEmbeddedStream(dll);
            if (stream == null) return;
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), dll);
            // An existing file is kept and not overwritten, yet filename is still set to point at
            // it.
            if (!File.Exists(path))
                using (FileStream file = File.Create(path)) stream.CopyTo(file);
            stream.Close();
            filename = path;
        }

        /// <summary>
        /// Protokollzeile
        /// </summary>
        public static void Log(int level, string text)
        {
            // Goes only to the registered Trace listeners; each line holds the local time, the
            // level in brackets and the text.
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + text);
        }

        /// <summary>
        /// Setzt das Symbol eines Fensters aus einem eingebetteten .ico
        /// </summary>
        public static void SetIcon(Form form, string name)
        {
            // name is given without the extension; when there is no such resource, the icon is
            // left as it is.
            Stream stream = GetEmbeddedStream(name + ".ico");
            if (stream != null) form.Icon = new Icon(stream);
        }

        /// <summary>
        /// IPv4-Schnittstelle dieses Rechners
        /// </summary>
        public class NetworkAdapterInfo
        {
            public IPAddress IP;
            public IPAddress SubnetMask;

            public class NetworkAdapterCollection : List<NetworkAdapterInfo>
            {
                /// <summary>
                /// Schnittstelle mit dieser Adresse, sonst null
                /// </summary>
                public NetworkAdapterInfo this[IPAddress ip]
                {
                    get { return Find(a => a.IP.Equals(ip)); }
                }
            }

            public static NetworkAdapterCollection GetInterfaces()
            {
                NetworkAdapterCollection list = new NetworkAdapterCollection();
                // Every interface is walked, whatever its state, and each IPv4 unicast address
                // becomes its own entry, so an adapter with two addresses appears twice.
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                            list.Add(new NetworkAdapterInfo() { IP = ua.Address, SubnetMask = ua.IPv4Mask });
                return list;
            }
        }

        /// <summary>
        /// Sortiert IP-Adressen nach ihrem Zahlenwert
        /// </summary>
        public class IPAddressComparer : IComparer<IPAddress>
        {
            public int Compare(IPAddress x, IPAddress y)
            {
                byte[] a = x.GetAddressBytes(), b = y.GetAddressBytes();
                if (a.Length != b.Length) return a.Length.CompareTo(b.Length);
                for (int i = 0; i < a.Length; i++)
                    if (a[i] != b[i]) return a[i].CompareTo(b[i]);
                return 0;
            }
        }

        /// <summary>
        /// Pingt alle Rechner des Netzes an und gibt die zurück, die geantwortet haben
        /// </summary>
        public static IPAddress[] FloodPing(IPAddress network, ushort maskbits)
        {
            byte[] b = network.GetAddressBytes();
            // C# masks shift counts to five bits, so uint.MaxValue << 32 would stay all ones; for
            // that reason maskbits 0 is handled apart. For 24 the mask is 0xFFFFFF00.
            uint mask = maskbits == 0 ? 0 : uint.MaxValue << (32 - maskbits);
            uint net = ((uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3]) & mask;
            uint first = net, last = net | ~mask;
            if (last - first > 1) { first++; last--; }

            List<IPAddress> hosts = new List<IPAddress>();
            List<Thread> pings = new List<Thread>();
            // The loop ends by comparing with last rather than by host <= last, which would never
            // turn false when last is 255.255.255.255.
            for (uint host = first; ; host++)
            {
                // ip is declared inside the loop, so each thread captures its own address.
                IPAddress ip = new IPAddress(new byte[] { (byte)(host >> 24), (byte)(host >> 16), (byte)(host >> 8), (byte)host });
                Thread t = new Thread(() =>
                {
                    try
                    {
                        // Each ping waits up to 1000 ms. hosts is shared by all threads, hence the
                        // lock, and any exception just leaves that host out.
                        using (Ping p = new Ping())
                            if (p.Send(ip, 1000).Status == IPStatus.Success) lock (hosts) hosts.Add(ip);
                    }
                    catch { }
                });
                t.IsBackground = true;
                t.Start();
                pings.Add(t);
                // Je 256 Pings gleichzeitig
                if (pings.Count == 256 || host == last)
                {
                    // Joining the batch before starting more keeps at most 256 ping threads alive,
                    // so a /24 needs one batch and a /16 about 256.
                    foreach (Thread p in pings) p.Join();
                    pings.Clear();
                }
                if (host == last) break;
            }
            return hosts.ToArray();
        }

        /// <summary>
        /// A Windows IP Helper call; GetRemoteMAC uses it only when the platform is Win32NT.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(int destIP, int srcIP, byte[] macAddr, ref int macAddrLen);

        /// <summary>
        /// MAC-Adresse aus der ARP-Tabelle des Systems als Zahl, 0 wenn unbekannt
        /// </summary>
        public static long GetRemoteMAC(IPAddress ip)
        {
            try
            {
                string mac = "";
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    byte[] bytes = new byte[6];
                    int len = bytes.Length;
                    // A nonzero return leaves mac empty. On success the six bytes become 12 hex
                    // digits, so 00-1A-2B-3C-4D-5E gives "001A2B3C4D5E".
                    if (SendARP(BitConverter.ToInt32(ip.GetAddressBytes(), 0), 0, bytes, ref len) == 0) mac = ConvertToHexString(bytes);
                }
                else
                    foreach (string line in File.ReadAllLines("/proc/net/arp"))
                    {
                        // The columns of /proc/net/arp are IP address, hardware type, flags and
                        // hardware address. The header line never equals an address, and when
                        // several lines match, the last one wins.
                        string[] cols = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (cols.Length > 3 && cols[0] == ip.ToString()) mac = cols[3].Replace(":", "");
                    }
                // Twelve hex digits fit in a long, so "001A2B3C4D5E" becomes 0x001A2B3C4D5E; no
                // entry or any exception gives 0.
                return mac.Length == 0 ? 0 : Convert.ToInt64(mac, 16);
            }
            catch { return 0; }
        }
    }
}
