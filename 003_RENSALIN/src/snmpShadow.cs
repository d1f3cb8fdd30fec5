/*
 * Mirrors one network device over SNMP and ping. The constructor wires the socket and timer
 * handlers, queues the start OIDs as GetNext requests and pings on a background thread. A
 * successful ping from the constructor or an IP change calls SendPacket, which sends up to eight
 * pending OIDs under a fresh request id. Each reply in s_OnReceive is matched by that id, stores
 * values, runs the checks (which may queue more OIDs) and sends the next batch, so requests chain
 * until none are pending and OnInitialisationFinished is raised. The request list _l is shared by
 * socket, ping and timer threads and guarded by its lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Net.NetworkInformation;
using System.Timers;

namespace RENSALIN {
  public class snmpShadow {
    const string _CNT_TOTAL="CNT-TOTAL";
    const string _CNT_A3="CNT-A3";
    const string _CNT_CP_1CL="CNT-CP-1CL";
    const string _CNT_CP_FCL="CNT-CP-FCL";
    const string _CNT_PRT_SW="CNT-PRT-SW";
    const string _CNT_PRT_FCL="CNT-PRT-FCL";
    const string _CNT_SCN="CNT-SCN";
    const string _TOTAL="Total";
    const string _SW="SW";
    const string _FARBE="Farbe";

    public enum LicenseType { Type1 };
    public enum LicenseRequestType { Type1 };
    const int PingTries = 3;
    const int DimensionTolerance = 30;

    #region Private Variables
    /// <summary>
    /// Each of these is queued as a GetNext request by InitVariables, so the agent answers with the
    /// first instance below it and the indexer finds it by prefix.
    /// </summary>
    private readonly string[] OIDsStart=
                                        {SNMP_OIDs.OID_prtGeneralPrinterName 
                                        ,SNMP_OIDs.OID_sysDescr
                                        ,SNMP_OIDs.OID_ifType
                                        ,SNMP_OIDs.OID_prtGeneralSerialNumber
                                        ,SNMP_OIDs.OID_prtMarkerLifeCount
                                        ,SNMP_OIDs.OID_prtMarkerSuppliesDescription
                                        ,SNMP_OIDs.OID_prtMarkerSuppliesMaxCapacity
                                        ,SNMP_OIDs.OID_prtMarkerSuppliesLevel
                                        ,SNMP_OIDs.OID_prtInputMediaName
                                        ,SNMP_OIDs.OID_prtInputDimUnit
                                        ,SNMP_OIDs.OID_prtInputMediaDimFeedDirDeclared
                                        ,SNMP_OIDs.OID_prtInputMediaDimXFeedDirDeclared
                                        ,SNMP_OIDs.OID_prtInputCurrentLevel
                                        ,SNMP_OIDs.OID_prtCoverDescription
                                        ,SNMP_OIDs.OID_prtCoverState
                                        };

    private int			_iReqID=0;
    private snmpSocket	_s=new snmpSocket ();

    OID_RequestsCollection
            _l=new OID_RequestsCollection ();
    List<string>
            slStates=new List<string>(), 
            slCounter=new List<string>();

    System.DateTime		_lastcontact;
    private System.Net.IPAddress
            _ip;
    private int			_iPingCounter=PingTries;
    private int			_iPingTimeout=200;
    private bool
            _isonline;
    private string		_mac="NoMac";

    /// <summary>
    /// Intervals are in milliseconds; the counter and consumables timers stay stopped until their
    /// interval properties enable them.
    /// </summary>
    System.Timers.Timer
          _tPing=new System.Timers.Timer ( 100 ),
          _tSend=new System.Timers.Timer ( 10 ),
          _tCounter=new System.Timers.Timer ( 500 ),
          _tConsumables=new System.Timers.Timer ( 500 );
    #endregion
    #region Constructor
    public snmpShadow ( System.Net.IPAddress ip ) 
    //------------------------------------------------------------
    {
      _s.OnReceive+=new snmpSocket.EventDelegate ( s_OnReceive );
      _tCounter.Elapsed+=new ElapsedEventHandler ( OnCounterRefresh );
      _tConsumables.Elapsed+=new ElapsedEventHandler ( OnConsumablesRefresh );
      _tPing.Elapsed+=new ElapsedEventHandler ( _tPing_Elapsed );
      _tSend.Elapsed+=new ElapsedEventHandler ( _tSend_Elapsed );
      _ip=ip;
      InitVariables();
      // The Instantiated marker makes a successful ping start the first SNMP batch.
      SendPing ( PingMarker.Instantiated );
      // From now on each 100 ms tick starts another ping while no ping has succeeded within the
      // last 500 ms.
      _tPing.Start();
    }
    #endregion
    #region Member
    private void InitVariables ( ) {
    //------------------------------------------------------------
      _iPingCounter=PingTries;
      // The receive thread and the ping thread walk _l too, so every change takes its lock.
      lock (_l) {
        // Clearing also drops OIDs queued later, such as the physical address, so the walk starts
        // over from the start set alone.
        _l.Clear();
        _l.Add ( OIDsStart, true );
      }
    }

    /// <summary>
    /// Found only once the serial number OID has been answered; blank text gives NoSerial.
    /// </summary>
    public string SerialNo { get {
    //------------------------------------------------------------
      OID_RequestData o=_l[SNMP_OIDs.OID_prtGeneralSerialNumber];
      if (o!=null && o.Value.Text.Trim().Length!=0) return o.Value.Text;
      else return "NoSerial";
    }}
 
    public string Name { get {
    //------------------------------------------------------------
      string model="";
      string addinfo="";
      OID_RequestData o1=_l[SNMP_OIDs.OID_prtGeneralPrinterName];
      OID_RequestData o2=_l[SNMP_OIDs.OID_sysDescr];
      if (o1!=null) model=o1.Value.Text;
      if (o2!=null) addinfo=o2.Value.Text;
      // Keeps the printer name only if it has at least 6 characters and appears inside sysDescr;
      // otherwise the whole sysDescr is used.
      if (model.Length<6 || !addinfo.Contains(model)) model=addinfo;
      try{
        // Cuts the text at the first space after the first digit when that space lies past index
        // 6. Example: "ABCDEFG 123 XY" has its first digit at 8 and the next space at 11, giving
        // "ABCDEFG 123". With no digit, IndexOf gets -1 and throws, and the catch keeps the text
        // whole.
        int inr=model.IndexOfAny(new char[] {'0','1','2','3','4','5','6','7','8','9'});
        inr=model.IndexOf(' ', inr);
        if (inr>6 && inr<model.Length) model=model.Substring(0, inr);
      }catch {}
      return model;
    }}
    public string MAC { get {
    //------------------------------------------------------------
      OID_RequestData o=_l[SNMP_OIDs.OID_ifPhysAddress];
      if (o!=null) return o.Value.Text; 
      else return "NoMac";
    }}
    /// <summary>
    /// Measures from the last successful ping, not the last SNMP reply, because _lastcontact is set
    /// only in _SendPing.
    /// </summary>
    public double TimeSinceLastAnswer { get {
    //------------------------------------------------------------
      return (DateTime.Now-_lastcontact).TotalMilliseconds;
    }}

    public System.Net.IPAddress IP { get {
    //------------------------------------------------------------
      return _ip;
    } set {
      // Setting the same address does nothing; a new one restarts the OID list from the start set
      // and pings with IPchanged so the walk begins again.
      if (_ip.Equals(value)) return;
      _ip=value; 
      InitVariables();
      SendPing ( PingMarker.IPchanged );
    }}
    public bool IsOnline { get {
    //------------------------------------------------------------
      return _isonline && TimeSinceLastAnswer < 500;
    }}

    public string DecryptLicense ( LicenseType type, string licence, string program_serialno) {
      switch (type) {
        case LicenseType.Type1: 
          return "";
        default:
          return "";
      }
    }

    private void SendPing ( PingMarker control_id ) {
      // Each ping runs on its own background thread with the address captured now, so a later IP
      // change does not redirect it.
      new Thread ( _SendPing ) { IsBackground = true }.Start ( new PingData(_ip, control_id) );
    }
    private void _SendPing ( object pingdata ) {
      try {
        using (Ping p = new Ping()) {
          // Runs on a background thread (SendPing), so the caller does not wait; the ping itself
          // waits up to 30 s for a reply.
          PingReply r=p.Send ( (pingdata as PingData).IP, 30000 );
          // OnIsOffline fires only on the change from online to offline; repeated failures just
          // keep the flag false.
          if (r.Status!=IPStatus.Success) {
            if (_isonline) { _isonline=false; DoOfflineEvent(); }
            _isonline=false; _tSend.Stop(); 
          }
          else {
            _tSend.Start();
            // Stamps the contact time that TimeSinceLastAnswer and IsOnline read, and refills the
            // ping counter.
            _iPingCounter=PingTries; _isonline=true; _lastcontact=DateTime.Now;
            // Only constructor and IP-change pings start a batch; cyclical pings just refresh the
            // online state, since replies keep the request chain going.
            switch ((pingdata as PingData).Mark) {
              case PingMarker.Instantiated: SendPacket(); break;
              case PingMarker.IPchanged: SendPacket(); break;
            }
          }
        }
      }  catch { _isonline=false; }
    } 

    private class PingData {
      public System.Net.IPAddress IP;
      public PingMarker Mark;
      public PingData ( System.Net.IPAddress ip, PingMarker mark ) { IP=ip; Mark=mark; }
    }
    /// <summary>
    /// Tells the ping thread why it was started; only Instantiated and IPchanged lead to
    /// SendPacket.
    /// </summary>
    private enum PingMarker { Instantiated=12345, IPchanged=45678, Cyclical=54321 }

    protected virtual void _tPing_Elapsed ( object source, ElapsedEventArgs e ) {
    //------------------------------------------------------------
      if (TimeSinceLastAnswer > 500) SendPing ( PingMarker.Cyclical );
    }

    private void SendPacket ( ) {
    //------------------------------------------------------------
      lock (_l) {
        // With no pending entries the walk is complete: OnInitialisationFinished is raised and
        // nothing is sent.
        OID_RequestsCollection o1=_l.ElementsToRequest(8); if (o1.Count==0) { var x=Name; if (OnInitialisationFinished!=null) OnInitialisationFinished(this); return; }
        // Ids count up from 1, so a packet_id of 0 means the entry is not in flight.
        Int32 req_id=++_iReqID;
        foreach (OID_RequestData o in o1) { o.packet_id=req_id; }
        // The first entry's flag decides the PDU type for the whole batch, which holds because
        // ElementsToRequest only groups entries with the same flag.
        SNMPMessage.RequestOID ( _s, _ip, o1.RequestedOIDs, o1[0].UseGetNext ? ASN_PDU.SNMP_GetNextRequest : ASN_PDU.SNMP_GetRequest , req_id );
      }
    }

    protected virtual void _tSend_Elapsed ( object source, ElapsedEventArgs e ) {
    //------------------------------------------------------------
    }

    #region Avanced
    private void s_OnReceive ( object sender, snmpEventArgs e ) {
    //------------------------------------------------------------
      SNMPMessage m=new SNMPMessage(e.Data);

      lock (_l) {
        // Finds the still-pending entries stamped with this reply's request id; an unknown or
        // repeated id yields none.
        OID_RequestsCollection o1=_l.GetOIDs(m.RequestId);
        // Clears the stamp so a later reply with the same id cannot match these entries again.
        foreach (OID_RequestData o in o1) { o.packet_id=0; }

        // Values are paired by position with the entries, so this runs only when the counts agree;
        // otherwise the entries stay pending and the SendPacket below requests them again.
        if (o1.Count>0 && o1.Count == m.Values.Count) {
          for (Int32 i=0; i<m.Values.Count; i++) {
            SNMPValue v=m.Values[i];
            OID_RequestData o=o1[i];
            o.RefreshValue=false;
            // For GetNext this is the next OID the agent returned, which the string indexer later
            // matches by prefix.
            o.OID_Answered=ASN1Value.OID2String( v.OID.Value );
            // On an SNMP error at this position the entry is marked answered but keeps its old
            // value, and the entries after it stay pending for the next batch.
            if (m.ErrorStatus !=0 && m.ErrorIndex==i) break;
            o.Value_Old=o.Value;
            o.Value=v.Value;
          }
          ChkRec_General    ( o1 );
          ChkRec_Paper      ( o1 );
          ChkRec_Consumables( o1 ); 
        }
        // Called after every reply, matched or not, which is what chains the batches.
        SendPacket();
      }
    }

    private void ChkRec_Paper ( OID_RequestsCollection recData ) 
    //------------------------------------------------------------
    {
      
    }

    private void ChkRec_Consumables ( OID_RequestsCollection recData ) 
    //------------------------------------------------------------
    {
    }
    private void ChkRec_General ( OID_RequestsCollection recData )
    {
      OID_RequestData o1;
      // Continues only once ifType has been answered.
      o1=_l[SNMP_OIDs.OID_ifType]; 
      if (o1!=null) { 
        o1.Value.ToInteger(); 
        o1=recData[SNMP_OIDs.OID_ifType]; 
        // For an Ethernet-like or token-ring interface type in this reply, the physical address is
        // queued as a GetNext request, which the next SendPacket picks up.
        if (o1!=null && 
          Tools.IsIn(
            o1.Value.ToInteger(),
            new Int32[] { 6,      //ethernet-csmacd(6),
                                      7,      //iso88023-csmacd(7),
                                      11,     //iso88025-tokenRing(11),
                                      62,     //fastEther(62),
                                      69,     //fastEtherFX(69),
                                      117     //gigabitEthernet(117)
                                    }
          )) _l.Add(SNMP_OIDs.OID_ifPhysAddress,true);
      }
      OID_RequestData o2=recData[SNMP_OIDs.OID_ifPhysAddress]; o1=o2;
      // When this reply carried the physical address, the first value answered below the
      // ifPhysAddress column becomes the stored MAC.
      if (o2!=null && o1.OID_Answered.StartsWith(SNMP_OIDs.OID_ifPhysAddress)) {
        for (Int32 i=0; i<recData.Count; i++) {
          if (recData[i].OID_Answered.StartsWith("1.3.6.1.2.1.2.2.1.6.")) {
            _mac=recData[i].Value.Text; break;
          }
        }
      }
    }

    public Int32 CounterInterval { get {
    //------------------------------------------------------------
      if (!_tCounter.Enabled) return 0; return Convert.ToInt32(_tCounter.Interval);
    } set {
      // Values 300 to 10000 set and start the timer, 0 stops it, and anything else throws; the
      // getter reports 0 while stopped. Example: 250 throws, 500 refreshes every half second.
      if (value>=300 && value<=10000) { 
        _tCounter.Interval=value; _tCounter.Enabled=true; }
      else if (value==0) { 
        _tCounter.Enabled=false; }
      else throw new System.ArgumentOutOfRangeException ("CounterInterval","Must be 0 or in the range 300..10000");
    }}
    protected virtual void OnCounterRefresh ( object source, ElapsedEventArgs e ) 
    {}
    public Int32 ConsumablesInterval { get {
    //------------------------------------------------------------
      if (!_tConsumables.Enabled) return 0; return Convert.ToInt32(_tConsumables.Interval);
    } set {
      // Same rules as CounterInterval, applied to the consumables timer.
      if (value>=300 && value<=10000) { 
        _tConsumables.Interval=value; _tConsumables.Enabled=true; }
      else if (value==0) { 
        _tConsumables.Enabled=false; }
      else throw new System.ArgumentOutOfRangeException ("ConsumablesInterval","Must be 0 or in the range 300..10000");
    }}
    protected virtual void OnConsumablesRefresh ( object source, ElapsedEventArgs e ) 
    {}
    #endregion

    #region Events
    public IsOfflineEventDelegate OnIsOfflineDelegate;
    public event IsOfflineEventDelegate OnIsOffline;
    /// <summary>
    /// Raised from the ping thread, so handlers run there.
    /// </summary>
    private void DoOfflineEvent ( ) { if (OnIsOffline!=null) OnIsOffline(this); }
    public InitialisationFinishedEventDelegate OnInitialisationFinishedDelegate;
    public event InitialisationFinishedEventDelegate OnInitialisationFinished;
    public ConsumableStatesFinishedEventDelegate OnConsumableStatesFinishedDelegate;
    public event ConsumableStatesFinishedEventDelegate OnConsumableStatesFinished;

    public delegate void IsOfflineEventDelegate(snmpShadow sender);
    public delegate void InitialisationFinishedEventDelegate(snmpShadow sender);
    public delegate void ConsumableStatesFinishedEventDelegate(snmpShadow sender);
    #endregion
    #endregion
  }
}
