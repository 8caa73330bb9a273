namespace Agilent.Velmevio.Apps.SATA2
{
    partial class frmConfigureDevices
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Configuration.AppSettingsReader configurationAppSettings = new System.Configuration.AppSettingsReader();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmConfigureDevices));
            this.btnClose = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.panel2 = new System.Windows.Forms.Panel();
            this.grpBoxPulsegenCal = new System.Windows.Forms.GroupBox();
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.lblTime = new System.Windows.Forms.Label();
            this.btnCalibratePulsegen = new System.Windows.Forms.Button();
            this.lblPulsegenCalibration = new System.Windows.Forms.Label();
            this.panel3 = new System.Windows.Forms.Panel();
            this.grpBoxPulsegenAddr = new System.Windows.Forms.GroupBox();
            this.txtIPAddress = new System.Windows.Forms.TextBox();
            this.btnGetIDN = new System.Windows.Forms.Button();
            this.txtSICLAddress = new System.Windows.Forms.TextBox();
            this.radioIP = new System.Windows.Forms.RadioButton();
            this.radioSICL = new System.Windows.Forms.RadioButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.IPSiclAddressToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.grpBoxPulsegenCal.SuspendLayout();
            this.panel3.SuspendLayout();
            this.grpBoxPulsegenAddr.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(530, 10);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "Close";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(621, 369);
            this.tabControl1.TabIndex = 7;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.panel2);
            this.tabPage1.Controls.Add(this.panel3);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Size = new System.Drawing.Size(613, 343);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "81134A Pulse Generator";
            this.tabPage1.Click += new System.EventHandler(this.tabPage1_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.grpBoxPulsegenCal);
            this.panel2.Location = new System.Drawing.Point(0, 83);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(641, 379);
            this.panel2.TabIndex = 17;
            // 
            // grpBoxPulsegenCal
            // 
            this.grpBoxPulsegenCal.Controls.Add(this.webBrowser1);
            this.grpBoxPulsegenCal.Controls.Add(this.lblTime);
            this.grpBoxPulsegenCal.Controls.Add(this.btnCalibratePulsegen);
            this.grpBoxPulsegenCal.Controls.Add(this.lblPulsegenCalibration);
            this.grpBoxPulsegenCal.Location = new System.Drawing.Point(0, 6);
            this.grpBoxPulsegenCal.Name = "grpBoxPulsegenCal";
            this.grpBoxPulsegenCal.Size = new System.Drawing.Size(610, 251);
            this.grpBoxPulsegenCal.TabIndex = 19;
            this.grpBoxPulsegenCal.TabStop = false;
            this.grpBoxPulsegenCal.Text = "Pulse Generator Calibration";
            this.grpBoxPulsegenCal.Enter += new System.EventHandler(this.groupBox2_Enter);
            // 
            // webBrowser1
            // 
            this.webBrowser1.Location = new System.Drawing.Point(8, 19);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Size = new System.Drawing.Size(596, 182);
            this.webBrowser1.TabIndex = 18;
            this.webBrowser1.Url = new System.Uri("", System.UriKind.Relative);
            // 
            // lblTime
            // 
            this.lblTime.AutoSize = true;
            this.lblTime.Location = new System.Drawing.Point(464, 212);
            this.lblTime.Name = "lblTime";
            this.lblTime.Size = new System.Drawing.Size(51, 13);
            this.lblTime.TabIndex = 17;
            this.lblTime.Text = "Elapsed: ";
            // 
            // btnCalibratePulsegen
            // 
            this.btnCalibratePulsegen.Location = new System.Drawing.Point(8, 207);
            this.btnCalibratePulsegen.Name = "btnCalibratePulsegen";
            this.btnCalibratePulsegen.Size = new System.Drawing.Size(75, 22);
            this.btnCalibratePulsegen.TabIndex = 15;
            this.btnCalibratePulsegen.Text = "Calibrate";
            this.btnCalibratePulsegen.UseVisualStyleBackColor = true;
            this.btnCalibratePulsegen.Click += new System.EventHandler(this.btnCalibratePulsegen_Click);
            // 
            // lblPulsegenCalibration
            // 
            this.lblPulsegenCalibration.AutoSize = true;
            this.lblPulsegenCalibration.Location = new System.Drawing.Point(9, 232);
            this.lblPulsegenCalibration.Name = "lblPulsegenCalibration";
            this.lblPulsegenCalibration.Size = new System.Drawing.Size(89, 13);
            this.lblPulsegenCalibration.TabIndex = 16;
            this.lblPulsegenCalibration.Text = "Calibration Status";
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.grpBoxPulsegenAddr);
            this.panel3.Location = new System.Drawing.Point(-4, 0);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(634, 83);
            this.panel3.TabIndex = 18;
            // 
            // grpBoxPulsegenAddr
            // 
            this.grpBoxPulsegenAddr.Controls.Add(this.txtIPAddress);
            this.grpBoxPulsegenAddr.Controls.Add(this.btnGetIDN);
            this.grpBoxPulsegenAddr.Controls.Add(this.txtSICLAddress);
            this.grpBoxPulsegenAddr.Controls.Add(this.radioIP);
            this.grpBoxPulsegenAddr.Controls.Add(this.radioSICL);
            this.grpBoxPulsegenAddr.Location = new System.Drawing.Point(5, 3);
            this.grpBoxPulsegenAddr.Name = "grpBoxPulsegenAddr";
            this.grpBoxPulsegenAddr.Size = new System.Drawing.Size(612, 74);
            this.grpBoxPulsegenAddr.TabIndex = 14;
            this.grpBoxPulsegenAddr.TabStop = false;
            this.grpBoxPulsegenAddr.Text = "Pulse Generator Address";
            // 
            // txtIPAddress
            // 
            this.txtIPAddress.Location = new System.Drawing.Point(99, 19);
            this.txtIPAddress.Name = "txtIPAddress";
            this.txtIPAddress.Size = new System.Drawing.Size(184, 20);
            this.txtIPAddress.TabIndex = 8;
            this.IPSiclAddressToolTip.SetToolTip(this.txtIPAddress, "Example: 203.0.113.172");
            this.txtIPAddress.KeyUp += new System.Windows.Forms.KeyEventHandler(this.txtIPAddress_KeyUp);
            this.txtIPAddress.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtIPAddress_KeyPress);
            this.txtIPAddress.TextChanged += new System.EventHandler(this.txtIPAddress_TextChanged);
            // 
            // btnGetIDN
            // 
            this.btnGetIDN.Location = new System.Drawing.Point(525, 43);
            this.btnGetIDN.Name = "btnGetIDN";
            this.btnGetIDN.Size = new System.Drawing.Size(75, 23);
            this.btnGetIDN.TabIndex = 9;
            this.btnGetIDN.Text = "Get IDN...";
            this.btnGetIDN.Click += new System.EventHandler(this.btnGetIDN_Click_1);
            // 
            // txtSICLAddress
            // 
            this.txtSICLAddress.Location = new System.Drawing.Point(416, 18);
            this.txtSICLAddress.Name = "txtSICLAddress";
            this.txtSICLAddress.Size = new System.Drawing.Size(184, 20);
            this.txtSICLAddress.TabIndex = 13;
            this.IPSiclAddressToolTip.SetToolTip(this.txtSICLAddress, "Example: lan[203.0.113.172]:lan0");
            this.txtSICLAddress.KeyUp += new System.Windows.Forms.KeyEventHandler(this.txtSICLAddress_KeyUp);
            this.txtSICLAddress.TextChanged += new System.EventHandler(this.txtSICLAddress_TextChanged);
            // 
            // radioIP
            // 
            this.radioIP.Checked = true;
            this.radioIP.Location = new System.Drawing.Point(11, 19);
            this.radioIP.Name = "radioIP";
            this.radioIP.Size = new System.Drawing.Size(104, 24);
            this.radioIP.TabIndex = 11;
            this.radioIP.TabStop = true;
            this.radioIP.Text = "IP Address";
            this.radioIP.CheckedChanged += new System.EventHandler(this.radioIP_CheckedChanged);
            // 
            // radioSICL
            // 
            this.radioSICL.Location = new System.Drawing.Point(306, 15);
            this.radioSICL.Name = "radioSICL";
            this.radioSICL.Size = new System.Drawing.Size(104, 24);
            this.radioSICL.TabIndex = 12;
            this.radioSICL.Text = "SICL Address";
            this.radioSICL.CheckedChanged += new System.EventHandler(this.radioSICL_CheckedChanged);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnClose);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 369);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(621, 42);
            this.panel1.TabIndex = 8;
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // IPSiclAddressToolTip
            // 
            this.IPSiclAddressToolTip.Popup += new System.Windows.Forms.PopupEventHandler(this.toolTip1_Popup);
            // 
            // frmConfigureDevices
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(621, 411);
            this.ControlBox = ((bool)(configurationAppSettings.GetValue("Settings.ControlBox", typeof(bool))));
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "frmConfigureDevices";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Configure Devices";
            this.Load += new System.EventHandler(this.frmConfigureDevices_Load_1);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.grpBoxPulsegenCal.ResumeLayout(false);
            this.grpBoxPulsegenCal.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.grpBoxPulsegenAddr.ResumeLayout(false);
            this.grpBoxPulsegenAddr.PerformLayout();
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button btnClose;
        private AgtAppUtilClass.RestoreWindowPos mSavePos;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TextBox txtIPAddress;
        private System.Windows.Forms.Button btnGetIDN;
        private System.Windows.Forms.RadioButton radioIP;
        private System.Windows.Forms.RadioButton radioSICL;
        private System.Windows.Forms.TextBox txtSICLAddress;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        private bool VerificationDoneFlag;
        private System.Windows.Forms.Button btnCalibratePulsegen;
        private System.Windows.Forms.Label lblPulsegenCalibration;
        private bool vthreshDebugMode;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel panel3;
        private System.Threading.Thread calibrationThread;
        private System.Windows.Forms.Label lblTime;
        private System.Windows.Forms.Timer timer1;
        private Cust_CalibratePulsegen cust_CalibratePulsegen;
        private System.Windows.Forms.GroupBox grpBoxPulsegenAddr;
        private System.Windows.Forms.GroupBox grpBoxPulsegenCal;
        private System.Windows.Forms.WebBrowser webBrowser1;
        private System.Windows.Forms.ToolTip IPSiclAddressToolTip;
    }
}
