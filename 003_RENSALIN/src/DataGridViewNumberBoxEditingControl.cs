using System;
using System.Windows.Forms;

namespace RENSALIN
{
	/// <summary>
	/// Editing control for whole numbers hosted in a DataGridView cell. It takes digits only, up
	/// to MaximumValue; every text change marks the current cell dirty.
	/// </summary>
	class DataGridViewNumberBoxEditingControl : TextBox, IDataGridViewEditingControl
	{
		protected int rowIndex;
		protected bool valueChanged = false;
		protected DataGridView dataGridView;
		protected long MaxVal = long.MaxValue;

		/// <summary>
		/// hoechster erlaubter wert
		/// </summary>
		public long MaximumValue
		{
			get
			{
				return MaxVal;
			}
			set
			{
				MaxVal = value;
			}
		}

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
		// method. An empty text commits 0, which the cell shows for null; the Int64 parse would
		// refuse it.
		public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
		{
			if (this.Text.Length == 0)
				return "0";
			return this.Text;
		}

		// Implements the 
		// IDataGridViewEditingControl.PrepareEditingControlForEdit method.
		public virtual void PrepareEditingControlForEdit(bool selectAll)
		{
			if (selectAll)
				this.SelectAll();
			else
			{
				this.SelectionLength = 0;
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

		// Implements the 
		// IDataGridViewEditingControl.ApplyCellStyleToEditingControl method.
		public virtual void ApplyCellStyleToEditingControl(
			DataGridViewCellStyle dataGridViewCellStyle)
		{
			this.Font = dataGridViewCellStyle.Font;
			this.ForeColor = dataGridViewCellStyle.ForeColor;
			this.BackColor = dataGridViewCellStyle.BackColor;
			// Numbers are always right-aligned, whatever the cell style says.
			this.TextAlign = HorizontalAlignment.Right;
		}

		/// <summary>
		/// A digit is refused when the text it would give is no Int64 or exceeds MaxVal. Every
		/// other printable character is refused; control characters such as Back pass.
		/// </summary>
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);

			if (e.KeyChar < 32)
				return;
			long val;
			string combi = this.Text.Remove(this.SelectionStart, this.SelectionLength).Insert(this.SelectionStart, e.KeyChar.ToString());
			if (e.KeyChar < '0' || e.KeyChar > '9' || !long.TryParse(combi, out val) || val > MaxVal)
				e.Handled = true;
		}
	}
}
