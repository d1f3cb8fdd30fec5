/*
 * Finds hosts on a subnet by ping sweep and probes each one in the background to sort out printers
 * and devices that answer a udpSocket READ probe. SearchHosts creates one HostData per responding
 * address. Its constructor starts a thread that launches further threads for the ARP lookup, the
 * three TCP port checks and the share scan, sends one SNMP request and runs the UDP probe itself.
 * Each probe moves its own field from Unknown to True or False. SearchHosts polls
 * HostCollection.DetectionFinished until every host has all its results, then the collection's
 * filtered views classify the hosts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections;
using System.Net;
using System.Windows.Forms;

namespace RENSALIN
{
    /// <summary>
    /// Automatic detection of network printers
    /// </summary>
    public class NetScanner
    {
        /// <summary>
        /// Unknown is the first member, so it is the default value of every probe field and means
        /// "not answered yet".
        /// </summary>
        public enum triState {Unknown, True, False };

        /// <summary>
        /// Holds the probe results for one address. Several threads write these fields without
        /// locking, and callers read them once DetectionFinished is true.
        /// </summary>
        public class HostData
        {
            /// <summary>
            /// MAC is not waited for and may still be 0 when this turns true. _fileshares stands
            /// for the whole share scan because it is assigned after _printershares.
            /// </summary>
            public bool DetectionFinished
            {
                get
                {
                    if (Port515 == triState.Unknown) return false;
                    if (Port631 == triState.Unknown) return false;
                    if (Port9100 == triState.Unknown) return false;
                    if (SNMP == triState.Unknown) return false;
                    if (Port60970 == triState.Unknown) return false;
                    if (_fileshares == null) return false;
                    return true;
                }
            }
            public bool IsRENSALIN { get { return (Port60970 == triState.True); } }
            /// <summary>
            /// The checks run in order, so a host with all three printer ports closed, or with any
            /// file share, is False even if SNMP answered. For example, port 9100 open plus a share
            /// named "C" still gives False.
            /// </summary>
            public triState IsPrinter {
                get
                {
                    if (Port515 == triState.False &&
                        Port631 == triState.False &&
                        Port9100 == triState.False) return triState.False;
                    if (_fileshares != null) if (_fileshares.Length>0) return triState.False;
                    if (SNMP == triState.True) return triState.True;
                    return triState.Unknown;
                }
            }

            public IPAddress IP;
            public long MAC;
            public triState Port9100;
            public triState Port515;
            public triState Port631;
            public triState Port60970;
            public triState SNMP;

            public snmpCopier SNMP_Copier;
            public Device udpDevice;
            public string HostName;
            public string Description = "";
            private string[] _printershares;
            private string[] _fileshares;

            /// <summary>
            /// The constructor returns at once, and all probing happens on background threads.
            /// </summary>
            public HostData(IPAddress ip)
            {
                IP = ip;

                Thread thr = new Thread(new ThreadStart(ConstructorThread));
                thr.IsBackground = true;
                thr.Start();
            }

            /// <summary>
            /// The helper methods only start threads and return, so the ports, shares and SNMP
            /// reply proceed in parallel with the UDP probe below, which runs on this thread and
            /// sets Port60970 last.
            /// </summary>
            private void ConstructorThread()
            {
                GetMAC();
                CheckTcpPort(515);
                CheckTcpPort(631);
                CheckTcpPort(9100);
                CheckSNMP();
                CheckShares();

                udpSocket udpS = new udpSocket();
                if (udpS == null) throw new Exception("Could not create udp socket");

                // The probe uses a default udpBuffer carrying a READ command. Port60970 becomes
                // True only if DoPacket reports an answer.
                udpBuffer udpB = new udpBuffer();
                udpB.SetCommand(udpCommand.READ, false, 0, 1);

                Port60970 = (udpS.DoPacket(IP, ref udpB, 500)) ?
                    triState.True :
                    triState.False;
            }

            /// <summary>
            /// start a background thread to get the mac-address from windows ARP table
            /// </summary>
            private void GetMAC()
            {
                Thread thr = new Thread(new ThreadStart(_GetMAC));
                thr.IsBackground = true;
                thr.Start();
            }

            /// <summary>
            /// thread, that gets the mac-address from windows ARP table
            /// </summary>
            private void _GetMAC()
            {
                // The result only fills MAC and does not take part in DetectionFinished.
                MAC = Tools.GetRemoteMAC(IP);
            }

            /// <summary>
            /// start a background thread to enumerate the network shares
            /// </summary>
            private void CheckShares()
            {
                Thread thr = new Thread(new ThreadStart(_CheckShares));
                thr.IsBackground = true;
                thr.Start();
            }

            /// <summary>
            /// thread that enumerates the file and printer shares
            /// </summary>
            private void _CheckShares()
            {
                List<string> printerShares = new List<string>();
                List<string> fileshares = new List<string>();

                GetNetShares gns = new GetNetShares();
                GetNetShares.SHARE_INFO_1[] nns = gns.NetShareEnum(IP);
                foreach (GetNetShares.SHARE_INFO_1 info in nns)
                {
                    // The switch compares the whole type value, so flagged special shares, IPC
                    // shares and the ERROR placeholder (type 10) fall into neither list.
                    switch(info.shi1_type)
                    {
                        case 0: fileshares.Add(info.shi1_netname); continue;
                        // If a host has several printer shares, HostName ends up with the remark
                        // of the last one listed.
                        case 1: printerShares.Add(info.shi1_netname); HostName = info.shi1_remark; continue;
                    }
                }
                // _fileshares must be assigned last, because it becoming non-null is what
                // DetectionFinished takes as the end of the scan.
                _printershares = printerShares.ToArray();
                _fileshares = fileshares.ToArray();
            }

            /// <summary>
            /// The request ID of the SNMP query, kept so the reply handler can ignore answers to
            /// other requests.
            /// </summary>
            private int snmpRandom;
            /// <summary>
            /// send a snmp request to check hardware attachment
            /// </summary>
            private void CheckSNMP()
            {
                // The handler is attached before sending so a fast reply is not missed.
                snmpSocket s1 = new snmpSocket();
                s1.OnReceive += _s1_OnReceive;

                if (s1 == null) throw new Exception("Could not create snmp socket");

                SNMPValue snmpV = new SNMPValue();
                snmpV.OID = new ASN1Value(ASN_PDU.OBJECT_IDENTIFIER, SNMP_OIDs.OID_prtMarkerLifeCount);    // device attached
                snmpV.Value = new ASN1Value(ASN_PDU.NULL, 0);

                // Next excludes its upper bound, so the ID lies between 291 and 65243.
                snmpRandom = new Random().Next(291, 65244);

                SNMPMessage snmpM = new SNMPMessage();
                snmpM.Command = ASN_PDU.SNMP_GetNextRequest;
                snmpM.RequestId = snmpRandom;
                snmpM.Values.Add(snmpV);

                s1.SendPacket(IP, snmpM.Binary);
                // SNMP is set to False straight after sending, so detection can count as finished
                // before any reply arrives. A late reply still sets it to True.
                this.SNMP = triState.False;
            }

            /// <summary>
            /// handles the snmp answer about hardware attachment
            /// </summary>
            private void _s1_OnReceive(object sender, snmpEventArgs e)
            {
                // A reply counts only if it has no error, carries our request ID and holds exactly
                // one value.
                SNMPMessage snmpM = new SNMPMessage(e.Data);
                if (snmpM.ErrorIndex != 0) return;
                if (snmpM.ErrorStatus != 0) return;
                if (snmpM.RequestId != snmpRandom) return;
                if (snmpM.Values.Count != 1) return;
                try
                {
                    // The second space-separated token of the OID text must match this fixed OID
                    // string. Any parse failure is swallowed and leaves SNMP False.
                    if (!snmpM.Values[0].OID.Text.Split(new char[] { ' ' })[1].Equals("1.3.6.1.2.1.43.10.2.1.4.1.1")) return;
                    this.SNMP = triState.True;
                }
                catch { }
            }

            /// <summary>
            /// start a background thread to check tcp ports 515, 631 and 9100
            /// </summary>
            private void CheckTcpPort(ushort port)
            {
                Thread thr = new Thread(new ParameterizedThreadStart(_CheckTcpPort));
                thr.IsBackground = true;
                thr.Start(port);
            }

            /// <summary>
            /// thread that checks tcp ports 515, 631 and 9100
            /// </summary>
            private void _CheckTcpPort(Object port)
            {
                try
                {
                    // Only ports 515, 631 and 9100 are handled. The reflection loop just confirms
                    // that a matching PortNNN field exists and then runs once.
                    ushort p = Convert.ToUInt16(port);
                    if (!Tools.IsIn<ushort>(p, 515, 631, 9100)) return;
                    foreach (System.Reflection.MemberInfo mi in typeof(HostData).GetMembers()) if (mi.Name.Equals("Port" + p))
                        {
                            bool hit = false;
                            using (System.Net.Sockets.TcpClient tc = new System.Net.Sockets.TcpClient())
                            {
                                IAsyncResult result = tc.BeginConnect(IP, p, null, null);
                                WaitHandle waitHandle = result.AsyncWaitHandle;

                                try
                                {
                                    // The connect gets 500 ms. On timeout the client is closed and
                                    // the thrown exception lands in the empty catch, leaving hit
                                    // false.
                                    if (!result.AsyncWaitHandle.WaitOne(500, false))
                                    {
                                        tc.Close();
                                        throw new TimeoutException();
                                    }

                                    // EndConnect throws when the connection is refused, which also
                                    // leaves hit false.
                                    tc.EndConnect(result);
                                    hit = true;
                                }
                                catch { }
                                finally
                                {
                                    waitHandle.Close();
                                }
                            }
                            // Each port writes only its own field, so the three checks can run at
                            // the same time.
                            switch (p)
                            {
                                case 515: this.Port515 = hit ? triState.True : triState.False; break;
                                case 631: this.Port631 = hit ? triState.True : triState.False; break;
                                case 9100: this.Port9100 = hit ? triState.True : triState.False; break;
                            }
                            return;
                        }
                }
                catch (Exception) { }
            }
        }


        public class HostCollection
        {
            /// <summary>
            /// The IP comparer keeps the int indexer in address order. Add throws on a duplicate
            /// address, which is why SearchHosts checks Contains first.
            /// </summary>
            SortedList<IPAddress, HostData> _items = new SortedList<IPAddress, HostData>(new Tools.IPAddressComparer());
            public HostData this[System.Net.IPAddress index] { get { return _items[index]; } }
            public HostData this[int index] { get { return _items[_items.Keys[index]]; } }
            public void Add(HostData item) { _items.Add(item.IP, item); }
            public bool Contains(IPAddress ip) { return _items.ContainsKey(ip); }
            public void Clear() { _items.Clear(); }
            public int Count { get { return _items.Count; } }

            /// <summary>
            /// Returns true for an empty collection.
            /// </summary>
            public bool DetectionFinished
            {
                get
                {
                    foreach (KeyValuePair<IPAddress, HostData> kvp in _items) if (!kvp.Value.DetectionFinished) return false;
                    return true;
                }
            }

            /// <summary>
            /// The filtered views are new collections that share the same HostData objects.
            /// </summary>
            public HostCollection RensalinDevices
            {
                get
                {
                    HostCollection hc = new HostCollection();
                    foreach (KeyValuePair<IPAddress, HostData> kvp in _items) if (kvp.Value.IsRENSALIN) hc.Add(kvp.Value);
                    return hc;
                }
            }
            public HostCollection Printers
            {
                get
                {
                    HostCollection hc = new HostCollection();
                    // Hosts whose IsPrinter is still Unknown are included here.
                    foreach (KeyValuePair<IPAddress, HostData> kvp in _items) if (kvp.Value.IsPrinter != triState.False) hc.Add(kvp.Value);
                    return hc;
                }
            }
        }

        /// <summary>
        /// Shows a progress form only when UIparent is given. The bar reaches 33 after the ping
        /// sweep and 66 once all hosts are created. The method blocks until every host has finished
        /// detection.
        /// </summary>
        public static HostCollection SearchHosts(IPAddress network, ushort maskbits, Form UIparent)
        {
            SimpleProgress sp = null;
            if (UIparent != null)
            {
                sp = new SimpleProgress();
                sp.Text = "Fortschritt\r\nGeräte";
                sp.Show(UIparent);
                sp.Text = "Fortschritt\r\nGerätesuche";
                sp.ChangeProgress(0);
            }

            NetScanner.HostCollection hosts = new NetScanner.HostCollection();
            // Only addresses that answered the sweep get probed.
            IPAddress[] retval = Tools.FloodPing(network, maskbits);
            if (UIparent != null) sp.ChangeProgress(33);

            hosts.Clear();
            for (int i = 0; i < retval.Length; i++)
                if (!hosts.Contains(retval[i]))
                {
                    hosts.Add(new NetScanner.HostData(retval[i]));
                    // For example, with 10 hosts and i = 5 the bar shows 33 + 165 / 10 = 49.
                    if (UIparent != null) sp.ChangeProgress(33 + i * 33 / retval.Length);
                }
            if (UIparent != null) sp.ChangeProgress(66);

            // Ohne Pause hängt diese Schleife unter Mono zuweilen, während die Host-Threads anlaufen
            while (!hosts.DetectionFinished) Thread.Sleep(10);
            // Holds the bar at 100 for half a second before the form closes.
            if (UIparent != null)
            {
                sp.ChangeProgress(100, 100);
                Thread.Sleep(500);
                sp.Close();
            }
            return hosts;
        }
    }
}
