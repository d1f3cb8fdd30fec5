/*
 * A TextBox for a euro amount shown as "12,50 €", with a comma as decimal separator and a trailing
 * " €". OnKeyPress filters typing: a digit is accepted unless it exceeds decPlaces decimals or
 * MaxVal, '.' and ',' insert the single comma, and all other printable characters are rejected.
 * The caret handlers keep the selection and caret out of the last two characters, the suffix.
 * OnLeave and the Value setter rewrite the text through FormatText, and Value reads it back
 * through Currency2Double. NowEnter, set on entry and cleared on the first click, makes that first
 * click select the whole amount.
 */
using System;
using System.Windows.Forms;

namespace RENSALIN
{
	public class OldPriceBox : TextBox
	{
		/// <summary>
		/// erlaubt negative werte
		/// </summary>
		public bool NegVal;
		/// <summary>
		/// anzahl der kommastellen die dargestellt werden 2 oder 3
		/// </summary>
		public byte decPlaces;
		/// <summary>
		/// hoechster erlaubter wert
		/// </summary>
		public double MaxVal;
		/// <summary>
		/// control wurde gerade betreten
		/// </summary>
		public bool NowEnter;

		/// <summary>
		/// negativ erlaubt
		/// </summary>
		public bool AllowNegative
		{
			get
			{
				return NegVal;
			}
			set
			{
				NegVal = value;
				// With negatives allowed and no sign, "+" is prepended, and a leading comma gets a
				// zero: ",50 €" becomes "+0,50 €". The caret moves by the added characters.
				if (NegVal && (this.Text.TrimStart(' ')[0] != '+' && this.Text.TrimStart(' ')[0] != '-'))
				{
					int pos = this.SelectionStart;
					this.Text = "+" + this.Text;
					if (this.Text.Replace(" ", "").Replace("-", "").Replace("+", "")[0] == ',')
					{
						this.Text = this.Text.Insert(1, "0");
						++pos;
					}
					this.SelectionStart = (pos + 1);
				}
				else if(!NegVal && (this.Text.TrimStart(' ')[0] == '+' || this.Text.TrimStart(' ')[0] == '-'))
				{
					int pos = this.SelectionStart;
					// Only leading signs are removed; the caret moves back one place, but not
					// below 0.
					this.Text = this.Text.TrimStart('+', '-');
					this.SelectionStart = Math.Max(pos - 1, 0);
				}
				this.Invalidate();
			}
		}
		/// <summary>
		/// 2 kommastellen ersetzen durch 3 kommastellen?
		/// </summary>
		public bool AllowTenth
		{
			get
			{
				// True only when decPlaces is exactly 3.
				return (decPlaces == 3);
			}
			set
			{
				// Reformats only when the digit count changed. In a culture whose decimal
				// separator is ',', "12,50 €" becomes "12,500 €".
				byte dp = decPlaces;

				decPlaces = 2;
				if (value)
					decPlaces = 3;
				if (dp != decPlaces)
				{
					this.FormatText(Value.ToString());
					this.Invalidate();
				}
			}
		}
		/// <summary>
		/// Maximum etragbar
		/// </summary>
		public double MaximumValue
		{
			get
			{
				return MaxVal;
			}
			set
			{
				// MaxVal is checked only when a digit is typed.
				MaxVal = value;
				this.Invalidate();
			}
		}
		/// <summary>
		/// Inhalt/Value 
		/// </summary>
		public double Value
		{
			get
			{
				return Currency2Double(this.Text);
			}
			set
			{
				// Extra decimals are cut rather than rounded: 1.239 with 2 places becomes "1,23
				// €".
				this.FormatText(value.ToString());
				this.Invalidate();
			}
		}
		/// <summary>
		/// start values
		/// </summary>
		public OldPriceBox()
		{
			this.NegVal = false;
			this.decPlaces = 2;
			this.MaxVal = 1000;
			// "0 €" is not yet in the FormatText form; the selection below covers just the "0".
			this.Text = "0 €";

			this.TextAlign = HorizontalAlignment.Right;
			this.TextAlign = HorizontalAlignment.Right;
			this.SelectionStart = 0;
			// Length minus 2 leaves out the " €" suffix; the same rule recurs throughout the
			// class.
			this.SelectionLength = this.Text.Length - 2;
		}
		/// <summary>
		/// wenn man rein geht in control
		/// </summary>
		/// <param name="e">event</param>
		protected override void OnEnter(EventArgs e)
		{
			base.OnEnter(e);
			// Lets the first mouse down or click after entering select the whole amount instead of
			// placing the caret.
			this.NowEnter = true;
			this.Focus();
			this.SelectionStart = 0;
			this.SelectionLength = this.Text.Length - 2;
		}

		protected override void OnLeave(EventArgs e)
		{
			base.OnLeave(e);
			this.FormatText(this.Text);
		}
		private void FormatText(string text)
		{
			string[] Str;
			// Example: "7.5" becomes "7,50 €", "12" becomes "12,00 €" and "1,999" becomes "1,99
			// €". Beside a comma a '.' groups thousands, so "1.234,5" becomes "1234,50 €". Any
			// parts after a second comma are dropped.
			if (text.Contains(","))
				text = text.Replace(".", "");
			Str = text.Replace(" ", "").Replace("€", "").Replace("EUR", "").Replace(".", ",").Split(',');

			if (Str[0].Length == 0)
				Str[0] = "0";

			if (Str.Length > 1)
			{
				Str[1] += new String('0', decPlaces);
				Str[0] += "," + Str[1].Substring(0, decPlaces);
			}
			else
				Str[0] += "," + new String('0', decPlaces);

			this.Text = Str[0] + " €";
		}
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			// After the first click, a click that reaches into the suffix puts the caret just
			// before " €".
			if (this.NowEnter)
			{
				this.Focus();
				this.SelectionStart = 0;
				this.SelectionLength = this.Text.Length - 2;
			}
			else if (this.SelectionStart + this.SelectionLength + 2 >= this.Text.Length)
			{
				this.SelectionStart = this.Text.Length - 2;
				this.SelectionLength = 0;
			}
		}
		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			if (!NowEnter && this.SelectionStart + this.SelectionLength + 2 >= this.Text.Length)
			{
				this.SelectionStart = this.Text.Length - 2;
				this.SelectionLength = 0;
			}
			// Clearing the flag here makes only the first click after entering select the amount.
			NowEnter = false;
			this.Refresh();
		}
		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
		}
		protected override void OnDoubleClick(EventArgs e)
		{
			base.OnDoubleClick(e);
			this.Focus();
			this.SelectionStart = 0;
			this.SelectionLength = this.Text.Length - 2;
		}
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// Keys below 32, such as Back, Tab and Enter, skip this handling; arrow, End and
			// Delete keys are all above it.
			if (e.KeyValue < 32)
				return;
			// auswählen
			switch (e.KeyCode)
			{
				case Keys.A:
					if (e.Modifiers == Keys.Control)
					{
						this.SelectionStart = 0;
						this.SelectionLength = this.Text.Length - 2;
						e.SuppressKeyPress = true;
					}
					break;
				case Keys.Right:
					// When the selection reaches the suffix the key is suppressed; without Shift
					// the selection collapses to its end.
					if (this.SelectionStart + this.SelectionLength + 2 >= this.Text.Length)
						e.SuppressKeyPress = true;
					if (!e.Shift)
					{
						this.SelectionStart += this.SelectionLength;
						this.SelectionLength = 0;
					}
					break;
				case Keys.Delete:
					if (this.SelectionStart + this.SelectionLength + 2 >= this.Text.Length)
					{
						// Within the suffix zone, the selection is widened to the end of the
						// amount; a caret at or past it moves back one, so Delete removes the
						// preceding character.
						if (this.SelectionStart + 2 < this.Text.Length)
							this.SelectionLength = (this.Text.Length - this.SelectionStart) - 2;
						else if (this.SelectionStart > 0)
							this.SelectionStart -= 1;
						else
							e.SuppressKeyPress = true;
					}
					else if (this.Text.Substring(this.SelectionStart, this.SelectionLength).Split(',').Length > 1)
						this.SelectionLength = (this.Text.Length - this.SelectionStart) - 2;
					break;
				case Keys.End:
					this.SelectionStart = this.Text.Length - 2;
					e.SuppressKeyPress = true;
					break;
			}
		}
		/// <summary>
		/// bei tasteneingabe was passieren soll
		/// </summary>
		/// <param name="e">event</param>
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);

			// Backspace and other control characters pass through unfiltered.
			if (e.KeyChar < 32)
				return;
			switch (e.KeyChar)
			{
				case '1':
				case '2':
				case '3':
				case '4':
				case '5':
				case '6':
				case '7':
				case '8':
				case '9':
				case '0':
					// Only the bare "0" of a fresh box is replaced, so the first digit takes its
					// place; "0,00" is not matched.
					if (this.Text.Replace("€", "").Replace(" ", "") == "0")
					{
						this.Text = " €";
						this.SelectionStart = 0;
						this.SelectionLength = 0;
					}
					string combi;
					// combi is the text as it would look after this key. With 2 places, "1,25 €"
					// plus '3' gives "1,253 €", whose 3 decimals get the key rejected.
					combi = this.Text.Remove(this.SelectionStart, this.SelectionLength).Insert(this.SelectionStart, e.KeyChar.ToString());
					string[] sp;
					sp = combi.Split(',');

					if (sp.Length > 1 && sp[1].Replace("€", "").Replace(" ", "").Length > decPlaces)
						e.Handled = true;
					// With the default 1000, typing a fourth '9' after "999" gives 9999, which is
					// refused.
					if (this.Currency2Double(combi) > MaxVal)
					{
						e.Handled = true;
						return;
					}
					break;
				case ',':
				case '.':
					// A selected comma is removed first. A new comma is then inserted only if none
					// is left, and a leading one gets a zero: " €" becomes "0, €". The typed key
					// itself is always dropped, so '.' ends up as ','.
					if (this.Text.Substring(this.SelectionStart, this.SelectionLength).Contains(","))
					{
						int start = this.SelectionStart;
						this.Text = this.Text.Remove(this.SelectionStart, this.SelectionLength);
						this.SelectionStart = start;
					}
					if (!this.Text.Contains(","))
					{
						int pos = this.SelectionStart;
						this.Text = this.Text.Remove(this.SelectionStart, this.SelectionLength).Insert(this.SelectionStart, ",");
						if (this.Text.Replace(" ", "").Replace("-", "").Replace("+", "")[0] == ',')
						{
							this.Text = this.Text.Insert(pos, "0");
							++pos;
						}
						this.SelectionStart = (pos + 1);
					}
					e.Handled = true;
					return;
				case '+':
				case '-':
					e.Handled = true;
					return;
				default:
					e.Handled = true;
					return;
			}
		}
		private double Currency2Double(string str)
		{
			// The text is parsed with the current culture; an empty remainder counts as 0, so " €"
			// reads as 0.
			str = str.Replace(" ", "").Replace("€", "").Replace("EUR", "").Replace(".", ",");
			return Convert.ToDouble(str.Length == 0 ? "0" : str);
		}
		private string Double2Currency(double val)
		{
			return val.ToString("C");
		}
	}
}
