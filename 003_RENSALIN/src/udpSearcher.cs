/*
 * Finds devices on the local IPv4 networks by sending a UDP read request to every host address 1
 * to 254 that shares the first three bytes of each local address. StartNewSearch runs DoSearch on
 * its own thread. Replies arrive in s_OnReceive, which records answering known addresses in
 * KnownIPs2 and reports new ones through OnNewDeviceFound. After the sweep, known addresses that
 * did not answer get one more request, and those still silent are removed and reported through
 * OnDeviceRemoved before OnFinishedSearch is raised.
 */
using System;
using System.Collections.Generic;

using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace RENSALIN
{
	public class udpSearcher
	//############################################################
	{
		public class Network
		//------------------------------------------------------------
		{
			public IPAddress LocalIP;
			public IPAddress Netmask;
			
			public Network		( IPAddress localip, IPAddress mask ) { LocalIP=localip; Netmask=mask; }
		}
		
		/// <summary>
		/// Addresses reported so far; KnownIPs2 holds those that answered during the current
		/// search, and both are guarded by the lock on KnownIPs.
		/// </summary>
		public List<IPAddress> KnownIPs=new List<IPAddress>();
		public List<IPAddress> KnownIPs2=new List<IPAddress>();
		public List<Network> SearchNetworks=new List<Network>();
		
		public udpSearcher ()
		//------------------------------------------------------------
		{
			string HostName=Dns.GetHostName();
			IPHostEntry Host=Dns.GetHostEntry (HostName);
			Tools.NetworkAdapterInfo.NetworkAdapterCollection nac=Tools.NetworkAdapterInfo.GetInterfaces();
			for (int i=0; i<Host.AddressList.Length; i++) {
				try {
					IPAddress ip=IPAddress.Parse (Host.AddressList[i].ToString());
					if (ip.AddressFamily==AddressFamily.InterNetwork) {
						// Only IPv4 addresses are kept; the address is looked up in the adapter
						// list for its subnet mask, and any exception skips that address.
						IPAddress n=new IPAddress(new Byte[] {ip.GetAddressBytes()[0],ip.GetAddressBytes()[1],ip.GetAddressBytes()[2],ip.GetAddressBytes()[3]});
						SearchNetworks.Add  ( new Network( n, nac[n].SubnetMask ) );
					}
				}
				catch {}
			}
			s=new udpSocket();
			d=new udpSocket.OnReceiveEvent (s_OnReceive);
			s.OnReceive+=d;
		}
		
		~udpSearcher ( )
		//------------------------------------------------------------
		{
			if (th!=null && th.IsAlive) th.Abort();
			s.OnReceive-=d;
		}

		#region Events
		public event NewDeviceEventDelegate OnNewDeviceFound;
		public event DeviceRemovedEventDelegate OnDeviceRemoved;
		public event FinishedSearchEventDelegate OnFinishedSearch;

		public class NewDeviceEventArgs : EventArgs {
			public IPAddress IP;
			public string Modell;
			public string SerialNo;

			public NewDeviceEventArgs ( IPAddress ip, string modell, string serial ) { IP=ip; Modell=modell; SerialNo=serial; }
		}
		public delegate void NewDeviceEventDelegate(NewDeviceEventArgs e);
		public delegate void FinishedSearchEventDelegate(object sender);
		public delegate void DeviceRemovedEventDelegate(IPAddress ip);
		#endregion 

		public void StartNewSearch()
		//------------------------------------------------------------
		{
			// A search still running is aborted before the new thread starts.
			if (_bBusy && th!=null && th.IsAlive) th.Abort();
			th=new Thread (new ThreadStart (DoSearch));
			th.Start();
		}

		public bool IsStillSearching { get { return _bBusy; } }
		private bool	_bBusy;
		
		private void DoSearch ( )
		//------------------------------------------------------------
		{
			_bBusy=true;
			// Cleared first so that it lists only addresses that answer in this round.
			lock (KnownIPs) KnownIPs2.Clear();
			foreach (Network n in SearchNetworks) {
				try {
					DateTime d0=DateTime.Now;
					for (int i=1; i<=254; i++) {
						IPAddress ip=new IPAddress(new Byte[] {n.LocalIP.GetAddressBytes()[0],n.LocalIP.GetAddressBytes()[1],n.LocalIP.GetAddressBytes()[2], (byte)i});
						// Only the last byte varies, and the local address itself is skipped.
						if (!ip.Equals(n.LocalIP)) SendRequest ( ip ); 
					}
					Console.WriteLine ( new TimeSpan ( DateTime.Now.Ticks-d0.Ticks ).TotalMilliseconds );
				} catch {}
			}
			// Removal is checked only when a handler is subscribed.
			if (OnDeviceRemoved!=null) {
				try {
					bool SomethingLost=false;
					// A quick pass first, so the one-second waits happen only when a known address
					// is missing.
					lock (KnownIPs) foreach (IPAddress ip in KnownIPs) if (!KnownIPs2.Contains(ip)) { SomethingLost=true; break; }
					if (SomethingLost) {
						// Gives late replies a second to arrive before re-requesting each missing
						// address once.
						Thread.Sleep(1000);
						SomethingLost=false;
						lock (KnownIPs) foreach (IPAddress ip in KnownIPs) {
							if (!KnownIPs2.Contains(ip)) { 
								SendRequest ( ip );
								SomethingLost=true;
							} 
						}
						if (SomethingLost) Thread.Sleep(1000);
						// Iterates a copy because entries are removed from KnownIPs inside the
						// loop.
						lock (KnownIPs) foreach (IPAddress ip in KnownIPs.ToArray()) {
							if (!KnownIPs2.Contains(ip)) { 
								KnownIPs.Remove (ip);
								OnDeviceRemoved(ip);
							} 
						}
					}
				} catch {}
			}
			_bBusy=false;
			if (OnFinishedSearch!=null) OnFinishedSearch(this);
		}

		protected void SendRequest ( IPAddress ip )
		//------------------------------------------------------------
		{
			udpBuffer b=new udpBuffer (ip, udpCommand.READ, 0, 1);
			s.SendPacket(b);
		}

		private udpSocket s;
		private udpSocket.OnReceiveEvent d;



		private Thread th;		
		
		private void s_OnReceive(object sender, udpEventArgs e)
		//------------------------------------------------------------
		{
			// The search thread walks and clears the same lists, so every access takes the lock.
			lock (KnownIPs) if (KnownIPs.Contains (e.packetData.ip)) {
				KnownIPs2.Add (e.packetData.ip);
				return;
			}
			// Without a subscriber, replies from new addresses are dropped and not remembered, so
			// they count as new in a later search.
			if (OnNewDeviceFound!=null) {
				lock (KnownIPs) { KnownIPs.Add (e.packetData.ip); KnownIPs2.Add (e.packetData.ip); }
				// The model is read from the reply data at offset 0; the serial number is passed
				// empty.
				string modell=e.packetData.GetDataString ( 0 );
				OnNewDeviceFound ( new NewDeviceEventArgs ( e.packetData.ip, modell, "" ) );
			}
		}
	}
}
