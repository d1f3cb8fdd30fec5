using System.Collections.Generic;

namespace RENSALIN
{
	/// <summary>
	/// Kostenstellen-Tabelle eines Gerätes
	/// </summary>
	public class KST_Cache
	{
		public List<KST_Data> Items = new List<KST_Data>();
		/// <summary>
		/// Anzahl der Kostenstellen, die das Gerät meldet
		/// </summary>
		public ushort KST_No;
		public bool KST_Enabled;

		/// <summary>
		/// Eintrag mit dieser Nummer, sonst null
		/// </summary>
		public KST_Data this[ushort no]
		{
			get
			{
				foreach (KST_Data d in Items)
					if (d.No == no) return d;
				return null;
			}
		}

		/// <summary>
		/// Ersetzt den Eintrag mit derselben Nummer, sonst wird er angehängt
		/// </summary>
		public void SetKST(KST_Data kst)
		{
			int i = Items.FindIndex(d => d.No == kst.No);
			if (i >= 0) Items[i] = kst;
			else Items.Add(kst);
		}
	}
}
