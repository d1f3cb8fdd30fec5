/*
 * Keeps price lists in memory. A PriceListObject holds a name, its flags and charges, and a Prices
 * list of PriceData levels told apart by no, each level carrying decimal prices.
 */
using System.Collections.Generic;

namespace RENSALIN
{
	/// <summary>
	/// Preise einer Preisstufe (no) einer Preisliste
	/// </summary>
	public class PriceData
	{
		public uint no;
		public decimal copy_sw_a4;
		public decimal copy_sw_a3;
		public decimal copy_1c_a4;
		public decimal copy_1c_a3;
		public decimal copy_c_a4;
		public decimal copy_c_a3;
		public decimal print_sw_a4;
		public decimal print_sw_a3;
		public decimal print_c_a4;
		public decimal print_c_a3;
		public decimal scan_a4;
		public decimal scan_a3;
		public decimal fax;
	}

	/// <summary>
	/// Eine Preisliste mit ihren Einstellungen und Preisstufen
	/// </summary>
	public class PriceListObject
	{
		public string name;
		public bool tenth;
		public bool sep_print;
		public decimal PrintCharge;
		public decimal UsageCharge;
		public decimal UsagePeriodeCharge;
		public ushort UsagePeriode;
		public bool sep_1col;
		public bool a3_double;
		public bool sw_1col;
		public bool a3_sep_discount;
		public bool backward;
		public List<PriceData> Prices = new List<PriceData>();

		public PriceListObject(string name)
		{
			this.name = name;
		}

		/// <summary>
		/// Appends a level whose prices are all zero; no existing no is checked, so the same no can
		/// appear twice.
		/// </summary>
		public void Add(uint no)
		{
			Prices.Add(new PriceData() { no = no });
		}

		/// <summary>
		/// Same, but with copy_sw_a4 set and every other price zero.
		/// </summary>
		public void Add(uint no, decimal copy_sw_a4)
		{
			Prices.Add(new PriceData() { no = no, copy_sw_a4 = copy_sw_a4 });
		}
	}
}
