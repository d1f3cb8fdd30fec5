using System;
using System.Windows.Forms;

namespace RENSALIN
{
	/// <summary>
	/// Editing control hosted in a DataGridView cell. Every text change marks the current cell
	/// dirty.
	/// </summary>
	class DataGridViewPriceBoxEditingControl : OldPriceBox, IDataGridViewEditingControl
	{
		protected int rowIndex;
		protected bool valueChanged = false;
		protected DataGridView dataGridView;

		// Implements the IDataGridViewEditingControl.EditingControlRowIndex 
		// property.
		public int EditingControlRowIndex
		{
			get
			{
				return rowIndex;
			}
			set
			{
				rowIndex = value;
			}
		}
		public void FormatTextTest(string text)
		{
		}

		// Marks the value as changed and notifies the DataGridView.
		protected virtual void NotifyDataGridViewOfValueChange()
		{
			valueChanged = true;
			if (dataGridView != null)
				dataGridView.NotifyCurrentCellDirty(true);
		}

		// Implements the IDataGridViewEditingControl.EditingControlValueChanged 
		// property.
		public bool EditingControlValueChanged
		{
			get
			{
				return valueChanged;
			}
			set
			{
				valueChanged = value;
			}
		}

		/// <summary>
		/// Programmatic changes also mark the cell dirty, including the rewrite done by FormatText.
		/// </summary>
		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			NotifyDataGridViewOfValueChange();
		}

		// Implements the IDataGridViewEditingControl.EditingControlDataGridView 
		// property.
		public virtual DataGridView EditingControlDataGridView
		{
			get
			{
				return dataGridView;
			}
			set
			{
				dataGridView = value;
			}
		}
		// Implements the IDataGridViewEditingControl.EditingPanelCursor property.
		public Cursor EditingPanelCursor
		{
			get
			{
				return Cursors.Default;
			}
		}
		// Implements the IDataGridViewEditingControl.GetEditingControlFormattedValue 
		// method.
		public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
		{
			return this.Text;
		}

		// Implements the 
		// IDataGridViewEditingControl.PrepareEditingControlForEdit method.
		public virtual void PrepareEditingControlForEdit(bool selectAll)
		{
			// The last two characters are the space and a one-character currency symbol added by
			// FormatText. Selection and caret stay left of them.
			if (selectAll)
			{
				this.SelectionStart = 0;
				if (Text.Length > 1)
					this.SelectionLength = Text.Length - 2;
				else
					this.SelectionLength = 0;
			}
			else
			{
				this.SelectionLength = 0;
				if (Text.Length > 1)
					this.SelectionStart = Text.Length - 2;
				else
					this.SelectionStart = Text.Length;
			}
		}

		// Implements the IDataGridViewEditingControl.RepositionEditingControlOnValueChange 
		// property.
		public virtual bool RepositionEditingControlOnValueChange
		{
			get
			{
				return false;
			}
		}

		// Implements the IDataGridViewEditingControl.EditingControlFormattedValue 
		// property.
		public object EditingControlFormattedValue
		{
			get
			{
				return this.Text;
			}
			set
			{
				this.Text = value.ToString();
				NotifyDataGridViewOfValueChange();
			}
		}
		// Implements the IDataGridViewEditingControl.EditingControlWantsInputKey method.
		public virtual bool EditingControlWantsInputKey(
			Keys keyData, bool dataGridViewWantsInputKey)
		{
			// Let the TextBox handle the key if it wants it.
			switch (keyData & Keys.KeyCode)
			{
				case Keys.Left:
				case Keys.Up:
				case Keys.Down:
				case Keys.Right:
				case Keys.Home:
				case Keys.End:
				case Keys.Delete:
					return true;
				default:
					return !dataGridViewWantsInputKey;
			}
		}
		private static HorizontalAlignment translateAlignment(
			DataGridViewContentAlignment align)
		{
			switch (align)
			{
				case DataGridViewContentAlignment.TopLeft:
				case DataGridViewContentAlignment.MiddleLeft:
				case DataGridViewContentAlignment.BottomLeft:
					return HorizontalAlignment.Left;
				case DataGridViewContentAlignment.TopCenter:
				case DataGridViewContentAlignment.MiddleCenter:
				case DataGridViewContentAlignment.BottomCenter:
					return HorizontalAlignment.Center;
				case DataGridViewContentAlignment.TopRight:
				case DataGridViewContentAlignment.MiddleRight:
				case DataGridViewContentAlignment.BottomRight:
					return HorizontalAlignment.Right;
				default:
					// NotSet and any other value throw.
					throw new ArgumentException(
						"Error: Invalid Content Alignment!");
			}
		}

		// Implements the 
		// IDataGridViewEditingControl.ApplyCellStyleToEditingControl method.
		public virtual void ApplyCellStyleToEditingControl(
			DataGridViewCellStyle dataGridViewCellStyle)
		{
			this.Font = dataGridViewCellStyle.Font;
			this.ForeColor = dataGridViewCellStyle.ForeColor;
			this.BackColor = dataGridViewCellStyle.BackColor;
			// Amounts are always right-aligned, whatever the cell style says.
			this.TextAlign = HorizontalAlignment.Right;
		}
		protected override void OnEnter(EventArgs e)
		{
			base.OnEnter(e);
			this.NowEnter = true;
			this.Focus();
			this.SelectionStart = 0;
			if (Text.Length > 1)
				this.SelectionLength = Text.Length - 2;
			else
				this.SelectionLength = 0;
		}
		protected override void OnLeave(EventArgs e)
		{
			base.OnLeave(e);
			// The text is normalised before the grid is notified, so the formatted text is what
			// gets committed.
			this.FormatText(this.Text);
			NotifyDataGridViewOfValueChange();
		}
		private void FormatText(string text)
		{
			string[] Str;
			// Spaces, the culture's currency symbol and "EUR" are removed. When the text already
			// holds the culture's decimal separator, group separators are dropped, so "1.234,5"
			// ends as "1234,50 €" in a culture that uses ','. Otherwise every '.' becomes the
			// decimal separator. The text is split on that separator's first character.
			if (text.Contains(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator))
				text = text.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyGroupSeparator, "");
			Str = text.Replace(" ", "").Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol, "").Replace("EUR", "").Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator).Split(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator[0]);

			// An empty integer part becomes "0", so ",5" ends as "0,50".
			if (Str[0].Length == 0)
				Str[0] = "0";

			if (Str.Length > 1)
			{
				// Decimals are padded with zeros, then cut without rounding to
				// CurrencyDecimalDigits, plus one when AllowTenth is set. Example with 2 digits:
				// "12.5" becomes "12,50 €" and "1,999" becomes "1,99 €".
				Str[1] += new String('0', System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits + Convert.ToByte(AllowTenth));
				Str[0] += System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator + Str[1].Substring(0, System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits + Convert.ToByte(AllowTenth));
			}
			else
				Str[0] += System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator + new String('0', System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits + Convert.ToByte(AllowTenth));

			this.Text = Str[0] + " " + System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
		}
	}
}
