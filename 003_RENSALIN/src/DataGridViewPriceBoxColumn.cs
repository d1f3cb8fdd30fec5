/*
 * Defines a grid column whose cells are DataGridViewPriceBoxCell instances. It exposes three cell
 * settings as designer-visible column properties: negative values, an extra decimal place and a
 * maximum value. Each getter reads the cell template. Each setter writes the template, copies the
 * value into that column's cell in every existing row, then repaints the column. If the template
 * is null, every getter and setter throws InvalidOperationException.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace RENSALIN
{
    public class DataGridViewPriceBoxColumn : DataGridViewColumn
    {
        /// <summary>
        /// Read only by the constructor, where it still holds its default false.
        /// </summary>
        protected bool NegVal;
        protected double MaxVal;
        protected bool allowTenth;

        /// <summary>
        /// Uses a new price-box cell as the template, then sets both flags from fields that are
        /// still false. DataGridView is null at this point, so only the template changes.
        /// </summary>
        public DataGridViewPriceBoxColumn()
            : base(new DataGridViewPriceBoxCell())
        {
            AllowNegative = NegVal;
            AllowTenth = allowTenth;
        }

        /// <summary>
        /// Hidden from the designer and kept out of its serialized output.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override DataGridViewCell CellTemplate
        {
            get
            {
                return base.CellTemplate;
            }
            set
            {
                // A null template is accepted. A template of any type not derived from
                // DataGridViewPriceBoxCell is refused, which keeps the casts in the property
                // accessors below valid.
                if (value != null && !typeof(DataGridViewPriceBoxCell).IsAssignableFrom(value.GetType()))
                {
                    throw new System.InvalidCastException("Cell type is not based upon the DataGridViewPriceBoxCell.");
                }
                base.CellTemplate = value;
            }
        }

        /// <summary>
        /// For a column named Price at position 2, this returns "DataGridViewPriceBoxColumn {
        /// Name=Price, Index=2 }", with the index formatted in the current culture.
        /// </summary>
        public override string ToString()
        {
            return "DataGridViewPriceBoxColumn { Name=" + Name + ", Index=" + Index.ToString(System.Globalization.CultureInfo.CurrentCulture) + " }";
        }

        /// <summary>
        /// RefreshProperties.All makes the property grid reread every property after this one
        /// changes. New rows copy their value from the template, and the setter also updates rows
        /// that already exist.
        /// </summary>
        [Category("Data")]
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue(false), Description("Allow negative values")]
        public virtual bool AllowNegative
        {
            get
            {
                if (CellTemplate == null)
                {
                    throw new System.InvalidOperationException("Operation cannot be completed because this DataGridViewColumn does not have a CellTemplate.");
                }
                return ((DataGridViewPriceBoxCell)this.CellTemplate).AllowNegative;
            }
            set
            {
                if (CellTemplate == null)
                {
                    throw new System.InvalidOperationException("Operation cannot be completed because this DataGridViewColumn does not have a CellTemplate.");
                }
                ((DataGridViewPriceBoxCell)CellTemplate).AllowNegative = value;
                // Without an owning grid, only the template is changed.
                if (this.DataGridView != null)
                {
                    DataGridViewRowCollection rows = this.DataGridView.Rows;
                    int count = rows.Count;
                    if (rows != null)
                    {
                        // SharedRow fetches each row without unsharing it, so walking all rows
                        // does not create a separate row object per row.
                        for (int i = count - 1; i >= 0; i--)
                        {
                            DataGridViewCell pbCell = this.DataGridView.Rows.SharedRow(i).Cells[this.Index];
                            // Cells of another type in this column are left unchanged.
                            if (pbCell is DataGridViewPriceBoxCell)
                            {
                                ((DataGridViewPriceBoxCell)pbCell).AllowNegative = value;
                            }
                        }
                    }
                    // Repaints the column so existing cells show the new setting.
                    DataGridView.InvalidateColumn(this.Index);
                }
            }

        }
        /// <summary>
        /// Same sequence as AllowNegative: the template first, then each existing row's cell, then
        /// a repaint.
        /// </summary>
        [Category("Data")]
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue(false), Description("Add additional decimal place")]
        public virtual bool AllowTenth
        {
            get
            {
                if (CellTemplate == null)
                {
                    throw new System.InvalidOperationException("Operation cannot be completed because this DataGridViewColumn does not have a CellTemplate.");
                }
                return ((DataGridViewPriceBoxCell)this.CellTemplate).AllowTenth;
            }
            set
            {
                if (CellTemplate == null)
                {
                    throw new System.InvalidOperationException("Operation cannot be completed because this DataGridViewColumn does not have a CellTemplate.");
                }
                ((DataGridViewPriceBoxCell)CellTemplate).AllowTenth = value;
                if (this.DataGridView != null)
                {
                    DataGridViewRowCollection rows = this.DataGridView.Rows;
                    int count = rows.Count;
                    if (rows != null)
                    {
                        for (int i = count - 1; i >= 0; i--)
                        {
                            DataGridViewCell pbCell = this.DataGridView.Rows.SharedRow(i).Cells[this.Index];
                            if (pbCell is DataGridViewPriceBoxCell)
                            {
                                ((DataGridViewPriceBoxCell)pbCell).AllowTenth = value;
                            }
                        }
                    }
                    DataGridView.InvalidateColumn(this.Index);
                }
            }

        }
        /// <summary>
        /// The designer uses the default of 100 only to decide whether to serialize the value. The
        /// value actually held is stored in the cell template and handled the same way as the two
        /// flags.
        /// </summary>
        [Category("Data")]
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue(100), Description("Highest value")]
        public virtual double MaximumValue
        {
            get
            {
                if (CellTemplate == null)
                {
                    throw new System.InvalidOperationException("Operation cannot be completed because this DataGridViewColumn does not have a CellTemplate.");
                }
                return ((DataGridViewPriceBoxCell)this.CellTemplate).MaximumValue;
            }
            set
            {
                if (CellTemplate == null)
                {
                    throw new System.InvalidOperationException("Operation cannot be completed because this DataGridViewColumn does not have a CellTemplate.");
                }
                ((DataGridViewPriceBoxCell)CellTemplate).MaximumValue = value;
                if (this.DataGridView != null)
                {
                    DataGridViewRowCollection rows = this.DataGridView.Rows;
                    int count = rows.Count;
                    if (rows != null)
                    {
                        for (int i = count - 1; i >= 0; i--)
                        {
                            DataGridViewCell pbCell = this.DataGridView.Rows.SharedRow(i).Cells[this.Index];
                            if (pbCell is DataGridViewPriceBoxCell)
                            {
                                ((DataGridViewPriceBoxCell)pbCell).MaximumValue = value;
                            }
                        }
                    }
                    // Without this repaint, cells would keep showing the old limit until they were
                    // redrawn for some other reason.
                    DataGridView.InvalidateColumn(this.Index);
                }
            }

        }
    }
}
