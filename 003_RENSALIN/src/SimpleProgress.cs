/*
 * Shows a small borderless, topmost progress window: a disabled text box above a progress bar.
 * Setting Text goes through the text box's TextChanged handler, which measures the text, resizes
 * the window and positions the bar. ChangeProgress moves the bar through MyProgressBar's Value
 * setter. Show centres the window on its owner, or on the screen when there is no visible owner,
 * and Close closes it. Resize and move events of the window and both controls force an immediate
 * repaint.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RENSALIN
{
    // Simple class to represent a progress dialog
    public class SimpleProgress
    {
        // Private data
        private const int iBorderSize = 16;	// The border size
        /// <summary>
        /// Lower limit for the window width; shorter text is centred in a box of this width minus
        /// both borders.
        /// </summary>
        private const int iMinWidth = 200;	// Min window width

        /// <summary>
        /// Created with the object and set up in the constructor; its final size comes from
        /// textBox_TextChanged.
        /// </summary>
        private Form							dlg = new Form();
        /// <summary>
        /// Typed as MyProgressBar so that assignments to Value use its hiding setter and not the
        /// base one.
        /// </summary>
        private MyProgressBar progressBar = new MyProgressBar();
        private TextBox							textBox = new TextBox();

        // Constructor
        public SimpleProgress()
        {
            dlg.AutoScaleBaseSize = new Size(5, 13);
            dlg.BackColor = SystemColors.Info;
            dlg.Resize += new System.EventHandler(this.InvalidateControl);
            dlg.LocationChanged += new System.EventHandler(this.InvalidateControl);
            dlg.Load += new System.EventHandler(this.RefreshAll);
            dlg.StartPosition = FormStartPosition.CenterParent;
            // Provisional size only; the first real layout happens when the text is set further
            // down.
            dlg.ClientSize = new Size(iBorderSize, 91);
            dlg.ControlBox = false;
            dlg.MinimizeBox = false;
            dlg.MaximizeBox = false;
            dlg.FormBorderStyle = FormBorderStyle.None;
            dlg.ShowInTaskbar = false;
            dlg.TopMost = true;
            dlg.Controls.Add(progressBar);
            dlg.Controls.Add(textBox);
            progressBar.Name = "progressBar";
            progressBar.TabIndex = 2;
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Resize += new System.EventHandler(this.InvalidateControl);
            progressBar.LocationChanged += new System.EventHandler(this.InvalidateControl);
            progressBar.Location = new Point(iBorderSize, 55);
            progressBar.Left = iBorderSize;
            textBox.BackColor = SystemColors.Info;
            textBox.BorderStyle = BorderStyle.None;
            textBox.Enabled = false;
            textBox.Font = new Font("Microsoft Sans Serif", 16.5f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            textBox.Multiline = true;
            textBox.Name = "textBox";
            textBox.TabIndex = 1;
            textBox.Resize += new System.EventHandler(this.InvalidateControl);
            textBox.LocationChanged += new System.EventHandler(this.InvalidateControl);
            // The handler is attached before the initial text is set, so assigning "Progress"
            // already runs the layout code.
            textBox.TextChanged += new System.EventHandler(this.textBox_TextChanged);
            textBox.Location = new Point(iBorderSize, iBorderSize);
            textBox.Text = "Progress";
            textBox.TextAlign = HorizontalAlignment.Center;
        }
        // Force redraw
        private void InvalidateControl(object sender, System.EventArgs e)
        {
            ((Control)sender).Refresh();
        }
        // ReDraw all controls
        private void RefreshAll(object iSender, System.EventArgs e)
        {
            // On Load, repaints everything as the window first appears.
            RefreshAll();
        }
        void RefreshAll()
        {
            // Updates, refreshes and invalidates the window and each child, then processes pending
            // window messages with DoEvents so the painting happens at once.
            dlg.Update();
            dlg.Refresh();
            dlg.Invalidate();
            foreach (Control ctl in dlg.Controls)
            {
                ctl.Update();
                ctl.Refresh();
                ctl.Invalidate();
            }
            Application.DoEvents();
        }

        // Set the progress bar.
        public void ChangeProgress(int current)
        {
            // Keeps the current Maximum and only moves the bar.
            ChangeProgress(progressBar.Maximum, current);
        }
        public void ChangeProgress(int max, int current)
        {
            // Maximum is set before Value so the new range applies. For max 10 and current 4, the
            // setter raises Maximum to 11, sets 5, steps back to 4 and restores 10.
            progressBar.Maximum = max;
            progressBar.Value = current;
        }

        // text/caption of the dialog
        public string Text
        {
            set
            {
                textBox.Text = value;
            }
            get
            {
                return textBox.Text;
            }
        }
        private void textBox_TextChanged(object sender, System.EventArgs e)
        {
            Graphics g = textBox.CreateGraphics();
            SizeF textSize = g.MeasureString(textBox.Text, textBox.Font);
            g.Dispose();
            // The window is the text width plus a border on each side, but at least 200. Text 120
            // pixels wide gives a 200 window and a 168 text box; text 300 wide gives 332 and 300.
            int dlgWidth = (int)(textSize.Width + iBorderSize + iBorderSize);
            if (dlgWidth >= iMinWidth)
            {
                dlg.Width = dlgWidth;
                textBox.Width = (int)textSize.Width;
            }
            else
            {
                dlg.Width = iMinWidth;
                textBox.Width = iMinWidth-iBorderSize-iBorderSize;
            }
            // The height stacks border, text box, border, progress bar and border. The bar sits
            // one border below the text and keeps a width of 168 whatever the window width.
            textBox.Height = (int)textSize.Height + 5;
            dlg.Height = iBorderSize + textBox.Height + iBorderSize + progressBar.Height + iBorderSize;
            progressBar.Top = textBox.Top + textBox.Height + iBorderSize;
            progressBar.Width = iMinWidth - iBorderSize - iBorderSize;
            textBox.Invalidate();
        }

        // Show and close the dialog
        public void Show(System.Windows.Forms.Form owner)
        {
            // Without a visible owner, the window is centred on the screen; otherwise the
            // CenterParent set in the constructor applies.
            if (owner == null || !owner.Visible) dlg.StartPosition = FormStartPosition.CenterScreen;
            dlg.Show(owner);
        }

        public void Close()
        {
            dlg.Close();
        }
    }

}
