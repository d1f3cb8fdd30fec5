/*
 * Binds a UDP socket to one port, either the first free one from 60928 to 61183 or one fixed port,
 * and receives datagrams on it asynchronously. Each completed receive goes through _OnReceive,
 * which raises OnReceive with an snmpEventArgs holding only the received bytes and then posts the
 * next receive. If posting fails, the socket is closed and bound again through ConnectSocket.
 * SendPacket sends raw packets, to port 161 by default, and binds a socket first if none is bound.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace RENSALIN 
{
    /// <summary>
    /// Dieses SNMP-Socket vergibt nun wieder die kleinen Ports, um ggf. S9-UDP-Status zu empfangen
    /// </summary>
    public class snmpSocket
    {
        public delegate void EventDelegate(object sender, snmpEventArgs e);

        /// <summary>
        /// Null while no port is bound. SendPacket calls ConnectSocket again in that case.
        /// </summary>
        private Socket _s;

        /// <summary>
        /// Receives the sender of each datagram. BeginReceiveFrom needs an IPv4 endpoint here, and
        /// the port set in it is overwritten.
        /// </summary>
        private EndPoint rem = new IPEndPoint(IPAddress.Any, 60970);
        /// <summary>
        /// One receive buffer shared by all receives. Only the first count bytes are copied out for
        /// each datagram.
        /// </summary>
        private byte[] buf = new byte[1024];

        /// <summary>
        /// Zu verwendender Port(-anfang für Zuordnung
        /// </summary>
        private int _localport = -1;

        /// <summary>
        /// Konstruktor mit Sockeltanfang 60928
        /// </summary>
        public snmpSocket()
        {
            ConnectSocket();
        }

        /// <summary>
        /// Konstruktor mit festem Ort
        /// </summary>
        /// <param name="localport">genau der Port, an den das Socket gebunden werden soll</param>
        public snmpSocket(int localport)
        {
            // With a fixed port, ConnectSocket tries that one port only. The default of -1 lets it
            // scan.
            _localport = localport;

            ConnectSocket();
        }

        /// <summary>
        /// Funktion zum Verbinden des Sockets mit einem freien Port
        /// </summary>
        private void ConnectSocket()
        {
            // Suche nach geeignetem Port
            int i = 60928;
            if (_localport >= 0)
            {
                i = _localport;
            }
            _s = null;
            // Scans upward to 61183, which is 256 candidate ports for the default start of 60928.
            while (_s == null && i <= 61183)
            {
                try
                {
                    _s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    // Mono setzt SO_REUSEADDR: sonst bänden alle Sockets denselben Port
                    _s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                    _s.Bind(new IPEndPoint(IPAddress.Any, i));

                    // ICMP-Reports aktivieren
                    byte[] inValue = new byte[] { 0, 0, 0, 0 };
                    inValue[inValue.Length - 1] = 1;
                    try { _s.IOControl(unchecked((int)0x9800000C), inValue, null); }
                    catch (SocketException) { } // die Option gibt es nur unter Windows

                    // asynchrones Lesen starten
                    try
                    {
                        _s.BeginReceiveFrom(this.buf, 0, this.buf.Length, SocketFlags.None, ref rem, new AsyncCallback(this._OnReceive), null);
                    }
                    catch
                    {
                        _s.Close();
                    }
                }
                catch (SocketException se)
                {
                    if (_s != null) _s.Close();
                    _s = null;
                    // An in-use port is the expected case during the scan and is not logged.
                    if (se.SocketErrorCode != SocketError.AddressAlreadyInUse)
                    {
                        Console.WriteLine("SocketException caught!!!");
                        Console.WriteLine("Source: " + se.Source);
                        Console.WriteLine("Message: " + se.Message);
                    }
                    // A fixed port gets a single attempt.
                    if (_localport >= 0)
                        break;
                    i++;
                    continue;
                }

                // Reached once a socket is bound. Leaving the loop instead means every attempt
                // failed.
                return;
            }
            // Shows an error dialog and leaves _s null.
            System.Windows.Forms.MessageBox.Show("Socket konnte nicht erstellt werden", "Schwerer Fehler", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }

        /// <summary>
        /// Eventhandler für eingehende Daten
        /// </summary>
        public event EventDelegate OnReceive;


        /// <summary>
        /// Completion callback for each datagram. The handler runs before the next receive is
        /// posted, so buf is not overwritten while snmpEventArgs copies from it. A slow handler
        /// delays reception.
        /// </summary>
        private void _OnReceive(IAsyncResult ar)
        {
            EndPoint remEnd = new IPEndPoint(IPAddress.Any, 0);
            int count = 0;
            try
            {
                count = _s.EndReceiveFrom(ar, ref remEnd);

                if (OnReceive != null)
                {
                    // count bounds the copy. For example, a 48-byte datagram gives a 48-byte Data
                    // array although buf holds 1024 bytes.
                    OnReceive(this, new snmpEventArgs(remEnd, buf, count));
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
                // Posted again even when EndReceiveFrom failed, so one bad datagram does not stop
                // the loop. If posting throws a SocketException, the socket is closed and bound
                // anew, possibly to another port.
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
        }


        public bool SendPacket(IPAddress ip, byte[] packet)
        {
            // Port 161 is the standard SNMP agent port.
            return this.SendPacket(ip, 161, packet);
        }

        public bool SendPacket(IPAddress ip, int port, byte[] packet)
        {
            // Binding again here may choose a different local port than before.
            if (_s == null || _s.IsBound == false)
                ConnectSocket();
            try
            {
                int counter = _s.SendTo(packet, packet.Length, 0, new IPEndPoint(ip, port));
                // A partial send is reported as failure.
                if (counter != packet.Length)
                {
                    return false;
                }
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
                Console.WriteLine("Error: {0} (IP: {1})", ex.Message, ip);
                return false;
            }

            return true;
        }
    }
}
