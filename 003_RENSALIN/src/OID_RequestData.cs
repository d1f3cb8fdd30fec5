/*
 * Holds the per-OID state of SNMP polling: each OID_RequestData is one requested OID with its
 * pending flag, the OID the agent answered, and its current and previous value.
 * OID_RequestsCollection acts as the queue. ElementsToRequest picks a batch of pending entries,
 * and the caller stamps them with a packet id. GetOIDs then finds them again by that id when the
 * reply arrives, and the string indexer looks up answered values. RefreshValue true means the
 * entry still needs a request; clearing it marks it answered.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENSALIN {
  public class OID_RequestData {
    /// <summary>
    /// Request id of the packet this entry was last sent in; it is set before sending and reset to
    /// 0 by the receiver, so GetOIDs can match a reply to its entries.
    /// </summary>
    public int packet_id;

    public bool RefreshValue = true;
    public string OID_Answered;
    public string OID_Requested;
    public ASN1Value Value;
    public ASN1Value Value_Old;
    public bool UseGetNext;

    public OID_RequestData ( string oid ) { OID_Requested=oid; }
    public OID_RequestData ( string oid, bool usegetnext ) { OID_Requested=oid; UseGetNext=usegetnext; }

    /// <summary>
    /// Keeps the current value as Value_Old and marks the entry pending again, so the next batch
    /// re-requests it.
    /// </summary>
    public void Refresh () { Value_Old=Value; RefreshValue=true; }
    public void Refresh ( bool usegetnext ) { Value_Old=Value; UseGetNext=usegetnext; RefreshValue=true; }
  }
  //#################################################################################################################################################
  public class OID_RequestsCollection : List<OID_RequestData> {
    //#################################################################################################################################################
    public bool OpenRequests { get { foreach (OID_RequestData o in this) if (o.RefreshValue) return true; return false;} }
    /// <summary>
    /// Collects pending entries that share the UseGetNext flag of the first pending one, since one
    /// packet carries one request type. Example: pending A (Get), B (GetNext), C (Get) with
    /// max_number 8 gives [A, C]; max_number 0 means no limit.
    /// </summary>
    public OID_RequestsCollection ElementsToRequest ( UInt32 max_number ) {
    //---------------------------------------------------------------------------------------------------------------------------------------------
      OID_RequestsCollection o1=new OID_RequestsCollection();
      foreach (OID_RequestData o in this) {
        if (o.RefreshValue) {
          if (o1.Count==0) o1.Add(o);
          else if (o.UseGetNext==o1[0].UseGetNext) o1.Add(o);
          if (max_number>0 && o1.Count>=max_number) break;
        }
      }
      return o1;
    }
    public OID_RequestData this [ string oid ] {
    //---------------------------------------------------------------------------------------------------------------------------------------------
      get {
        foreach (OID_RequestData o in this) {
          if (o.UseGetNext) {
            if (o.OID_Requested.StartsWith(oid) && o.OID_Answered!=null && o.OID_Answered.StartsWith(oid)) return o;
          }
          else {
            if (oid.Equals(o.OID_Requested) && oid.Equals(o.OID_Answered)) return o;
          }
        }
        return null;
      }
    }
    public OID_RequestsCollection GetOIDs ( Int32 request_id ) { return GetOIDs(request_id, true); }
    /// <summary>
    /// Returns entries stamped with request_id whose pending flag equals refreshValue, in
    /// collection order; that order is what the receiver pairs with the reply's values.
    /// </summary>
    public OID_RequestsCollection GetOIDs ( Int32 request_id, bool refreshValue ) {
    //---------------------------------------------------------------------------------------------------------------------------------------------
      OID_RequestsCollection o1=new OID_RequestsCollection();
      foreach (OID_RequestData o in this) if (o.packet_id==request_id && o.RefreshValue==refreshValue) o1.Add(o);
      return o1;
    }

    public void Add ( List<string> oids ) { Add (oids, false); }
    public void Add ( string[] oids ) { Add (oids, false); }
    public void Add ( string oid ) { Add ( oid, false ); }
    public void Add ( List<string> oids, bool usegetnext ) { Add ( oids.ToArray(), usegetnext ); }
    public void Add ( string[] oids, bool usegetnext ) { foreach (string s in oids) Add ( s, usegetnext ); }
    public void Add ( string oid, bool usegetnext ) { Add (new OID_RequestData (oid, usegetnext)); }


    /// <summary>
    /// Lists OIDs in collection order, which becomes the variable order of a request.
    /// </summary>
    public string[] RequestedOIDs { get {
    //---------------------------------------------------------------------------------------------------------------------------------------------
      List<string> l=new List<string>();
      foreach (OID_RequestData o in this) l.Add (o.OID_Requested);
      return l.ToArray();
    }}
  }
}
