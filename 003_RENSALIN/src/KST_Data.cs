/*
 * Holds one record's counters, permissions, PIN hash, group and limit. CompareCounters matches
 * only No and the two counters, and Clone makes a shallow memberwise copy.
 */
using System.Windows.Forms;

namespace RENSALIN
{
	public class KST_Data
	{
		public ushort No;
		public uint TotalCounter;
		public uint PeriodCounter;
		public bool AllowPIN;
		public bool AllowCard;
		public uint PIN_Hash;
		public ushort Group;
		public ushort Limit;
		public bool CompareCounters(KST_Data KST) {
			if (No != KST.No) return false;
			if (TotalCounter != KST.TotalCounter) return false;
			if (PeriodCounter != KST.PeriodCounter) return false;
			return true;
		}
		public KST_Data Clone() {
			return MemberwiseClone() as KST_Data;
		}
		public KST_Data() {
		}
	}
}
