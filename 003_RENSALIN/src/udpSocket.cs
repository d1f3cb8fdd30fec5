/*
 * Runs a request/reply exchange over UDP. SendPacket encodes a udpBuffer, stamps its send time,
 * clears GotAnswer, adds it to the pending list ubufs and sends it. The receive loop raises
 * OnReceive for each datagram not sent from one of this host's addresses. The constructor
 * subscribes OwnOnReceive to that event, and it matches the reply to a pending request by IP,
 * command and leading data bytes. It then copies the reply into the request and sets GotAnswer.
 * DoPacket sends a request and polls GotAnswer every 10 ms until the reply arrives or the timeout
 * ends, and a timed-out request is removed from ubufs. A mutex keeps receive callbacks from
 * running at the same time.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;

namespace RENSALIN 
{
	/// <summary>
    /// Die Klasse erstellt einen UDP-Socket, welcher sich an den ersten freien Port bindet (zwischen 60970
    /// und 61183, wie bei LPR/LPD).
    /// Dieses Socket soll zur asynchronen Kommunikation mit den LPD-Programmen von SRWIN--Basierten Recodnern verwendet
    /// werden, da SNMP-Anfragen offenbar wegen zu kurzer Antwortzeiten der Geräte viel zu oft fehlschlagen
	/// </summary>
	public class udpSocket
	{
        /// <summary>
        /// Der eigentliche Socket
        /// </summary>
		private Socket _s;
        /// <summary>
        /// Der aktuelle Buffer
        /// </summary>
        private byte[] buf = new byte[4096];
        /// <summary>
        /// ENDPOINT Variable für Verbindung
        /// </summary>
        private EndPoint rem = null;
        /// <summary>
        /// Eventhandler für eintreffende Daten
        /// </summary>
        public delegate void OnReceiveEvent(object sender, udpEventArgs e);
        /// <summary>
        /// Event, welches eintritt, wenn Daten empfangen werden
        /// </summary>
        public event OnReceiveEvent OnReceive;
        /// <summary>
        /// Mutex
        /// </summary>
        private System.Threading.Mutex m = new System.Threading.Mutex();
        /// <summary>
        /// Konstruktor zur Erstellung eines Sockets am ersten freien Port im Bereich 60970 bis 61183
        /// </summary>
		public udpSocket()
		{
            // Eventhandler instanzieren
            OnReceive += new OnReceiveEvent(this.OwnOnReceive);

            // Socket verbinden
			ConnectSocket();
		}

        /// <summary>
        /// Lese die Variable, an den das Socket gebunden wird
        /// </summary>
        public int Port
        {
            // Reads the port that ConnectSocket actually bound. If no port could be bound, _s is
            // null and this getter throws.
            get
            {
                return ((_s.LocalEndPoint as IPEndPoint)).Port;
            }
        }

        /// <summary>
        /// Variable zum Speichern der Antwortpakete
        /// </summary>
        private List<udpBuffer> ubufs = new List<udpBuffer>();

        /// <summary>
        /// Funktion, um den Socket zu verbinden
        /// </summary>
        private void ConnectSocket()
        {
            // Suche nach geeignetem Port
            int i = 60970;
            // Scans 60970 to 61183, which is 214 candidate ports.
            _s = null;
            while (_s == null && i <= 61183)
            {
                try
                {
                    _s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    // Lets SendTo address a broadcast address.
                    _s.EnableBroadcast = true;
                    _s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false); // Mono setzt es von sich aus
                    // An in-use port throws AddressAlreadyInUse here and sends control to the
                    // catch below, which tries the next port.
                    _s.Bind(new IPEndPoint(IPAddress.Any, i));

                    // ICMP-Reports aktivieren
                    byte[] inValue = new byte[] { 0, 0, 0, 0 };
                    inValue[inValue.Length - 1] = 1;
                    try { _s.IOControl(unchecked((int)0x9800000C), inValue, null); }
                    catch (SocketException) { } // die Option gibt es nur unter Windows

                    // Führe asynchrones Lesen aus
                    rem = new IPEndPoint(IPAddress.Any, i);
                    try
                    {
                        // Starts the receive loop. If this fails, the catch closes the socket and
                        // the scan continues with the next port.
                        _s.BeginReceiveFrom(this.buf, 0, this.buf.Length, SocketFlags.None, ref rem, new AsyncCallback(this._OnReceive), null);
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.Message);
                        // The socket is closed and the next port is tried.
                        _s.Close();
                        _s = null;
                        i++;
                        continue;
                    }
                }
                catch (SocketException se)
                {
                    if (_s != null) _s.Close();
                    _s = null;
                    // In-use ports are expected while scanning and are not logged.
                    if (se.SocketErrorCode != SocketError.AddressAlreadyInUse)
                    {
                        Console.WriteLine("SocketException caught!!!");
                        Console.WriteLine("Source: " + se.Source);
                        Console.WriteLine("Message: " + se.Message);
                    }
                    i++;
                    continue;
                }
                // Reached once a socket is bound and receiving.
                return;
            }
            // With no port bound, _s stays null. SendPacket then fails inside its general catch
            // and returns false.
            System.Windows.Forms.MessageBox.Show("Socket konnte nicht erstellt werden", "Schwerer Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Completion callback for each datagram. The mutex is held across the event and the
        /// posting of the next receive, so handlers never run at the same time. A slow handler
        /// delays all later replies.
        /// </summary>
        private void _OnReceive(IAsyncResult ar)
        {
            m.WaitOne();

            EndPoint remEnd = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                // The byte count is discarded; udpEventArgs copies as many bytes of the shared
                // buffer as packetData.buffer holds, so a shorter datagram is followed by bytes
                // left from earlier packets.
                _s.EndReceiveFrom(ar, ref remEnd);

                bool ownpacket = false;
                // Resolves the local host name for every datagram. A packet from any of this
                // host's addresses is dropped, such as a broadcast this host sent that arrives at
                // its own socket.
                IPHostEntry local = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                foreach (IPAddress addr in local.AddressList)
                {
                    if (addr.Equals((remEnd as IPEndPoint).Address))
                    {
                        ownpacket = true;
                        break;
                    }
                }

                if (OnReceive != null && !ownpacket)
                {
                    try
                    {
                        // Exceptions from handlers are swallowed so the receive loop goes on. When
                        // one subscriber throws, later subscribers in the invocation list are
                        // skipped for that packet.
                        OnReceive(this, new udpEventArgs(remEnd, buf));
                    }
                    catch
                    { }
                }

            }
            catch (SocketException se)
            {
                Console.WriteLine("SocketException caught!!!");
                Console.WriteLine("Source : " + se.Source);
                Console.WriteLine("Message : " + se.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            try
            {
                // Posted again even after a failed receive. On a SocketException the socket is
                // closed and bound anew, so Port may change.
                _s.BeginReceiveFrom(this.buf, 0, this.buf.Length, SocketFlags.None, ref rem, new AsyncCallback(this._OnReceive), new IPEndPoint(IPAddress.Any, 0));
            }
            catch (SocketException se)
            {
                Console.WriteLine("SocketException caught!!!");
                Console.WriteLine("Source : " + se.Source);
                Console.WriteLine("Message : " + se.Message);

                _s.Close();
                ConnectSocket();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            // Released on every path, because all exceptions above are caught.
            m.ReleaseMutex();
        }

        /// <summary>
        /// Runs for every packet not sent from this host. It fills at most one matching pending
        /// request per pending entry and does nothing when no request matches.
        /// </summary>
        private void OwnOnReceive(object sender, udpEventArgs e)
        {
            // Iterates a copy because matched packets are removed from ubufs inside the loop; other
            // threads send (add) at the same time, so every access to ubufs takes its lock.
            List<udpBuffer> l;
            lock (ubufs) l = new List<udpBuffer>(ubufs.ToArray());

            foreach (udpBuffer packet in l)
            {
                // A reply must come from the address the request was sent to.
                if (e.packetData.ip.Equals(packet.ip))
                {
                    // A reply matches a pending request with the same IP and command; then,
                    // depending on the command, the first 1 to 5 data bytes must also match.
                    if (e.packetData.GetCommand() == packet.GetCommand())
                    {
                        // Skips a request that was already filled.
                        if (!packet.GotAnswer)
                        {
                            // The request is decoded so its SiteCode can be passed to the reply's
                            // DecodePacket. A reply whose DecodePacket returns false is ignored.
                            packet.DecodePacket();
                            if (e.packetData.DecodePacket(packet.SiteCode))
                            {
                                bool gotAnswer = false;
                                switch (packet.GetCommand())
                                {
                                    case 0x1001:
                                    case 0x1041:
                                    case 0x1101:
                                    case 0x1140:
                                        // For these commands, a request without data accepts any
                                        // reply with the same command. Otherwise the first data
                                        // item must match.
                                        if (packet.DataLength == 0)
                                        {
                                            gotAnswer = true;
                                            break;
                                        }
                                        if (e.packetData.GetData(0, 1) != packet.GetData(0, 1))
                                            break;
                                        gotAnswer = true;
                                        break;

                                    // These commands always compare the first data item, even when
                                    // the request carries no data.
                                    case 0x1120:
                                    case 0x4000:
                                    case 0x4010:
                                        if (e.packetData.GetData(0, 1) != packet.GetData(0, 1))
                                            break;
                                        gotAnswer = true;
                                        break;

                                    // The first two data items must match.
                                    case 0x12C2:
                                    case 0x12F2:
                                    case 0x1301:
                                    case 0x1302:
                                    case 0x1320:
                                    case 0x1341:
                                    case 0x1381:
                                    case 0x13C1:
                                    case 0x13C2:
                                        if (e.packetData.GetData(0, 2) != packet.GetData(0, 2))
                                            break;
                                        gotAnswer = true;
                                        break;

                                    // The first three data items must match.
                                    case 0x12C1:
                                        if (e.packetData.GetData(0, 3) != packet.GetData(0, 3))
                                            break;
                                        gotAnswer = true;
                                        break;

                                    // The first four data items must match.
                                    case 0xE081:
                                        if (e.packetData.GetData(0, 4) != packet.GetData(0, 4))
                                            break;
                                        gotAnswer = true;
                                        break;

                                    case 0xD031:
                                    case 0xE010:
                                    case 0xE021:
                                    case 0xE022:
                                    case 0xE023:
                                        // The first five data bytes must all match.
                                        gotAnswer = true;
                                        // Compares raw buffer bytes DataStart through DataStart +
                                        // 4 of both packets, using the request's DataStart for
                                        // both. For example, a DataStart of 20 checks bytes 20 to
                                        // 24. The loop keeps running after a mismatch, but the
                                        // result stays false.
                                        for (uint j = packet.DataStart; j <= packet.DataStart + 4; j++)
                                        {
                                            if (e.packetData.buffer[j] != packet.buffer[j])
                                                gotAnswer = false;
                                        }
                                        break;

                                    // This command, like any unlisted one, matches on IP and
                                    // command alone.
                                    case 0xE001:
                                        gotAnswer = true;
                                        break;

                                    default:
                                        gotAnswer = true;
                                        break;
                                }
                                if (gotAnswer)
                                {
                                    try
                                    {
                                        // Removed under the lock. The copy being iterated is not
                                        // affected.
                                        lock (ubufs) ubufs.Remove(packet);
                                    }
                                    catch { }
                                    // The reply bytes are cloned, so later packets cannot change
                                    // them. GotAnswer is set only after the buffer is replaced, so
                                    // a waiting DoPacket then finds the reply in packet.buffer.
                                    packet.buffer = e.packetData.buffer.Clone() as byte[];
                                    packet.GotAnswer = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        // Overloads von SendPacket - ip muss nicht unbedingt mit angegeben werden, da es in packet.ip steht
        public bool SendPacket(udpBuffer packet)
        {
            return this.SendPacket(packet.ip, packet);
        }

        /// <summary>
        /// Sends to packet.ip on port 60970, the start of the range these sockets bind to.
        /// </summary>
        public bool SendPacket(IPAddress ip, udpBuffer packet)
        {
            return this.SendPacket(packet.ip, 60970, packet);
        }

        public bool SendPacket(IPAddress ip, int port, udpBuffer packet)
        {
            // Encoding happens before registration, so the pending entry holds the bytes that were
            // sent.
            packet.EncodePacket();

            try
            {
                // GotAnswer is cleared so a reused udpBuffer waits for a fresh reply.
                packet.SendTime = DateTime.Now;
                packet.GotAnswer = false;
                // Registered before SendTo so that a fast reply already finds its request in
                // ubufs.
                lock (ubufs) ubufs.Add(packet);

                _s.SendTo(packet.buffer, packet.buffer.Length, 0, new IPEndPoint(ip, port));

            }
            catch (SocketException se)
            {
                Console.WriteLine("SocketException caught!!!");
                Console.WriteLine("Source : " + se.Source);
                Console.WriteLine("Message : " + se.Message);
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: Failed to retrieve the required data from the DataBase.\n{0}", ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// These overloads default to port 60970 and a 500 ms timeout.
        /// </summary>
        public bool DoPacket(ref udpBuffer packet)
        {
            return this.DoPacket(packet.ip, ref packet);
        }

        public bool DoPacket(IPAddress ip, ref udpBuffer packet)
        {
            return this.DoPacket(ip, 60970, ref packet);
        }

        public bool DoPacket(IPAddress ip, ref udpBuffer packet, int timeout)
        {
            return this.DoPacket(ip, 60970, ref packet, timeout);
        }

        public bool DoPacket(IPAddress ip, int port, ref udpBuffer packet)
        {
            return this.DoPacket(ip, 60970, ref packet, 500);
        }

        /// <summary>
        /// Overwrites packet.ip with ip, sends to it, then blocks the calling thread until the
        /// reply arrives or the timeout passes.
        /// </summary>
        public bool DoPacket(IPAddress ip, int port, ref udpBuffer packet, int timeout)
        {
            packet.ip = ip;

            if (SendPacket(packet) == false)
                return false;

            int i = 0;
            while (packet.GotAnswer == false)
            {
                Thread.Sleep(10);
                // Allows timeout / 10 polls. For example, 500 ms gives 50 polls of 10 ms, plus
                // sleep overrun. A timeout under 10 gives 0, so the call fails after one sleep if
                // no reply has come.
                if (++i > timeout / 10)
                {
                    try
                    {
                        // Removing the request on timeout means a late reply finds no entry and is
                        // dropped.
                        lock (ubufs) ubufs.Remove(packet);
                    }
                    catch { }
                    return false;
                }
            }

            // On true, packet.buffer holds the copied reply bytes.
            return true;
        }
    }
}
