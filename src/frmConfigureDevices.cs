/*
 * Lets the user point the "pulsegen" SICL device at the 81134A pulse generator by IP or SICL
 * address, check it with an *IDN? query, and run a pulse generator calibration in the background.
 * The address texts and mode are kept under an HKEY_CURRENT_USER registry key: mLoadSettings fills
 * the controls from it, mActSettings pushes the current choice to the device entry, and
 * mSaveSettings writes back the mode that the last mActSettings call set. The strings
 * m_PulseGenStatus and SucessFlag carry "true"/"false" connection results between the IDN,
 * calibrate and close handlers, and OnClosing keeps asking for an address while the status is
 * "false". Calibration runs on calibrationThread while timer1 and stopWatch drive the elapsed-time
 * label, and the button's text decides whether a click starts or aborts it.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Net;
using TestStepLib;
using AgilentATE;
using AgilentATE.Framework;
using System.Threading;
using AgtAppUtilClass;
using System.Diagnostics;

namespace Agilent.Velmevio.Apps.SATA2
{
    public partial class frmConfigureDevices : Form
    {
        /// <summary>
        /// Shared configuration singleton; LoadPulsegenCalStatus and the calibration completion
        /// handler read the saved calibration variables from it.
        /// </summary>
        private Config cfgVar = Config.GetInstance();
        /// <summary>
        /// Times one calibration run: started when calibration begins, reset on abort or
        /// completion, and read by getCurrTime on each timer1 tick.
        /// </summary>
        private Stopwatch stopWatch = new Stopwatch();
        /// <summary>
        /// InitializeComponent must run before the lines below because they use its controls; it
        /// also sets ControlBox from the Settings.ControlBox app setting, which replaces the false
        /// assigned just before it.
        /// </summary>
        public frmConfigureDevices()
        {
            //For BAT run, disable Control Box window
            ControlBox = false;

            //
            // Windows フォーム デザイナ サポートに必要です。
            //
            InitializeComponent();

            // Turns off the WinForms check on control access from other threads for all forms in
            // the process, so control updates made off the UI thread don't raise
            // InvalidOperationException.
            Form.CheckForIllegalCrossThreadCalls = false;

            // view the help file
            string helpFile = Settings.GetInstance().GetTestConfigDir() + "\\help\\PulsegenCalibration.html";
            webBrowser1.Url = new Uri(helpFile);

            LoadPulsegenCalStatus();


            //
            // SATA GUI とウィンドウ位置の保存を使用する場合は、次のコードが必要です。
            //

            mSavePos = new AgtAppUtilClass.RestoreWindowPos(this, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
            
        }

        // Indicates to test main file that user has changed in 81134 pulse generator setting
        string m_PulseGenStatus = "false"; 
        /// <summary>
        /// Reading returns the current status; writing stores into m_OldPulseGenStatus instead,
        /// which btnClose_Click copies back into m_PulseGenStatus when no verification ran in this
        /// session.
        /// </summary>
        public string PulseGenStatus
        {
            get { return m_PulseGenStatus; }
            set { m_OldPulseGenStatus = value; }
        }

        /// <summary>
        /// Value restored on Close when nothing was verified; if the setter was never used, the
        /// status becomes "", which the "false" checks in OnClosing don't match, so no address
        /// prompt appears.
        /// </summary>
        string m_OldPulseGenStatus = "";
        

        /// <summary>
        /// Shows the saved result in the status label, choosing the text by which Config variables
        /// exist: no calibration status gives "None", a missing or "null" debug status gives the
        /// plain calibration status, otherwise the debug status is shown.
        /// </summary>
        public void LoadPulsegenCalStatus()
        {
            // Copies calibration results from the registry into the Config variables first, so the
            // checks below see the latest saved values.
            Cust_Statics.LoadRegistryPulsegenCalibrationToConfigVarStatic();

            if (cfgVar.VariableExists("PulsegenCalibrationStatus"))
            {
                if (cfgVar.VariableExists("DebugCalibrationAndInterpolationStatus"))
                {
                    if (cfgVar.GetVariable("DebugCalibrationAndInterpolationStatus") == "null")
                    {
                        lblPulsegenCalibration.Text = "Saved Calibration Status: " + cfgVar.GetVariable("PulsegenCalibrationStatus");
                        grpBoxPulsegenCal.Refresh();
                        lblPulsegenCalibration.Refresh();
                    }
                    else
                    {
                        string str = "";
                        if (cfgVar.GetVariable("DebugCalibrationAndInterpolationStatus") == "Success")
                        {
                            // The stored threshold is in volts, parsed with the current culture,
                            // and shown in millivolts: "0.5" becomes 500 and the label ends "@
                            // 500mV!".
                            double measureV = Convert.ToDouble(cfgVar.GetVariable("VthreshDebugResponsetoInconsistentSteps")) * 1000;
                            str = "Saved Calibration Status(includes Vthresh Debug): " + cfgVar.GetVariable("DebugCalibrationAndInterpolationStatus") +
                                " @ " + measureV + "mV!";
                        }
                        else
                        {
                            str = "Saved Calibration Status(includes Vthresh Debug): " + cfgVar.GetVariable("DebugCalibrationAndInterpolationStatus");

                        }
                        lblPulsegenCalibration.Text = str;
                        grpBoxPulsegenCal.Refresh();
                        lblPulsegenCalibration.Refresh();
                    }
                }

                else
                {
                    lblPulsegenCalibration.Text = "Saved Calibration Status: " + cfgVar.GetVariable("PulsegenCalibrationStatus");
                    grpBoxPulsegenCal.Refresh();
                    lblPulsegenCalibration.Refresh();
                }

            }
            else
            {
                // No calibration has ever been saved.
                lblPulsegenCalibration.Text = "Saved Calibration Status: None";
                grpBoxPulsegenCal.Refresh();
                lblPulsegenCalibration.Refresh();
            }
        }

        /// <summary>
        /// Persists both address texts and the mode under the same key that mLoadSettings and
        /// Get81134Address read.
        /// </summary>
        private void mSaveSettings()
        {
            string key = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA";
            
            RegistryKey RegKey1 = OpenCreateKey(key);
            RegKey1.SetValue("IpAddress", txtIPAddress.Text);
            RegKey1.SetValue("SiclAddress", txtSICLAddress.Text);
            // Stored as the enum name, "IpAddress" or "SiclAddress"; mLoadSettings treats any
            // other stored value as SICL mode.
            RegKey1.SetValue("AddressMode", mAddressMode.ToString());
            RegKey1.Close();
        }

        private enum AddressMode
        {
            IpAddress,
            SiclAddress
        }
        /// <summary>
        /// Holds IpAddress, the enum's default, until mActSettings first runs.
        /// </summary>
        AddressMode mAddressMode;
        

        /// <summary>
        /// The mode must be set before mGetFullAddress is called, because that method branches on
        /// it.
        /// </summary>
        private void mActSettings()
        {
            // Sets the address mode and the full address of "pulsegen"
            mAddressMode = (radioIP.Checked ? AddressMode.IpAddress : AddressMode.SiclAddress);
            SiclDevice pg = SiclDevices.GetDevice("pulsegen");
            pg.FullAddress = mGetFullAddress();
        }

        /// <summary>
        /// Acts before saving, so the stored AddressMode matches the radio buttons at this moment.
        /// </summary>
        private void mHandleSettingChange()
        {
            mActSettings();
            mSaveSettings();
        }

        private string mGetFullAddress()
        {
            if (mAddressMode == AddressMode.IpAddress)
                return "lan[" + txtIPAddress.Text + "]:lan0";
            return txtSICLAddress.Text;
        }

        /// <summary>
        /// Without a verification in this session the status reverts to the value last given to
        /// PulseGenStatus; settings are applied and saved before Close so OnClosing sees them.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            if (VerificationDoneFlag == false)
                m_PulseGenStatus= m_OldPulseGenStatus;

            mHandleSettingChange();
            Close();
        }

        private void chkUse81134_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Returns Default when the key or the value is missing; any stored value is cast to
        /// string, so a non-string registry value throws InvalidCastException.
        /// </summary>
        private static string GetKeyDefault(RegistryKey Key, string KeyName, string Default)
        {
            if (Key == null || Key.GetValue(KeyName) == null)
                return Default;
            return (string)Key.GetValue(KeyName);
        }

        /// <summary>
        /// Keys always live under HKEY_CURRENT_USER and are returned writable; callers close them
        /// after use.
        /// </summary>
        private static RegistryKey OpenCreateKey(string KeyName)
        {
            // First try to open the subkey and if it doesn't exist create it.
            RegistryKey Key = Registry.CurrentUser.OpenSubKey(KeyName, true);
            if (Key == null)
                Key = Registry.CurrentUser.CreateSubKey(KeyName);
            return Key;
        }

        /// <summary>
        /// Fills the address boxes and radio buttons from the registry, creating the key when
        /// absent.
        /// </summary>
        private void mLoadSettings()
        {
            string key = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA";
            
            RegistryKey RegKey1 = OpenCreateKey(key);
            // Setting this raises txtIPAddress_TextChanged, which may overwrite the SICL box; the
            // next assignment then restores the stored SICL text.
            txtIPAddress.Text = GetKeyDefault(RegKey1, "IpAddress", "");
            string addrMode = AddressMode.IpAddress.ToString();
            txtSICLAddress.Text = GetKeyDefault(RegKey1, "SiclAddress", "");
            // A missing value defaults to "IpAddress", so a first run starts in IP mode.
            bool IpMode = GetKeyDefault(RegKey1, "AddressMode", addrMode) == addrMode;
            radioIP.Checked = IpMode;
            radioSICL.Checked = !IpMode;
            
            RegKey1.Close();
        }

        /// <summary>
        /// Public entry that loads the stored addresses and applies them to the device without
        /// opening the form or updating enabled states.
        /// </summary>
        public void LoadSettings()
        {
            mLoadSettings();
            mActSettings();
        }


        /// <summary>
        /// While the status is "false" the user is asked for an address; Retry cancels the close,
        /// Cancel warns and lets it close. A running calibration is then aborted and the status
        /// label is reloaded.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (radioIP.Checked)
            {
                DialogResult result = DialogResult.Retry;

                if (m_PulseGenStatus == "false")
                {

                    result = UserMsg.Ask("Please Provide a valid IP address in order to use the 81134A pulse generator.\nSelect Retry to try again or Cancel to exit the dialogbox", "",
                    MessageBoxButtons.RetryCancel, MessageBoxDefaultButton.Button2);
                    if (result == DialogResult.Retry)
                        e.Cancel = true;
                    else
                    {
                        UserMsg.Tell("81134A pulse generator has not been configured.\nKindly take note that tests that required 81134A pulse generator would not be able to run properly.", UserMsg.EMsgType.emtWarning);
                        m_PulseGenStatus = "false";
                    }


                }
            }
            else if (radioSICL.Checked)
            {
                if (m_PulseGenStatus == "false")
                {
                    DialogResult result = DialogResult.Retry;
                    result = UserMsg.Ask("Please Provide a valid SICL address in order to use the 81134A pulse generator.\nSelect Retry to try again or Cancel to exit the dialogbox", "",
                        MessageBoxButtons.RetryCancel, MessageBoxDefaultButton.Button2);
                    if (result == DialogResult.Retry)
                        e.Cancel = true;
                    else
                    {
                        UserMsg.Tell("81134A pulse generator has not been configured.\nKindly take note that tests that required 81134A pulse generator would not be able to run properly.", UserMsg.EMsgType.emtWarning);
                        m_PulseGenStatus = "false";
                    }
                }
            }


            // The label text is the only marker of a running calibration that this method checks.
            if (lblPulsegenCalibration.Text == "Calibrating...")
            {
                calibrationThread.Abort();
                btnCalibratePulsegen.Text = "Calibrate";
                lblPulsegenCalibration.Text = "";
                grpBoxPulsegenCal.Refresh();
            }

            // Re-enables controls that a calibration run disabled, since the close may have come
            // while one was active.
            panel3.Enabled = true;
            btnClose.Enabled = true;

            LoadPulsegenCalStatus();

        }

        /// 
        /// Used by Calibration test to get SICL address of Pulsegen
        /// 

        public static string Get81134Address()
        {
            string addr = "";
            string key = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA";
            
            RegistryKey RegKey1 = OpenCreateKey(key);
            // The SICL address that mSaveSettings stores (in IP mode "lan[<IP>]:lan0"). An empty
            // string comes back when it was never stored.
            addr = GetKeyDefault(RegKey1, "SiclAddress", "");
            RegKey1.Close();
            return addr;
        }


        /// <summary>
        /// Only the text box for the selected address mode is editable.
        /// </summary>
        private void mUpdateUI()
        {
            txtSICLAddress.Enabled = radioSICL.Checked;
            txtIPAddress.Enabled = radioIP.Checked;
        }

        /// <summary>
        /// "true" after the last connection test got an *IDN? reply, otherwise "false";
        /// btnGetIDN_Click_1 uses it to disconnect an earlier connection.
        /// </summary>
        public string SucessFlag = "false";
        /// <summary>
        /// Saves and applies settings, points the device at the typed address, queries *IDN? and
        /// reports the reply; any exception shows its message and gives "false". The wait cursor is
        /// restored in finally on every path.
        /// </summary>
        private string mTestConnection()
        {
            Cursor = Cursors.WaitCursor;

            // mSaveSettings runs before mActSettings here, so the stored AddressMode is the one
            // set by the previous mActSettings call.
            mSaveSettings();
            mActSettings();
            try
            {
                // Address receives the raw typed text, while mActSettings above has already set
                // FullAddress in SICL form.
                if (radioIP.Checked)
                    SiclDevices.GetDevice("pulsegen").Address = txtIPAddress.Text;
                else if (radioSICL.Checked)
                    SiclDevices.GetDevice("pulsegen").Address = txtSICLAddress.Text;

                Sicl pulsegen = FW.IO.GetConnection("pulsegen");
                string ID;
                ID = pulsegen.Query("*IDN?");
                UserMsg.Tell("Successfully Connected to Device:\nIDN=" + ID, UserMsg.EMsgType.emtInfo);
                SucessFlag = "true";
            }
            catch (Exception ex)
            {
                SucessFlag = "false";
                MessageBox.Show("Error: " + ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            return SucessFlag;
        }

        /// <summary>
        /// Same steps as mTestConnection but without the success message box, so the calibration
        /// flow isn't paused by a dialog; failures still show one.
        /// </summary>
        private string mTestConnectionPulsegenCalibration()
        {
            Cursor = Cursors.WaitCursor;

            mSaveSettings();
            mActSettings();
            try
            {
                if (radioIP.Checked)
                    SiclDevices.GetDevice("pulsegen").Address = txtIPAddress.Text;
                else if (radioSICL.Checked)
                    SiclDevices.GetDevice("pulsegen").Address = txtSICLAddress.Text;

                Sicl pulsegen = FW.IO.GetConnection("pulsegen");
                string ID;
                ID = pulsegen.Query("*IDN?");
                SucessFlag = "true";
            }
            catch (Exception ex)
            {
                SucessFlag = "false";
                MessageBox.Show("Error: " + ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            return SucessFlag;
        }


        /// <summary>
        /// In IP mode this mirrors the typed IP into the SICL box as "lan[&lt;IP&gt;]:lan0",
        /// keeping the stored SiclAddress usable by Get81134Address; in SICL mode it writes the
        /// SICL text back unchanged.
        /// </summary>
        private void txtIPAddress_TextChanged(object sender, EventArgs e)
        {
            txtSICLAddress.Text = mGetFullAddress();
            mUpdateUI();
        }

        private void txtSICLAddress_TextChanged(object sender, EventArgs e)
        {
            mUpdateUI();
        }

        private void radioIP_CheckedChanged(object sender, EventArgs e)
        {
            mUpdateUI();
        }

        private void radioSICL_CheckedChanged(object sender, EventArgs e)
        {
            mUpdateUI();
        }

        /// <summary>
        /// Refuses an empty address for the selected mode; otherwise runs the connection test and
        /// marks the session as verified so Close keeps the result.
        /// </summary>
        private void btnGetIDN_Click_1(object sender, EventArgs e)
        {
            if (radioIP.Checked)
            {
                if (txtIPAddress.Text != "")
                {

                    mUpdateUI();

                    // A previous successful test left a connection that is disconnected before the
                    // new query.
                    if (SucessFlag == "true")
                    {
                        // Close connection if pulsegen is previously opened
                        Sicl pulsegen = FW.IO.GetConnection("pulsegen");
                        pulsegen.Disconnect();
                    }
                    m_PulseGenStatus = mTestConnection();
                    VerificationDoneFlag = true;
                }
                else
                    UserMsg.Tell("Please Provide a valid IP address before sending query to the 81134A pulse generator.", UserMsg.EMsgType.emtInfo);
            }
            else if (radioSICL.Checked)
            {
                if (txtSICLAddress.Text != "")
                {
                    mUpdateUI();

                    if (SucessFlag == "true")
                    {
                        // Close connection if pulsegen is previously opened
                        Sicl pulsegen = FW.IO.GetConnection("pulsegen");
                        pulsegen.Disconnect();
                    }
                    m_PulseGenStatus = mTestConnection();
                    VerificationDoneFlag = true;
                }
                else
                    UserMsg.Tell("Please Provides a valid Sicl address before sending query to the 81134A pulse generator.", UserMsg.EMsgType.emtWarning);
            }

        }


        /// <summary>
        /// Loads saved settings, applies them to the device, then sets which text box is enabled.
        /// </summary>
        private void frmConfigureDevices_Load_1(object sender, EventArgs e)
        {
            mLoadSettings();
            mActSettings();
            grpBoxPulsegenCal.Show();
            mUpdateUI();
        }

        private void txtIPAddress_Validating(object sender, CancelEventArgs e)
        {
            try
            {
                IPAddress ipAddr = IPAddress.Parse(txtIPAddress.Text);
                errorProvider1.SetError(txtIPAddress, null);
            }
            catch (System.Exception )
            {
                errorProvider1.SetError(txtIPAddress, "Invalid IP Address");
                e.Cancel = true;
            }
        }

        private void txtIPAddress_KeyPress(object sender, KeyPressEventArgs e)
        {

        }

        /// <summary>
        /// Enter runs the connection test directly, without the empty check or the disconnect done
        /// by btnGetIDN_Click_1.
        /// </summary>
        private void txtIPAddress_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                m_PulseGenStatus = mTestConnection();
                VerificationDoneFlag = true;

            }
        }

        private void txtSICLAddress_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                m_PulseGenStatus = mTestConnection();
                VerificationDoneFlag = true;

            }
        }

        

        /// <summary>
        /// One instance is created with the form and shown again on each calibration; its
        /// vthreshDebugMode is read after it closes.
        /// </summary>
        CalibrationOptionsDialog CalibrationOptionsDialog = new CalibrationOptionsDialog();


        /// <summary>
        /// The button text acts as state: "Calibrate" starts a run, "Abort" stops it. A run first
        /// needs a "true" status, tested here when not already verified; the address panel and
        /// Close stay disabled until the run ends.
        /// </summary>
        private void btnCalibratePulsegen_Click(object sender, EventArgs e)
        {
            if (btnCalibratePulsegen.Text == "Calibrate")
            {
                FW.View.ShowDialog(CalibrationOptionsDialog);
                vthreshDebugMode = CalibrationOptionsDialog.vthreshDebugMode;

                // if verification of pulsegen already done and pulsegen is connected
                // dont ask user again for verification
                if (m_PulseGenStatus == "true")
                {
                    btnCalibratePulsegen.Enabled = false;
                    lblPulsegenCalibration.Text = "Pulsegen Verification Done";
                    grpBoxPulsegenCal.Refresh();
                    // Refresh repaints the label and the one-second sleep on the UI thread keeps
                    // each message visible, so starting adds about two seconds.
                    Thread.Sleep(1000);

                    lblPulsegenCalibration.Text = "Calibrating...";
                    grpBoxPulsegenCal.Refresh();
                    Thread.Sleep(1000);

                    timer1.Start();
                    stopWatch.Start();
                    panel3.Enabled = false;
                    btnClose.Enabled = false;
                    btnCalibratePulsegen.Text = "Abort";
                    btnCalibratePulsegen.Enabled = true;
                    // The worker is created here and kept in calibrationThread so Abort and
                    // OnClosing can stop it.
                    calibrationThread = new Thread(new ThreadStart(this.CalibrateThread));
                    calibrationThread.Start();

                }
                else
                {
                    btnCalibratePulsegen.Enabled = false;
                    lblPulsegenCalibration.Text = "Attempting Pulsegen Connection";
                    grpBoxPulsegenCal.Refresh();
                    Thread.Sleep(1000);

                    // Sets VerificationDoneFlag even on failure, so Close keeps this result.
                    m_PulseGenStatus = mTestConnectionPulsegenCalibration();
                    VerificationDoneFlag = true;
                    if (m_PulseGenStatus == "true")
                    {
                        lblPulsegenCalibration.Text = "Pulsegen Verification Done";
                        grpBoxPulsegenCal.Refresh();
                        Thread.Sleep(1000);

                        lblPulsegenCalibration.Text = "Calibrating...";
                        grpBoxPulsegenCal.Refresh();
                        Thread.Sleep(1000);

                        timer1.Start();
                        stopWatch.Start();
                        panel3.Enabled = false;
                        btnClose.Enabled = false;
                        btnCalibratePulsegen.Text = "Abort";
                        btnCalibratePulsegen.Enabled = true;
                        calibrationThread = new Thread(new ThreadStart(this.CalibrateThread));
                        calibrationThread.Start();

                    }
                    else
                    {
                        lblPulsegenCalibration.Text = "Pulsegen Verification Failed, Calibration Aborted";
                        btnCalibratePulsegen.Enabled = true;
                    }
                }
            }
            else if (btnCalibratePulsegen.Text == "Abort")
            {
                // Thread.Abort stops the worker; the stopwatch is reset so a later run counts from
                // zero.
                calibrationThread.Abort();
                timer1.Stop();
                stopWatch.Reset();

                btnCalibratePulsegen.Text = "Calibrate";
                lblPulsegenCalibration.Text = "Calibration Aborted!";
                panel3.Enabled = true;
                btnClose.Enabled = true;
                grpBoxPulsegenCal.Refresh();
                lblPulsegenCalibration.Refresh();
            }
        }


        /// <summary>
        /// Runs on calibrationThread: builds the calibrator with the chosen debug mode, subscribes
        /// to its completion event, then starts it.
        /// </summary>
        public void CalibrateThread()
        {
            cust_CalibratePulsegen = new Cust_CalibratePulsegen(vthreshDebugMode);
            cust_CalibratePulsegen.CompleteEvent += new EventHandler<CalibrationCompleteEventArgs>(cust_CalibratePulsegen_CompleteEvent);
            cust_CalibratePulsegen.StartCalibrationProc();
        }
        /// <summary>
        /// Stops timing, then re-enters itself on the UI thread through Invoke when needed and
        /// returns. The UI-thread pass picks the result by mode: CalibrationStatus normally,
        /// InterpolationStatus with the threshold in mV in debug mode, and finally restores the
        /// controls.
        /// </summary>
        void cust_CalibratePulsegen_CompleteEvent(object sender, CalibrationCompleteEventArgs e)
        {
            // These two calls run before the thread check, so they run on the calling thread and
            // again on the UI-thread pass.
            timer1.Stop();
            stopWatch.Reset();

            if (lblPulsegenCalibration.InvokeRequired)
            {
                lblPulsegenCalibration.Invoke(new EventHandler<CalibrationCompleteEventArgs>
                    (cust_CalibratePulsegen_CompleteEvent), sender, e);
                return;
            }
            else if (vthreshDebugMode == false)
            {
                if (e.CalibrationStatus == "Success")
                {
                    lblPulsegenCalibration.Text = "Calibration Done!";
                    grpBoxPulsegenCal.Refresh();
                    lblPulsegenCalibration.Refresh();

                    Thread.Sleep(1000);
                }
                else
                {
                    lblPulsegenCalibration.Text = "Calibration Failed!";
                    grpBoxPulsegenCal.Refresh();
                    lblPulsegenCalibration.Refresh();

                    Thread.Sleep(1000);
                }
            }

            else
            {
                if (e.InterpolationStatus == "Success")
                {
                    double measureV = Convert.ToDouble(cfgVar.GetVariable("VthreshDebugResponsetoInconsistentSteps")) * 1000;
                    lblPulsegenCalibration.Text = "Calibration Done(includes Vthresh Debug) @ " + measureV + "mV!";
                    grpBoxPulsegenCal.Refresh();
                    lblPulsegenCalibration.Refresh();

                    Thread.Sleep(1000);
                }
                else
                {
                    lblPulsegenCalibration.Text = "Calibration Failed!";
                    grpBoxPulsegenCal.Refresh();
                    lblPulsegenCalibration.Refresh();

                    Thread.Sleep(1000);
                }
            }

            // Returns the form to its idle state for a new run.
            panel3.Enabled = true;
            btnClose.Enabled = true;
            btnCalibratePulsegen.Text = "Calibrate";
            grpBoxPulsegenCal.Refresh();
            lblPulsegenCalibration.Refresh();
            Thread.Sleep(1000);
        }


        /// <summary>
        /// Each tick shows the stopwatch time; WinForms Timer ticks every 100 ms by default and the
        /// designer sets no Interval.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (sender == timer1)
                lblTime.Text = "Elapsed: " + getCurrTime();
        }
        /// <summary>
        /// Formats elapsed time as zero-padded "HH:MM:SS", e.g. 1 h 5 min 7 s gives "01:05:07";
        /// TimeSpan.Hours drops whole days, so 25 hours shows "01".
        /// </summary>
        public string getCurrTime()
        {
            string elapsedTime = "";
            TimeSpan ts = stopWatch.Elapsed;


            string Hours, Mins, Secs;

            if (ts.Hours >= 10)
                Hours = ts.Hours.ToString();
            else
                Hours = "0" + ts.Hours.ToString();


            if (ts.Minutes >= 10)
                Mins = ts.Minutes.ToString();
            else
                Mins = "0" + ts.Minutes.ToString();


            if (ts.Seconds >= 10)
                Secs = ts.Seconds.ToString();
            else
                Secs = "0" + ts.Seconds.ToString();

            elapsedTime = Hours + ":" + Mins + ":" + Secs;
            return elapsedTime;

        }


        /// <summary>
        /// Wired to tabPage1.Click in the designer; does nothing.
        /// </summary>
        private void tabPage1_Click(object sender, EventArgs e)
        {
        }

        private void groupBox2_Enter(object sender, EventArgs e)
        {

        }

        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Wired to the address tooltip's Popup event; does nothing.
        /// </summary>
        private void toolTip1_Popup(object sender, PopupEventArgs e)
        {


        }
    }
}
