/*
 * Grid cell that stores whole numbers, shows them right-aligned, shows an empty value as "0", and
 * is edited through DataGridViewNumberBoxEditingControl. The grid calls KeyEntersEditMode to
 * decide whether a key opens the editor, InitializeEditingControl to pass the cell's MaximumValue
 * and text to that control, and SetValue to store what was typed. MaximumValue and RowNullFixed
 * live on the cell and are copied in Clone, because the grid clones template cells for new rows.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Globalization;

namespace RENSALIN
{
    public class DataGridViewNumberBoxCell : DataGridViewTextBoxCell
    {
        /// <summary>
        /// Backing field of MaximumValue, passed to the editing control as its upper limit.
        /// </summary>
        protected long MaxVal;

        /// <summary>
        /// Backing field of RowNullFixed. In this class it is only stored and copied.
        /// </summary>
        public bool rowNullFixed;

        public DataGridViewNumberBoxCell()
        {
            this.ValueType = typeof(Int64);
            this.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        }

        /// <summary>
        /// base.Clone copies only the state the base class knows about, so the two added properties
        /// are copied here. The alignment is set again on the copy.
        /// </summary>
        public override object Clone()
        {
            DataGridViewNumberBoxCell cell = base.Clone() as DataGridViewNumberBoxCell;

            if (cell != null)
            {
                cell.MaximumValue = this.MaximumValue;
                cell.RowNullFixed = this.RowNullFixed;
                cell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            return cell;
        }

        public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            // Mono's DataGridViewTextBoxCell puts its own text box in place of the EditType
            // control, so the base is called only on .NET; here the shown text is set as the base
            // would, so a null cell's "0" is selected below and the first digit replaces it.
            if (Type.GetType("Mono.Runtime") == null)
                base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
            else
                this.DataGridView.EditingControl.Text = Convert.ToString(initialFormattedValue);
            DataGridViewNumberBoxEditingControl ctl = this.DataGridView.EditingControl as DataGridViewNumberBoxEditingControl;

            // The limit and alignment are applied only when the cell belongs to a
            // DataGridViewNumberBoxColumn.
            if (this.OwningColumn is DataGridViewNumberBoxColumn)
            {
                ctl.MaximumValue = this.MaxVal;
                ctl.TextAlign = HorizontalAlignment.Right;

                ctl.SelectAll();

                // For a non-null value, the text is replaced with the raw value. A null value
                // keeps the formatted "0".
                if (this.Value != null)
                    ctl.Text = Convert.ToString(this.Value);
            }
        }

        protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle, TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
        {
            // The style is copied so that setting NullValue to "0" does not change the style
            // object passed in.
            DataGridViewCellStyle nStyle = new DataGridViewCellStyle(cellStyle);
            nStyle.NullValue = "0";
            // Mono's base formats null as "" and never reads NullValue.
            if (value == null || value == DBNull.Value)
                return nStyle.NullValue;
            return base.GetFormattedValue(value, rowIndex, ref nStyle, valueTypeConverter, formattedValueTypeConverter, context);
        }

        public override Type EditType
        {
            get { return typeof(DataGridViewNumberBoxEditingControl); }
        }

        public virtual long MaximumValue
        {
            get { return this.MaxVal; }
            set { this.MaxVal = value; }
        }

        public virtual bool RowNullFixed
        {
            get { return this.rowNullFixed; }
            set { this.rowNullFixed = value; }
        }

        /// <summary>
        /// Decides which keys open the editor. Ctrl+C and Ctrl+V qualify only without Alt or Shift.
        /// Delete qualifies only on a selected cell. Digits on the top row or the numpad qualify
        /// only with no modifier, so Shift+5 returns false.
        /// </summary>
        public override bool KeyEntersEditMode(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.C:
                case Keys.V:
                    if (e.Control && !e.Alt && !e.Shift)
                        return true;
                    break;
                case Keys.Delete:
                    return this.Selected;
                default:
                    break;
            }

            if (!e.Shift && !e.Alt && !e.Control)
            {
                if ((char.IsDigit((char)e.KeyCode)) || (((int)e.KeyCode >= (int)Keys.NumPad0) && ((int)e.KeyCode <= (int)Keys.NumPad9)))
                    return true;
            }
            return false;
        }

        protected override object GetValue(int rowIndex)
        {
            return base.GetValue(rowIndex);
        }

        /// <summary>
        /// A non-null value is stored as UInt64. If conversion throws, as for "abc" or -1, the
        /// value is stored unchanged; null is also stored as null.
        /// </summary>
        protected override bool SetValue(int rowIndex, object value)
        {
            try
            {
                if (value != null)
                    return base.SetValue(rowIndex, Convert.ToUInt64(value));
            }
            catch { }

            return base.SetValue(rowIndex, value);
        }

        public override string ToString()
        {
            return "DataGridViewNumberBoxCell { ColumnIndex=" + ColumnIndex.ToString(System.Globalization.CultureInfo.CurrentCulture) + ", RowIndex=" + RowIndex.ToString(System.Globalization.CultureInfo.CurrentCulture) + " }";
        }
    }
}
