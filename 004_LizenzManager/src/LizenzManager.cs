/*
 * A fixed dialog that reads the licence state once at start and again on each Check click. The
 * constructor finds Renroren.ini, loads its copier settings into CopData and opens a udpSocket,
 * and DongleLicense uses both, with CopData.DongleIP as the target. Without the ini the not-found
 * text is shown and Check is disabled, so CopData and udpS stay null and CheckLicence is never
 * reached.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using RENSALIN;

namespace Lizenz_Manager {
    /// <summary>
    /// Shows the licence status of the RENSALIN installation: the dongle named in Renroren.ini is
    /// asked through DongleLicense for the program Renroren.
    /// </summary>
    public class LizenzManager : Form {
        #region Fields

        private IContainer components = null;
        private Label label1;
        private Label lblResult;
        private Button btnCheck;
        private Copiers CopData;
        private udpSocket udpS;

        #endregion

        #region Designer

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.label1 = new Label();
            this.lblResult = new Label();
            this.btnCheck = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 12);
            this.label1.Name = "label1";
            this.label1.Text = "Licence:";
            // 
            // lblResult
            // 
            this.lblResult.Location = new System.Drawing.Point(12, 36);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(360, 120);
            // 
            // btnCheck
            // 
            this.btnCheck.Location = new System.Drawing.Point(12, 166);
            this.btnCheck.Name = "btnCheck";
            this.btnCheck.Size = new System.Drawing.Size(120, 23);
            this.btnCheck.Text = "Check";
            this.btnCheck.Click += new EventHandler(this.btnCheck_Click);
            // 
            // LizenzManager
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 201);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lblResult);
            this.Controls.Add(this.btnCheck);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "LizenzManager";
            this.Text = "LizenzManager";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        public LizenzManager() {
            InitializeComponent();
            // Runs after InitializeComponent, since the controls must exist before their texts are
            // replaced.
            Program.lng.ChangeControlTexts(Controls);

            string cfgFile = ConfigDir.GetPath("Renroren.ini", "Renroren", Application.ExecutablePath);
            if (!File.Exists(cfgFile)) {
                lblResult.Text = Program.lng["ConfNotFound"] + " (" + Path.GetFileName(cfgFile) + ")";
                btnCheck.Enabled = false;
                return;
            }
            CopData = new Copiers(cfgFile);
            udpS = new udpSocket();
            CheckLicence();
        }

        /// <summary>
        /// Asks the dongle and shows the result text
        /// </summary>
        private void CheckLicence() {
            string result = "";
            // The result text comes back by reference and starts out empty.
            DongleLicense.GetString(ref result, udpS, CopData.DongleIP, "Renroren");
            lblResult.Text = result;
        }

        private void btnCheck_Click(object sender, EventArgs e) {
            CheckLicence();
        }
    }
}
