using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Globalization;

namespace RENSALIN
{
    /// <summary>
    /// Grid cell for prices; the value type is Double, and the cell shows its value the way the
    /// editing control writes it: the currency decimals (one more with AllowTenth), a space and
    /// the currency symbol.
    /// </summary>
    public class DataGridViewPriceBoxCell : DataGridViewTextBoxCell
    {
        protected bool NegVal;
        protected double MaxVal;
        protected bool allowTenth;

        public DataGridViewPriceBoxCell()
        {
            // ValueType must be Double so the grid stores the committed amount as a number.
            this.ValueType = typeof(double);
            this.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Matches DefaultValue(100) of DataGridViewPriceBoxColumn.MaximumValue.
            this.MaxVal = 100;
        }

        /// <summary>
        /// AllowNegative, AllowTenth and MaximumValue are not part of the base clone, so they are
        /// copied here; without this, cells added by a column template would lose them.
        /// </summary>
        public override object Clone()
        {
            DataGridViewPriceBoxCell cell = base.Clone() as DataGridViewPriceBoxCell;

            if (cell != null)
            {
                cell.AllowNegative = this.AllowNegative;
                cell.AllowTenth = this.AllowTenth;
                cell.MaximumValue = this.MaximumValue;
                cell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            return cell;
        }

        /// <summary>
        /// Mono's DataGridViewTextBoxCell.InitializeEditingControl puts its own text box in place
        /// of the EditType control, so the base is called only on .NET and the text is set here.
        /// The settings go into OldPriceBox's fields: its AllowNegative and AllowTenth setters
        /// rewrite the text.
        /// </summary>
        public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            if (Type.GetType("Mono.Runtime") == null)
                base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
            DataGridViewPriceBoxEditingControl ctl = this.DataGridView.EditingControl as DataGridViewPriceBoxEditingControl;

            if (ctl != null)
            {
                ctl.NegVal = this.NegVal;
                ctl.decPlaces = (byte)(this.allowTenth ? 3 : 2);
                ctl.MaxVal = this.MaxVal;
                ctl.Text = Convert.ToString(initialFormattedValue);
            }
        }

        /// <summary>
        /// Null cells show 0; a value that is no number is left to the base formatting.
        /// </summary>
        protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle, TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
        {
            NumberFormatInfo nf = CultureInfo.CurrentCulture.NumberFormat;
            double val = 0;

            try
            {
                if (value != null && value != DBNull.Value)
                    val = Convert.ToDouble(value);
            }
            catch
            {
                return base.GetFormattedValue(value, rowIndex, ref cellStyle, valueTypeConverter, formattedValueTypeConverter, context);
            }

            // "F" writes no group separators, which the editing control would read as decimal
            // separators.
            return val.ToString("F" + (nf.CurrencyDecimalDigits + Convert.ToByte(this.allowTenth)), nf) + " " + nf.CurrencySymbol;
        }

        /// <summary>
        /// The currency symbol, "EUR" and spaces are removed before the text is parsed as Double,
        /// which would refuse them; an empty text is 0, as a null cell shows.
        /// </summary>
        public override object ParseFormattedValue(object formattedValue, DataGridViewCellStyle cellStyle, TypeConverter formattedValueTypeConverter, TypeConverter valueTypeConverter)
        {
            string text = Convert.ToString(formattedValue).Replace(CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol, "").Replace("EUR", "").Replace(" ", "");
            if (text.Length == 0)
                text = "0";
            return base.ParseFormattedValue(text, cellStyle, formattedValueTypeConverter, valueTypeConverter);
        }

        public override Type EditType
        {
            get { return typeof(DataGridViewPriceBoxEditingControl); }
        }

        public virtual bool AllowNegative
        {
            get { return this.NegVal; }
            set { this.NegVal = value; }
        }

        public virtual bool AllowTenth
        {
            get { return this.allowTenth; }
            set { this.allowTenth = value; }
        }

        public virtual double MaximumValue
        {
            get { return this.MaxVal; }
            set { this.MaxVal = value; }
        }
    }
}
