/*
 * Shows copier counters and transactions from database files found through a config file, in a
 * grid with a toolbar for choosing the view, a date range and a CSV export. The constructor loads
 * the config and stops early if the config is missing or the database is off. Setting the combo
 * index starts the first load. Every reload goes through FillTable, which calls either
 * FillCounterData (one grouped SQL query with localized column aliases) or FillTransactionData
 * (monthly database files merged into one table, plus a sum row). Both fills share the dt field,
 * which is bound to the grid and also read by export and highlighting. The PickerOpen and
 * PickerChanged flags let the date pickers reload once, when the calendar closes, instead of on
 * every value change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.ComponentModel;
using System.Globalization;
using RENSALIN;

namespace Renroren_Report {
    public class RenrorenReport : Form {
        #region Fields

        private IContainer components = null;
        private DateTimePicker dateTimePicker1;
        private DataGridView dataGridView1;
        private DateTimePicker dateTimePicker2;
        private ComboBox comboBox1;
        private ToolStrip toolStrip1;
        private SplitContainer splitContainer1;
        private Button button1;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private ToolStripProgressBar toolStripProgressBar1;
        private ToolStripControlHost dtTScomponent;
        private ToolStripControlHost dtTScomponent2;
        private ToolStripControlHost dtTScomponent4;
        private ToolStripControlHost dtTScomponent5;
        /// <summary>
        /// Copier configuration read from the ini file; its ConfigDir is the folder prefix for
        /// every database path, and CopArr is looped over in the counter query.
        /// </summary>
        private Copiers CopData;
        /// <summary>
        /// Table shown in the grid and written by the export; each fill replaces or clears it, and
        /// it is null before the first fill and right after a view change.
        /// </summary>
        private DataTable dt;
        /// <summary>
        /// True between DropDown and CloseUp of either picker; while it is set, ValueChanged only
        /// records a change and does not clamp the range.
        /// </summary>
        private bool PickerOpen;
        /// <summary>
        /// Set when a value changes while a calendar is open; CloseUp reloads only if it is set,
        /// and FillTable clears it.
        /// </summary>
        private bool PickerChanged;

        #endregion

        #region Designer

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both date pickers get the same four handlers, so those handlers tell them apart by
        /// sender. The grid is read-only and users cannot add or delete rows.
        /// </summary>
        private void InitializeComponent() {
            this.dateTimePicker1 = new DateTimePicker();
            this.dataGridView1 = new DataGridView();
            this.dateTimePicker2 = new DateTimePicker();
            this.comboBox1 = new ComboBox();
            this.toolStrip1 = new ToolStrip();
            this.splitContainer1 = new SplitContainer();
            this.button1 = new Button();
            this.statusStrip1 = new StatusStrip();
            this.toolStripStatusLabel1 = new ToolStripStatusLabel();
            this.toolStripProgressBar1 = new ToolStripProgressBar();
            ((ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // dateTimePicker1
            // 
            this.dateTimePicker1.CustomFormat = "ddd, dd.MM.yyyy";
            this.dateTimePicker1.Format = DateTimePickerFormat.Custom;
            this.dateTimePicker1.Location = new System.Drawing.Point(186, 27);
            this.dateTimePicker1.Name = "dateTimePicker1";
            this.dateTimePicker1.Size = new System.Drawing.Size(124, 20);
            this.dateTimePicker1.TabIndex = 2;
            this.dateTimePicker1.CloseUp += new EventHandler(this.dateTimePicker_CloseUp);
            this.dateTimePicker1.ValueChanged += new EventHandler(this.dateTimePicker_ValueChanged);
            this.dateTimePicker1.DropDown += new EventHandler(this.dateTimePicker_DropDown);
            this.dateTimePicker1.PreviewKeyDown += new PreviewKeyDownEventHandler(this.dateTimePicker_PreviewKeyDown);
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AllowUserToResizeRows = false;
            this.dataGridView1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            this.dataGridView1.BorderStyle = BorderStyle.None;
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Location = new System.Drawing.Point(0, 0);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.Size = new System.Drawing.Size(723, 689);
            this.dataGridView1.TabIndex = 4;
            this.dataGridView1.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(this.dataGridView1_ColumnHeaderMouseClick);
            // 
            // dateTimePicker2
            // 
            this.dateTimePicker2.CustomFormat = "ddd, dd.MM.yyyy";
            this.dateTimePicker2.Format = DateTimePickerFormat.Custom;
            this.dateTimePicker2.Location = new System.Drawing.Point(402, 27);
            this.dateTimePicker2.Name = "dateTimePicker2";
            this.dateTimePicker2.Size = new System.Drawing.Size(124, 20);
            this.dateTimePicker2.TabIndex = 3;
            this.dateTimePicker2.CloseUp += new EventHandler(this.dateTimePicker_CloseUp);
            this.dateTimePicker2.ValueChanged += new EventHandler(this.dateTimePicker_ValueChanged);
            this.dateTimePicker2.DropDown += new EventHandler(this.dateTimePicker_DropDown);
            this.dateTimePicker2.PreviewKeyDown += new PreviewKeyDownEventHandler(this.dateTimePicker_PreviewKeyDown);
            // 
            // comboBox1
            // 
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            "Counters",
            "Transactions"});
            this.comboBox1.Location = new System.Drawing.Point(3, 26);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(121, 21);
            this.comboBox1.TabIndex = 1;
            this.comboBox1.SelectedIndexChanged += new EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // toolStrip1
            // 
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.RenderMode = ToolStripRenderMode.System;
            this.toolStrip1.Size = new System.Drawing.Size(723, 25);
            this.toolStrip1.TabIndex = 6;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.FixedPanel = FixedPanel.Panel1;
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.button1);
            this.splitContainer1.Panel1.Controls.Add(this.toolStrip1);
            this.splitContainer1.Panel1.Controls.Add(this.comboBox1);
            this.splitContainer1.Panel1.Controls.Add(this.dateTimePicker2);
            this.splitContainer1.Panel1.Controls.Add(this.dateTimePicker1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.statusStrip1);
            this.splitContainer1.Panel2.Controls.Add(this.dataGridView1);
            this.splitContainer1.Size = new System.Drawing.Size(723, 765);
            this.splitContainer1.SplitterWidth = 1;
            this.splitContainer1.TabIndex = 7;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(532, 26);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 7;
            this.button1.Text = "Export...";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripProgressBar1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 692);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(723, 22);
            this.statusStrip1.TabIndex = 5;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(16, 17);
            this.toolStripStatusLabel1.Text = "...";
            // 
            // toolStripProgressBar1
            // 
            this.toolStripProgressBar1.Name = "toolStripProgressBar1";
            this.toolStripProgressBar1.Size = new System.Drawing.Size(200, 16);
            // 
            // RenrorenReport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(723, 765);
            this.Controls.Add(this.splitContainer1);
            this.Name = "RenrorenReport";
            this.Text = "Renroren-Report";
            ((ISupportInitialize)(this.dataGridView1)).EndInit();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The lng indexer maps a key to localized text; the code treats a zero-length result as
        /// 'no text for this key'.
        /// </summary>
        public Language lng = Program.lng;
        /// <summary>
        /// Counters database in the config folder; each monthly transaction file name is built from
        /// this name.
        /// </summary>
        public const string DB_Filename = "Renroren.cdb";
        /// <summary>
        /// Parsed by splitting on ',' and taking the first space-separated word as the column name,
        /// so a column name must not contain a space or a comma.
        /// </summary>
        public const string COUNTER_COLUMNS = "id INTEGER PRIMARY KEY AUTOINCREMENT,"
                + "copier int,"
                + "cnt_type VARCHAR(8),"
                + "cop_info VARCHAR(64),"
                + "date date,"
                + "copy_a4_sw int8,"
                + "copy_a3_sw int8,"
                + "copy_a4_singlecolor int8,"
                + "copy_a3_singlecolor int8,"
                + "copy_a4_color int8,"
                + "copy_a3_color int8,"
                + "print_a4_sw int8,"
                + "print_a3_sw int8,"
                + "print_a4_color int8,"
                + "print_a3_color int8,"
                + "scan int8,"
                + "fax int8";

        /// <summary>
        /// The config and database checks run before InitializeComponent; on either failure the
        /// form shows a message, calls Close and returns before any control exists.
        /// </summary>
        public RenrorenReport() {
            lng.ChangeControlTexts(Controls);
            Tools.SetIcon(this, "RenrorenIcon");

            Text = "RENSALIN® " + Assembly.GetExecutingAssembly().GetName().Name;
            Text = Text + " (Version " + Assembly.GetExecutingAssembly().GetName().Version + ")";

            string cfgFile = ConfigDir.GetPath("Renroren.ini", "Renroren", Application.ExecutablePath);
            if (!File.Exists(cfgFile)) {
                    // AssemblyName.ToString() begins with the simple name followed by ",
                    // Version=…", so Split(',')[0] keeps only the simple name for the message.
                    MessageBox.Show(lng["ConfNotFound"] + " (" + Assembly.GetExecutingAssembly().GetName().ToString().Split(',')[0] + 
                        ".ini)", lng["Error"], MessageBoxButtons.OK);
                    Close();
                return;
            }
            CopData = new Copiers(cfgFile);

            if (!CopData.UseDataBase) {
                MessageBox.Show(lng["DatabaseOff"], lng["Error"], MessageBoxButtons.OK);
                Close();
                return;
            }

            InitializeComponent();//after Controls Text

            // Each control is wrapped in a ToolStripControlHost so it can sit on the toolbar. The
            // order of the Add calls sets the left-to-right order: view combo, From label, start
            // picker, Until label, end picker, spacer, export button.
            dtTScomponent = new ToolStripControlHost(comboBox1);
            toolStrip1.Items.Add(dtTScomponent);

            toolStrip1.Items.Add("   " + lng["From"] + ": ");

            dtTScomponent2 = new ToolStripControlHost(dateTimePicker1);
            toolStrip1.Items.Add(dtTScomponent2);

            toolStrip1.Items.Add("   " + lng["Until"] + ": ");

            dtTScomponent4 = new ToolStripControlHost(dateTimePicker2);
            toolStrip1.Items.Add(dtTScomponent4);

            toolStrip1.Items.Add("  ");

            dtTScomponent5 = new ToolStripControlHost(button1);
            toolStrip1.Items.Add(dtTScomponent5);

            // Panel1 is sized to the toolbar height, so only the toolbar shows above the grid; the
            // designer made the splitter fixed.
            splitContainer1.SplitterDistance = toolStrip1.Height;
            // Moving the index from -1 to 0 raises SelectedIndexChanged, which runs FillTable, so
            // the counters view loads at startup.
            comboBox1.SelectedIndex = 0;
        }
        #endregion


        /// <summary>
        /// Keeps start ≤ end by moving the picker that was just closed. With start 10.03 and end
        /// 05.03, closing the start picker sets it to 05.03, and closing the end picker sets it to
        /// 10.03. After that, the table reloads only if a value changed while the calendar was
        /// open.
        /// </summary>
        private void dateTimePicker_CloseUp(object sender, EventArgs e) {
            if (dateTimePicker1.Value > dateTimePicker2.Value) {
                if (sender == dateTimePicker1) {
                    dateTimePicker1.Value = dateTimePicker2.Value;
                } else {
                    dateTimePicker2.Value = dateTimePicker1.Value;
                }
            }
            PickerOpen = false;
            if (PickerChanged)
                FillTable();
        }

        private void dateTimePicker_DropDown(object sender, EventArgs e) {
            PickerOpen = true;
        }

        /// <summary>
        /// For typed edits (calendar closed), the range is clamped at once but not reloaded; Tab or
        /// Return reloads. The clamping assignment raises ValueChanged again, but by then the
        /// values are equal, so the condition fails and the recursion ends.
        /// </summary>
        private void dateTimePicker_ValueChanged(object sender, EventArgs e) {
            if (!PickerOpen) {
                if (dateTimePicker1.Value > dateTimePicker2.Value) {
                    if (sender == dateTimePicker1) {
                        dateTimePicker1.Value = dateTimePicker2.Value;
                    } else {
                        dateTimePicker2.Value = dateTimePicker1.Value;
                    }
                }
            } else {
                PickerChanged = true;
            }
        }
        /// <summary>
        /// Tab or Return in either picker reloads the current view; every other key does nothing.
        /// </summary>
        private void dateTimePicker_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e) {
            switch (e.KeyCode) {
                case Keys.Tab:
                case Keys.Return:
                    FillTable();
                    break;
                default:
                    return;
            }
        }
        /// <summary>
        /// Dropping the old table makes the next fill build one with the columns of the chosen
        /// view; a null dt also sends FillTransactionData into its first-month branch.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e) {
            if (dt != null) {
                dt.Clear();
                dt.Dispose();
                dt = null;
            }
            FillTable();
        }

        /// <summary>
        /// Index 0 ("Counters") loads counters and any other index loads transactions.
        /// PickerChanged is cleared first so a later CloseUp does not reload again.
        /// </summary>
        private void FillTable() {
            PickerChanged = false;
            if (comboBox1.SelectedIndex == 0)
                FillCounterData();
            else
                FillTransactionData();
        }

        private void FillTransactionData() {
            if (dt != null) {
                dt.Clear();
                dt.Dispose();
                dt = null;
            }

            // Step: subtracting Day-1 goes to the 1st of the month, adding 31 days lands in the
            // next month, and the second expression snaps back to its 1st. Starting on 15.01:
            // 01.01, then 01.02, then 01.02; from 01.02 the next step lands in early March and
            // snaps to 01.03. The time of day from the start picker carries along and is part of
            // the comparison with the end picker.
            for (DateTime dtm = dateTimePicker1.Value; dtm <= dateTimePicker2.Value; dtm = dtm.Subtract(TimeSpan.FromDays(dtm.Day - 1)).Add(TimeSpan.FromDays(31))
                    , dtm = dtm.Subtract(TimeSpan.FromDays(dtm.Day - 1))) {
                // One database file per month, named with yyMM before the dot: for yyMM "2403",
                // "Renroren.cdb" becomes "Renroren-2403.cdb".
                string dbFileTrans = DB_Filename.Replace(".", "-" + dtm.ToString("yyMM") + ".");
                // Last day of dtm's month, capped at the end picker: from 01.04, adding 31 days
                // gives 02.05, and subtracting that Day (2) gives 30.04.
                DateTime endDay = dtm.Subtract(TimeSpan.FromDays(dtm.Day - 1));
                endDay = endDay.Add(TimeSpan.FromDays(31));
                endDay = endDay.Subtract(TimeSpan.FromDays(endDay.Day));
                if (endDay > dateTimePicker2.Value)
                    endDay = dateTimePicker2.Value;

                // Opens the month's transaction database in the config folder.
                DB_Transactions dbgs = new DB_Transactions(CopData.ConfigDir + dbFileTrans);

                // The first month's table becomes dt and the grid source. The price column is set
                // to string because the sum row later stores currency-formatted text in it.
                if (dt == null) {
                    dt = dbgs.GetTransactions(dateTimePicker1.Value, dateTimePicker2.Value);
                    dataGridView1.DataSource = dt;
                    dt.Columns["price"].DataType = typeof(string);
                } else {
                    // Later months' rows are copied into dt with ImportRow, so all months end up
                    // in one table.
                    foreach (DataRow dr in dbgs.GetTransactions(dateTimePicker1.Value, dateTimePicker2.Value).Rows) {
                        dt.ImportRow(dr);
                    }
                }
            }

            // Headers come from localized text; an id column without text falls back to "ID", and
            // any other column without text keeps its name. Only the ID, copier, time and date
            // columns can be sorted.
            double Summe = 0;
            foreach (DataGridViewColumn dgvc in dataGridView1.Columns) {
                string referenceText = lng[DB_Counters.GetColumnHeaderText(dgvc.Name)];
                if (referenceText.Length == 0) {
                    switch (dgvc.Name) {
                        case "id":
                            referenceText = "ID";
                            break;
                    }
                }
                if (referenceText.Length > 0)
                    dgvc.HeaderText = referenceText;

                dgvc.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                dgvc.Resizable = DataGridViewTriState.True;
                dgvc.Frozen = false;

                if (dgvc.HeaderText.Equals("ID") ||
                    dgvc.HeaderText.Equals(lng[DB_Counters.GetColumnHeaderText("copier")]) ||
                    dgvc.HeaderText.Equals(lng[DB_Counters.GetColumnHeaderText("time")]) ||
                    dgvc.HeaderText.Equals(lng[DB_Counters.GetColumnHeaderText("date")])) {
                    dgvc.SortMode = DataGridViewColumnSortMode.Automatic;
                } else {
                    dgvc.SortMode = DataGridViewColumnSortMode.NotSortable;
                }
            }

            {
                Summe = 0;
                Counters cntAll = new Counters();

                foreach (DataRow dr in dt.Rows) {
                    Summe += Convert.ToDouble(Convert.ToString(dr["price"]).Split(' ')[0]);

                    string columns = "copy_a4_sw int8,copy_a3_sw int8,copy_a4_singlecolor int8,copy_a3_singlecolor int8,"
                            + "copy_a4_color int8,copy_a3_color int8,print_a4_sw int8,print_a3_sw int8,print_a4_color int8,"
                            + "print_a3_color int8,scan int8,fax int8";
                    // Each counter column is parsed as uint, put into a new Counters through
                    // SetCount, and added into cntAll with the Counters + operator. An empty or
                    // negative value throws.
                    foreach (string lin in columns.Split(',')) {
                        string colName = lin.Split(' ')[0];
                        uint cnt = Convert.ToUInt32(dr[colName].ToString());
                        Counters cntCopier = new Counters();
                        DB_Counters.SetCount(cntCopier, colName, cnt);
                        cntAll += cntCopier;
                    }
                }

                // The sum row holds the price total as a currency string and the current date and
                // time; its ID cell "Summe" is the marker HighLightSumRow looks for.
                DataRow drSum = dt.NewRow();
                drSum["price"] = Summe.ToString("C");
                drSum["date"] = DateTime.Now.ToShortDateString();
                drSum["time"] = DateTime.Now.ToLongTimeString();
                drSum["ID"] = "Summe";

                string cntColumns = "copy_a4_sw int8,copy_a3_sw int8,copy_a4_singlecolor int8,copy_a3_singlecolor int8,"
                        + "copy_a4_color int8,copy_a3_color int8,print_a4_sw int8,print_a3_sw int8,print_a4_color int8,"
                        + "print_a3_color int8,scan int8,fax int8";
                // Writes each of the twelve counter totals back from cntAll with GetCount.
                foreach (string colName in cntColumns.Split(',')) {
                    string colN = colName.Split(' ')[0];
                    drSum[colN] = DB_Counters.GetCount(cntAll, colN);
                }
                dt.Rows.Add(drSum);
                HighLightSumRow();
            }
        }
        /// <summary>
        /// A header click can sort the sortable columns; this runs the sum-row highlighting again
        /// afterwards.
        /// </summary>
        private void dataGridView1_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e) {
            HighLightSumRow();
        }
        /// <summary>
        /// Paints the first row whose ID cell reads "Summe". Any exception, such as a grid with no
        /// ID column or a null cell, is swallowed, and then nothing is painted.
        /// </summary>
        private void HighLightSumRow() {
            try {
                foreach (DataGridViewRow dgr in dataGridView1.Rows) {
                    if (dgr.Cells["ID"].Value.ToString() == "Summe") {
                        dgr.DefaultCellStyle.BackColor = System.Drawing.Color.LightPink;
                        break;
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Builds one SELECT that aliases columns to localized headers and sums the twelve counters
        /// per copier and counter type, for rows of the Periode or Total type only. The date
        /// pickers are not part of this query.
        /// </summary>
        private void FillCounterData() {
            DB_Counters dbgs = new DB_Counters(CopData.ConfigDir + RenrorenReport.DB_Filename);

            // Test read of copier 1's day counter; if it fails, a message box is shown and the
            // fill still goes on.
            try {
                DateTime xq = DateTime.Now;
                dbgs.GetCounter(1, DB_Counters.CounterTypes.Day, ref xq);
            } catch {
                MessageBox.Show("Zugriff auf Datenbank fehlgeschlagen");
            }

            if (dt != null)
                dt.Rows.Clear();

            dbgs.CheckTable();

            // Key columns are joined with ", ". cnt_type becomes a CASE expression: {0} is the
            // column, {1} its alias, and each following pair is a stored type code and the word
            // shown for it. A code matching none of the four gives NULL.
            string columns = "";
            {
                string columns2 = "id INTEGER PRIMARY KEY AUTOINCREMENT,copier int,cnt_type VARCHAR(8),cop_info VARCHAR(64),date date";
                foreach (string lin in columns2.Split(',')) {
                    string col = lin.Split(' ')[0];
                    if (columns.Length > 0)
                        columns = columns + ", ";
                    if (col.Equals("cnt_type")) {
                        columns = columns + string.Format("CASE WHEN {0}='{2}' THEN '{3}' WHEN {0}='{4}' THEN '{5}' WHEN {0}='{6}' THEN '{7}' WHEN {0}='{8}' THEN '{9}' END AS '{1}'",
                                col, lng[DB_Counters.GetColumnHeaderText(col)],
                                DB_Counters.GetCounterTypesString(DB_Counters.CounterTypes.Day), "Day",
                                DB_Counters.GetCounterTypesString(DB_Counters.CounterTypes.Week), "Week",
                                DB_Counters.GetCounterTypesString(DB_Counters.CounterTypes.Periode), "Periode",
                                DB_Counters.GetCounterTypesString(DB_Counters.CounterTypes.Total), "Total");
                    } else if (col.Equals("date")) {
                        // Columns are aliased to localized header texts, so the grid columns are
                        // named by those texts; later lookups by name depend on this.
                        columns = columns + string.Format("{0} AS '{1}'", col, lng[DB_Counters.GetColumnHeaderText(col)]);
                    } else {
                        columns = columns + string.Format("{0} AS '{1}'", col, lng[DB_Counters.GetColumnHeaderText(col)]);
                    }
                }
            }
            {
                string columns2 = "copy_a4_sw int8,copy_a3_sw int8,copy_a4_singlecolor int8,copy_a3_singlecolor int8,"
                        + "copy_a4_color int8,copy_a3_color int8,print_a4_sw int8,print_a3_sw int8,print_a4_color int8,"
                        + "print_a3_color int8,scan int8,fax int8";
                foreach (string lin in columns2.Split(',')) {
                    if (columns.Length > 0)
                        columns = columns + ", ";
                    // Adds SUM(column) AS 'header' for each of the twelve counter columns.
                    columns = columns + string.Format("SUM({0}) AS '{1}'", lin.Split(' ')[0],
                            lng[DB_Counters.GetColumnHeaderText(lin.Split(' ')[0])]);
                }
            }

            dt = new DataTable();
            try {
                dt.Rows.Clear();
                dt.Columns.Clear();
            } catch (Exception) {
            }

            foreach (CopierData cop in CopData.CopArr) {
                    // The command filters cnt_type to the Periode or Total code and groups by
                    // copier and cnt_type; the command text does not depend on cop.
                    string cmd = string.Format("SELECT {0} FROM '{1}' WHERE {2}='{3}' OR {2}='{4}' GROUP BY {5};", columns, "counters",
                            "cnt_type", DB_Counters.GetCounterTypesString(DB_Counters.CounterTypes.Periode),
                            DB_Counters.GetCounterTypesString(DB_Counters.CounterTypes.Total),
                            "copier,cnt_type");

                    if (cop.No == 15) {
                        cop.No = 15; //debug code
                    }
                    DataTable dtr = dbgs.GetSQLData(cmd);

                    // Merging into the new, empty table with preserveChanges false brings in the
                    // result's columns and rows.
                    dt.Merge(dtr, false);
                    break;
            }
            // Bound once the columns are in: Mono's grid does not add columns to a bound table.
            dataGridView1.DataSource = dt;

            try {
                // The date column is found by the name "Datum", so it exists only when the
                // localized date header is that text. If it is missing, the NullReferenceException
                // is swallowed and no format is set.
                dataGridView1.Columns["Datum"].DefaultCellStyle.Format = "ddd, dd.MM.yyyy";
            } catch { }

            try {
                // Hides the key column when it is named "id"; if no such column exists, the error
                // is ignored.
                dataGridView1.Columns["id"].Visible = false;
            } catch { }

            dataGridView1.Refresh();
        }

        /// <summary>
        /// Adds one row for a copier's Counters. On the first call it builds dt with only the
        /// columns that have localized text, binds it, and makes the copier, cnt_type and date
        /// columns sortable. uint.MaxValue as a string marks 'no value': GetCount's result is used
        /// unless it equals that marker, and then the switch fills in the copier number, type code,
        /// date or time. A value that is still the marker is skipped, and writing to a missing
        /// column is ignored.
        /// </summary>
        private void Counter2DataTable(int CopierNo, Counters cnt, DB_Counters.CounterTypes CntType, DateTime datetime) {
            if (dt == null) {
                dt = new DataTable();
                foreach (string line in COUNTER_COLUMNS.Split(',')) {
                    string name = line.Split(' ')[0];
                    string colText = lng[DB_Counters.GetColumnHeaderText(name)];
                    if (colText.Length > 0)
                        dt.Columns.Add(colText);
                }
                dataGridView1.DataSource = dt;

                foreach (DataGridViewColumn dgvc in dataGridView1.Columns) {
                    dgvc.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                    dgvc.Resizable = DataGridViewTriState.True;
                    dgvc.Frozen = false;

                    if (dgvc.Name.Equals(lng[DB_Counters.GetColumnHeaderText("copier")]) ||
                            dgvc.Name.Equals(lng[DB_Counters.GetColumnHeaderText("cnt_type")]) ||
                            dgvc.Name.Equals(lng[DB_Counters.GetColumnHeaderText("date")])) {
                        dgvc.SortMode = DataGridViewColumnSortMode.Automatic;
                    } else {
                        dgvc.SortMode = DataGridViewColumnSortMode.NotSortable;
                    }
                }
            }

            {
                DataRow newDataRow = dt.NewRow();

                foreach (string colLine in COUNTER_COLUMNS.Split(',')) {
                    string colName = colLine.Split(' ')[0];
                    string colText = lng[DB_Counters.GetColumnHeaderText(colName)];
                    string value = uint.MaxValue.ToString();

                    if (colText.Length > 0) {
                        uint cntValue = DB_Counters.GetCount(cnt, colName);
                        value = cntValue.ToString();
                    }
                    if (value == uint.MaxValue.ToString()) {
                        switch (colName) {
                            case "copier":
                                value = CopierNo.ToString();
                                break;

                            case "cnt_type":
                                value = DB_Counters.GetCounterTypesString(CntType);
                                break;

                            case "date":
                                // Week numbers use CalendarWeekRule.FirstFourDayWeek with Monday
                                // as the first day. For Monday to Wednesday the date plus three
                                // days is numbered instead, so a Monday whose Thursday falls in
                                // the new year shows as "KW 1" followed by the given date.
                                if (CntType == DB_Counters.CounterTypes.Week) {
                                    int week = 0;
                                    if (datetime.DayOfWeek >= DayOfWeek.Monday && datetime.DayOfWeek <= DayOfWeek.Wednesday)
                                        week = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(datetime.Add(new TimeSpan(3, 0, 0, 0)),
                                                CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                                    else
                                        week = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(datetime,
                                                CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                                    value = string.Format("KW {0}, {1}", week.ToString(), datetime.ToString("d.M.yyyy"));
                                } else {
                                    value = datetime.ToString("ddd, d.M.yyyy");
                                }
                                break;

                            case "time":
                                value = datetime.ToShortTimeString();
                                break;
                        }
                    }
                    if (value != uint.MaxValue.ToString()) {
                        try {
                            newDataRow[colText] = value;
                        } catch { }
                    }
                }
                dt.Rows.Add(newDataRow);
            }
        }

        /// <summary>
        /// Header texts come from all grid columns, hidden ones included, with spaces turned into
        /// underscores and each text quoted. Row values come from dt through Convert.ToString. With
        /// no table, only an empty file is written.
        /// </summary>
        private void button1_Click(object sender, EventArgs e) {
            SaveFileDialog save = new SaveFileDialog();
            save.AddExtension = true;
            save.Filter = "csv files (*.csv)|*.csv";
            if (save.ShowDialog() == DialogResult.OK) {
                List<string> liner = new List<string>();
                if (dt != null) {
                    string hline = "";
                    foreach (DataGridViewColumn dgvc in dataGridView1.Columns) {
                        if (hline.Length > 0)
                            hline = hline + ",";
                        hline = hline + "\"" + dgvc.HeaderText.Replace(' ', '_') + "\"";
                    }
                    liner.Add(hline);

                    foreach (DataRow dr in dt.Rows) {
                        string[] strs = new string[dr.ItemArray.Length];
                        for (int i = 0; i < dr.ItemArray.Length; i++) {
                            strs[i] = Convert.ToString(dr[i]);
                        }

                        for (int i = 0; i < strs.Length; i++) {
                            string s = strs[i];
                            for (int j = 0; j < s.Length; j++) {
                                char c = s[j];
                                // A value is quoted once it has any character other than a digit
                                // or '.', so "-5" and "1,5" are quoted. Empty values stay
                                // unquoted. Quotes inside the value are doubled.
                                if (!Char.IsDigit(c) && c != '.') {
                                    strs[i] = "\"" + strs[i].Replace("\"", "\"\"") + "\"";
                                    break;
                                }

                            }
                        }
                        liner.Add(string.Join(",", strs));
                    }
                }
                // WriteAllLines replaces any existing file at the chosen path.
                File.WriteAllLines(save.FileName, liner.ToArray());
            }
        }

        /// <summary>
        /// Delegates used to marshal these calls onto the UI thread.
        /// </summary>
        private delegate void ChangeProgressCallback(int max, int val);
        private delegate void dgvAddItemsCallback(DataTable dt);

        /// <summary>
        /// Called from another thread, it runs itself again on the UI thread through a synchronous
        /// Invoke. Maximum is set before Value, and a val outside 0..max throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void ChangeProgress(int max, int val) {
            if (this.InvokeRequired) {
                ChangeProgressCallback cpc = new ChangeProgressCallback(ChangeProgress);
                this.Invoke(cpc, new object[] { max, val });
            } else {
                ToolStripProgressBar tspb = toolStripProgressBar1;
                tspb.Maximum = max;
                tspb.Minimum = 0;
                tspb.Value = val;
                tspb.Invalidate();
            }

        }

        /// <summary>
        /// Uses the same Invoke pattern as ChangeProgress; on the UI thread it ends by invalidating
        /// the grid so it repaints.
        /// </summary>
        private void dgvAddItems(DataTable dt) {
            if (this.InvokeRequired) {
                dgvAddItemsCallback dgc = new dgvAddItemsCallback(dgvAddItems);
                this.Invoke(dgc, new object[] { dt });
            } else {
                DataGridView dgv = dataGridView1;
                foreach (DataRow dr in dt.Rows) {
                }
                dgv.Invalidate();
            }

        }
    }
}
