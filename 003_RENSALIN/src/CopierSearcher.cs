/*
 * Finds devices that answer SNMP on the local IPv4 networks and tracks which ones appear or
 * disappear between searches. The constructor records each local IPv4 address with its adapter's
 * mask and hooks the socket's receive event. StartNewSearch runs DoSearch on a background thread,
 * which sends a GetNext request to every host of each network while s_OnReceive fills KnownIPs and
 * KnownIPs2 from the replies. DoSearch then compares the two lists to report removed devices and
 * signals the end of the search.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RENSALIN
{
    public class CopierSearcher
    {
        private snmpSocket s;
        private snmpSocket.EventDelegate d;    

        /// <summary>
        /// KnownIPs holds every device found so far and KnownIPs2 the ones that answered in the
        /// current search; both are guarded by locking KnownIPs.
        /// </summary>
        public List<IPAddress> KnownIPs = new List<IPAddress>();
        public List<IPAddress> KnownIPs2 = new List<IPAddress>();

        public CopierSearcher()
        {            
            string strHostName  = System.Net.Dns.GetHostName();   
            System.Net.IPHostEntry _iphostentry = System.Net.Dns.GetHostEntry(strHostName);  
            Tools.NetworkAdapterInfo.NetworkAdapterCollection adapters = Tools.NetworkAdapterInfo.GetInterfaces();

            for (int i = 0; i < _iphostentry.AddressList.Length; i++)
            {      
                try
                {
                    IPAddress ip = System.Net.IPAddress.Parse(_iphostentry.AddressList[i].ToString());
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // Rebuilds the address from its four bytes; it is the lookup key into
                        // adapters.
                        IPAddress ip2=new IPAddress(new byte[] { ip.GetAddressBytes()[0], ip.GetAddressBytes()[1], ip.GetAddressBytes()[2], ip.GetAddressBytes()[3] });

                        // An address whose adapter lookup throws is skipped by the empty catch, so
                        // SearchNetworks can end up empty and a search then sends nothing.
                        SearchNetworks.Add(new Network(ip2, adapters[ip2].SubnetMask));
                    }
                }
                catch
                { }
                
            }

            // The handler is attached once here, so every reply the socket reports reaches
            // s_OnReceive for the object's lifetime.
            s = new snmpSocket();
            d = new snmpSocket.EventDelegate(s_OnReceive);
            s.OnReceive += d;
        }

        ~CopierSearcher()
        {
            // The finalizer stops a search thread that is still running and detaches the receive
            // handler.
            if (th != null)
            {
                if (th.IsAlive)
                {
                    th.Abort();
                }
            }
            s.OnReceive -= d;
        }

        public List<Network> SearchNetworks = new List<Network>();

        public class Network
        {
            public IPAddress LocalIP;
            public IPAddress Netmask;

            public Network(IPAddress localip, IPAddress mask)
            {
                LocalIP = localip;
                Netmask = mask;
            }
        }

        private Thread th;

        public void StartNewSearch()
        {
            // A search still in progress is aborted before the new thread is started.
            if (_bBusy && th!=null)
            {
                if (th.IsAlive) th.Abort();
            }

            th = new Thread(DoSearch); 
            th.Start();
        }

        private bool _bBusy = false;
        public bool IsStillSearching
        {
            get { return _bBusy; }
        }
        
        private void DoSearch()
        {
            _bBusy = true;

            // Clearing KnownIPs2 starts a fresh record of which devices answer in this round,
            // while KnownIPs keeps its contents.
            lock (KnownIPs) KnownIPs2.Clear();
            foreach (Network n in SearchNetworks)
            {
                try
                {               
                        DateTime start = DateTime.Now;

                        // Every host is asked three times in a row, giving a device that misses
                        // one request more chances to be marked present.
                        for (int k = 0; k <= 2; k++)
                        {
                            for (int i = 1; i <= 254; i++)
                            {
                                IPAddress ip2 = new IPAddress(new byte[] { n.LocalIP.GetAddressBytes()[0], n.LocalIP.GetAddressBytes()[1], n.LocalIP.GetAddressBytes()[2], (byte)i });

                                if (!ip2.Equals(n.LocalIP))
                                {
                                    SendRequest(ip2);
                                }
                            }
                        }
                        // Prints the time spent sending this network's requests, in milliseconds.
                        Console.WriteLine(new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalMilliseconds);
                    }
                catch { }
            }

            // removed searching
            if (OnCopierRemoved != null)
            {
                try
                {
                    // A known device counts as removed only after two checks: if any known address
                    // has not answered, the code waits a second for late replies, asks the
                    // still-missing ones again, waits another second, then drops and reports those
                    // still absent.
                    bool bExists = false;
                    lock (KnownIPs) foreach (IPAddress _ip in KnownIPs)
                    {
                        if (!KnownIPs2.Contains(_ip))
                        {
                            bExists = true;
                            break;
                        }
                    }
                    if (bExists)
                    {
                        System.Threading.Thread.Sleep(1000);
                        bExists = false;
                        lock (KnownIPs) foreach (IPAddress _ip in KnownIPs)
                        {
                            if (!KnownIPs2.Contains(_ip))
                            {
                                SendRequest(_ip);
                                bExists = true;
                            }
                        }
                        if (bExists)
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                        // Iterating over a copy lets entries be removed from KnownIPs inside the
                        // loop.
                        lock (KnownIPs) foreach (IPAddress _ip in new List<IPAddress>(KnownIPs))
                        {
                            if (!KnownIPs2.Contains(_ip))
                            {
                                KnownIPs.Remove(_ip);
                                OnCopierRemoved(_ip);
                            }
                        }
                    }
                }
                catch { }
            }


            // _bBusy is cleared before OnFinishedSearch is raised, so handlers already see
            // IsStillSearching as false.
            _bBusy = false;
            if (OnFinishedSearch != null) OnFinishedSearch(this);
        }

        protected void SendRequest(IPAddress ip)
        {
            // Each request is a GetNext on SNMP_OIDs.OID_prtMarkerLifeCount with a NULL value,
            // tagged with request id 234 so s_OnReceive can recognise the replies.
            SNMPMessage msg = new SNMPMessage();

            msg.Command = ASN_PDU.SNMP_GetNextRequest;

            SNMPValue snmpvalue = new SNMPValue();
            snmpvalue.OID = new ASN1Value(ASN_PDU.OBJECT_IDENTIFIER, ASN1Value.String2OID(SNMP_OIDs.OID_prtMarkerLifeCount));
            snmpvalue.Value = new ASN1Value(ASN_PDU.NULL, 0);

            msg.Values.Add(snmpvalue);

            msg.RequestId = 234;

            s.SendPacket(ip, msg.Binary);
        }

        private void s_OnReceive(object sender, snmpEventArgs e)
        {
            // A known device only needs to be marked as present, so its reply is not parsed.
            // The search thread walks and clears the same lists, so every access takes the lock.
            lock (KnownIPs) if (KnownIPs.Contains(e.ip))
            {
                KnownIPs2.Add(e.ip);
                return;
            }

            // An unknown sender counts as a new device only if the reply has error index 0,
            // carries the request id 234 set by SendRequest, and its first OID starts with the
            // expected prefix.
            SNMPMessage msg = new SNMPMessage(e.Data);
            if ((msg.ErrorIndex == 0) && (msg.RequestId == 234))
            {
                string sOID = msg.Values[0].OID.Text;
                try
                {
                    // The OID text is expected as two space-separated parts and the second is
                    // kept; with no space the index throws and sOID keeps the whole text.
                    sOID = sOID.Split(' ')[1];
                }
                catch
                { }
                if (sOID.StartsWith("1.3.6.1.2.1.43.10.2.1.4."))
                {
                    // A new device goes into both lists, so the removal check of the current
                    // search counts it as present.
                    lock (KnownIPs) { KnownIPs.Add(e.ip); KnownIPs2.Add(e.ip); }

                    // The event is raised outside the lock, on whichever thread delivered the
                    // reply.
                    if (OnNewCopierFound != null) OnNewCopierFound(e.ip);
                }
            }
        }

        public delegate void NewCopierEventDelegate(IPAddress ip);
        public delegate void CopierRemovedEventDelegate(IPAddress ip);
        public delegate void FinishedSearchEventDelegate(object sender);

        public event NewCopierEventDelegate OnNewCopierFound;
        public event CopierRemovedEventDelegate OnCopierRemoved;
        public event FinishedSearchEventDelegate OnFinishedSearch;
    }
}
