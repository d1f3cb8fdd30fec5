/*
 * Represents one networked card device reached over a shared UDP socket, and keeps its identity
 * data and card state up to date. The IP constructor subscribes to the socket's receive event and
 * starts a 500 ms timer. CheckUnrequested then requests one missing item at a time: site code,
 * device number, name, MAC, version, and finally authentication. Each reply lands in _s_OnReceive,
 * which stores it and calls CheckUnrequested again, so the requests chain until InitFinished
 * becomes true. After that, each timer tick polls the card and raises the inserted, value-changed
 * and removed events. GetKSTs loads records either from the device or, when IP is null, from
 * semicolon files.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Net;

namespace RENSALIN
{
    /// <summary>
    /// Instances sort by DeviceNo through CompareTo.
    /// </summary>
    public class Device : IComparable<Device>
    {
        #region Delegates

        public delegate void CardInserted(udpCommunication.CardInfo cardinfo);
        /// <summary>
        /// Each event keeps its handlers in a private multicast field like this one, and the code
        /// invokes that field directly.
        /// </summary>
        private CardInserted cardInsertedHandler = null;

        public delegate void CardValueChanged(udpCommunication.CardInfo cardinfo);
        private CardValueChanged cardValueChangedHandler = null;

        public delegate void CardRemoved();
        private CardRemoved cardRemovedHandler = null;

        public delegate void ProgressDelegate(object sender, int Progress);
        private ProgressDelegate progressHandler = null;

        public delegate void FinishDelegate(object sender, string message);
        private FinishDelegate finishHandler = null;

        #endregion

        #region Properties

        /// <summary>
        /// Accepts only 1 to 1023 and throws ArgumentOutOfRangeException for anything else. The
        /// default field value 65535 lies outside that range and means the number has not been read
        /// yet. The receive handler writes the field directly and skips this check.
        /// </summary>
        public ushort DeviceNo
        {
            get
            {
                return _uiDevNo;
            }
            set
            {
                if ((value > 0) && (value < 1024))
                    _uiDevNo = value;
                else throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Setting this changes only the local copy. The receive handler also copies a received
        /// site code into udpCom.SiteCode, and this setter does not.
        /// </summary>
        public ushort SiteCode
        {
            get
            {
                return _uiSC;
            }
            set
            {
                _uiSC = value;
            }
        }

        public string SoftwareVersion
        {
            get
            {
                return _swVersion;
            }
        }

        public string DeviceName
        {
            get
            {
                return _name;
            }
        }

        public string MAC
        {
            get
            {
                return _MAC;
            }
        }

        public string SerialNo
        {
            get
            {
                return _MAC;
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private udpSocket _s;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private udpCommunication _uc;

        /// <summary>
        /// The protocol helper that every card and IP method forwards to. It is created in
        /// ConstructionCommon, so it stays null for a Device built with the parameterless
        /// constructor.
        /// </summary>
        public udpCommunication udpCom
        {
            get
            {
                return _uc;
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool _bInitFinished;

        public bool InitFinished
        {
            get
            {
                return _bInitFinished;
            }
        }

        #endregion

        #region Events

        public event CardInserted OnCardInserted
        {
            add { cardInsertedHandler = (CardInserted)Delegate.Combine(cardInsertedHandler, value); }
            remove { cardInsertedHandler = (CardInserted)Delegate.Remove(cardInsertedHandler, value); }
        }

        public event CardValueChanged OnCardValueChanged
        {
            add { cardValueChangedHandler = (CardValueChanged)Delegate.Combine(cardValueChangedHandler, value); }
            remove { cardValueChangedHandler = (CardValueChanged)Delegate.Remove(cardValueChangedHandler, value); }
        }

        public event CardRemoved OnCardRemoved
        {
            add { cardRemovedHandler = (CardRemoved)Delegate.Combine(cardRemovedHandler, value); }
            remove { cardRemovedHandler = (CardRemoved)Delegate.Remove(cardRemovedHandler, value); }
        }

        public event ProgressDelegate KstProgress
        {
            add { progressHandler = (ProgressDelegate)Delegate.Combine(progressHandler, value); }
            remove { progressHandler = (ProgressDelegate)Delegate.Remove(progressHandler, value); }
        }

        public event FinishDelegate GetKSTsFinished
        {
            add { finishHandler = (FinishDelegate)Delegate.Combine(finishHandler, value); }
            remove { finishHandler = (FinishDelegate)Delegate.Remove(finishHandler, value); }
        }

        #endregion

        #region others

        /// <summary>
        /// The address used for every request, and the filter that decides which received packets
        /// belong to this device. When null, GetKSTs reads KSTFiles instead of the network.
        /// </summary>
        public System.Net.IPAddress IP;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Timers.Timer _t;

        public string FoundHere = "";
        public KST_Cache KSTs = new KST_Cache();
        public List<string> KSTFiles = new List<string>();

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _swVersion = null;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _name = null;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _MAC = null;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ushort _uiDevNo = defaultDevNo;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ushort _uiSC = defaultSiteCode;

        public const ushort NoLimit = 65535;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private DateTime _lstAuth = new DateTime(0);
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private byte[] _authRandom = null;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private uint _lstCardNo = defaultCardNo;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private decimal _lstCardValue = defaultValue;

        /// <summary>
        /// Countdown of failed card reads. A successful read sets it to 3, and each failed read
        /// lowers it by one, down to 0. When it reaches 0, the card is reported removed.
        /// </summary>
        int CardInfoError = 0;

        /// <summary>
        /// Sentinel defaults that mean "not yet known". CheckUnrequested keeps sending requests
        /// while a field still holds one of them, and card polling treats defaultCardNo as "no
        /// card".
        /// </summary>
        private const ushort defaultDevNo = 65535;
        private const ushort defaultSiteCode = 65535;
        private const uint defaultCardNo = 4294967295;
        private const decimal defaultValue = -999999;

        private const ushort AuthTimeOutHours = 24;
        /// <summary>
        /// Length of validity in minutes for IsAuthenticated, counted from the last successful
        /// authentication. The default is 1440, one day.
        /// </summary>
        public uint AuthenticationLifetime = 24 * 60;

        /// <summary>
        /// Stay at 255 until an authentication reply whose MAC and device number match this device
        /// supplies real values. Until then, CheckUnrequested authenticates again on every call.
        /// </summary>
        private const byte defaultDecimalPositions = 255;
        private const byte defaultProtocolVersion = 255;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private byte _decPos = defaultDecimalPositions;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private byte _ProtoVrs = defaultProtocolVersion;

        /// <summary>
        /// Field initializer, so every instance gets its own random hex string from GetID.
        /// </summary>
        public string device_id = GetID();

        /// <summary>
        /// Serializes CheckUnrequested. It is called from the constructor, from the timer thread
        /// and from the socket receive handler, and these could otherwise send duplicate requests
        /// or race on the fields.
        /// </summary>
        private System.Threading.Mutex m = new System.Threading.Mutex();
        #endregion


        #region Construction and Destruction
        /// <summary>
        /// Leaves the socket, the protocol helper and the timer unset, so this instance only works
        /// with file-based data such as GetKSTs over KSTFiles.
        /// </summary>
        public Device()
        {
            Tools.Log(0, "New instance of device without ip created");
        }

        /// <summary>
        /// The socket is shared and owned by the caller. This device only adds a receive handler to
        /// it.
        /// </summary>
        public Device(System.Net.IPAddress ip, udpSocket socket)
        {
            Tools.Log(0, "New instance of device without ip " + ip.ToString() + " created");
            IP = ip;
            _s = socket;
            ConstructionCommon();
        }

        /// <summary>
        /// The order matters. The receive handler must be attached before CheckUnrequested sends
        /// the first request, or that reply could be missed. The timer then retries whatever is
        /// still missing every 500 ms.
        /// </summary>
        private void ConstructionCommon()
        {
            _uc = new udpCommunication(_s);
            _s.OnReceive += new udpSocket.OnReceiveEvent(_s_OnReceive);
            CheckUnrequested();
            _t = new System.Timers.Timer(500);
            _t.Elapsed += new ElapsedEventHandler(_t_Elapsed);
            _t.Start();
        }
        #endregion


        #region utils
        /// <summary>
        /// Does no card polling while initialization is incomplete, because CheckUnrequested
        /// returns true then. Polling also needs a handler on OnCardInserted or OnCardRemoved;
        /// subscribing only OnCardValueChanged does not start it. The finally block restarts the
        /// timer even if a handler throws.
        /// </summary>
        private void _t_Elapsed(object sender, EventArgs e)
        {
            (sender as Timer).Stop();
            try
            {
                if (!CheckUnrequested())
                {
                    if (cardInsertedHandler != null || cardRemovedHandler != null)
                    {
                        udpCommunication.CardInfo info = null;

                        info = GetCardInfo();
                        if (info == null)
                        {
                            if (CardInfoError > 0)
                                CardInfoError--;
                        }
                        else CardInfoError = 3;
                        // Card numbers 0 and defaultCardNo mean no card. A different number from
                        // the last one counts as an insertion, and the same number with a new
                        // value counts as a value change.
                        if ((info != null) && (info.No > 0) && (info.No != defaultCardNo))
                        {
                            if (info.No != _lstCardNo) //card removed or inserted?
                            {
                                _lstCardNo = info.No;
                                _lstCardValue = info.Value;
                                CardInserted inserted = cardInsertedHandler;
                                if (inserted != null)
                                    inserted(info);
                            }
                            else //value changed?
                            {
                                if (_lstCardValue != info.Value)
                                {
                                    _lstCardValue = info.Value;
                                    CardValueChanged changed = cardValueChangedHandler;
                                    if (changed != null)
                                        changed(info);
                                }
                            }
                        }

                        // Removal is reported after three failed reads in a row following a good
                        // read (3→2→1→0), or at once when the device reports no card. It fires
                        // only if a real card was recorded, and the number is then reset so it
                        // fires once.
                        if (CardInfoError == 0 || ((info != null) && ((info.No <= 0) || (info.No == defaultCardNo))))
                        {
                            if ((_lstCardNo > 0) && (_lstCardNo != defaultCardNo))
                            {
                                _lstCardNo = defaultCardNo;
                                CardRemoved removed = cardRemovedHandler;
                                if (removed != null)
                                    removed();
                            }
                        }
                    }
                }
            }
            finally { (sender as Timer).Start(); }
        }

        /// <summary>
        /// Handles replies to the requests from CheckUnrequested. Packets from other addresses are
        /// ignored, and empty or wrongly sized payloads leave the field at its sentinel, so the
        /// same request is sent again.
        /// </summary>
        private void _s_OnReceive(object sender, udpEventArgs e)
        {
            if (!e.packetData.ip.Equals(IP)) return;
            uint len = e.packetData.DataLength;
            switch (e.packetData.GetCommand())
            {
                case 1: // device name
                    if (len > 0)
                        _name = e.packetData.GetDataString(0);
                    break;
                case 2: // mac address
                    if (len > 0)
                        _MAC = e.packetData.GetDataString(0);
                    break;
                case 3: // version string
                    if (len > 0)
                        _swVersion = e.packetData.GetDataString(0);
                    break;
                case 16: // device no
                    if (len == 2)
                    {
                        // The device sends the number zero-based. A raw 0 is stored as device
                        // number 1.
                        _uiDevNo = (ushort)(e.packetData.GetData(0, 2) + 1);
                    }
                    break;
                case 4608: // site code
                    if (len >= 2)
                    {
                        // Accepts only payloads of even length, and reads the first two bytes as
                        // the site code.
                        if ((len % 2) == 0)
                        {
                            _uiSC = (ushort)e.packetData.GetData(0, 2);
                            udpCom.SiteCode = _uiSC;
                        }
                    }
                    break;
            }

            // Sends the request for the next missing item, continuing the chain that the
            // constructor started.
            CheckUnrequested();
        }

        /// <summary>
        /// Returns true while initialization is still in progress, after sending at most one
        /// request, and false once everything is known. The checks run in a fixed order: the site
        /// code comes first because the authentication call below needs it.
        /// </summary>
        private bool CheckUnrequested()
        {
            try
            {
                m.WaitOne();
                if (_uiSC == defaultSiteCode)
                {
                    _s.SendPacket(new udpBuffer(IP, udpCommand.READ, 18, 0));
                    return true;
                }
                if (_uiDevNo == defaultDevNo)
                {
                    _s.SendPacket(new udpBuffer(IP, udpCommand.READ, 0, 16));
                    return true;
                }
                if (_name == null || _name.Trim().Length == 0)
                {
                    _s.SendPacket(new udpBuffer(IP, udpCommand.READ, 0, 1));
                    return true;
                }
                if (_MAC == null || _MAC.Trim().Length == 0)
                {
                    _s.SendPacket(new udpBuffer(IP, udpCommand.READ, 0, 2));
                    return true;
                }
                if (_swVersion == null || _swVersion.Trim().Length == 0)
                {
                    _s.SendPacket(new udpBuffer(IP, udpCommand.READ, 0, 3));
                    return true;
                }
                if (_decPos == defaultDecimalPositions || _ProtoVrs == defaultProtocolVersion)
                {
                    // Sends the authentication request through udpCommunication and passes
                    // _authRandom by reference so that call can update it. A reply without a MAC
                    // of at least 12 characters counts as a failure and leaves _lstAuth unchanged.
                    udpCommunication.DeviceAuthentificationInfo info = _uc.AuthenticateDevice(IP, _uiSC, ref _authRandom);
                    if ((info == null) || (info.MAC_Address == null) || (info.MAC_Address.Trim().Length < 12))
                    {
                        Tools.Log(3, "Error at authentication of device with ip address " + IP.ToString());
                        return true;
                    }
                    else _lstAuth = DateTime.Now;

                    // Decimal positions and protocol version are kept only when the reply matches
                    // the MAC and device number read earlier. Otherwise they stay at 255, and the
                    // next call authenticates again.
                    if ((info != null) && info.MAC_Address.Equals(_MAC) && (info.DeviceNo == _uiDevNo))
                    {
                        _decPos = (byte)info.DecimalPositions;
                        _ProtoVrs = (byte)info.ProtocolVersion;
                    }
                    return true;
                }

                _bInitFinished = true;
                return false;
            }
            finally { m.ReleaseMutex(); }
        }
        #endregion
        #region external Functions for GUI Design


        /// <summary>
        /// Splits the combined value high byte first. For example, 0x0102 gives group 1 and com 2.
        /// </summary>
        public IPAddress GetIPAddress(ushort grp_com)
        {
            return GetIPAddress(
                (byte)((grp_com >> 8) & 0xFF),
                (byte)(grp_com & 0xFF));
        }

        public IPAddress GetIPAddress(byte grp, byte com)
        {
            return GetIPAddress(_uiSC, grp, com);
        }

        public IPAddress GetIPAddress(ushort SiteCode, byte grp, byte com)
        {
            return _uc.GetIPAddress(IP, SiteCode, grp, com);
        }

        /// <summary>
        /// Same split as GetIPAddress: the high byte is the group and the low byte is the com
        /// value.
        /// </summary>
        public IPAddress SetIPAddress(ushort grp_com, IPAddress value)
        {
            return SetIPAddress(
                (byte)((grp_com >> 8) & 0xFF),
                (byte)(grp_com & 0xFF),
                value);
        }

        public IPAddress SetIPAddress(byte grp, byte com, IPAddress value)
        {
            return SetIPAddress(_uiSC, grp, com, value);
        }

        public IPAddress SetIPAddress(ushort SiteCode, byte grp, byte com, IPAddress value)
        {
            return _uc.SetIPAddress(IP, SiteCode, grp, com, value);
        }

        /// <summary>
        /// Obtains card information from dispenser/charger
        /// <br/>(i.e. cardserial no. & if card is locked)
        /// </summary>
        /// <returns>cardinfo</returns>
        public udpCommunication.CardInfo GetCardInfo()
        {
            return GetCardInfo(_uiSC);
        }

        /// <summary>
        /// Obtains card information from dispenser/charger
        /// <br/>(i.e. cardserial no. & if card is locked)
        /// </summary>
        /// <returns>cardinfo</returns>
        public udpCommunication.CardInfo GetCardInfo(ushort SiteCode)
        {
            return _uc.GetCardInfo(IP, SiteCode);
        }


        /// <summary>
        /// Obtains error information from dispenser/charger
        /// </summary>
        public udpCommunication.CardErrorInfo GetCardErrorInfo()
        {
            return GetCardErrorInfo(_uiSC);
        }

        /// <summary>
        /// Obtains error information from dispenser/charger
        /// </summary>
        public udpCommunication.CardErrorInfo GetCardErrorInfo(ushort SiteCode)
        {
            return _uc.GetCardErrorInfo(IP, SiteCode);
        }

        /// <summary>
        /// Sets the value of passed cardinfo object onto the card
        /// </summary>
        /// <param name="cardinfo">cardinfo object</param>
        /// <returns>new cardinfo object</returns>
        public udpCommunication.CardInfo SetCardValue(udpCommunication.CardInfo cardinfo)
        {
            // Passes cardinfo.Value as the new value, so the caller sets the value on the object
            // before calling.
            return SetCardValue(cardinfo, cardinfo.Value);
        }

        /// <summary>
        /// Sets the value of passed cardinfo object onto the card
        /// </summary>
        /// <param name="cardinfo">cardinfo object</param>
        /// <returns>new cardinfo object</returns>
        public udpCommunication.CardInfo SetCardValue(udpCommunication.CardInfo cardinfo, decimal set_value)
        {
            return SetCardValue(_uiSC, cardinfo, set_value);
        }

        /// <summary>
        /// Sets the value of passed cardinfo object onto the card
        /// </summary>
        /// <param name="cardinfo">cardinfo object</param>
        /// <returns>new cardinfo object</returns>
        public udpCommunication.CardInfo SetCardValue(ushort SiteCode, udpCommunication.CardInfo cardinfo, decimal set_value)
        {
            return _uc.SetCardValue(IP, SiteCode, cardinfo, set_value);
        }



        /// <summary>
        /// Charges amount from cardinfo object in the card
        /// </summary>
        /// <param name="cardinfo">cardinfo object</param>
        /// <returns>new cardinfo object</returns>
        public udpCommunication.CardInfo SubCardValue(udpCommunication.CardInfo cardinfo)
        {
            // Uses cardinfo.Value as the amount to subtract, not as the value the card should end
            // with.
            return SubCardValue(cardinfo, cardinfo.Value);
        }

        /// <summary>
        /// Charges amount from cardinfo object in the card
        /// </summary>
        /// <param name="cardinfo">cardinfo object</param>
        /// <returns>new cardinfo object</returns>
        public udpCommunication.CardInfo SubCardValue(udpCommunication.CardInfo cardinfo, decimal sub_value)
        {
            return SubCardValue(_uiSC, cardinfo, sub_value);
        }

        /// <summary>
        /// Charges amount from cardinfo object in the card
        /// </summary>
        /// <param name="cardinfo">cardinfo object</param>
        /// <returns>new cardinfo object</returns>
        public udpCommunication.CardInfo SubCardValue(ushort SiteCode, udpCommunication.CardInfo cardinfo, decimal sub_value)
        {
            return _uc.SubCardValue(IP, SiteCode, cardinfo, sub_value);
        }



        /// <summary>
        /// Charges amount from cardinfo object in the card
        /// </summary>
        /// <param name="cardinfo">cardinfo object</param>
        /// <returns>new cardinfo object</returns>
        public udpCommunication.CardInfo AddCardValue(udpCommunication.CardInfo cardinfo)
        {
            // Uses cardinfo.Value as the amount to add.
            return AddCardValue(cardinfo, cardinfo.Value);
        }

        /// <summary>
        /// Charges amount from cardinfo object in the card
        /// </summary>
        /// <param name="cardinfo">cardinfo object</param>
        /// <returns>new cardinfo object</returns>
        public udpCommunication.CardInfo AddCardValue(udpCommunication.CardInfo cardinfo, decimal add_value)
        {
            return AddCardValue(_uiSC, cardinfo, add_value);
        }

        /// <summary>
        /// Charges amount from cardinfo object in the card
        /// </summary>
        /// <param name="cardinfo">cardinfo object</param>
        /// <returns>new cardinfo object</returns>
        public udpCommunication.CardInfo AddCardValue(ushort SiteCode, udpCommunication.CardInfo cardinfo, decimal add_value)
        {
            return _uc.AddCardValue(IP, SiteCode, cardinfo, add_value);
        }



        /// <summary>
        /// Returns the value the card would have after charging sub_value; the card is not changed
        /// </summary>
        /// <param name="cardinfo">cardinfo object</param>
        public decimal TestCharge(udpCommunication.CardInfo cardinfo, decimal sub_value)
        {
            return TestCharge(_uiSC, cardinfo, sub_value);
        }

        /// <summary>
        /// Returns the value the card would have after charging sub_value; the card is not changed
        /// </summary>
        /// <param name="cardinfo">cardinfo object</param>
        public decimal TestCharge(ushort SiteCode, udpCommunication.CardInfo cardinfo, decimal sub_value)
        {
            return _uc.TestCharge(IP, SiteCode, cardinfo, sub_value);
        }



        /// <summary>
        /// Forwards to udpCommunication with this device's IP and its current site code.
        /// </summary>
        public bool ReturnCard()
        {
            return ReturnCard(_uiSC);
        }

        public bool ReturnCard(ushort SiteCode)
        {
            return _uc.ReturnCard(IP, SiteCode);
        }

        /// <summary>
        /// _lstAuth starts at DateTime(0), so this stays false until an authentication succeeds.
        /// After that it is true for AuthenticationLifetime minutes.
        /// </summary>
        public bool IsAuthenticated
        {
            get
            {
                return _lstAuth.AddMinutes(AuthenticationLifetime) > DateTime.Now;
            }
        }

        /// <summary>
        /// Reads the device no from device.
        /// This command can be used if no broadcast addresses are allowed in the devices IP range
        /// and with that it's not possible to identify new connected devices 
        /// because broadcasts can't be accepted.
        /// </summary>
        public int RequestDeviceNo()
        {
            // Returns 0 without a socket call when IP is null, -1 when DoPacket fails, and
            // otherwise the device number. The value goes through the DeviceNo setter, so a raw
            // number outside 0 to 1022 throws there.
            if (IP == null) return 0;
            udpBuffer buffer = new udpBuffer(IP, udpCommand.READ, 0, 16);
            if (_s.DoPacket(IP, 60970, ref buffer))
            {
                if (buffer.DataLength > 0)
                {
                    DeviceNo = (ushort)(buffer.GetData(0, 2) + 1);
                }
                return DeviceNo;
            }
            else return -1;
        }

        /// <summary>
        /// Fills 32 random non-zero bytes and formats them as 64 hexadecimal characters without
        /// dashes.
        /// </summary>
        static string GetID()
        {
            byte[] bytID = new byte[32];
            new System.Security.Cryptography.RNGCryptoServiceProvider().GetNonZeroBytes(bytID);
            return BitConverter.ToString(bytID).Replace("-", "");
        }

        /// <summary>
        /// Orders by DeviceNo, so devices whose number is still the 65535 default sort after
        /// numbered ones. A null comparand sorts before this instance.
        /// </summary>
        public int CompareTo(Device other)
        {
            if (this == other)
                return 0;
            return other == null ? 1 : DeviceNo.CompareTo(other.DeviceNo);
        }
        #endregion


        #region KSTs
        /// <summary>
        /// Always finishes by passing a status message to GetKSTsFinished, except when IP is set
        /// but the socket is null. In that case it returns without raising the event. It runs
        /// synchronously on the caller's thread and reports progress through KstProgress.
        /// </summary>
        public void GetKSTs()
        {
            string meldung = "Fertig";
            if (IP == null)
            {
                if ((KSTFiles!=null) && (KSTFiles.Count > 0))
                {
                    KST_Cache kst = KSTs;
                    foreach (string s in KSTFiles)
                    {
                        foreach (string line in System.IO.File.ReadAllLines(s))
                        {
                            // Each usable line has seven semicolon fields: number, PIN flag, card
                            // flag, limit, group, total counter and period counter. Other lines
                            // are skipped. Badly formatted numbers throw out of the Convert calls.
                            string[] values = line.Split(';');
                            if (values.Length == 7)
                            {
                                ushort ui = Convert.ToUInt16(values[0]), ar = Convert.ToUInt16(values[4].Trim());
                                uint uicounter = Convert.ToUInt32(values[5].Trim()), uiperiod = Convert.ToUInt32(values[6].Trim());
                                if (kst[ui] == null)
                                {
                                    KST_Data d = new KST_Data();
                                    d.No = ui;
                                    kst.Items.Add(d);
                                }
                                if (kst[ui] != null)
                                {
                                    // A line is applied only if its total counter is not lower
                                    // than the stored one, so records with an older counter do not
                                    // overwrite newer data. A "Y" flag only ever sets a
                                    // permission; it never clears one.
                                    if (kst[ui].TotalCounter <= uicounter)
                                    {
                                        kst[ui].TotalCounter = uicounter;
                                        kst[ui].PeriodCounter = uiperiod;
                                        if (values[1].Trim().ToUpper() == "Y")
                                            kst[ui].AllowPIN = true;
                                        if (values[2].Trim().ToUpper() == "Y")
                                            kst[ui].AllowCard = true;
                                        kst[ui].Group = ar;
                                        if (values[3].Equals("nl", StringComparison.InvariantCultureIgnoreCase))
                                            kst[ui].Limit = NoLimit;
                                        else kst[ui].Limit = Convert.ToUInt16(values[3].Trim());
                                    }
                                }
                            }
                        }
                        // Once its lines are read, each file is renamed to .bak, replacing an
                        // older .bak, so it is not imported twice.
                        if (System.IO.File.Exists(s))
                        {
                            if (System.IO.File.Exists(s + ".bak"))
                                System.IO.File.Delete(s + ".bak");
                            System.IO.File.Move(s, s + ".bak");
                        }
                    }
                    KSTFiles.Clear();
                }
            }
            else
            {
                if (_s == null) return;
                udpBuffer buffer = new udpBuffer(IP, udpCommand.READ, 0, 16);
                // Reads the device number first, and uses GotAnswer to decide whether the device
                // responds at all before asking for records.
                _s.DoPacket(IP, 60970, ref buffer);
                if (buffer.GotAnswer)
                {
                    if (buffer.DataLength > 0)
                    {
                        DeviceNo = (ushort)(buffer.GetData(0, 2) + 1);
                    }
                    buffer.DataLength = 0;
                    buffer.SetData("");
                    buffer.SetCommand(udpCommand.READ, 19, 0);
                    _s.DoPacket(IP, 60970, ref buffer);
                    if (buffer.DataLength > 0)
                    {
                        // The record count is little-endian in bytes 7 and 8. For example, byte 7
                        // = 0x2C and byte 8 = 0x01 give 300.
                        int kstcnt = (buffer.buffer[8] << 8) + buffer.buffer[7];
                        KSTs.KST_No = (ushort)kstcnt;
                        if (kstcnt > 0)
                        {
                            // Reads 256 group values before the records, because a record's limit
                            // can refer to one of them by index. Each raw value is multiplied by
                            // 10, so a raw 25 becomes 250.
                            ushort[] grpvalues = new ushort[256];
                            for (int cnt = 0; cnt < 256; cnt++)
                            {
                                buffer.DataLength = 2;
                                buffer.SetData(0, (byte)cnt);
                                buffer.SetCommand(udpCommand.READ, 19, 65);
                                _s.DoPacket(IP, 60970, ref buffer);
                                grpvalues[cnt] = (ushort)(buffer.GetData(2, 2) * 10);
                                // Progress counts 256 group reads plus kstcnt record reads. With
                                // kstcnt 44, the last group read reports 256*100/300 = 85.
                                if (progressHandler != null)
                                    progressHandler(this, (cnt + 1) * 100 / (kstcnt + 256));
                            }
                            KSTs.KST_Enabled = true;
                            // The bound is inclusive, so kstcnt + 1 records are requested. The
                            // last one reports (kstcnt+257)*100/(kstcnt+256), which integer
                            // division makes 100.
                            for (ushort cnt = 0; cnt <= kstcnt; cnt++)
                            {
                                KSTs.KST_Enabled = true;
                                buffer.DataLength = 2;
                                buffer.SetData(0, cnt);
                                buffer.SetCommand(udpCommand.READ, 19, 1);
                                _s.DoPacket(IP, 60970, ref buffer);
                                if (buffer.DataLength > 0)
                                {
                                    KST_Data kst = new KST_Data();
                                    kst.No = (ushort)(buffer.GetData(0, 2));
                                    // Both counters are masked to their lower 19 bits, giving at
                                    // most 524287. A cleared flag bit in byte 11 means that PIN or
                                    // card use is allowed.
                                    kst.PeriodCounter = (uint)(buffer.GetData(2, 3) & 0x7FFFF);
                                    kst.TotalCounter = (uint)(buffer.GetData(5, 3) & 0x7FFFF);
                                    kst.AllowPIN = (buffer.buffer[11] & 0x20) == 0;
                                    kst.AllowCard = (buffer.buffer[11] & 0x10) == 0;
                                    // The group is stored with 1 added, the same shift used for
                                    // device numbers.
                                    kst.Group = (ushort)(buffer.GetData(8, 2) + 1);
                                    ushort limit = (ushort)buffer.GetData(10, 2);
                                    // Limit codes: below 256 it is an index into the group values,
                                    // 256 means NoLimit, and above 256 it is (code - 256) * 10.
                                    // For example, code 300 gives 440.
                                    if (limit < 256) kst.Limit = grpvalues[limit];
                                    if (limit == 256) kst.Limit = NoLimit;
                                    if (limit > 256) kst.Limit = (ushort)((limit - 256) * 10);
                                    KSTs.SetKST(kst);
                                }
                                if (progressHandler != null)
                                    progressHandler(this, (cnt + 256 + 1) * 100 / (kstcnt + 256));
                            }
                            meldung = kstcnt.ToString() + " Kostenstellen abgerufen";
                        }
                    }
                }
                else
                    meldung = "Gerät antwortet nicht";
            }
            if (finishHandler != null)
                finishHandler(this, meldung);
        }
        #endregion
    }


    /// <summary>
    /// Event data holding a map from int keys to long values, plus a Handled flag that a handler
    /// can set.
    /// </summary>
    public class CanonEventArgs : EventArgs
    {
        public Dictionary<int, long> Data;
        public bool Handled;
    }
}
