/*
 * Builds the SATA test environment setup panel, where the user picks device type, generation,
 * interface, SSC, DC mode and whether a pulse generator is used, and turns each combination into a
 * test filter for the framework. Every option handler funnels into mUpdateTestFilter. That method
 * joins the current control values into a string key, looks up an array of test IDs in the table
 * built by mLoadTestFilters, strips the deep-memory tests when they are not available, and raises
 * the filter change, whose result can cancel the user's choice. The pulse generator handlers read
 * saved address settings from the current user's registry. Under remote operation, OptConnection
 * drives the pulse generator option and its connection. Report headers are collected by walking
 * the control tree for controls that supply header items.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

using AgilentATE.Framework;
using TestStepLib;
using TestStepLib.Objects;
using TestStepLib.ReportHeader;
using AgtAppUtilClass;
using Microsoft.Win32;
namespace Agilent.Velmevio.Apps.SATA2 
{
  
  /// <summary>
  /// The framework calls the overrides RefreshControlsFromSettings, GetReportHeaderGroups and
  /// mOnNeedStartupFilter on this panel, while the handlers wired in InitializeComponent keep the
  /// test filter in step with what the user selects.
  /// </summary>
  [ATEApplication]
  public class SATADeviceDescription : CustomDeviceDescription
  {
    private GroupBox groupBox1;
    /// <summary>
    /// Persistent combo for the device identifier; it appears in the report as "Device ID" through
    /// its ReportFieldName and takes no part in the filter key.
    /// </summary>
    private PersistentCfgCombo pcboOverallDeviceID;
    private Label lblDeviceID;
    private PersistentCfgCombo pcboOverallDeviceDescription;
    private Label label19;
    private PersistentTextbox txtOverallUserComment;
    private Label label2;
    private Label label18;
    /// <summary>
    /// Its "Drive"/"Host" choices must match DriveString and HostString, because the returned value
    /// string becomes the first part of every filter key.
    /// </summary>
    private PersistentOptionSet optDeviceType;
    private ImageList imageList1;
    private Label label3;
    private Label label4;
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Its "Gen I"/"Gen II" choices must match GenIString and GenIIString character for character,
    /// including the space.
    /// </summary>
    private PersistentOptionSet optSpeed;
    /// <summary>
    /// Its "i"/"m"/"x" choices form the third part of the key and must match the Interface*String
    /// fields.
    /// </summary>
    private PersistentOptionSet optInterface;
    /// <summary>
    /// Hidden option set whose choices are "none", "pulsegen" and "pulsegenSicl"; it is changed
    /// from code and remotely, and its handler sets up or tears down the remote pulse generator
    /// connection.
    /// </summary>
    private PersistentOptionSet OptConnection;
    private Button btnRemoteDisplay;
    /// <summary>
    /// A single dialog instance is created in the constructor and reused on every button click, so
    /// the PulseGenStatus set on it carries over between openings.
    /// </summary>
    frmConfigureDevices Dialog;
    private GroupBox grpAutomation;
    private Button btnConfigureDevices;
    /// <summary>
    /// Its Checked value enters the filter key as bool.ToString(), which is "True" or "False".
    /// </summary>
    private PersistentCheckBox ckBoxSSC;
    private PersistentCheckBox ckBoxDCMode;
    /// <summary>
    /// Hidden check box recording whether a usable pulse generator address was found in the
    /// registry; unlike optPulseGen, it is not part of the filter key.
    /// </summary>
    private PersistentCheckBox ckBoxPulseGen;
    /// <summary>
    /// Its "Yes"/"No" value is part of the filter key and defaults to index 1, which is "No".
    /// </summary>
    private PersistentOptionSet optPulseGen;
    /// <summary>
    /// Hidden combos whose ConfigVar names OptConnection_ChoiceChanged uses to read the IP and SICL
    /// addresses from the config store.
    /// </summary>
    private PersistentCfgCombo cmbIPaddr;
    private PersistentCfgCombo cmbSicl;
    private Label label5;
    /// <summary>
    /// Red link shown whenever deep-memory tests are hidden; clicking it lists those tests by name.
    /// </summary>
    private LinkLabel lnkMemoryWarning;
    private Label label1;

    #region Common Strings
    /// <summary>
    /// IDs removed from every filter while Globals.ShowDeepMemoryTests is false, and looked up by
    /// name when the memory warning link is clicked.
    /// </summary>
    private int[] mDeepMemoryTests = new int[] 
    { 70, 71, 72, 
      335, 336, 337, 338, 339, 340, 341, 342, 355, 356, 357, 
      304, 305, 306, 307, 308, 309, 310, 311, 350, 351, 352 
    }; 

    /// <summary>
    /// These fragments must spell exactly what the controls return, because mLoadTestFilters builds
    /// keys from these strings while mUpdateTestFilter builds them from the live controls; any
    /// mismatch makes the lookup return null.
    /// </summary>
    private string DriveString = "Drive";
    private string HostString = "Host";

    /// <summary>
    /// Match the optInterface choices "i", "m" and "x".
    /// </summary>
    private string InterfaceIString = "i";
    private string InterfaceMString = "m";
    private string InterfaceXString = "x";

    /// <summary>
    /// Match the optSpeed choices; for example, "Drive" + "Gen II" + "m" gives the prefix "DriveGen
    /// IIm".
    /// </summary>
    private string GenIString = "Gen I";
    private string GenIIString = "Gen II";

    /// <summary>
    /// Match the optPulseGen choices "Yes" and "No".
    /// </summary>
    private string PulseGenGood = "Yes";
    private string PulseGenBad = "No";

    /// <summary>
    /// Lowercase "true"/"false" snapshot of optPulseGen, taken before the Configure Devices dialog
    /// opens; it is compared after the dialog closes to decide whether the filter needs
    /// recomputing.
    /// </summary>
    private string OldPulseGenStatus = "false";

    /// <summary>
    /// Must equal bool.ToString() output ("True"/"False"), since mUpdateTestFilter appends the
    /// check boxes' Checked values directly to the key.
    /// </summary>
    private string SSCChecked = "True";
    private string SSCUnChecked = "False";
    private string DCModeChecked = "True";

    /// <summary>
    /// Lives as long as the panel, so its SucessFlag survives between connection changes and is
    /// checked when the connection goes back to "none".
    /// </summary>
    RemoteConfigureDevices remoteConnection = new RemoteConfigureDevices();

    /// <summary>
    /// Same "False" spelling as bool.ToString(), matching how ckBoxDCMode.Checked is appended to
    /// the key.
    /// </summary>
    private string DCModeUnChecked = "False";

    #endregion

    #region TestFilters

    /// <summary>
    /// Maps a concatenated option key to an int[] of test IDs; the indexer returns null for an
    /// unknown key, which mUpdateTestFilter treats as "do not raise a filter change".
    /// </summary>
    Hashtable mTestFilters = new Hashtable();

    #endregion

    /// <summary>
    /// Order matters: the controls must exist before anything reads them, and the filter table is
    /// filled before Load or any ChoiceChanged handler looks up keys.
    /// </summary>
    public SATADeviceDescription()
    {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();

      // Created once here for btnConfigureDevices_Click; the Load handler uses its own separate
      // instance.
      Dialog = new frmConfigureDevices();
      // Fills mTestFilters once; later lookups only read it.
      mLoadTestFilters();
      // load calibration settings from registry into config
      // variables for persistence through reboot of pc
      Cust_Statics.LoadRegistryPulsegenCalibrationToConfigVarStatic();
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      // Only on an explicit Dispose are the designer components released; on the finalizer path
      // the managed members are left alone.
      if( disposing )
      {
        if (components != null) 
        {
          components.Dispose();
        }
      }
      // The base UserControl releases the child controls and its own handle.
      base.Dispose( disposing );
    }

    #region Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SATADeviceDescription));
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.lnkMemoryWarning = new System.Windows.Forms.LinkLabel();
      this.ckBoxDCMode = new TestStepLib.Objects.PersistentCheckBox();
      this.optSpeed = new TestStepLib.PersistentOptionSet();
      this.optInterface = new TestStepLib.PersistentOptionSet();
      this.label4 = new System.Windows.Forms.Label();
      this.optDeviceType = new TestStepLib.PersistentOptionSet();
      this.pcboOverallDeviceID = new TestStepLib.Objects.PersistentCfgCombo();
      this.lblDeviceID = new System.Windows.Forms.Label();
      this.pcboOverallDeviceDescription = new TestStepLib.Objects.PersistentCfgCombo();
      this.txtOverallUserComment = new TestStepLib.Objects.PersistentTextbox();
      this.label2 = new System.Windows.Forms.Label();
      this.label18 = new System.Windows.Forms.Label();
      this.label3 = new System.Windows.Forms.Label();
      this.label19 = new System.Windows.Forms.Label();
      this.ckBoxSSC = new TestStepLib.Objects.PersistentCheckBox();
      this.imageList1 = new System.Windows.Forms.ImageList(this.components);
      this.grpAutomation = new System.Windows.Forms.GroupBox();
      this.label5 = new System.Windows.Forms.Label();
      this.optPulseGen = new TestStepLib.PersistentOptionSet();
      this.ckBoxPulseGen = new TestStepLib.Objects.PersistentCheckBox();
      this.btnConfigureDevices = new System.Windows.Forms.Button();
      this.btnRemoteDisplay = new System.Windows.Forms.Button();
      this.cmbIPaddr = new TestStepLib.Objects.PersistentCfgCombo();
      this.cmbSicl = new TestStepLib.Objects.PersistentCfgCombo();
      this.OptConnection = new TestStepLib.PersistentOptionSet();
      this.label1 = new System.Windows.Forms.Label();
      this.groupBox1.SuspendLayout();
      this.grpAutomation.SuspendLayout();
      this.SuspendLayout();
      // 
      // groupBox1
      // 
      this.groupBox1.Controls.Add(this.lnkMemoryWarning);
      this.groupBox1.Controls.Add(this.ckBoxDCMode);
      this.groupBox1.Controls.Add(this.optSpeed);
      this.groupBox1.Controls.Add(this.optInterface);
      this.groupBox1.Controls.Add(this.label4);
      this.groupBox1.Controls.Add(this.optDeviceType);
      this.groupBox1.Controls.Add(this.pcboOverallDeviceID);
      this.groupBox1.Controls.Add(this.lblDeviceID);
      this.groupBox1.Controls.Add(this.pcboOverallDeviceDescription);
      this.groupBox1.Controls.Add(this.txtOverallUserComment);
      this.groupBox1.Controls.Add(this.label2);
      this.groupBox1.Controls.Add(this.label18);
      this.groupBox1.Controls.Add(this.label3);
      this.groupBox1.Controls.Add(this.label19);
      this.groupBox1.Controls.Add(this.ckBoxSSC);
      this.groupBox1.Dock =  System.Windows.Forms.DockStyle.Top;
      this.groupBox1.Location =  new System.Drawing.Point(4, 27);
      this.groupBox1.Name =  "groupBox1";
      this.groupBox1.Size =  new System.Drawing.Size(492, 209);
      this.groupBox1.TabIndex =  31;
      this.groupBox1.TabStop =  false;
      this.groupBox1.Text =  "Device Under Test (DUT)";
      // 
      // lnkMemoryWarning
      // 
      this.lnkMemoryWarning.LinkColor =  System.Drawing.Color.Red;
      this.lnkMemoryWarning.Location =  new System.Drawing.Point(15, 180);
      this.lnkMemoryWarning.Name =  "lnkMemoryWarning";
      this.lnkMemoryWarning.Size =  new System.Drawing.Size(471, 25);
      this.lnkMemoryWarning.TabIndex =  34;
      this.lnkMemoryWarning.TabStop =  true;
      this.lnkMemoryWarning.Text =  "NOTE:  Some Tests are Unavailable Due to Lack of Acquisition Memory (Click for Details)...";
      this.lnkMemoryWarning.Visible =  false;
      this.lnkMemoryWarning.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkMemoryWarning_LinkClicked);
      // 
      // ckBoxDCMode
      // 
      this.ckBoxDCMode.ConfigVar =  "ckBoxDCMode";
      this.ckBoxDCMode.DebugOnly =  false;
      this.ckBoxDCMode.Location =  new System.Drawing.Point(411, 104);
      this.ckBoxDCMode.Name =  "ckBoxDCMode";
      this.ckBoxDCMode.RemoteDescription =  "Enable DC Tests";
      this.ckBoxDCMode.RemoteLabel =  "DC Interface";
      this.ckBoxDCMode.ReportFieldName =  "";
      this.ckBoxDCMode.ResetConnectionOnChange =  true;
      this.ckBoxDCMode.ShowInReport =  false;
      this.ckBoxDCMode.Size =  new System.Drawing.Size(87, 24);
      this.ckBoxDCMode.TabIndex =  6;
      this.ckBoxDCMode.TestPlanConfigVar =  "";
      this.ckBoxDCMode.Text =  "DC Interface";
      this.ckBoxDCMode.ChoiceChanged += new System.ComponentModel.CancelEventHandler(this.ckBoxDCMode_ChoiceChanged);
      // 
      // optSpeed
      // 
      this.optSpeed.Choices =  new string[] {
        "Gen I",
        "Gen II"};
      this.optSpeed.ConfigVar =  "Generation";
      this.optSpeed.ControlType =  TestStepLib.PersistentOptionSet.eControlType.RadioButtons;
      this.optSpeed.DebugOnly =  false;
      this.optSpeed.DefaultChoiceIndex =  0;
      this.optSpeed.EnumChoiceMap =  null;
      this.optSpeed.Location =  new System.Drawing.Point(187, 34);
      this.optSpeed.Name =  "optSpeed";
      this.optSpeed.Orientation =  TestStepLib.PersistentOptionSet.OrientationType.Horizontal;
      this.optSpeed.RemoteDescription =  "Select Generation";
      this.optSpeed.RemoteLabel =  "Gen I, Gen II";
      this.optSpeed.ReportFieldName =  "Generation";
      this.optSpeed.ResetConnectionOnChange =  true;
      this.optSpeed.Size =  new System.Drawing.Size(129, 21);
      this.optSpeed.TabIndex =  1;
      this.optSpeed.ChoiceChanged += new System.ComponentModel.CancelEventHandler(this.optSpeed_ChoiceChanged);
      // 
      // optInterface
      // 
      this.optInterface.Choices =  new string[] {
        "i",
        "m",
        "x"};
      this.optInterface.ConfigVar =  "Interface";
      this.optInterface.ControlType =  TestStepLib.PersistentOptionSet.eControlType.RadioButtons;
      this.optInterface.DebugOnly =  false;
      this.optInterface.DefaultChoiceIndex =  0;
      this.optInterface.EnumChoiceMap =  null;
      this.optInterface.Location =  new System.Drawing.Point(355, 34);
      this.optInterface.Name =  "optInterface";
      this.optInterface.Orientation =  TestStepLib.PersistentOptionSet.OrientationType.Horizontal;
      this.optInterface.RemoteDescription =  "Select Interface";
      this.optInterface.RemoteLabel =  "Interface";
      this.optInterface.ReportFieldName =  "Interface";
      this.optInterface.ResetConnectionOnChange =  true;
      this.optInterface.Size =  new System.Drawing.Size(122, 21);
      this.optInterface.TabIndex =  2;
      this.optInterface.ChoiceChanged += new System.ComponentModel.CancelEventHandler(this.optInterface_ChoiceChanged);
      // 
      // label4
      // 
      this.label4.Font =  new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this.label4.Location =  new System.Drawing.Point(184, 20);
      this.label4.Name =  "label4";
      this.label4.Size =  new System.Drawing.Size(100, 23);
      this.label4.TabIndex =  33;
      this.label4.Text =  "Generation:";
      // 
      // optDeviceType
      // 
      this.optDeviceType.Choices =  new string[] {
        "Drive",
        "Host"};
      this.optDeviceType.ConfigVar =  "DeviceType";
      this.optDeviceType.ControlType =  TestStepLib.PersistentOptionSet.eControlType.RadioButtons;
      this.optDeviceType.DebugOnly =  false;
      this.optDeviceType.DefaultChoiceIndex =  0;
      this.optDeviceType.EnumChoiceMap =  null;
      this.optDeviceType.Location =  new System.Drawing.Point(12, 35);
      this.optDeviceType.Name =  "optDeviceType";
      this.optDeviceType.Orientation =  TestStepLib.PersistentOptionSet.OrientationType.Horizontal;
      this.optDeviceType.RemoteDescription =  "Select Device Type";
      this.optDeviceType.RemoteLabel =  "Drive, Host";
      this.optDeviceType.ReportFieldName =  "Device Type";
      this.optDeviceType.ResetConnectionOnChange =  true;
      this.optDeviceType.Size =  new System.Drawing.Size(118, 21);
      this.optDeviceType.TabIndex =  0;
      this.optDeviceType.ChoiceChanged += new System.ComponentModel.CancelEventHandler(this.optDeviceType_ChoiceChanged);
      // 
      // pcboOverallDeviceID
      // 
      this.pcboOverallDeviceID.Choices =  new string[0];
      this.pcboOverallDeviceID.DebugOnly =  false;
      this.pcboOverallDeviceID.DefaultChoiceIndex =  -1;
      this.pcboOverallDeviceID.ItemHeight =  13;
      this.pcboOverallDeviceID.Location =  new System.Drawing.Point(13, 81);
      this.pcboOverallDeviceID.Name =  "pcboOverallDeviceID";
      this.pcboOverallDeviceID.RemoteDescription =  "Edit Device ID";
      this.pcboOverallDeviceID.RemoteLabel =  "Device Identifier";
      this.pcboOverallDeviceID.ReportFieldName =  "Device ID";
      this.pcboOverallDeviceID.ResetConnectionOnChange =  true;
      this.pcboOverallDeviceID.Size =  new System.Drawing.Size(188, 21);
      this.pcboOverallDeviceID.Sorted =  true;
      this.pcboOverallDeviceID.TabIndex =  3;
      this.pcboOverallDeviceID.Text =  "(Select or Type)";
      this.pcboOverallDeviceID.SelectedIndexChanged += new System.EventHandler(this.pcboOverallDeviceID_SelectedIndexChanged);
      // 
      // lblDeviceID
      // 
      this.lblDeviceID.Location =  new System.Drawing.Point(13, 65);
      this.lblDeviceID.Name =  "lblDeviceID";
      this.lblDeviceID.Size =  new System.Drawing.Size(100, 23);
      this.lblDeviceID.TabIndex =  20;
      this.lblDeviceID.Text =  "Device Identifier:";
      // 
      // pcboOverallDeviceDescription
      // 
      this.pcboOverallDeviceDescription.Choices =  new string[0];
      this.pcboOverallDeviceDescription.DebugOnly =  false;
      this.pcboOverallDeviceDescription.DefaultChoiceIndex =  -1;
      this.pcboOverallDeviceDescription.ItemHeight =  13;
      this.pcboOverallDeviceDescription.Location =  new System.Drawing.Point(217, 81);
      this.pcboOverallDeviceDescription.Name =  "pcboOverallDeviceDescription";
      this.pcboOverallDeviceDescription.RemoteDescription =  "Edit Device Description";
      this.pcboOverallDeviceDescription.RemoteLabel =  "pcboOverallDeviceDescription";
      this.pcboOverallDeviceDescription.ReportFieldName =  "User Description";
      this.pcboOverallDeviceDescription.ResetConnectionOnChange =  true;
      this.pcboOverallDeviceDescription.Size =  new System.Drawing.Size(188, 21);
      this.pcboOverallDeviceDescription.Sorted =  true;
      this.pcboOverallDeviceDescription.TabIndex =  4;
      this.pcboOverallDeviceDescription.Text =  "(Select or Type)";
      this.pcboOverallDeviceDescription.SelectedIndexChanged += new System.EventHandler(this.pcboOverallDeviceDescription_SelectedIndexChanged);
      // 
      // txtOverallUserComment
      // 
      this.txtOverallUserComment.AcceptsReturn =  true;
      this.txtOverallUserComment.DebugOnly =  false;
      this.txtOverallUserComment.Location =  new System.Drawing.Point(13, 129);
      this.txtOverallUserComment.Multiline =  true;
      this.txtOverallUserComment.Name =  "txtOverallUserComment";
      this.txtOverallUserComment.RemoteDescription =  "Edit User Comments";
      this.txtOverallUserComment.RemoteLabel =  "Comments:";
      this.txtOverallUserComment.ReportHeaderName =  "Comments";
      this.txtOverallUserComment.Size =  new System.Drawing.Size(392, 42);
      this.txtOverallUserComment.TabIndex =  7;
      // 
      // label2
      // 
      this.label2.Location =  new System.Drawing.Point(13, 113);
      this.label2.Name =  "label2";
      this.label2.Size =  new System.Drawing.Size(184, 23);
      this.label2.TabIndex =  14;
      this.label2.Text =  "Comments:";
      // 
      // label18
      // 
      this.label18.Location =  new System.Drawing.Point(217, 65);
      this.label18.Name =  "label18";
      this.label18.Size =  new System.Drawing.Size(140, 23);
      this.label18.TabIndex =  23;
      this.label18.Text =  "User Description:";
      // 
      // label3
      // 
      this.label3.Font =  new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this.label3.Location =  new System.Drawing.Point(353, 20);
      this.label3.Name =  "label3";
      this.label3.Size =  new System.Drawing.Size(100, 23);
      this.label3.TabIndex =  31;
      this.label3.Text =  "Interface:";
      // 
      // label19
      // 
      this.label19.Font =  new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this.label19.Location =  new System.Drawing.Point(11, 21);
      this.label19.Name =  "label19";
      this.label19.Size =  new System.Drawing.Size(100, 23);
      this.label19.TabIndex =  25;
      this.label19.Text =  "Device Type:";
      // 
      // ckBoxSSC
      // 
      this.ckBoxSSC.ConfigVar =  "ckBoxSSC";
      this.ckBoxSSC.DebugOnly =  false;
      this.ckBoxSSC.Location =  new System.Drawing.Point(411, 77);
      this.ckBoxSSC.Name =  "ckBoxSSC";
      this.ckBoxSSC.RemoteDescription =  "Check for SSC Mode";
      this.ckBoxSSC.RemoteLabel =  "SSC";
      this.ckBoxSSC.ReportFieldName =  "";
      this.ckBoxSSC.ResetConnectionOnChange =  true;
      this.ckBoxSSC.ShowInReport =  false;
      this.ckBoxSSC.Size =  new System.Drawing.Size(78, 24);
      this.ckBoxSSC.TabIndex =  5;
      this.ckBoxSSC.TestPlanConfigVar =  "";
      this.ckBoxSSC.Text =  "SSC";
      this.ckBoxSSC.ChoiceChanged += new System.ComponentModel.CancelEventHandler(this.ckBoxSSC_ChoiceChanged);
      // 
      // imageList1
      // 
      this.imageList1.ImageStream =  ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
      this.imageList1.TransparentColor =  System.Drawing.Color.Transparent;
      this.imageList1.Images.SetKeyName(0, "");
      this.imageList1.Images.SetKeyName(1, "");
      this.imageList1.Images.SetKeyName(2, "");
      // 
      // grpAutomation
      // 
      this.grpAutomation.Controls.Add(this.label5);
      this.grpAutomation.Controls.Add(this.optPulseGen);
      this.grpAutomation.Controls.Add(this.ckBoxPulseGen);
      this.grpAutomation.Controls.Add(this.btnConfigureDevices);
      this.grpAutomation.Controls.Add(this.btnRemoteDisplay);
      this.grpAutomation.Dock =  System.Windows.Forms.DockStyle.Top;
      this.grpAutomation.Location =  new System.Drawing.Point(4, 236);
      this.grpAutomation.Name =  "grpAutomation";
      this.grpAutomation.Size =  new System.Drawing.Size(492, 78);
      this.grpAutomation.TabIndex =  33;
      this.grpAutomation.TabStop =  false;
      this.grpAutomation.Text =  "Automation";
      // 
      // label5
      // 
      this.label5.Location =  new System.Drawing.Point(175, 16);
      this.label5.Name =  "label5";
      this.label5.Size =  new System.Drawing.Size(172, 20);
      this.label5.TabIndex =  9;
      this.label5.Text =  "Using Pulse Generator 81134A";
      // 
      // optPulseGen
      // 
      this.optPulseGen.Choices =  new string[] {
        "Yes",
        "No"};
      this.optPulseGen.ConfigVar =  "PulseGenStatusVar";
      this.optPulseGen.ControlType =  TestStepLib.PersistentOptionSet.eControlType.RadioButtons;
      this.optPulseGen.DebugOnly =  false;
      this.optPulseGen.DefaultChoiceIndex =  1;
      this.optPulseGen.EnumChoiceMap =  null;
      this.optPulseGen.Location =  new System.Drawing.Point(178, 36);
      this.optPulseGen.Name =  "optPulseGen";
      this.optPulseGen.Orientation =  TestStepLib.PersistentOptionSet.OrientationType.Horizontal;
      this.optPulseGen.RemoteDescription =  null;
      this.optPulseGen.RemoteLabel =  null;
      this.optPulseGen.ReportFieldName =  "";
      this.optPulseGen.ResetConnectionOnChange =  true;
      this.optPulseGen.Size =  new System.Drawing.Size(108, 28);
      this.optPulseGen.TabIndex =  2;
      this.optPulseGen.TabStop =  false;
      this.optPulseGen.ChoiceChanged += new System.ComponentModel.CancelEventHandler(this.optPulseGen_ChoiceChanged);
      // 
      // ckBoxPulseGen
      // 
      this.ckBoxPulseGen.ConfigVar =  "PulseGenStatus";
      this.ckBoxPulseGen.DebugOnly =  false;
      this.ckBoxPulseGen.Location =  new System.Drawing.Point(382, 12);
      this.ckBoxPulseGen.Name =  "ckBoxPulseGen";
      this.ckBoxPulseGen.RemoteDescription =  null;
      this.ckBoxPulseGen.RemoteLabel =  null;
      this.ckBoxPulseGen.ReportFieldName =  "";
      this.ckBoxPulseGen.ResetConnectionOnChange =  true;
      this.ckBoxPulseGen.ShowInReport =  false;
      this.ckBoxPulseGen.Size =  new System.Drawing.Size(104, 24);
      this.ckBoxPulseGen.TabIndex =  1;
      this.ckBoxPulseGen.TabStop =  false;
      this.ckBoxPulseGen.TestPlanConfigVar =  "";
      this.ckBoxPulseGen.Text =  "HiddenVar";
      this.ckBoxPulseGen.Visible =  false;
      // 
      // btnConfigureDevices
      // 
      this.btnConfigureDevices.Location =  new System.Drawing.Point(12, 20);
      this.btnConfigureDevices.Name =  "btnConfigureDevices";
      this.btnConfigureDevices.Size =  new System.Drawing.Size(120, 23);
      this.btnConfigureDevices.TabIndex =  8;
      this.btnConfigureDevices.Text =  "Configure Devices...";
      this.btnConfigureDevices.Click += new System.EventHandler(this.btnConfigureDevices_Click);
      // 
      // btnRemoteDisplay
      // 
      this.btnRemoteDisplay.Location =  new System.Drawing.Point(13, 44);
      this.btnRemoteDisplay.Name =  "btnRemoteDisplay";
      this.btnRemoteDisplay.Size =  new System.Drawing.Size(84, 20);
      this.btnRemoteDisplay.TabIndex =  36;
      this.btnRemoteDisplay.Text =  "Re-Enable";
      this.btnRemoteDisplay.UseVisualStyleBackColor =  true;
      this.btnRemoteDisplay.Visible =  false;
      this.btnRemoteDisplay.Click += new System.EventHandler(this.btnRemoteDisplay_Click);
      // 
      // cmbIPaddr
      // 
      this.cmbIPaddr.Choices =  new string[0];
      this.cmbIPaddr.DebugOnly =  false;
      this.cmbIPaddr.DefaultChoiceIndex =  0;
      this.cmbIPaddr.Location =  new System.Drawing.Point(7, 344);
      this.cmbIPaddr.Name =  "cmbIPaddr";
      this.cmbIPaddr.RemoteDescription =  resources.GetString("cmbIPaddr.RemoteDescription");
      this.cmbIPaddr.RemoteLabel =  "Pulse Generator IP Address";
      this.cmbIPaddr.ReportFieldName =  null;
      this.cmbIPaddr.ResetConnectionOnChange =  true;
      this.cmbIPaddr.Size =  new System.Drawing.Size(121, 21);
      this.cmbIPaddr.Sorted =  true;
      this.cmbIPaddr.TabIndex =  35;
      this.cmbIPaddr.Visible =  false;
      this.cmbIPaddr.SelectedIndexChanged += new System.EventHandler(this.cmbIPaddr_SelectedIndexChanged);
      // 
      // cmbSicl
      // 
      this.cmbSicl.Choices =  new string[0];
      this.cmbSicl.DebugOnly =  false;
      this.cmbSicl.DefaultChoiceIndex =  0;
      this.cmbSicl.Location =  new System.Drawing.Point(142, 344);
      this.cmbSicl.Name =  "cmbSicl";
      this.cmbSicl.RemoteDescription =  resources.GetString("cmbSicl.RemoteDescription");
      this.cmbSicl.RemoteLabel =  "Pulse Generator Sicl Address";
      this.cmbSicl.ReportFieldName =  null;
      this.cmbSicl.ResetConnectionOnChange =  true;
      this.cmbSicl.Size =  new System.Drawing.Size(121, 21);
      this.cmbSicl.Sorted =  true;
      this.cmbSicl.TabIndex =  36;
      this.cmbSicl.Visible =  false;
      this.cmbSicl.SelectedIndexChanged += new System.EventHandler(this.cmbSicl_SelectedIndexChanged);
      // 
      // OptConnection
      // 
      this.OptConnection.Choices =  new string[] {
        "none",
        "pulsegen",
        "pulsegenSicl"};
      this.OptConnection.ConfigVar =  "optConnection";
      this.OptConnection.ControlType =  TestStepLib.PersistentOptionSet.eControlType.RadioButtons;
      this.OptConnection.DebugOnly =  false;
      this.OptConnection.DefaultChoiceIndex =  0;
      this.OptConnection.EnumChoiceMap =  null;
      this.OptConnection.Location =  new System.Drawing.Point(13, 320);
      this.OptConnection.Name =  "OptConnection";
      this.OptConnection.Orientation =  TestStepLib.PersistentOptionSet.OrientationType.Horizontal;
      this.OptConnection.RemoteDescription =  resources.GetString("OptConnection.RemoteDescription");
      this.OptConnection.RemoteLabel =  "Pulse Generator Connection";
      this.OptConnection.ReportFieldName =  "";
      this.OptConnection.ResetConnectionOnChange =  true;
      this.OptConnection.Size =  new System.Drawing.Size(235, 25);
      this.OptConnection.TabIndex =  34;
      this.OptConnection.Visible =  false;
      this.OptConnection.ChoiceChanged += new System.ComponentModel.CancelEventHandler(this.OptConnection_ChoiceChanged);
      // 
      // label1
      // 
      this.label1.Dock =  System.Windows.Forms.DockStyle.Top;
      this.label1.Font =  new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this.label1.Location =  new System.Drawing.Point(4, 4);
      this.label1.Name =  "label1";
      this.label1.Size =  new System.Drawing.Size(492, 23);
      this.label1.TabIndex =  32;
      this.label1.Text =  "SATA Test Environment Setup";
      this.label1.TextAlign =  System.Drawing.ContentAlignment.TopCenter;
      // 
      // SATADeviceDescription
      // 
      this.Controls.Add(this.grpAutomation);
      this.Controls.Add(this.OptConnection);
      this.Controls.Add(this.groupBox1);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.cmbSicl);
      this.Controls.Add(this.cmbIPaddr);
      this.Name =  "SATADeviceDescription";
      this.Padding =  new System.Windows.Forms.Padding(4);
      this.Size =  new System.Drawing.Size(500, 372);
      this.Load += new System.EventHandler(this.SATADeviceDescription_Load);
      this.groupBox1.ResumeLayout(false);
      this.groupBox1.PerformLayout();
      this.grpAutomation.ResumeLayout(false);
      this.ResumeLayout(false);
    }
    #endregion
    /// <summary>
    /// Copies pulse generator calibration results from the current user's registry into config
    /// variables and into Globals.PulsegenCalValueStatic. When the DebugInterpolation subkey exists
    /// and both statuses are "Success", the interpolated values are loaded. When that subkey is
    /// missing, only the plain Target values are loaded. A "Failed" status sets the status
    /// variables to "Failed" and loads no values.
    /// </summary>
    private void LoadRegistryPulsegenCalibrationSettings()
    {
      // Parent calibration key, read from the current user hive without write access.
      string subKeyPath = @"SOFTWARE\Agilent\Velmevio Apps\SATA\PulsegenCal";
                  
      //get a handle to the target key
      RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(subKeyPath);
        
      // Filled from the Target subkey; used only when no interpolation data exists.
      Dictionary<double, double> targetValueDict = new Dictionary<double, double>();

      string subKeyPath2 = @"SOFTWARE\Agilent\Velmevio Apps\SATA\PulsegenCal\DebugInterpolation";

      //get a handle to the target key
      RegistryKey rootKey2 = Registry.CurrentUser.OpenSubKey(subKeyPath2);

      // Filled from InterpolatedValues; takes precedence over the target values.
      Dictionary<double, double> interpolatedValueDict = new Dictionary<double, double>();
      
      // subKeyPath is a non-null literal, so this branch is taken exactly when the
      // DebugInterpolation subkey exists.
      if (rootKey2 != null && subKeyPath != null)
      {
        // if the key was found read all the values from it
        // read target value and step value and write them to the
        // config variables - then read in all the interpolated values.
        // write each to the config variable 
     
        // read interpolation success variable and skip the rest if its fail
        string debuginterpstatus = (string)rootKey2.GetValue("DebugCalibrationAndInterpolationStatus");
        // Convert.ToDecimal turns a missing value (null) into 0, and rounding keeps three
        // decimals; for example, 0.12346 becomes 0.123 before it is stored as text.
        decimal stepvalue1 = System.Math.Round(Convert.ToDecimal(rootKey2.GetValue("DebugCalSteps")), 3);

        // The overall calibration status comes from the parent PulsegenCal key, not the debug
        // subkey, and is combined with the debug status below.
        string pulsecal2 = (string)rootKey.GetValue("PulsegenCalStatus");

        // Both must read exactly "Success". Success/Failed falls to the next branch and marks both
        // as failed. Any other pair, such as a missing value, sets nothing and leaves the method
        // at its end.
        if (debuginterpstatus == "Success" && pulsecal2 == "Success") // if cal and interp both success
        {
          // Config variables keep the result available to the rest of the application after the
          // registry keys are closed.
          Config.GetInstance().SetVariable("PulsegenCalibrationStatus", "Success");
          Config.GetInstance().SetVariable("DebugCalibrationAndInterpolationStatus", "Success");
          // Stores the rounded step value as text, for example "0.123".
          Config.GetInstance().SetVariable("VthreshDebugResponsetoInconsistentSteps", stepvalue1.ToString());

          // CreateSubKey opens the key or creates an empty one, so a newly created key yields no
          // values and an empty dictionary.
          string subKeyPath3 = @"SOFTWARE\Agilent\Velmevio Apps\SATA\PulsegenCal\DebugInterpolation\InterpolatedValues";


          //get a handle to the target key
          RegistryKey rootKey3 = Registry.CurrentUser.CreateSubKey(subKeyPath3);
          // if the key was found read all the values from it
          if (rootKey3 != null)
          {
            string[] valueNames = rootKey3.GetValueNames();
            foreach (string value in valueNames)
            {
              // The cast requires string data; a DWORD or binary value throws
              // InvalidCastException.
              string val = (string)rootKey3.GetValue(value);

              // write the config variable to set the value in the dictionary so that it doesnt read from memory
              Config.GetInstance().SetVariable(value, val);

              // add to the Dictionary - 
              // this has to be readdded to the dictionary everytime the socket connection disconnects
              interpolatedValueDict.Add(Convert.ToDouble(value), Convert.ToDouble(val));
            }
            // close key 3 
            rootKey3.Close();

            // close key 2
            rootKey2.Close();
            // static dictionary variable for interpolation info
            
            Globals.PulsegenCalValueStatic = interpolatedValueDict;

            // Returning here replaces the static dictionary with the interpolated set, so target
            // values are never loaded on top of it.
            return;
          }

        }
        else if (debuginterpstatus == "Failed" || pulsecal2 == "Failed") //if one of them failed set fail flag
        {
          // If either status is "Failed", both variables become "Failed",
          // Globals.PulsegenCalValueStatic is left as it was, and the keys stay open.
          Config.GetInstance().SetVariable("PulsegenCalibrationStatus", "Failed");
          Config.GetInstance().SetVariable("DebugCalibrationAndInterpolationStatus", "Failed");
          return;
        }        
      }
      // if there is no interpolation subkey then ONLY use the pulsegen cal info - this is because we dont 
      // want to write any interpolated values that were previously registered to the static dictionary
      else if (rootKey2 == null && subKeyPath != null && rootKey != null)
      {
        // Only the parent key's status decides this path; "Success" loads the Target values and
        // "Failed" only sets the flag.
        string pulsecal = (string)rootKey.GetValue("PulsegenCalStatus");
        // If pulse generator calibration was successful use it
        if (pulsecal == "Success")
        {
          // The debug interpolation status variable is not touched on this path.
          Config.GetInstance().SetVariable("PulsegenCalibrationStatus", "Success");

          // Target values live in their own subkey and use the same name-to-value layout as
          // InterpolatedValues.
          string subKeyPath4 = @"SOFTWARE\Agilent\Velmevio Apps\SATA\PulsegenCal\Target";
          //get a handle to the target key
          RegistryKey rootKey4 = Registry.CurrentUser.CreateSubKey(subKeyPath4);
          
          // if the key was found read all the values from it
          if (rootKey4 != null)
          {
            // Same parsing rules as the interpolated loop: value name and data must both convert
            // to double, and names must give distinct numbers.
            string[] valueNames = rootKey4.GetValueNames();
            foreach (string value in valueNames)
            {
              // Written to config under the value name, so each calibration point becomes its own
              // config variable.
              string val = (string)rootKey4.GetValue(value);

              // write the config variable to set the value in the dictionary so that it doesnt read from memory
              Config.GetInstance().SetVariable(value, val);
              // add to the Dictionary
              targetValueDict.Add(Convert.ToDouble(value), Convert.ToDouble(val));
            }
            // static dictionary needs to reset everytime the socket needs to disconnect
            Globals.PulsegenCalValueStatic = targetValueDict;
          }
          // close key 4
          rootKey4.Close();
          // close key 1
          rootKey.Close();
          // The static dictionary is replaced only when the Target key could be opened;
          // rootKey4.Close() runs in either case.
          return;
        }
        else if (pulsecal == "Failed")
        {
          // On failure no values are loaded, and the static dictionary keeps whatever it held.
          Config.GetInstance().SetVariable("PulsegenCalibrationStatus", "Failed");
        }
      }
    }
    /// <summary>
    /// Runs when the panel is first shown. It forces optPulseGen to "No", lets a newly created
    /// dialog load its settings, enables Configure Devices only if the pulse generator option ends
    /// up "Yes", and then raises the initial filter.
    /// </summary>
    private void SATADeviceDescription_Load(object sender, System.EventArgs e)
    {
      // This local declaration shadows the Dialog field, so the settings loaded here go into a
      // separate instance from the one btnConfigureDevices_Click shows.
      frmConfigureDevices Dialog;
      Dialog = new frmConfigureDevices();
      // Selecting "No" first gives a known starting state before LoadSettings runs.
      optPulseGen.SelectValue("No");
      Dialog.LoadSettings();

      // Reads whatever optPulseGen holds after LoadSettings, so a setting restored there can
      // re-enable the button.
      if (optPulseGen.GetValueString() == "No")
        btnConfigureDevices.Enabled = false;
      else
        btnConfigureDevices.Enabled = true;

      // Uses the no-argument overload, so a refusal of this first filter change is discarded.
      mUpdateTestFilter();
    }
 
    /// <summary>
    /// Called after settings are reloaded. The base refresh runs first, every persistable control
    /// is then synced with its stored value, and only then is the filter rebuilt from the synced
    /// values.
    /// </summary>
    public override void RefreshControlsFromSettings()
    {
      base.RefreshControlsFromSettings();
      // A throwaway argument: mUpdateTestFilter may set Cancel on it, but nothing reads it
      // afterwards.
      CancelEventArgs e = new CancelEventArgs();
      // Passes this panel's top-level Controls collection; the parameter of the same name inside
      // HandleControlRefresh is that collection, not the field.
      HandleControlRefresh(Controls);
      // Must follow the sync, or the key would be built from stale control values.
      mUpdateTestFilter(e);
    }
    
    /// <summary>
    /// Walks the control tree depth first and tells each control that implements
    /// IPersistableControl to sync from its persisted value; the children of such a control are not
    /// visited, while every other control is searched recursively.
    /// </summary>
    public void HandleControlRefresh(Control.ControlCollection Controls)       
    {  
      // Stops the recursion on a null collection.
      if (Controls == null) { return; }
      
      foreach (Control c in Controls)
      {
        bool ControlFound = false;
        // Scans every interface the control's runtime type implements, looking for an exact match
        // with IPersistableControl.
        foreach(Type type in c.GetType().GetInterfaces())
        {
          if (type.Equals(typeof(IPersistableControl)))
          {
            ControlFound = true;
            break;
          }          
        }

        // Sync and recursion are mutually exclusive, so a persistable container handles its own
        // contents.
        if (ControlFound)
        {
          ((IPersistableControl)c).SyncWithPersistedValue(true);
        }
        else
        {
          HandleControlRefresh(c.Controls);
        }
      }
    }

    /// <summary>
    /// Supplies the report header. It returns null in the designer, and otherwise returns one group
    /// named "Device Description" holding the header items of every providing control, in
    /// depth-first control order.
    /// </summary>
    public override ReportHeaderGroup[] GetReportHeaderGroups()
    {
      // In design mode the framework types the report relies on are not needed, so nothing is
      // built.
      if (DesignMode)
      {
        return null;
      }
      else
      {
        ArrayList csg = new ArrayList();
        ReportHeaderGroup csh = new ReportHeaderGroup();
        csh.GroupName = "Device Description";
        ArrayList csglist = new ArrayList();
        // Collects whether any control reported, but the group is added even when the item list is
        // empty.
        bool fiHasItemToReport = false;
        foreach (Control c in this.Controls)
        {
          bool fiItemToReport = RecursiveHandleControls(csglist, c);
          // Logical OR accumulation: once any subtree reports an item, the flag stays true.
          fiHasItemToReport = fiHasItemToReport ? true : fiItemToReport;
        }
        // The list is shared by reference with the recursion that filled it.
        csh.ReportHeaderItems = csglist;
        csg.Add(csh);
        // The group is always returned as a one-element array.
        return (ReportHeaderGroup[])csg.ToArray(typeof(ReportHeaderGroup));
      }
    }

    /// <summary>
    /// Appends a header item for control c if it implements IProvideReportHeaderItem and then stops
    /// descending; otherwise it recurses into c's children. It returns true when c or any
    /// descendant added an item. For example, groupBox1 provides nothing itself, so optSpeed,
    /// optInterface and the other providers inside it each contribute their own items.
    /// </summary>
    public bool RecursiveHandleControls(ArrayList HeaderItems, Control c)
    {
      bool fiHasItemToReport = false;
      // GetInterfaces returns an empty array, not null, for a type without interfaces, so the loop
      // simply finds nothing.
      Type[] InterfaceTypes = c.GetType().GetInterfaces();
      if (InterfaceTypes != null)
      {
        foreach (Type type in InterfaceTypes)
        {
          if (type.Equals(typeof(IProvideReportHeaderItem)))
          {
            fiHasItemToReport = true;
            break;
          }
        }

        if (fiHasItemToReport)
        {
          // Items are appended in visit order, which is the order they appear in the report group.
          HeaderItems.Add(((IProvideReportHeaderItem)c).GetHeaderItem());
        }
      }

      // A providing control is treated as a leaf, so providers nested inside it are not reported
      // twice.
      if (!fiHasItemToReport  && (c.Controls != null))
      {
        foreach (Control child in c.Controls)
        {
          // The same OR accumulation as in GetReportHeaderGroups, applied per child.
          bool fiItemToReport = RecursiveHandleControls(HeaderItems, child);
          fiHasItemToReport = fiHasItemToReport ? true : fiItemToReport;
        }
      }

      return fiHasItemToReport;
    }

    #region Setup Utilities

    /// <summary>
    /// Supplies the filter used before the panel has been shown. It ignores the controls and always
    /// uses the Drive, Gen I, interface i, no pulse generator, no SSC, no DC combination, and it
    /// does not strip the deep-memory tests.
    /// </summary>
    protected override TestFilter mOnNeedStartupFilter()
    {
      string filterName;
      
      filterName = "SATADefaultFilter";
      string key; 
      int[] tests;

      // The key works out to "DriveGen IiNoFalseFalse", which mLoadTestFilters registers.
      key = DriveString + GenIString + InterfaceIString + PulseGenBad + SSCUnChecked + DCModeUnChecked;
      tests = mTestFilters[key] as int[];
      // The as-cast yields null if that key is missing, and a null array then goes into the
      // TestFilter.
      return new TestFilter(tests, filterName);
    }

    #endregion

    /// <summary>
    /// Fills the lookup table with all 2 device types x 2 generations x 3 interfaces x 2 pulse
    /// generator states x 2 SSC states x 2 DC states = 96 keys. For the same base options, a "Yes"
    /// entry adds 330-342 for Drive or 299-311 for Host, plus 355-357 or 350-352 for interfaces i
    /// and m. SSC entries add 70, 71 and 72, and Gen I DC entries for interfaces i and m add 50.
    /// The sets are listed one by one rather than derived, so a few differ; for example, only
    /// Drive/Gen II/m/No/no SSC/no DC adds 20 and 21.
    /// </summary>
    private void mLoadTestFilters()
    {
      // Clearing first lets the method run again without Hashtable.Add throwing on a duplicate
      // key.
      mTestFilters.Clear();

      // Drive, Gen I / Gen II, i/m/x, no SSC
      // Drive
      // GEN II
      // i
      mTestFilters.Add(DriveString + GenIIString + InterfaceIString + PulseGenGood + SSCUnChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342, 355,
                                                                                                                      357 });
      // m                                                                                                               
      mTestFilters.Add(DriveString + GenIIString + InterfaceMString + PulseGenGood + SSCUnChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342, 355, 
                                                                                                                      357, });
      // x                                                                                                          
      mTestFilters.Add(DriveString + GenIIString + InterfaceXString + PulseGenGood + SSCUnChecked + DCModeUnChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 75, 76, 81, 92, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342 });
      // GEN I
      // i
      mTestFilters.Add(DriveString + GenIString + InterfaceIString + PulseGenGood + SSCUnChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 80, 91, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342, 355, 
                                                                                                                      356 });
      // m                                                                                                                 
      mTestFilters.Add(DriveString + GenIString + InterfaceMString + PulseGenGood + SSCUnChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 80, 91, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342, 355, 
                                                                                                                      356 });
      // x                                                                                                              
      mTestFilters.Add(DriveString + GenIString + InterfaceXString + PulseGenGood + SSCUnChecked + DCModeUnChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 75, 76, 80, 91, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 
                                                                                                                      342 });
      // HOST
      // Gen II
      //   i
      mTestFilters.Add(HostString + GenIIString + InterfaceIString + PulseGenGood + SSCUnChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308,
                                                                                                                      309, 310, 311, 350, 352 });
      //   m                                                                                                          
      mTestFilters.Add(HostString + GenIIString + InterfaceMString + PulseGenGood + SSCUnChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308,
                                                                                                                      309, 310, 311, 350, 352 });
      //   x                                                                                                            
      mTestFilters.Add(HostString + GenIIString + InterfaceXString + PulseGenGood + SSCUnChecked + DCModeUnChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 75, 76, 81, 92, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311 });
      // GEN I
      //   i
      mTestFilters.Add(HostString + GenIString + InterfaceIString + PulseGenGood + SSCUnChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 80, 91, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 350, 351 });
      //   m                                                                                                           
      mTestFilters.Add(HostString + GenIString + InterfaceMString + PulseGenGood + SSCUnChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 80, 91, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 350, 351 });
      //   x                                                                                                           
      mTestFilters.Add(HostString + GenIString + InterfaceXString + PulseGenGood + SSCUnChecked + DCModeUnChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 75, 76, 80, 91, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311 });

      // Pulse generator "No" entries without SSC or DC: the same base test sets with no pulse
      // generator block.
      mTestFilters.Add(DriveString + GenIIString + InterfaceIString + PulseGenBad + SSCUnChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92 });
      // This entry alone among the "No" entries carries 20 and 21, which its Gen II interface i
      // and x neighbours do not.
      mTestFilters.Add(DriveString + GenIIString + InterfaceMString + PulseGenBad + SSCUnChecked + DCModeUnChecked, new int[] { 12, 16, 20, 21, 22, 23, 41, 65, 68, 69, 75, 76,
                                                                                                                      82, 80, 92 });
      mTestFilters.Add(DriveString + GenIIString + InterfaceXString + PulseGenBad + SSCUnChecked + DCModeUnChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 75, 76, 81, 92 });
      mTestFilters.Add(DriveString + GenIString + InterfaceIString + PulseGenBad + SSCUnChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 80, 91 });
      mTestFilters.Add(DriveString + GenIString + InterfaceMString + PulseGenBad + SSCUnChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 80, 91 });
      mTestFilters.Add(DriveString + GenIString + InterfaceXString + PulseGenBad + SSCUnChecked + DCModeUnChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 75, 76, 80, 91 });

      mTestFilters.Add(HostString + GenIIString + InterfaceIString + PulseGenBad + SSCUnChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76,
                                                                                                                      82, 80, 92 });
      mTestFilters.Add(HostString + GenIIString + InterfaceMString + PulseGenBad + SSCUnChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 
                                                                                                                      80, 92 });
      mTestFilters.Add(HostString + GenIIString + InterfaceXString + PulseGenBad + SSCUnChecked + DCModeUnChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 75, 76, 81, 92 });
      mTestFilters.Add(HostString + GenIString + InterfaceIString + PulseGenBad + SSCUnChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 80, 91 });
      mTestFilters.Add(HostString + GenIString + InterfaceMString + PulseGenBad + SSCUnChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 80, 91 });
      mTestFilters.Add(HostString + GenIString + InterfaceXString + PulseGenBad + SSCUnChecked + DCModeUnChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 75, 76, 80, 91 });
      
      // Drive, Gen I / Gen II, i/m/x, SSC                                                                           
      // Drive
      // GEN II
      // i
      mTestFilters.Add(DriveString + GenIIString + InterfaceIString + PulseGenGood + SSCChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 
                                                                                                                      340, 341, 342, 355, 357 });
      // m                                                                                                                
      mTestFilters.Add(DriveString + GenIIString + InterfaceMString + PulseGenGood + SSCChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 
                                                                                                                      340, 341, 342, 355, 357 });
      // x                                                                                                                
      mTestFilters.Add(DriveString + GenIIString + InterfaceXString + PulseGenGood + SSCChecked + DCModeUnChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 70, 71, 72, 75, 76, 81, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342 });
      // GEN I
      // i
      mTestFilters.Add(DriveString + GenIString + InterfaceIString + PulseGenGood + SSCChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 70, 71, 72, 80, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 
                                                                                                                      342, 355, 356 });
      // m                                                                                                                 
      mTestFilters.Add(DriveString + GenIString + InterfaceMString + PulseGenGood + SSCChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 70, 71, 72, 80, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 
                                                                                                                      342, 355, 356 });
      // x                                                                                                             
      mTestFilters.Add(DriveString + GenIString + InterfaceXString + PulseGenGood + SSCChecked + DCModeUnChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 70, 71, 72, 75, 76, 80, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 
                                                                                                                      342 });
      // HOST
      // Gen II
      //   i
      mTestFilters.Add(HostString + GenIIString + InterfaceIString + PulseGenGood + SSCChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309,
                                                                                                                      310, 311, 350, 352 });
      //   m                                                                                                          
      mTestFilters.Add(HostString + GenIIString + InterfaceMString + PulseGenGood + SSCChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309,
                                                                                                                      310, 311, 350, 352 });
      //   x                                                                                                            
      mTestFilters.Add(HostString + GenIIString + InterfaceXString + PulseGenGood + SSCChecked + DCModeUnChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 70, 71, 72, 75, 76, 81, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311 });
      // GEN I
      //   i
      mTestFilters.Add(HostString + GenIString + InterfaceIString + PulseGenGood + SSCChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 70, 71, 72, 80, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 350, 351 });
      //   m                                                                                                           
      mTestFilters.Add(HostString + GenIString + InterfaceMString + PulseGenGood + SSCChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 70, 71, 72, 80, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 350, 351 });
      //   x                                                                                                           
      mTestFilters.Add(HostString + GenIString + InterfaceXString + PulseGenGood + SSCChecked + DCModeUnChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 70, 71, 72, 75, 76, 80, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311 });

      // "No" entries with SSC: the base sets plus 70, 71 and 72, and no pulse generator block.
      mTestFilters.Add(DriveString + GenIIString + InterfaceIString + PulseGenBad + SSCChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80 });
      mTestFilters.Add(DriveString + GenIIString + InterfaceMString + PulseGenBad + SSCChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80 });
      mTestFilters.Add(DriveString + GenIIString + InterfaceXString + PulseGenBad + SSCChecked + DCModeUnChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 70, 71, 72, 75, 76, 81 });
      mTestFilters.Add(DriveString + GenIString + InterfaceIString + PulseGenBad + SSCChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 70, 71, 72, 80 });
      mTestFilters.Add(DriveString + GenIString + InterfaceMString + PulseGenBad + SSCChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 70, 71, 72, 80 });
      mTestFilters.Add(DriveString + GenIString + InterfaceXString + PulseGenBad + SSCChecked + DCModeUnChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 70, 71, 72, 75, 76, 80 });

      mTestFilters.Add(HostString + GenIIString + InterfaceIString + PulseGenBad + SSCChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80 });
      mTestFilters.Add(HostString + GenIIString + InterfaceMString + PulseGenBad + SSCChecked + DCModeUnChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80 });
      mTestFilters.Add(HostString + GenIIString + InterfaceXString + PulseGenBad + SSCChecked + DCModeUnChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 70, 71, 72, 75, 76, 81 });
      mTestFilters.Add(HostString + GenIString + InterfaceIString + PulseGenBad + SSCChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 70, 71, 72, 80 });
      mTestFilters.Add(HostString + GenIString + InterfaceMString + PulseGenBad + SSCChecked + DCModeUnChecked, new int[] { 10, 15, 28, 29, 40, 63, 66, 70, 71, 72, 80 });
      mTestFilters.Add(HostString + GenIString + InterfaceXString + PulseGenBad + SSCChecked + DCModeUnChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 70, 71, 72, 75, 76, 80 });

      // DC Mode

      mTestFilters.Add(DriveString + GenIIString + InterfaceIString + PulseGenGood + SSCUnChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342, 355, 357 });
      // The DC-only entries for Gen II match their non-DC counterparts exactly.
      mTestFilters.Add(DriveString + GenIIString + InterfaceMString + PulseGenGood + SSCUnChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342, 355, 357 });
      mTestFilters.Add(DriveString + GenIIString + InterfaceXString + PulseGenGood + SSCUnChecked + DCModeChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 75, 76, 81, 92, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342 });
      mTestFilters.Add(DriveString + GenIString + InterfaceIString + PulseGenGood + SSCUnChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 80, 91, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342, 355, 356 });
      mTestFilters.Add(DriveString + GenIString + InterfaceMString + PulseGenGood + SSCUnChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 80, 91, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342, 355, 356 });
      mTestFilters.Add(DriveString + GenIString + InterfaceXString + PulseGenGood + SSCUnChecked + DCModeChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 75, 76, 80, 91, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342 });

      mTestFilters.Add(HostString + GenIIString + InterfaceIString + PulseGenGood + SSCUnChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 350, 352 });
      mTestFilters.Add(HostString + GenIIString + InterfaceMString + PulseGenGood + SSCUnChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 350, 352 });
      mTestFilters.Add(HostString + GenIIString + InterfaceXString + PulseGenGood + SSCUnChecked + DCModeChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 75, 76, 81, 92, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311 });
      mTestFilters.Add(HostString + GenIString + InterfaceIString + PulseGenGood + SSCUnChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 80, 91, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 350, 351 });
      mTestFilters.Add(HostString + GenIString + InterfaceMString + PulseGenGood + SSCUnChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 80, 91, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 350, 351 });
      mTestFilters.Add(HostString + GenIString + InterfaceXString + PulseGenGood + SSCUnChecked + DCModeChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 75, 76, 80, 91, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311 });

      mTestFilters.Add(DriveString + GenIIString + InterfaceIString + PulseGenBad + SSCUnChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92 });
      mTestFilters.Add(DriveString + GenIIString + InterfaceMString + PulseGenBad + SSCUnChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92 });
      mTestFilters.Add(DriveString + GenIIString + InterfaceXString + PulseGenBad + SSCUnChecked + DCModeChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 75, 76, 81, 92 });
      mTestFilters.Add(DriveString + GenIString + InterfaceIString + PulseGenBad + SSCUnChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 80, 91 });
      mTestFilters.Add(DriveString + GenIString + InterfaceMString + PulseGenBad + SSCUnChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 80, 91 });
      mTestFilters.Add(DriveString + GenIString + InterfaceXString + PulseGenBad + SSCUnChecked + DCModeChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 75, 76, 80, 91 });

      mTestFilters.Add(HostString + GenIIString + InterfaceIString + PulseGenBad + SSCUnChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92 });
      mTestFilters.Add(HostString + GenIIString + InterfaceMString + PulseGenBad + SSCUnChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92 });
      mTestFilters.Add(HostString + GenIIString + InterfaceXString + PulseGenBad + SSCUnChecked + DCModeChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 75, 76, 81, 92 });
      mTestFilters.Add(HostString + GenIString + InterfaceIString + PulseGenBad + SSCUnChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 80, 91 });
      mTestFilters.Add(HostString + GenIString + InterfaceMString + PulseGenBad + SSCUnChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 80, 91 });
      mTestFilters.Add(HostString + GenIString + InterfaceXString + PulseGenBad + SSCUnChecked + DCModeChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 75, 76, 80, 91 });
      // Drive, Gen I / Gen II, i/m/x, SSC and DC Mode
      // Drive
      // GEN II
      // i
      mTestFilters.Add(DriveString + GenIIString + InterfaceIString + PulseGenGood + SSCChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 70, 71, 72, 80, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342, 355, 357 });
      mTestFilters.Add(DriveString + GenIIString + InterfaceMString + PulseGenGood + SSCChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 70, 71, 72, 80, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342, 355, 357 });
      mTestFilters.Add(DriveString + GenIIString + InterfaceXString + PulseGenGood + SSCChecked + DCModeChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 70, 71, 72, 75, 76, 81, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342 });
      mTestFilters.Add(DriveString + GenIString + InterfaceIString + PulseGenGood + SSCChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 70, 71, 72, 80, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342, 355, 356 });
      mTestFilters.Add(DriveString + GenIString + InterfaceMString + PulseGenGood + SSCChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 70, 71, 72, 80, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342, 355, 356 });
      mTestFilters.Add(DriveString + GenIString + InterfaceXString + PulseGenGood + SSCChecked + DCModeChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 70, 71, 72, 75, 76, 80, 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342 });

      mTestFilters.Add(HostString + GenIIString + InterfaceIString + PulseGenGood + SSCChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 350, 352 });
      mTestFilters.Add(HostString + GenIIString + InterfaceMString + PulseGenGood + SSCChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 350, 352 });
      mTestFilters.Add(HostString + GenIIString + InterfaceXString + PulseGenGood + SSCChecked + DCModeChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 70, 71, 72, 75, 76, 81, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311 });
      mTestFilters.Add(HostString + GenIString + InterfaceIString + PulseGenGood + SSCChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 70, 71, 72, 80, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 350, 351 });
      mTestFilters.Add(HostString + GenIString + InterfaceMString + PulseGenGood + SSCChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 70, 71, 72, 80, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 350, 351 });
      mTestFilters.Add(HostString + GenIString + InterfaceXString + PulseGenGood + SSCChecked + DCModeChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 70, 71, 72, 75, 76, 80, 299, 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311 });

      mTestFilters.Add(DriveString + GenIIString + InterfaceIString + PulseGenBad + SSCChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80 });
      mTestFilters.Add(DriveString + GenIIString + InterfaceMString + PulseGenBad + SSCChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80 });
      mTestFilters.Add(DriveString + GenIIString + InterfaceXString + PulseGenBad + SSCChecked + DCModeChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 70, 71, 72, 75, 76, 81 });
      mTestFilters.Add(DriveString + GenIString + InterfaceIString + PulseGenBad + SSCChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 70, 71, 72, 80 });
      mTestFilters.Add(DriveString + GenIString + InterfaceMString + PulseGenBad + SSCChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 70, 71, 72, 80 });
      mTestFilters.Add(DriveString + GenIString + InterfaceXString + PulseGenBad + SSCChecked + DCModeChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 70, 71, 72, 75, 76, 80 });

      mTestFilters.Add(HostString + GenIIString + InterfaceIString + PulseGenBad + SSCChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80 });
      mTestFilters.Add(HostString + GenIIString + InterfaceMString + PulseGenBad + SSCChecked + DCModeChecked, new int[] { 12, 16, 22, 23, 41, 65, 68, 69, 82, 70, 71, 72, 75, 76, 80 });
      mTestFilters.Add(HostString + GenIIString + InterfaceXString + PulseGenBad + SSCChecked + DCModeChecked, new int[] { 13, 18, 24, 25, 41, 65, 68, 70, 71, 72, 75, 76, 81 });
      mTestFilters.Add(HostString + GenIString + InterfaceIString + PulseGenBad + SSCChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 70, 71, 72, 80 });
      mTestFilters.Add(HostString + GenIString + InterfaceMString + PulseGenBad + SSCChecked + DCModeChecked, new int[] { 10, 15, 28, 29, 40, 50, 63, 66, 70, 71, 72, 80 });
      mTestFilters.Add(HostString + GenIString + InterfaceXString + PulseGenBad + SSCChecked + DCModeChecked, new int[] { 11, 17, 26, 27, 40, 64, 67, 70, 71, 72, 75, 76, 80 });
    }

    /// <summary>
    /// Rebuilds the filter with the caller's event args, so a refusal from RaiseTestFilterChanged
    /// cancels the device type change.
    /// </summary>
    private void optDeviceType_ChoiceChanged(object sender, System.ComponentModel.CancelEventArgs e)
    {
      string deviceType = optDeviceType.GetValueString();
      
      mUpdateTestFilter(e);
    }

    private void mUpdateTestFilter()
    {
      // Used where the caller has no event to cancel; whatever ends up in Cancel is discarded.
      mUpdateTestFilter(new CancelEventArgs());
    }

    /// <summary>
    /// Returns a new array with every ID found in mDeepMemoryTests removed and the remaining order
    /// kept; for example, {10, 15, 70, 80} becomes {10, 15, 80}. It expects a non-null array, since
    /// ArrayList's constructor rejects null.
    /// </summary>
    private int[] mRemoveDeepMemoryTests(int[] tests)
    {
      ArrayList deepMemArray = new ArrayList(mDeepMemoryTests);
      ArrayList testsArray = new ArrayList(tests);

      // Iterates over the original array while removing from the copy, so the collection being
      // enumerated is never modified.
      foreach (int num in tests)
      {
        // Contains and Remove compare boxed ints by value, and Remove takes out only the first
        // match.
        if(deepMemArray.Contains(num))
         testsArray.Remove(num);
      }

      // ToArray with typeof(int) unboxes the remaining elements back into an int[].
      return (int[])testsArray.ToArray(typeof(int));
    }

    /// <summary>
    /// Rebuilds the active test filter from the current option values and raises it; any refusal is
    /// written to e.Cancel so a ChoiceChanged caller can roll the change back.
    /// </summary>
    private void mUpdateTestFilter(CancelEventArgs e)
    {
      string filterName;
      int[] tests;

      // The display name has a comma only after the device type; for example "Host", "Gen II" and
      // "x" give "Host,Gen IIx".
      filterName = optDeviceType.GetValueString() + "," + optSpeed.GetValueString() + optInterface.GetValueString();
                     
      // The bool Checked values concatenate as "True"/"False"; for example Host, Gen II, x, Yes,
      // SSC checked and DC unchecked give "HostGen IIxYesTrueFalse".
      string key = optDeviceType.GetValueString() + optSpeed.GetValueString() + optInterface.GetValueString() + optPulseGen.GetValueString() + ckBoxSSC.Checked +
        ckBoxDCMode.Checked;
      tests = mTestFilters[key] as int[];

      // Deep-memory tests are stripped before the filter is raised, so the framework never sees
      // them on an instrument without the memory.
      if (Globals.ShowDeepMemoryTests == false)
      {
        tests = mRemoveDeepMemoryTests(tests);
        lnkMemoryWarning.Visible = true;
      }

      // The final link visibility always mirrors the memory flag: it is shown exactly when tests
      // are stripped.
      lnkMemoryWarning.Visible = !Globals.ShowDeepMemoryTests;
      // SSC can be toggled only when deep memory is available.
      ckBoxSSC.Enabled = Globals.ShowDeepMemoryTests;

      TestFilter retval = new TestFilter(tests, filterName);

      if (tests != null)
      {
        // The value returned by RaiseTestFilterChanged becomes the cancel flag, so a true result
        // rejects the user's change.
        e.Cancel = RaiseTestFilterChanged(retval, true, true);
      }
      else
      {
        // Debug.Assert fires only in debug builds; in a release build an unknown key just leaves
        // the current filter in place.
        System.Diagnostics.Debug.Assert(false, "Filter Condition Not Defined: " + key);
      }
    }

    private void optInterface_ChoiceChanged(object sender, System.ComponentModel.CancelEventArgs e)
	  {
		  mUpdateTestFilter(e);
	  }

    private void optSpeed_ChoiceChanged(object sender, System.ComponentModel.CancelEventArgs e)
    {
      mUpdateTestFilter(e);
      if (optSpeed.GetValueString() == "Gen I" && !e.Cancel )
      {
         ckBoxDCMode.Enabled = true;
        return;
      }
      ckBoxDCMode.Enabled = false;
      return;
    }

    /// <summary>
    /// Shows the Configure Devices dialog. Its pulse generator answer is copied back into the
    /// panel, and the saved address mode in the registry then selects the matching OptConnection
    /// choice.
    /// </summary>
    private void btnConfigureDevices_Click( object sender, System.EventArgs e )
    {
      // Configure Devices Dialog
      if (optPulseGen.GetValueString() == "Yes")
      {
         // The dialog expects the lowercase strings "true"/"false" rather than the "Yes"/"No" of
         // optPulseGen.
         OldPulseGenStatus = "true";
      }
      else
      {
        OldPulseGenStatus = "false";
      }
    
            
      // Tells the dialog the panel's current pulse generator state before it opens.
      Dialog.PulseGenStatus = OldPulseGenStatus;
      // Shown modally, so the status checks below read the dialog's state after it closes.
      AgilentATE.Framework.FW.View.ShowDialog(Dialog); 
      // this above line is because I dont want to use the LoadSettings for configDevices like I do for the
      // other panels because it will not allow me to grab all the values I need to check the status of all the controls
      // within this class.  the panel has to use the group box which isnt added to the psCollection for any of the controls
      // within itself or it will create 2 sets of controls in the testplan.  If I dont add the groupbox to the psCollection
      // it wont load any values from the testplan config files....

      if (Dialog.PulseGenStatus == "true")
      {
        // The hidden flag and the visible option set are both moved to the enabled state.
        ckBoxPulseGen.Checked = true;
        optPulseGen.SelectValue("Yes");
        // The filter is rebuilt only on a "No" to "Yes" transition, since only then does the key's
        // pulse generator part change.
        if (OldPulseGenStatus == "false")
        { 
          mUpdateTestFilter();
        }
      }
      else
      {
        // Any answer other than "true" clears only the hidden flag; optPulseGen keeps its current
        // value.
        ckBoxPulseGen.Checked = false;
      }

      string subKeyPath = @"SOFTWARE\Agilent\Velmevio Apps\SATA";
      //get a handle to the target key
      RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(subKeyPath, true);
      // With no saved settings, the connection defaults to the IP-based "pulsegen" choice.
      if (rootKey == null) // if the Key doesnt exist then set the status to false
      {
        OptConnection.SelectValue("pulsegen", true);
      }

      else if (rootKey != null)
      {
        // A missing value reads as "", which matches neither mode and leaves OptConnection
        // unchanged.
        string mode = Convert.ToString(rootKey.GetValue("AddressMode", ""));

        if (mode == "IpAddress")
        {
          OptConnection.SelectValue("pulsegen", true);
        }
        else if (mode == "SiclAddress")
        {
          OptConnection.SelectValue("pulsegenSicl", true);
        }     
      }
      // Closed after both branches, since the key stays open while AddressMode is read.
      if (rootKey != null)
        rootKey.Close();
    }

    private void ckBoxPulseGen_ChoiceChanged(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // Passes the caller's args through, so a refused filter change cancels the check box change.
      mUpdateTestFilter(e);
    }

    private void ckBoxSSC_ChoiceChanged(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // SSC changes alter the key's "True"/"False" SSC part, so the filter is rebuilt and may be
      // refused.
      mUpdateTestFilter(e);
    }

    private void ckBoxDCMode_ChoiceChanged(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // Same pass-through as for SSC, for the DC part of the key.
      mUpdateTestFilter(e);
    }

    /// <summary>
    /// Switching to "No" clears the pulse generator flag, disables configuration and drops the
    /// connection to "none". Switching to "Yes" enables configuration and sets the hidden flag from
    /// the saved registry address. Both paths then rebuild the filter with the caller's args.
    /// </summary>
    private void optPulseGen_ChoiceChanged(object sender, System.ComponentModel.CancelEventArgs e)
    {
      if (optPulseGen.GetValueString() == "No")
      {
        ckBoxPulseGen.Checked = false;
        btnConfigureDevices.Enabled = false;
        OptConnection.SelectValue("none", true);
      }
      // if setting pulsegen to yes check for valid ip address in the registry
      // and set status accordingly
      else
      {
        btnConfigureDevices.Enabled = true;
        
        string subKeyPath = @"SOFTWARE\Agilent\Velmevio Apps\SATA";
        //get a handle to the target key
        RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(subKeyPath, true);
        if (rootKey == null) // if the Key doesnt exist then set the status to false
        {
          // With no saved settings there is no address to use, so the hidden flag stays cleared.
          ckBoxPulseGen.Checked = false;
        }
        
        else if (rootKey != null)
        {
          string ipaddress = Convert.ToString(rootKey.GetValue("IpAddress", ""));
          string siclAddress = Convert.ToString(rootKey.GetValue("SiclAddress", ""));
          string mode = Convert.ToString(rootKey.GetValue("AddressMode", ""));
          // Closed right away, since all three values have already been copied into strings.
          rootKey.Close();

          if (mode == "IpAddress")
          {
            if (ipaddress.Length > 7)
            {
              ckBoxPulseGen.Checked = true;
            }
            else
            {
              ckBoxPulseGen.Checked = false;
            }
          }
          else if (siclAddress.Length > 0)
          {
            ckBoxPulseGen.Checked = true;
          }
          else
          {
            ckBoxPulseGen.Checked = false;
          }
        }
      }
     // Runs for both choices, because the pulse generator value is part of the filter key.
     mUpdateTestFilter(e);
    }

    /// <summary>
    /// Lists the names of the tests hidden for lack of acquisition memory. Several IDs can share
    /// one test name, so each name appears only once, in the order first met.
    /// </summary>
    private void lnkMemoryWarning_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
      string csMsg = @"The following tests are unavailable because they require at least 2M points or more of acquisition memory " +
                @"and this oscilloscope does not meet the requirement:" + "\n\n";
      ArrayList testNamesUsed = new ArrayList();
 
      for (int i = 0; i < mDeepMemoryTests.Length; i++)
      {
        // Looks up each deep-memory ID in the framework's test list to get its header name.
        Test test = mTestList.GetTest(mDeepMemoryTests[i]);
        if (!testNamesUsed.Contains(test.Header.Name))
          testNamesUsed.Add(test.Header.Name);
      }

      foreach (string testName in testNamesUsed)
      {
        // A null name may enter the list once through Contains/Add, so it is skipped when the
        // message is built.
        if (testName != null)
          csMsg += testName + "\n";
      }

      csMsg += "\nPlease consult the data sheet for information on purchasing the required memory option for these tests.";
      // Shown as an information message; nothing on the panel changes.
      UserMsg.Tell(csMsg, UserMsg.EMsgType.MsgInformation);
    }

    #region Remote Configuration
    /// <summary>
    /// Acts only when the application runs remotely. A choice other than "none" forces the pulse
    /// generator to "Yes", locks the manual controls, shows Re-Enable and connects by IP or SICL
    /// address. "none" unlocks nothing, resets the instrument if the last remote connection
    /// succeeded, and forces the pulse generator back to "No".
    /// </summary>
    private void OptConnection_ChoiceChanged(object sender, System.ComponentModel.CancelEventArgs e)
    {
      string ConnectionState = OptConnection.GetValueString();        
      string IPaddress = "";
      string SiclAddr = "";
      // The addresses come from the config variables named by the hidden combos, not from the
      // combos' displayed text.
      IPaddress = Config.GetInstance().GetVariable(cmbIPaddr.ConfigVar);
      SiclAddr = Config.GetInstance().GetVariable(cmbSicl.ConfigVar);
          
      // ** Update Visibility Options **
      if (RemoteAppUtils.IsRemote == true)
      {
        if (ConnectionState != "none")
        {
          btnRemoteDisplay.Visible = true;
          // set pulsegen status to "yes" forcing the choice and disabling the option set
          foreach (RadioButton rb in optPulseGen.Controls)
          {
            // The inner radio button is checked directly rather than through SelectValue, relying
            // on its label text being exactly "Yes".
            if (rb.Text == "Yes")
            {
              rb.Checked = true;
            } 
          }
          // Locks the manual controls so the remote choice is not overridden from the panel;
          // Re-Enable undoes this.
          optPulseGen.Enabled = false;
          btnConfigureDevices.Enabled = false;

          //Connection Setup
          if (ConnectionState == "pulsegen")
          {
            // Uses the address read from config above; an empty string is passed as is.
            remoteConnection.GetConnectionIP(IPaddress);
          }
          if (ConnectionState == "pulsegenSicl")
          {
            remoteConnection.GetConnectionSicl(SiclAddr);
          }

        }
        else if (ConnectionState == "none")
        {
          btnConfigureDevices.Enabled = false;
          // The instrument is reset and disconnected only when the remote connection reported
          // success. After that its flag is cleared, so a later switch does not reset it again.
          if (remoteConnection.SucessFlag == "true")
          {
            // Fetches the framework connection registered as "pulsegen" and sends it the standard
            // "*RST" reset command.
            Sicl remoteSICL = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");
            remoteSICL.Output("*RST");
            remoteConnection.SucessFlag = "false";
            remoteSICL.Disconnect();
          }

          // Brings the visible option back to "No" to match the dropped connection.
          optPulseGen.SelectValue("No", true);
          
          optPulseGen.Enabled = false;
          btnConfigureDevices.Enabled = false;
        }
      }

    }

    /// <summary>
    /// Undoes the remote lockout. It re-enables the pulse generator option and the configure
    /// button, checks the "No" radio button directly, and hides itself. OptConnection is left as it
    /// is.
    /// </summary>
    private void btnRemoteDisplay_Click(object sender, System.EventArgs e)
    {
      optPulseGen.Enabled = true;
      btnConfigureDevices.Enabled = true;
      foreach (RadioButton rb in optPulseGen.Controls)
      {
        if (rb.Text == "No")
        {
          rb.Checked = true;
        }
      }
      btnRemoteDisplay.Visible = false;
    }
    #endregion

    /// <summary>
    /// Attached in InitializeComponent but empty, so IP address selection changes trigger no logic
    /// on this panel.
    /// </summary>
    private void cmbIPaddr_SelectedIndexChanged(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Attached in InitializeComponent but empty, like the IP address handler.
    /// </summary>
    private void cmbSicl_SelectedIndexChanged(object sender, EventArgs e)
    {

    }

    private void label1_Click(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Attached in InitializeComponent and empty; the device ID takes no part in the filter key.
    /// </summary>
    private void pcboOverallDeviceID_SelectedIndexChanged(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Attached in InitializeComponent and empty; the description reaches the report only through
    /// the control's own header item.
    /// </summary>
    private void pcboOverallDeviceDescription_SelectedIndexChanged(object sender, EventArgs e)
    {

    }

  }
}
