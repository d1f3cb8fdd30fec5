/*
 * A DataGridView column whose cells are DataGridViewNumberBoxCell; it keeps its two settings, the
 * highest allowed value and RowNullFixed, in its cell template rather than in fields. Setting
 * either property on the column writes it to the template, which the grid clones for new rows. It
 * also writes it to the matching cell of every existing row and then repaints the column, so old
 * and new rows agree. Both properties throw when the template has been set to null.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace RENSALIN
{
    public class DataGridViewNumberBoxColumn : DataGridViewColumn
    {
        /// <summary>
        /// These fields only give the starting values the constructor copies into the template;
        /// afterwards the properties read and write the template, so changing the fields has no
        /// effect.
        /// </summary>
        protected long MaxVal = long.MaxValue;
        protected bool rowNullFixed;

        public DataGridViewNumberBoxColumn()
            : base(new DataGridViewNumberBoxCell())
        {
            // Copies the field defaults into the template. The cell alone starts with a limit of
            // 0, which would refuse every digit.
            MaximumValue = MaxVal;
            RowNullFixed = rowNullFixed;
        }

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
                // Throws unless DataGridViewNumberBoxCell is assignable to the new template's
                // type; a null template is accepted, and then both properties throw.
                if (value != null && !value.GetType().IsAssignableFrom(typeof(DataGridViewNumberBoxCell)))
                {
                    throw new System.InvalidCastException("Cell type is not based upon the DataGridViewNumberBoxCell.");
                }
                base.CellTemplate = value;
            }
        }

        /// <summary>
        /// Gives e.g. "DataGridViewNumberBoxColumn { Name=Count, Index=3 }"; Index is -1 while the
        /// column belongs to no grid.
        /// </summary>
        public override string ToString()
        {
            return "DataGridViewNumberBoxColumn { Name=" + Name + ", Index=" + Index.ToString(System.Globalization.CultureInfo.CurrentCulture) + " }";
        }

        /// <summary>
        /// Both settings are kept in the template and pushed into the cells of existing rows, as
        /// in DataGridViewPriceBoxColumn.
        /// </summary>
        [Category("Data")]
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue(long.MaxValue), Description("Highest value")]
        public virtual long MaximumValue
        {
            get
            {
                if (CellTemplate == null)
                {
                    throw new System.InvalidOperationException("Operation cannot be completed because this DataGridViewColumn does not have a CellTemplate.");
                }
                return ((DataGridViewNumberBoxCell)this.CellTemplate).MaximumValue;
            }
            set
            {
                if (CellTemplate == null)
                {
                    throw new System.InvalidOperationException("Operation cannot be completed because this DataGridViewColumn does not have a CellTemplate.");
                }
                ((DataGridViewNumberBoxCell)CellTemplate).MaximumValue = value;
                // Before the column is added to a grid, only the template changes; rows, and so
                // cells to update, exist only once DataGridView is set.
                if (this.DataGridView != null)
                {
                    DataGridViewRowCollection rows = this.DataGridView.Rows;
                    // SharedRow reads each row without unsharing it, so updating a large grid does
                    // not create a separate row object per index.
                    for (int i = rows.Count - 1; i >= 0; i--)
                    {
                        DataGridViewCell nbCell = rows.SharedRow(i).Cells[this.Index];
                        // A cell of another type placed in this column is skipped instead of being
                        // cast.
                        if (nbCell is DataGridViewNumberBoxCell)
                        {
                            ((DataGridViewNumberBoxCell)nbCell).MaximumValue = value;
                        }
                    }
                    // Repaints the column so the visible cells show the new limit at once.
                    DataGridView.InvalidateColumn(this.Index);
                }
            }

        }
        [Category("Data")]
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue(false)]
        public virtual bool RowNullFixed
        {
            get
            {
                if (CellTemplate == null)
                {
                    throw new System.InvalidOperationException("Operation cannot be completed because this DataGridViewColumn does not have a CellTemplate.");
                }
                return ((DataGridViewNumberBoxCell)this.CellTemplate).RowNullFixed;
            }
            set
            {
                if (CellTemplate == null)
                {
                    throw new System.InvalidOperationException("Operation cannot be completed because this DataGridViewColumn does not have a CellTemplate.");
                }
                ((DataGridViewNumberBoxCell)CellTemplate).RowNullFixed = value;
                // Same path as MaximumValue: the template first, then every existing row's cell,
                // then a repaint.
                if (this.DataGridView != null)
                {
                    DataGridViewRowCollection rows = this.DataGridView.Rows;
                    for (int i = rows.Count - 1; i >= 0; i--)
                    {
                        DataGridViewCell nbCell = rows.SharedRow(i).Cells[this.Index];
                        if (nbCell is DataGridViewNumberBoxCell)
                        {
                            ((DataGridViewNumberBoxCell)nbCell).RowNullFixed = value;
                        }
                    }
                    DataGridView.InvalidateColumn(this.Index);
                }
            }

        }
    }
}
