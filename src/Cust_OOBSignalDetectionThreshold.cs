/*
 * Measures the out-of-band (OOB) signal detection threshold of a host or drive. The step prompts
 * the user, expands its XML attributes into working fields, and makes sure a one-time setup
 * measurement has produced a reference differential voltage. It prompts once for attenuator
 * cabling if that was requested. It then drives the pulse generator at the stimulus amplitude and
 * runs the response or rejection detector chosen by device, stimulus and mode. Each detector's
 * status is copied into OOBResponseRejectStatus and published as an Eval variable, or in the debug
 * sweep as the first amplitude that gave status 1. String flags in the shared Config singleton
 * decide which one-time work is skipped, and ParseUserConfigVars must run before any method that
 * reads the working fields.
 */
using System;
using System.Xml.Serialization;

using AgilentATE.Framework;
using AgtAppUtilClass;
using TestStepLib.Steps;
using TestStepLib;


namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// The XML attributes hold unexpanded strings, and ParseUserConfigVars copies their expanded
    /// values into the private fields, so those fields stay empty until ImplementPerformStep has
    /// run.
    /// </summary>
    public class Cust_OOBSignalDetectionThreshold : TestStep
    {
        /// <summary>
        /// An amplitude in volts as text: GetDesiredVoltage multiplies it by 1000 to get
        /// millivolts, and the debug sweep compares it as text against each sweep key.
        /// </summary>
        [XmlAttribute]
        public string attribDesiredScopeVampt = "";
        [XmlAttribute]
        public string attribTargetOOBResponse = "";
        /// <summary>
        /// Only "COMINIT" (any case) leads InitializeResponseRejectObjects to run a detector.
        /// </summary>
        [XmlAttribute]
        public string attribOOBStimulus = "";
        /// <summary>
        /// "RESPONSE" or "REJECT" in any case; any other value runs no detector and leaves the
        /// status unchanged.
        /// </summary>
        [XmlAttribute]
        public string attribResponseReject = "";
        /// <summary>
        /// "HOST" or "DRIVE" in any case selects the detector, and any value other than DRIVE gets
        /// the host cabling instructions.
        /// </summary>
        [XmlAttribute]
        public string attribDevice = "";
        /// <summary>
        /// Parsed with Convert.ToBoolean only when non-empty, so an empty value leaves
        /// useAttenuator false.
        /// </summary>
        [XmlAttribute]
        public string attribUseAttenuator = "";



        /// <summary>
        /// Shared singleton whose string variables carry flags and results between steps.
        /// </summary>
        private Config cfgVar = Config.GetInstance();
        private Sicl PulseIO;
        private Sicl ScopeIO;

        private string desiredScopeVampt = "";
        private string responseReject = "";
        private string device = "";
        private string OOBStimulus = "";
        private bool useAttenuator;

        /// <summary>
        /// Holds the status copied from the most recently run detector; the debug sweep stops on 1
        /// and keeps stepping on 0.
        /// </summary>
        private double OOBResponseRejectStatus;
        /// <summary>
        /// The reference voltage from the setup measurement, passed to every detector's
        /// constructor.
        /// </summary>
        private double DutTxDiffSquareLPF2VppSetup;
        
        /// <summary>
        /// Each detector is created afresh every time it runs, and these fields keep only the last
        /// instance.
        /// </summary>
        Cust_OOBResponseDetectionSetup cust_OOBResponseDetectionSetup;
        Cust_OOBDriveHostCOMINITResponseDetection cust_OOBDriveHostCOMINITResponseDetection;
        Cust_OOBDriveHostASRCOMINITRejectionDetection cust_OOBDriveHostASRCOMINITRejectionDetection;
        Cust_OOBHostASRCOMINITResponseDetection cust_OOBHostASRCOMINITResponseDetection;
        Cust_OOBGapVThreshDetectionManualTest cust_OOBGapVThreshDetectionManualTest;
      


        public Cust_OOBSignalDetectionThreshold()
        {
        }

        /// <summary>
        /// Order matters: fields are parsed before setup and cabling read them, and the stress run
        /// comes last. The method returns true even when a failure has cancelled the test.
        /// </summary>
        public override bool ImplementPerformStep()
        {
            CheckForCancel();
            
            Cust_Statics.Cust_AskUserPutDUTIntoOOBModeStatic(Evaluator, Test);
            ParseUserConfigVars();
            // Resets this config message to empty before any detector of this run executes.
            cfgVar.SetVariable("OOBGapVthreshErrorMesssage", "");
            
            VerifyOOBGapVThreshSetup();
            
            CheckChangeConnectionNeeded();

            DetermineVthreshStressModes();

            return true;
        }
        /// <summary>
        /// Normal mode runs one stress pass and publishes the status. The debug sweep runs only
        /// when the config flag is "Enable" and the mode is RESPONSE. It steps through every
        /// calibrated amplitude key, re-running the stimulus and detector each time, and stops at
        /// the first status of 1.
        /// </summary>
        public void DetermineVthreshStressModes()
        {
            string OOBResponseRejectStatusString = "";
            if (cfgVar.GetVariable("VthreshDebugResponsetoInconsistent") == "Enable" && (responseReject.ToUpper() == "RESPONSE"))
            {
                int counter = 0;
                foreach (var pair in Globals.PulsegenCalValueStatic)
                {
                    counter++;
                    desiredScopeVampt = pair.Key.ToString();
                    VthreshStressExecution();
                    // A text comparison, so the configured "0.25" would not match a key that
                    // prints as "0.250". On a match the status is published through the
                    // empty-string branch of the report method.
                    if (Eval.SubstituteVars(attribDesiredScopeVampt) == pair.Key.ToString())
                    {
                        OOBThresholdDetectionReportPassFail(true, "");
                    }
                    if (OOBResponseRejectStatus == 1)
                    {
                        // Keys are in volts, so a key of 0.5 gives 500 and the config string
                        // "500mV".
                        double amplitudeMillivolts = pair.Key * 1000;
                        OOBResponseRejectStatusString = amplitudeMillivolts + "mV";
                        OOBThresholdDetectionReportPassFail(true, OOBResponseRejectStatusString);
                        break;
                    }
                    // The closing message is written only if the last key still returned 0. With
                    // an empty collection the loop body never runs and nothing is published.
                    if (OOBResponseRejectStatus == 0 && counter == Globals.PulsegenCalValueStatic.Count)
                    {
                        OOBResponseRejectStatusString = "All Responded within debug range steps";
                        OOBThresholdDetectionReportPassFail(true, OOBResponseRejectStatusString);
                    }
                }
            }
            else
            {
                VthreshStressExecution();
                OOBThresholdDetectionReportPassFail(false, "");
            }
            
        }
        /// <summary>
        /// Each pass loads the test amplitude (not the setup amplitude), runs the detector, then
        /// stops the pulse output.
        /// </summary>
        public void VthreshStressExecution()
        {
            LoadPulsegenStimulusVpp(false);
            AutoOrManualMode();
            TurnOffPulsegenOutput();
        }
        /// <summary>
        /// Only the exact value "false" triggers the setup run, which loads the setup voltage first
        /// and then stores its result in "tVoltVoltagePoint" for later steps. Any other value
        /// reuses that stored voltage.
        /// </summary>
        public void VerifyOOBGapVThreshSetup()
        {
            if (cfgVar.GetVariable("StartedOOBResponseDetectionSetup") == "false")
            {
                LoadPulsegenStimulusVpp(true);

                cust_OOBResponseDetectionSetup = new Cust_OOBResponseDetectionSetup();
                cust_OOBResponseDetectionSetup.SetObjRefs(Evaluator, Test);
                cust_OOBResponseDetectionSetup.ImplementPerformStep();

                Eval.SetVar("tVoltVoltagePoint", cust_OOBResponseDetectionSetup.DutTxDiffSquareLPF2VppPub);
                DutTxDiffSquareLPF2VppSetup = cust_OOBResponseDetectionSetup.DutTxDiffSquareLPF2VppPub;
            }
            else
            {
                DutTxDiffSquareLPF2VppSetup = Eval.GetVar("tVoltVoltagePoint");
            }
        }
        /// <summary>
        /// Manual mode copies the manual test's status. If that test reports OOBAutoManual as 1,
        /// the automated detectors run too and overwrite the status. A mode other than "manual" or
        /// "auto" runs nothing.
        /// </summary>
        public void AutoOrManualMode()
        {
            if (cfgVar.GetVariable("OOBGapVThreshDetectionMode") == "manual")
            {
                cust_OOBGapVThreshDetectionManualTest = new Cust_OOBGapVThreshDetectionManualTest(device, responseReject, OOBStimulus);
                cust_OOBGapVThreshDetectionManualTest.SetObjRefs(Evaluator, Test);
                cust_OOBGapVThreshDetectionManualTest.ImplementPerformStep();
                OOBResponseRejectStatus = cust_OOBGapVThreshDetectionManualTest.OOBResponseRejectStatus;

                if (cust_OOBGapVThreshDetectionManualTest.OOBAutoManual == 1)
                {
                    InitializeResponseRejectObjects();                    
                }
            }
            else if (cfgVar.GetVariable("OOBGapVThreshDetectionMode") == "auto")
            {
                InitializeResponseRejectObjects();
            }

        }
        /// <summary>
        /// Routing: a HOST response goes to the ASR response detector with "ALTERNATE" when
        /// "HostASR" is exactly "Yes", otherwise to the shared response detector with "COMWAKE". A
        /// DRIVE response uses that shared detector with "COMINIT". Device, stimulus and mode are
        /// compared case-insensitively, but "HostASR" is not.
        /// </summary>
        public void InitializeResponseRejectObjects()
        {            
            if (device.ToUpper() == "HOST")
            {
                if (OOBStimulus.ToUpper() == "COMINIT")
                {    
                    if (responseReject.ToUpper() == "RESPONSE")
                    {
                        if (cfgVar.GetVariable("HostASR") == "Yes")
                        {
                            cust_OOBHostASRCOMINITResponseDetection = new Cust_OOBHostASRCOMINITResponseDetection(DutTxDiffSquareLPF2VppSetup, "ALTERNATE");
                            cust_OOBHostASRCOMINITResponseDetection.SetObjRefs(Evaluator, Test);
                            cust_OOBHostASRCOMINITResponseDetection.ImplementPerformStep();
                            OOBResponseRejectStatus = cust_OOBHostASRCOMINITResponseDetection.OOBResponseStatus;
                        }                        
                        else
                        {
                            cust_OOBDriveHostCOMINITResponseDetection = new Cust_OOBDriveHostCOMINITResponseDetection(DutTxDiffSquareLPF2VppSetup, "COMWAKE");
                            cust_OOBDriveHostCOMINITResponseDetection.SetObjRefs(Evaluator, Test);
                            cust_OOBDriveHostCOMINITResponseDetection.ImplementPerformStep();
                            OOBResponseRejectStatus = cust_OOBDriveHostCOMINITResponseDetection.OOBResponseStatus;
                        }
                    }
                    else if (responseReject.ToUpper()== "REJECT")
                    {
                        // An ASR host is checked by the ASR rejection detector, any other host by
                        // the host rejection detector.
                        if (cfgVar.GetVariable("HostASR") == "Yes")
                        {
                            cust_OOBDriveHostASRCOMINITRejectionDetection = new Cust_OOBDriveHostASRCOMINITRejectionDetection(DutTxDiffSquareLPF2VppSetup);
                            cust_OOBDriveHostASRCOMINITRejectionDetection.SetObjRefs(Evaluator, Test);
                            cust_OOBDriveHostASRCOMINITRejectionDetection.ImplementPerformStep();
                            OOBResponseRejectStatus = cust_OOBDriveHostASRCOMINITRejectionDetection.OOBRejectStatus;
                        }
                        else
                        {
                            // The only detector kept in a local variable rather than a field.
                            Cust_OOBHostCOMINITRejectionDetection cust_OOBHostCOMINITRejectionDetection = new Cust_OOBHostCOMINITRejectionDetection(DutTxDiffSquareLPF2VppSetup);
                            cust_OOBHostCOMINITRejectionDetection.SetObjRefs(Evaluator, Test);
                            cust_OOBHostCOMINITRejectionDetection.ImplementPerformStep();
                            OOBResponseRejectStatus = cust_OOBHostCOMINITRejectionDetection.OOBRejectStatus;
                        }
                    }
                }
            }
            else if (device.ToUpper()== "DRIVE")
            {
                if (OOBStimulus.ToUpper() == "COMINIT")
                {
                    if (responseReject.ToUpper() == "RESPONSE")
                    {
                        cust_OOBDriveHostCOMINITResponseDetection = new Cust_OOBDriveHostCOMINITResponseDetection(DutTxDiffSquareLPF2VppSetup, "COMINIT");
                        cust_OOBDriveHostCOMINITResponseDetection.SetObjRefs(Evaluator, Test);
                        cust_OOBDriveHostCOMINITResponseDetection.ImplementPerformStep();
                        OOBResponseRejectStatus = cust_OOBDriveHostCOMINITResponseDetection.OOBResponseStatus;
                    }
                    else if (responseReject.ToUpper() == "REJECT")
                    {
                        // DRIVE rejection uses the same detector class as an ASR host.
                        cust_OOBDriveHostASRCOMINITRejectionDetection = new Cust_OOBDriveHostASRCOMINITRejectionDetection(DutTxDiffSquareLPF2VppSetup);
                        cust_OOBDriveHostASRCOMINITRejectionDetection.SetObjRefs(Evaluator, Test);
                        cust_OOBDriveHostASRCOMINITRejectionDetection.ImplementPerformStep();
                        OOBResponseRejectStatus = cust_OOBDriveHostASRCOMINITRejectionDetection.OOBRejectStatus;
                    }
                }
            }

        }                                        
        /// <summary>
        /// Every attribute is expanded through Eval.SubstituteVars so it can refer to evaluator
        /// variables.
        /// </summary>
        public void ParseUserConfigVars()
        {
            OOBStimulus = Eval.SubstituteVars(attribOOBStimulus);
            responseReject = Eval.SubstituteVars(attribResponseReject);
            device = Eval.SubstituteVars(attribDevice);
            desiredScopeVampt = Eval.SubstituteVars(attribDesiredScopeVampt);
            string attenuator = Eval.SubstituteVars(attribUseAttenuator);
            if (!attenuator.Equals(""))
            {
                // Accepts "true" or "false" in any case; any other text throws FormatException,
                // which this step does not catch.
                this.useAttenuator = Convert.ToBoolean(attenuator);
            }
        }
        /// <summary>
        /// The isSetupVoltage flag chooses between the setup and test amplitudes. Only
        /// CalibrationFailureException is caught here, so instrument errors propagate to the
        /// caller.
        /// </summary>
        public void LoadPulsegenStimulusVpp(bool isSetupVoltage)
        {
            try
            {
                PulseIO = FW.IO.GetConnection("pulsegen");
                ScopeIO = FW.IO.Scope;

                int desiredVoltageInt = GetDesiredVoltage(isSetupVoltage);

                // A result of zero or less is treated as missing calibration data: the user is
                // told and the test is cancelled.
                if (desiredVoltageInt > 0)
                {
                    // The setup file is loaded first and the channel levels are written after it,
                    // so the levels sent here are the last ones applied.
                    Cust_LoadPulsegen.LoadToPulsegen("Cust_OOBSignalDetectionThreshold->LoadPulsegenStimulusVpp", @"\app\81134\OOB\DRIVEHOSTCOMINIT320nsIDEAL.CMD");

                    // Both channels get the same level in millivolts, for example 400 gives
                    // ":VOLT1 400mV" and ":VOLT2 400mV".
                    PulseIO.Output(":VOLT1 " + desiredVoltageInt + "mV");
                    PulseIO.Output(":VOLT2 " + desiredVoltageInt + "mV");

                    PulseIO.Output(":ARM:SOURCE MANUAL");
                    PulseIO.Output(":ARM:START");

                    // The first character of the reply is dropped before integer parsing. Any
                    // other reply shape throws FormatException, which is not caught here.
                    int triggerOutDivisor = Convert.ToInt32(PulseIO.Query(":OUTPUT0:DIV?").Substring(1));
                    Eval.SetVar("CurrentTriggerOutDivisor", (double)triggerOutDivisor);
                }
                else
                {
                    throw new CalibrationFailureException("Error retrieving calibration data. Please run the automated pulse generator calibration process again.");
                }
            }
            catch (CalibrationFailureException e)
            {
                UserMsg.Tell(e.Message + "\nFrom Cust_OOBSignalDetectionThreshold->LoadPulsegenStimulusVpp", UserMsg.EMsgType.Error);
                Test.CancelTest();
            }

        }
        /// <summary>
        /// Runs only when an attenuator is used and the flag is exactly "false". Remote sessions
        /// get text instructions plus the path to the diagram, while local sessions get the diagram
        /// dialog. Setting both flags afterwards stops later steps from prompting again.
        /// </summary>
        public void CheckChangeConnectionNeeded()
        {
            if (useAttenuator)
            {
                if (cfgVar.GetVariable("StartedAttenuatorsConnections") == "false")
                {
                    if (device.ToUpper() == "DRIVE")
                    {
                        if (RemoteAppUtils.IsRemote)
                        {
                            Settings s = Settings.GetInstance();
                            string htmlFile = Eval.SubstituteVars(@"help\Drive_FERT_Attenuator.html");
                            string htmlPath = Utils.GetFile(s.GetTestConfigDir(), htmlFile);

                            string connectionMessage = "REMOTE ONLY:\n";
                            connectionMessage += "1)Connect the SMA Cable from 81134A Trigger Out to CH4 of the oscilloscope";
                            connectionMessage += "\n" + "2)Connect the SMA Cable from Pulse Generator CH1 Tx+ and CH2 Tx- to 2 (J2) of the test fixture via 11636B Power Splitter and 8493C (10dB or 20dB) attenuators.";
                            connectionMessage += "\n" + "3)Connect the SMA Cable from Pulse Generator CH1 Tx- and CH2 Tx+ to 3 (J3) of the test fixture via 11636B Power Splitter and 8493C (10dB or 20dB) attenuators.";
                            connectionMessage += "\n" + "4)Connect the SMA Cable from 5 (J4) of the test fixture to CH3 of the oscilloscope via an 11742A DC blocker.";
                            connectionMessage += "\n" + "5)Connect the SMA Cable from 6 (J5) of the test fixture to CH1 of the oscilloscope via an 11742A DC blocker.";
                            connectionMessage += "\n\n" + "Please refer to the connection diagram at the following path: " + htmlPath;

                            UserMsg.Tell(connectionMessage, "SATA Test Connection", UserMsg.EMsgType.Warning);
                        }
                        else
                        {
                            Cust_Statics.showDialogStatic(Evaluator, Test, @"help\Drive_FERT_Attenuator.html", "SATA Test Connection");
                        }
                        
                    }
                    else
                    {
                        if (RemoteAppUtils.IsRemote)
                        {
                            Settings s = Settings.GetInstance();
                            string htmlFile = Eval.SubstituteVars(@"help\Host_FERT_Attenuator.html");
                            string htmlPath = Utils.GetFile(s.GetTestConfigDir(), htmlFile);

                            string connectionMessage = "REMOTE ONLY:\n";
                            connectionMessage += "1)Connect the SMA Cable from 81134A Trigger Out to CH4 of the oscilloscope.";
                            connectionMessage += "\n" + "2)Connect the SMA Cable from Pulse Generator CH1 Tx+ and CH2 Tx- to 6 (J5) of the test fixture via 11636B Power Splitter and 8493C (10dB or 20dB) attenuators.";
                            connectionMessage += "\n" + "3)Connect the SMA Cable from Pulse Generator CH1 Tx- and CH2 Tx+ to 5 (J4) of the test fixture via 11636B Power Splitter and 8493C (10dB or 20dB) attenuators.";
                            connectionMessage += "\n" + "4)Connect the SMA Cable from 3 (J3) of the test fixture to CH3 of the oscilloscope via an 11742A DC blocker.";
                            connectionMessage += "\n" + "5)Connect the SMA Cable from 2 (J2) of the test fixture to CH1 of the oscilloscope via an 11742A DC blocker.";
                            connectionMessage += "\n" + "Please refer to the connection diagram at the following path: " + htmlPath;

                            UserMsg.Tell(connectionMessage, "SATA Test Connection", UserMsg.EMsgType.Warning);

                        }
                        else
                        {
                            Cust_Statics.showDialogStatic(Evaluator, Test, @"help\Host_FERT_Attenuator.html", "SATA Test Connection");
                        }

                    }
                    cfgVar.SetVariable("StartedAttenuatorsConnections", "true");
                    cfgVar.SetVariable("StartedAttenuatorsConnectionsForVthreshOnly", "true");
                }
            }
            
        }
        /// <summary>
        /// Returns millivolts. Setup values are read from config as integers. A test value in volts
        /// is scaled by 1000, so "0.15" becomes 150. It is parsed with the current culture, and an
        /// unparsable value throws.
        /// </summary>
        public int GetDesiredVoltage(bool isSetupVoltage)
        {
            int desiredVoltageInt = 0;
            if (isSetupVoltage)
            {
                if (cfgVar.GetVariable("UserDebugMode") == "True")
                {
                    desiredVoltageInt = Convert.ToInt32(cfgVar.GetVariable("81134OOBVpp"));
                }
                else
                {
                    desiredVoltageInt = Convert.ToInt32(cfgVar.GetVariable("GenericScopeVppDiffSettings"));
                }
            }
            else
            {
                if (useAttenuator)
                {
                    // With an attenuator, the requested amplitude is first mapped through the
                    // calibration values, and the looked-up volts are then scaled to millivolts.
                    desiredVoltageInt = Convert.ToInt32(Cust_Statics.PulsegenCalValuesExtraction(Evaluator, Test, desiredScopeVampt) * 1000);
                }
                else
                {
                    desiredVoltageInt = Convert.ToInt32(Convert.ToDouble(desiredScopeVampt) * 1000);
                }
            }
            return desiredVoltageInt;
        }
        /// <summary>
        /// Unlike LoadPulsegenStimulusVpp, any exception here is reported and cancels the test.
        /// </summary>
        public void TurnOffPulsegenOutput()
        {
            try
            {
                PulseIO = FW.IO.GetConnection("pulsegen");
                PulseIO.Output(":ARM:SOURCE MANUAL");
                PulseIO.Output(":ARM:STOP"); // turn off output to pulse gen
            }
            catch (Exception e)
            {
                UserMsg.Tell(e.Message + "\nFrom Cust_OOBSignalDetectionThreshold->TurnOffPulsegenOutput", UserMsg.EMsgType.Error);
                CancelTest();
            }
        }
        /// <summary>
        /// The status goes to "OOBVThreshResponseRejectStatus" in normal mode and in debug mode
        /// with an empty string. A non-empty debug string goes to config instead, and in that case
        /// the status is not published.
        /// </summary>
        public void OOBThresholdDetectionReportPassFail(bool debugMode, string debugVthreshStartPartialVoltageString)
        {
            if (debugMode)
            {
                if (debugVthreshStartPartialVoltageString != "")
                {
                    cfgVar.SetVariable("DebugVthreshStartedPartialResponseStimulusVamp", debugVthreshStartPartialVoltageString);
                }
                else
                {
                    Eval.SetVar("OOBVThreshResponseRejectStatus", OOBResponseRejectStatus);
                }
            }
            else
            {
                Eval.SetVar("OOBVThreshResponseRejectStatus", OOBResponseRejectStatus);            
            }
        }
    }
}
