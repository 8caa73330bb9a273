/*
 * Lets the user choose whether Vthresh debug calibration runs and, if it does, the step size, then
 * stores the result in Config. The constructor builds the controls and then overwrites the
 * persisted values with "No" and "5" before syncing the controls, so each new dialog opens with
 * those choices. Picking "Yes" sets vthreshDebugMode and enables the step group. Continue computes
 * the step and writes it to Config before closing.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using AutomatedTestEngine;
using TestStepLib;

namespace Agilent.Velmevio.Apps.SATA2
{
public class CalibrationOptionsDialog : System.Windows.Forms.Form
{
    private System.ComponentModel.IContainer components;
    private TestStepLib.PersistentOptionSet optCalibrationDebug;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Button CalOptionsOK;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.ToolTip calOptionToolTip;
    private System.Windows.Forms.GroupBox grpCalDebugOpt;
    private TestStepLib.Objects.PersistentCfgCombo cmbCalibrationSteps;
    public bool vthreshDebugMode;
    public double calSteps;

    //<summary>
    // Clean up any resources being used.
    //</summary>
    protected override void Dispose( bool disposing )
    {
        if( disposing )
        {
            if (components != null) 
            {
                components.Dispose();
            }
        }
        base.Dispose( disposing );
    }

    //<summary>
    // Required method for Designer support - do not modify
    //</summary>
    private void InitializeComponent()
    {
            this.components = new System.ComponentModel.Container();
            this.optCalibrationDebug = new TestStepLib.PersistentOptionSet();
            this.cmbCalibrationSteps = new TestStepLib.Objects.PersistentCfgCombo();
            this.label1 = new System.Windows.Forms.Label();
            this.CalOptionsOK = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.calOptionToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.grpCalDebugOpt = new System.Windows.Forms.GroupBox();
            this.grpCalDebugOpt.SuspendLayout();
            this.SuspendLayout();
            // 
            // optCalibrationDebug
            // 
            this.optCalibrationDebug.Choices = new string[] {
        "Yes",
        "No"};
            this.optCalibrationDebug.ConfigVar = "optCalibrationDebug";
            this.optCalibrationDebug.ControlType = TestStepLib.PersistentOptionSet.eControlType.Combo;
            this.optCalibrationDebug.DebugOnly = false;
            this.optCalibrationDebug.DefaultChoiceIndex = 1;
            this.optCalibrationDebug.EnumChoiceMap = null;
            this.optCalibrationDebug.Location = new System.Drawing.Point(195, 7);
            this.optCalibrationDebug.Name = "optCalibrationDebug";
            this.optCalibrationDebug.Orientation = TestStepLib.PersistentOptionSet.OrientationType.Horizontal;
            this.optCalibrationDebug.RemoteDescription = null;
            this.optCalibrationDebug.RemoteLabel = null;
            this.optCalibrationDebug.ReportFieldName = "optCalibrationDebug";
            this.optCalibrationDebug.ResetConnectionOnChange = true;
            this.optCalibrationDebug.Size = new System.Drawing.Size(107, 21);
            this.optCalibrationDebug.TabIndex = 1;
            this.optCalibrationDebug.ChoiceChanged += new System.ComponentModel.CancelEventHandler(this.optCalibrationDebug_ChoiceChanged);
            // 
            // cmbCalibrationSteps
            // 
            this.cmbCalibrationSteps.Choices = new string[] {
        "2",
        "5"};
            this.cmbCalibrationSteps.DebugOnly = false;
            this.cmbCalibrationSteps.DefaultChoiceIndex = 1;
            this.cmbCalibrationSteps.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbCalibrationSteps.FormattingEnabled = true;
            this.cmbCalibrationSteps.Location = new System.Drawing.Point(183, 27);
            this.cmbCalibrationSteps.Name = "cmbCalibrationSteps";
            this.cmbCalibrationSteps.RemoteDescription = null;
            this.cmbCalibrationSteps.RemoteLabel = null;
            this.cmbCalibrationSteps.ReportFieldName = null;
            this.cmbCalibrationSteps.ResetConnectionOnChange = true;
            this.cmbCalibrationSteps.Size = new System.Drawing.Size(58, 21);
            this.cmbCalibrationSteps.Sorted = true;
            this.cmbCalibrationSteps.TabIndex = 35;
            this.cmbCalibrationSteps.SelectedIndexChanged += new System.EventHandler(this.cmbCalibrationSteps_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(173, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Includes Vthresh Debug Calibration";
            // 
            // CalOptionsOK
            // 
            this.CalOptionsOK.Location = new System.Drawing.Point(110, 114);
            this.CalOptionsOK.Name = "CalOptionsOK";
            this.CalOptionsOK.Size = new System.Drawing.Size(75, 23);
            this.CalOptionsOK.TabIndex = 3;
            this.CalOptionsOK.Text = "Continue";
            this.CalOptionsOK.UseVisualStyleBackColor = true;
            this.CalOptionsOK.Click += new System.EventHandler(this.CalOptionsOK_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(15, 27);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(110, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Calibration Steps (mV)";
            // 
            // grpCalDebugOpt
            // 
            this.grpCalDebugOpt.Controls.Add(this.label2);
            this.grpCalDebugOpt.Controls.Add(this.cmbCalibrationSteps);
            this.grpCalDebugOpt.Enabled = false;
            this.grpCalDebugOpt.Location = new System.Drawing.Point(12, 34);
            this.grpCalDebugOpt.Name = "grpCalDebugOpt";
            this.grpCalDebugOpt.Size = new System.Drawing.Size(290, 62);
            this.grpCalDebugOpt.TabIndex = 6;
            this.grpCalDebugOpt.TabStop = false;
            this.grpCalDebugOpt.Text = "Vthresh Debug Option";
            // 
            // CalibrationOptionsDialog
            // 
            this.ClientSize = new System.Drawing.Size(317, 159);
            this.ControlBox = false;
            this.Controls.Add(this.grpCalDebugOpt);
            this.Controls.Add(this.optCalibrationDebug);
            this.Controls.Add(this.CalOptionsOK);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CalibrationOptionsDialog";
            this.Text = "CalibrationOptions";
            this.Load += new System.EventHandler(this.CalibrationOptions_Load);
            this.grpCalDebugOpt.ResumeLayout(false);
            this.grpCalDebugOpt.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

    }

    public CalibrationOptionsDialog()
    {
        //
        // Required for Windows Form Designer support
        //
        InitializeComponent();
        // Must follow InitializeComponent, because it syncs controls that exist only after that
        // call.
        InitializeSettings();

    }

    private void CalibrationOptions_Load(object sender, System.EventArgs e)
    {
                
    }



    private void InitializeSettings()
    {
        //Initialize settings of all config variable 
        
        //optCalibrationDebug
        Config.GetInstance().SetVariable("optCalibrationDebug", "No");
        optCalibrationDebug.SyncWithPersistedValue();

        //cmbCalibrationSteps
        Config.GetInstance().SetVariable("cmbCalibrationSteps", "5");
        cmbCalibrationSteps.SyncWithPersistedValue(true);

    }

    private void CalOptionsOK_Click(object sender, System.EventArgs e)
    {
        CollectUserSettings();
        Close();
    }


    

    //<summary
    //  Save all new synthesized configuration
    //</summary
    private void CollectUserSettings()
    {
        

        // Only a "Yes" choice recomputes calSteps. With "No", calSteps keeps its current value,
        // which is 0 in a new dialog, and that value is still written below.
        if (optCalibrationDebug.GetValueString() == "Yes")
        {
            // An empty combo text is first reset to the "5" default, so the conversion below has a
            // number to parse.
            if (cmbCalibrationSteps.Text == "")
            {
                Config.GetInstance().SetVariable("cmbCalibrationSteps", "5");
                cmbCalibrationSteps.SyncWithPersistedValue(true);
            }
            // Scales the millivolt choice to volts: "5" gives 5 * 0.001 = 0.005.
            calSteps = Convert.ToDouble(cmbCalibrationSteps.Text) * 0.001;
        }
        Config.GetInstance().SetVariable("VthreshDebugResponsetoInconsistentSteps", calSteps.ToString());

    }

    //<summary
    // Event Handlers
    //</summary
    private void optCalibrationDebug_ChoiceChanged(object sender, System.EventArgs e)
    {
        // Keeps the public vthreshDebugMode flag and the group's enabled state in step with the
        // choice. Any other value leaves both unchanged.
        if (optCalibrationDebug.GetValueString() == "Yes")
        {
            vthreshDebugMode = true;
            grpCalDebugOpt.Enabled = true;
        }
        else if (optCalibrationDebug.GetValueString() == "No")
        {
            vthreshDebugMode = false;
            grpCalDebugOpt.Enabled = false;
        }
    }

    private void cmbCalibrationSteps_SelectedIndexChanged(object sender, System.EventArgs e)
    {

    }
}
}
