/*
 * Keeps an in-memory list of named price lists and round-trips it through an XML file. SaveToFile
 * writes each list as a PriceList element with Name first, then its settings, then one Price
 * element per entry that begins with No. LoadFromFile clears the collection and rebuilds it by
 * streaming the file. It relies on that order, because each value is attached to the list named by
 * the last Name text and to the price entry numbered by the last No text. The two indexers find
 * lists by position or by name.
 */
using System;
using System.Text;
using System.Globalization;
using System.Xml;
using System.Windows.Forms;
using System.Collections.Generic;

namespace RENSALIN
{
	public class PriceListsCollection
	{
		/// <summary>
		/// Positions used by the object indexer and the order written by SaveToFile both follow
		/// this list's order.
		/// </summary>
		public List<PriceListObject> PriceLists = new List<PriceListObject>();
		
		public void Clear()
		{
			// Walks backward so RemoveAt never shifts an element still to be visited, and clears
			// each list's Prices before dropping the list.
			for (int ctr = PriceLists.Count-1; ctr >= 0 ; ctr--) {
				PriceLists[ctr].Prices.Clear();
				PriceLists.RemoveAt(ctr);
			}
		}

		/// <summary>
		/// Anything Convert.ToInt32 accepts, including a numeric string such as "2" passed as an
		/// object, is taken as a position. Only values that fail conversion are searched as names,
		/// and that search is case-sensitive, unlike the string indexer.
		/// </summary>
		public PriceListObject this[object index] {
			get {
				if (index == null) return null;
				int pindex = -1;
				string pname = "";
				try {
					pindex = Convert.ToInt32(index);
				} catch (Exception) {
					pname = index.ToString();
				}
				// A position past the end returns null. A negative number fails this test and
				// leaves pname empty, so the search below then matches only a list whose name is
				// empty.
				if (pindex >= 0) {
					if (pindex < PriceLists.Count) return PriceLists[pindex];
					return null;
				}
				for(int ctr = 0; ctr < PriceLists.Count; ctr++)
				{
					if (PriceLists[ctr].name.Equals(pname)) return PriceLists[ctr];
				}
				
				return null;
			}
		}
		
		/// <summary>
		/// A compile-time string argument binds here rather than to the object indexer. Names match
		/// ignoring case under the current culture, and the first match wins.
		/// </summary>
		public PriceListObject this[string name] {
			get {
				if (name == null) return null;
				
				for(int ctr = 0; ctr < PriceLists.Count; ctr++)
				{
					if (PriceLists[ctr].name.Equals(name, StringComparison.CurrentCultureIgnoreCase)) return PriceLists[ctr];
				}
				
				return null;
			}
		}
		
		/// <summary>
		/// Writes the whole collection over the file. Exceptions from the writer reach the caller
		/// after the finally closes it, so true is returned only when writing completes.
		/// </summary>
		public bool SaveToFile(string filename)
		{
			XmlTextWriter xtw = new XmlTextWriter(filename, Encoding.UTF8);
			if (xtw == null) return false;
			
			try {
			xtw.Formatting = Formatting.Indented;
			
			xtw.WriteStartDocument();
			xtw.WriteComment("Don't edit this document manually!");
			xtw.WriteDocType("PriceLists", null, null, null);
			
			xtw.WriteStartElement("PriceLists");
			for(int ctr = 0; ctr < PriceLists.Count; ctr++)
			{
				xtw.WriteStartElement("PriceList");
				// Name must be the first child, because LoadFromFile creates the list when it
				// reads this text and applies every later value to that list.
				xtw.WriteElementString("Name", PriceLists[ctr].name);
				// Booleans are written as True or False, which Convert.ToBoolean reads back.
				xtw.WriteElementString("Tenth", PriceLists[ctr].tenth.ToString());
				xtw.WriteElementString("SepPrint", PriceLists[ctr].sep_print.ToString());
				
				// Decimals use the invariant culture, so the file always has a dot separator
				// whatever the machine's locale.
				xtw.WriteElementString("PrintCharge", PriceLists[ctr].PrintCharge.ToString(CultureInfo.InvariantCulture));
				xtw.WriteElementString("UsageCharge", PriceLists[ctr].UsageCharge.ToString(CultureInfo.InvariantCulture));
				xtw.WriteElementString("UsagePeriodeCharge", PriceLists[ctr].UsagePeriodeCharge.ToString(CultureInfo.InvariantCulture));
				xtw.WriteElementString("UsagePeriode", PriceLists[ctr].UsagePeriode.ToString());
				xtw.WriteElementString("Sep1Color", PriceLists[ctr].sep_1col.ToString());
				xtw.WriteElementString("A3Double", PriceLists[ctr].a3_double.ToString());
				xtw.WriteElementString("sw1Col", PriceLists[ctr].sw_1col.ToString());
				xtw.WriteElementString("A3SepDiscount", PriceLists[ctr].a3_sep_discount.ToString());
				xtw.WriteElementString("Backward", PriceLists[ctr].backward.ToString());
				
				for(int ctr1 = 0; ctr1 < PriceLists[ctr].Prices.Count; ctr1++)
				{
					xtw.WriteStartElement("Price");
					// No comes first in each Price so the loader has the entry number before any
					// of that entry's prices.
					xtw.WriteElementString("No", PriceLists[ctr].Prices[ctr1].no.ToString());
					xtw.WriteElementString("CopyA4", PriceLists[ctr].Prices[ctr1].copy_sw_a4.ToString(CultureInfo.InvariantCulture));
					xtw.WriteElementString("CopyA3", PriceLists[ctr].Prices[ctr1].copy_sw_a3.ToString(CultureInfo.InvariantCulture));
					xtw.WriteElementString("Copy1CA4", PriceLists[ctr].Prices[ctr1].copy_1c_a4.ToString(CultureInfo.InvariantCulture));
					xtw.WriteElementString("Copy1CA3", PriceLists[ctr].Prices[ctr1].copy_1c_a3.ToString(CultureInfo.InvariantCulture));
					xtw.WriteElementString("CopyCA4", PriceLists[ctr].Prices[ctr1].copy_c_a4.ToString(CultureInfo.InvariantCulture));
					xtw.WriteElementString("CopyCA3", PriceLists[ctr].Prices[ctr1].copy_c_a3.ToString(CultureInfo.InvariantCulture));
					xtw.WriteElementString("PrintA4", PriceLists[ctr].Prices[ctr1].print_sw_a4.ToString(CultureInfo.InvariantCulture));
					xtw.WriteElementString("PrintA3", PriceLists[ctr].Prices[ctr1].print_sw_a3.ToString(CultureInfo.InvariantCulture));
					xtw.WriteElementString("PrintCA4", PriceLists[ctr].Prices[ctr1].print_c_a4.ToString(CultureInfo.InvariantCulture));
					xtw.WriteElementString("PrintCA3", PriceLists[ctr].Prices[ctr1].print_c_a3.ToString(CultureInfo.InvariantCulture));
					xtw.WriteElementString("ScanA4", PriceLists[ctr].Prices[ctr1].scan_a4.ToString(CultureInfo.InvariantCulture));
					xtw.WriteElementString("ScanA3", PriceLists[ctr].Prices[ctr1].scan_a3.ToString(CultureInfo.InvariantCulture));
					xtw.WriteElementString("Fax", PriceLists[ctr].Prices[ctr1].fax.ToString(CultureInfo.InvariantCulture));
					xtw.WriteEndElement();
				}
				xtw.WriteEndElement();
			}
			xtw.WriteEndElement();
			xtw.WriteEndDocument();
			
			xtw.Flush();
			
			} finally { xtw.Close(); }
			
			return true;
		}
		
		/// <summary>
		/// Replaces the collection with the lists in the file, reading it as a forward-only node
		/// stream. The collection is cleared before reading, so if the reader throws on a missing
		/// or malformed file, the exception reaches the caller and the collection is left empty or
		/// partly loaded.
		/// </summary>
		public bool LoadFromFile(string filename)
		{
			XmlTextReader xtr = new XmlTextReader(filename);
			if (xtr == null) return false;
			
			Clear();
			
			// Whitespace nodes are dropped so the indentation written by SaveToFile never reaches
			// the switch. With no resolver, the DOCTYPE is not resolved against any external
			// resource.
			xtr.WhitespaceHandling = WhitespaceHandling.None;
			xtr.XmlResolver = null;
			
			// tag holds the leaf element whose text comes next, plname the list being filled and
			// pno the current price entry number. in_plist and in_data are set by element starts,
			// and no end tag clears them.
			string tag = "";
			string plname = "";
			bool in_plist = false;
			bool in_data  = false;
			uint pno = 0;
			
			try {
			while (xtr.Read())
			{
				switch (xtr.NodeType)
				{
				case XmlNodeType.Element:
					tag = "";
					// Container elements only set flags. Any other element inside PriceLists
					// records its name so the following text node knows which field it fills.
					switch (xtr.Name) {
					case "PriceLists": in_plist = true; break;
					case "PriceList" : if (in_plist) in_data = true; break;
					case "Price"     : if (in_plist) in_data = true; break;
					default: if (in_plist) tag = xtr.Name; break;
					}
					break;
				case XmlNodeType.Text:
					if (in_plist) {
						// in_data is set by a PriceList or Price start and cleared here, so a Name
						// text creates a new list only after one of those starts.
						if (in_data && tag.Equals("Name")) {
							plname = xtr.Value;
							PriceLists.Add(new PriceListObject(plname));
							in_data  = false;
							break;
						}
						// Before the first Name, plname is empty and every value is discarded.
						if (plname.Length > 0) {
							switch (tag) {
							case "Tenth"           : try { this[plname].tenth          = Convert.ToBoolean(xtr.Value); } catch (Exception) { this[plname].tenth          = false; } break;
							case "SepPrint"        : try { this[plname].sep_print      = Convert.ToBoolean(xtr.Value); } catch (Exception) { this[plname].sep_print      = false; } break;
							// Commas become dots before invariant parsing, so "1,25" and "1.25"
							// both give 1.25. Values that fail to parse fall back to 0 or false
							// instead of stopping the load.
							case "PrintCharge"     : try { this[plname].PrintCharge    = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { this[plname].PrintCharge    = 0;     } break;
							case "UsageCharge"     : try { this[plname].UsageCharge    = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { this[plname].UsageCharge    = 0;     } break;
							case "UsagePeriodeCharge":try{ this[plname].UsagePeriodeCharge = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { this[plname].UsagePeriodeCharge = 0;     } break;
							case "UsagePeriode"    : try { this[plname].UsagePeriode   = Convert.ToUInt16(xtr.Value);  } catch (Exception) { this[plname].UsagePeriode   = 0;     } break;
							case "Sep1Color"       : try { this[plname].sep_1col       = Convert.ToBoolean(xtr.Value); } catch (Exception) { this[plname].sep_1col       = false; } break;
							case "A3Double"        : try { this[plname].a3_double      = Convert.ToBoolean(xtr.Value); } catch (Exception) { this[plname].a3_double      = false; } break;
							case "A3SepDiscount"   : try { this[plname].a3_sep_discount= Convert.ToBoolean(xtr.Value); } catch (Exception) { this[plname].a3_sep_discount= false; } break;
							case "sw1Col"          : try { this[plname].sw_1col        = Convert.ToBoolean(xtr.Value); } catch (Exception) { this[plname].sw_1col        = false; } break;
							case "Backward"        : try { this[plname].backward       = Convert.ToBoolean(xtr.Value); } catch (Exception) { this[plname].backward       = false; } break;
							
							// A No of 0, or one that fails to parse, leaves pno at 0, so Add is
							// not called and the price fields that follow are skipped. Otherwise
							// pno keeps its value until the next No.
							case "No"         : try { pno =  Convert.ToUInt32(xtr.Value); } catch (Exception) { pno = 0;       }
								if (pno > 0) this[plname].Add(pno);
								break;
							// Each price field searches the current list for the entry whose no
							// equals pno and sets only the first match. If no entry matches, the
							// value is dropped. The same pattern repeats for every field below.
							case "CopyA4"     : if (pno > 0) { 
								decimal value;
								try { value = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { value = 0m; }
								for (int retr = 0; retr < this[plname].Prices.Count; retr++)
								{
									if (this[plname].Prices[retr].no == pno)
									{
										this[plname].Prices[retr].copy_sw_a4 = value;
										break;
									}
								}
								break;
							} break;
							case "CopyA3"     : if (pno > 0) { 
								decimal value;
								try { value = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { value = 0m; }
								for (int retr = 0; retr < this[plname].Prices.Count; retr++)
								{
									if (this[plname].Prices[retr].no == pno)
									{
										this[plname].Prices[retr].copy_sw_a3 = value;
										break;
									}
								}
								break;
							} break;
							case "Copy1CA4"   : if (pno > 0) { 
								decimal value;
								try { value = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { value = 0m; }
								for (int retr = 0; retr < this[plname].Prices.Count; retr++)
								{
									if (this[plname].Prices[retr].no == pno)
									{
										this[plname].Prices[retr].copy_1c_a4 = value;
										break;
									}
								}
								break;
							} break;
							case "Copy1CA3"   : if (pno > 0) { 
								decimal value;
								try { value = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { value = 0m; }
								for (int retr = 0; retr < this[plname].Prices.Count; retr++)
								{
									if (this[plname].Prices[retr].no == pno)
									{
										this[plname].Prices[retr].copy_1c_a3 = value;
										break;
									}
								}
								break;
							} break;
							case "CopyCA4"    : if (pno > 0) { 
								decimal value;
								try { value = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { value = 0m; }
								for (int retr = 0; retr < this[plname].Prices.Count; retr++)
								{
									if (this[plname].Prices[retr].no == pno)
									{
										this[plname].Prices[retr].copy_c_a4 = value;
										break;
									}
								}
								break;
							} break;
							case "CopyCA3"    : if (pno > 0) { 
								decimal value;
								try { value = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { value = 0m; }
								for (int retr = 0; retr < this[plname].Prices.Count; retr++)
								{
									if (this[plname].Prices[retr].no == pno)
									{
										this[plname].Prices[retr].copy_c_a3 = value;
										break;
									}
								}
								break;
							} break;
							case "PrintA4"    : if (pno > 0) { 
								decimal value;
								try { value = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { value = 0m; }
								for (int retr = 0; retr < this[plname].Prices.Count; retr++)
								{
									if (this[plname].Prices[retr].no == pno)
									{
										this[plname].Prices[retr].print_sw_a4 = value;
										break;
									}
								}
								break;
							} break;
							case "PrintA3"    : if (pno > 0) { 
								decimal value;
								try { value = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { value = 0m; }
								for (int retr = 0; retr < this[plname].Prices.Count; retr++)
								{
									if (this[plname].Prices[retr].no == pno)
									{
										this[plname].Prices[retr].print_sw_a3 = value;
										break;
									}
								}
								break;
							} break;
							case "PrintCA4"   : if (pno > 0) { 
								decimal value;
								try { value = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { value = 0m; }
								for (int retr = 0; retr < this[plname].Prices.Count; retr++)
								{
									if (this[plname].Prices[retr].no == pno)
									{
										this[plname].Prices[retr].print_c_a4 = value;
										break;
									}
								}
								break;
							} break;
							case "PrintCA3"   : if (pno > 0) { 
								decimal value;
								try { value = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { value = 0m; }
								for (int retr = 0; retr < this[plname].Prices.Count; retr++)
								{
									if (this[plname].Prices[retr].no == pno)
									{
										this[plname].Prices[retr].print_c_a3 = value;
										break;
									}
								}
								break;
							} break;
							case "ScanA4"     : if (pno > 0) { 
								decimal value;
								try { value = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { value = 0m; }
								for (int retr = 0; retr < this[plname].Prices.Count; retr++)
								{
									if (this[plname].Prices[retr].no == pno)
									{
										this[plname].Prices[retr].scan_a4 = value;
										break;
									}
								} 
								break;
							} break;
							case "ScanA3"     : if (pno > 0) { 
								decimal value;
								try { value = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { value = 0m; }
								for (int retr = 0; retr < this[plname].Prices.Count; retr++)
								{
									if (this[plname].Prices[retr].no == pno)
									{
										this[plname].Prices[retr].scan_a3 = value;
										break;
									}
								} 
								break;
							} break;
							case "Fax"        : if (pno > 0) { 
								decimal value;
								try { value = Convert.ToDecimal(xtr.Value.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { value = 0m; }
								for (int retr = 0; retr < this[plname].Prices.Count; retr++)
								{
									if (this[plname].Prices[retr].no == pno)
									{
										this[plname].Prices[retr].fax = value;
										break;
									}
								}
								break;
							} break;
							}
						}
					}
					// Clearing tag makes each field's text apply at most once.
					tag = "";
					break;
				// The remaining node kinds only echo to the console and change no parsing state.
				case XmlNodeType.CDATA:
					Console.Write("<![CDATA[{0}]]>", xtr.Value);
					break;
				case XmlNodeType.ProcessingInstruction:
					Console.Write("<?{0} {1}?>", xtr.Name, xtr.Value);
					break;
				case XmlNodeType.Comment:
					Console.Write("<!--{0}-->", xtr.Value);
					break;
				case XmlNodeType.XmlDeclaration:
					Console.Write("<?xml version='1.0'?>");
					break;
				case XmlNodeType.DocumentType:
					Console.Write("<!DOCTYPE {0} [{1}]", xtr.Name, xtr.Value);
					break;
				case XmlNodeType.EntityReference:
					Console.Write(xtr.Name);
					break;
				case XmlNodeType.EndElement:
					Console.Write("</{0}>", xtr.Name);
					break;
				}
			}
			} finally { xtr.Close(); }
			
			// True means the stream was read to its end, with any unparsable fields already
			// defaulted.
			return true;
		}
	}
}
