using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using TestStepLib;
using TestStepLib.Steps;
using AgtAppUtilClass;
using AgilentATE;
using AgilentATE.Framework;

namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// Static wrappers that build and run test steps from code, and helpers for scope triggering,
    /// pulse generator calibration data and histogram setup.
    /// </summary>
    public static class Cust_Statics
    {
        /// <summary>
        /// Config singleton shared by all helpers in this class.
        /// </summary>
        private static Config cfgVar = Config.GetInstance();
        // Method definition for Class Cust_Statics.
        //
        // Legacy compterability layer.
        public static void AttemptTriggerSearchStatic(
            TestStepLib.Evaluator eval,
            TestStepLib.Test test,
			 string attribGeneration,
			 string attribPulsegenStimulusFreqGen1,
			 string attribPulsegenStimulusFreqGen2,
			 string attribPulsegenFreqRangeTrigAttemptPPM,
			 string attribPulsegenFreqTrigAttemptStepResolutionPPM,
			 string attribPulsegenRefirePerTrigger,
			 string attribTestMode,
			 string attribTestPatternToValidate)
        {
            Cust_AttemptTriggerSearch theStep = new Cust_AttemptTriggerSearch();
            theStep.SetObjRefs(eval, test);
            theStep.attribGeneration = attribGeneration;
            theStep.attribPulsegenStimulusFreqGen1 = attribPulsegenStimulusFreqGen1;
            theStep.attribPulsegenStimulusFreqGen2 = attribPulsegenStimulusFreqGen2;
            theStep.attribPulsegenFreqRangeTrigAttemptPPM = attribPulsegenFreqRangeTrigAttemptPPM;
            theStep.attribPulsegenFreqTrigAttemptStepResolutionPPM = attribPulsegenFreqTrigAttemptStepResolutionPPM;
            theStep.attribPulsegenRefirePerTrigger = attribPulsegenRefirePerTrigger;
            theStep.attribTestMode = attribTestMode;
            theStep.attribTestPatternToValidate = attribTestPatternToValidate;
            theStep.ImplementPerformStep();
        }

        // Method definition for Class Cust_Statics.
        //
        // Legacy compterability layer.
        public static void PulsegenOnOffWithSleepStatic(
            TestStepLib.Evaluator eval,
            TestStepLib.Test test,
			 string attribSleepTimeBeforeStart,
			 string attribSleepTimeBetweenStartStop,
			 string attribSleepTimeAfterStop)
        {
            Cust_PulsegenOnOffWithSleep theStep = new Cust_PulsegenOnOffWithSleep();
            theStep.SetObjRefs(eval, test);
            theStep.attribSleepTimeBeforeStart = attribSleepTimeBeforeStart;
            theStep.attribSleepTimeBetweenStartStop = attribSleepTimeBetweenStartStop;
            theStep.attribSleepTimeAfterStop = attribSleepTimeAfterStop;
            theStep.ImplementPerformStep();
        }

        // Method definition for Class Cust_Statics.
        //
        // Legacy compterability layer.
        public static void MaskRunSampleSizeStepStatic(
            TestStepLib.Evaluator eval,
            TestStepLib.Test test,
             string samplesize, string MaskTestSource, Thresh thresh)
        {
            // Any exception in the mask setup or the sample step is passed on to the caller.
            try
            {
                Sicl io = AgilentATE.Framework.FW.IO.Scope;
                io.Output(":MTESt:ENABle ON");
                io.Output(":MTESt:SOURCE " + MaskTestSource);
                // The mask file path is built from the TestConfigDir setting and put in single
                // quotes for the scope command.
                io.Output((":MTEST:LOAD '" +
                    (Settings.GetInstance().GetSetting("TestConfigDir") + @"\app\Masks\Mask_Run_Samples.msk'")));
                // The threshold callback runs after the mask is loaded and before the sample size
                // step.
                thresh();
                MaskRunSampleSizeStep theStep = new MaskRunSampleSizeStep();
                theStep.SetObjRefs(eval, test);
                theStep.samplesize = samplesize;
                theStep.ImplementPerformStep();
            }
            catch (Exception)
            {
                throw;
            }
        }
        public delegate void Thresh();

        // Method definition for Class Cust_Statics.
        //
        // Legacy compterability layer.
        public static void GetStatStepStatic(
            TestStepLib.Evaluator eval,
            TestStepLib.Test test,
            String BaseVariable, string Channel)
        {
            GetStatStep theStep = new GetStatStep();
            theStep.SetObjRefs(eval, test);
            theStep.BaseVariable = BaseVariable;
            theStep.Channel = Channel;
            theStep.ImplementPerformStep();
        }

        // Method definition for Class Cust_Statics.
        //
        // Legacy compterability layer.
        public static void 
            InfiniiscanOptSetupStatic(TestStepLib.Evaluator eval,
                                      TestStepLib.Test test,
             string attribTestPattern, string attribInfiniiscanSerialSwitch, string attribTriggerSource, string attribGeneration, string attribMemoryDepth,
             string attribClockRecovery)
        {
            Cust_InfiniiscanOptSetup theStep = new Cust_InfiniiscanOptSetup();
            theStep.SetObjRefs(eval, test);
            theStep.attribTestPattern = attribTestPattern;
            theStep.attribInfiniiscanSerialSwitch = attribInfiniiscanSerialSwitch;
            theStep.attribTriggerSource = attribTriggerSource;
            theStep.attribGeneration = attribGeneration;
            theStep.attribMemoryDepth = attribMemoryDepth;
            theStep.attribClockRecovery = attribClockRecovery;
            theStep.ImplementPerformStep();
        }

        // Method definition for Class Cust_Statics.
        //
        // Legacy compterability layer.
        // Add support for persisting data between test steps.
        public static Cust_PulsegenVoltSettings
            Cust_PulsegenVoltSettingsStatic(
            TestStepLib.Evaluator eval,
            TestStepLib.Test test,
             string loadtopulsegen)
        {
            Cust_PulsegenVoltSettings theStep = new Cust_PulsegenVoltSettings(loadtopulsegen);
            theStep.SetObjRefs(eval, test);
            theStep.ImplementPerformStep();
            return theStep;
        }

        // Method definition for Class Cust_Statics.
        //
        // Legacy compterability layer.
        public static void Cust_RepeatSamplesAcquisitionStatic(
            TestStepLib.Evaluator eval,
            TestStepLib.Test test,
			string attribRepCount,
			string attribChangeTimeBase,
			string attribSamplingRate,
			string attribDataRate,
			string attribMemoryDepth,
			string attribTestPattern,
			string attribTimeout,
			string attribExtCalcDatarate)
        {
            Cust_RepeatSamplesAcquisition theStep = new Cust_RepeatSamplesAcquisition();
            theStep.SetObjRefs(eval, test);
            theStep.attribRepCount = attribRepCount;
            theStep.attribChangeTimeBase = attribChangeTimeBase;
            theStep.attribSamplingRate = attribSamplingRate;
            theStep.attribDataRate = attribDataRate;
            theStep.attribMemoryDepth = attribMemoryDepth;
            theStep.attribTestPattern = attribTestPattern;
            theStep.attribTimeout = attribTimeout;
            theStep.attribExtCalcDatarate = attribExtCalcDatarate;
            theStep.ImplementPerformStep();

        }

        // Method definition for Class Cust_Statics.
        //
        // Legacy compterability layer.
        public static void showDialogStatic(
            TestStepLib.Evaluator eval,
            TestStepLib.Test test,
             string HTMLInstructions, string showText)
        {
            ShowDialog theStep = new ShowDialog();
            theStep.SetObjRefs(eval, test);
            theStep.HtmlInstructions = HTMLInstructions;
            theStep.ShowText = showText;
            theStep.ImplementPerformStep();

        }

        // Method definition for Class Cust_Statics.
        //
        // Legacy compterability layer.
        public static void VerifyOPCStatic(AgtAppUtilClass.Sicl IO,
                                           int sleepTimeBeforeCheckOPC, int sleepTimeAfterCheckOPC)
        {
            int count = 0;

            Thread.Sleep(sleepTimeBeforeCheckOPC);

            // Polls *OPC? while the reply is exactly "+0"; any other reply, including a different
            // format, ends the wait.
            while (IO.Query("*OPC?") == "+0")
            {
                count++;
                Thread.Sleep(sleepTimeAfterCheckOPC);
                // Gives up after ten "+0" replies, that is sleepTimeBeforeCheckOPC plus ten waits
                // of sleepTimeAfterCheckOPC.
                if (count == 10)
                {
                    throw new TriggerNotFoundException("From Cust_Statics->VerifyOPC: Operation Complete Error. " +
                                          "Test will be cancelled.");
                }
            }
        }

        // Method definition for Class Cust_Statics.
        //
        // Legacy compterability layer.
        public static void Cust_RetryTriggerStatic(AgtAppUtilClass.Sicl ScopeIO,
                                               string retryMessage, string retryHeader)
        {
            bool success = false;
            DialogResult dResult = DialogResult.Retry;
            ScopeIO.Output("*CLS");
            ScopeIO.Output(":RUN");
            VerifyOPCStatic(ScopeIO, 3000, 2000);
            // Loops until :TER? reports "+1" or the user cancels; any reply other than "+0" or
            // "+1" restarts the scope without asking.
            while (dResult == DialogResult.Retry && success != true)
            {
                string trigResult = ScopeIO.Query(":TER?");
                trigResult = trigResult.Trim('\0');
                trigResult = trigResult.Trim('\n');
                if (trigResult.Equals("+1"))
                {
                    success = true;
                    return;
                }
                else if (trigResult.Equals("+0"))
                {
                    success = false;
                    dResult = UserMsg.Ask(retryMessage, retryHeader,
                                            MessageBoxButtons.RetryCancel,
                                            MessageBoxDefaultButton.Button1);
                    if (dResult == DialogResult.Cancel)
                    {
                        // Cancel ends the test through CancelTestException rather than a return
                        // value.
                        throw new CancelTestException("");
                    }
                }
                ScopeIO.Output("*CLS");
                ScopeIO.Output(":STOP");
                ScopeIO.Output(":RUN");
                VerifyOPCStatic(ScopeIO, 3000, 2000);
            }
        }


        public static void Cust_AskUserPutDUTIntoOOBModeStatic(
            TestStepLib.Evaluator eval,
            TestStepLib.Test test)
        {
            Cust_AskUserPutDUTIntoOOBMode theStep = new Cust_AskUserPutDUTIntoOOBMode();
            theStep.SetObjRefs(eval, test);
            theStep.ImplementPerformStep();
        }

        // Method definition for Class Cust_Statics.
        //
        // Provides accessor to determine if target Vthresh for calibration
        // or debug response compensation mode points have been previously
        // established and exist, for static access.
        public static bool VerifyVthreshAllTargetValueExistStatic(TestStepLib.Evaluator eval,
                                                                     TestStepLib.Test test,
                                                                     String debugMode)
        {
            // In debug mode every point from the upper to the lower boundary, in steps of the
            // configured size, must be a calibration key.
            if (debugMode == "Enable")
            {               
                decimal vThreshStep = Math.Round(Convert.ToDecimal(cfgVar.GetVariable("VthreshDebugResponsetoInconsistentSteps")),3);
                double bottomLimit = Math.Round(TestStepLib.Evaluator.Instance.StringToDouble("VthreshDebugResponsetoInconsistentStepsLowerBoundary"),3);
                // Exact double comparison is used below, so each point and the limits are rounded
                // to three decimals to match keys written that way.
                double topLimit = Math.Round(TestStepLib.Evaluator.Instance.StringToDouble("VthreshDebugResponsetoInconsistentStepsUpperBoundary"),3);                
                //started from topLimit of Vthresh so loop ends at bottomLimit
                double checkingPoint = topLimit;
                bool exists = false;
                //while the checkingPoints is greater than the bottomLimit of Vthresh keep looping
                while ((checkingPoint >= bottomLimit))
                {
                    exists = false;
                    foreach (KeyValuePair<Double, Double> entry in Globals.PulsegenCalValueStatic)
                    {
                        //check if the checkingPoint is in the Dictionary
                        if (checkingPoint == entry.Key)
                        {                            
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        break;
                    }
                    else
                    {
                        // Example: top 0.210, step 0.010 checks 0.210, 0.200 and so on down to the
                        // lower boundary.
                        checkingPoint = checkingPoint - Convert.ToDouble(vThreshStep);
                        //round the checkingPoint to 3 digits to be more accurate.
                        checkingPoint = Math.Round(checkingPoint, 3);
                    }
                }

                // When the upper limit is already below the lower one the loop does not run and
                // false is returned.
                return exists;
            }


                bool calSetExists = false;

                // Outside debug mode only the three fixed targets 0.040, 0.060 and 0.210 must
                // exist.
                if   (
                         Globals.PulsegenCalValueStatic.ContainsKey(0.040) &&
                         Globals.PulsegenCalValueStatic.ContainsKey(0.060) &&
                         Globals.PulsegenCalValueStatic.ContainsKey(0.210)
                     )
                {
                    calSetExists = true;
                }
                else
                {
                    calSetExists = false;
                }

                return calSetExists;
        }

        // Method definition for Class Cust_Statics
        //
        // Returns the pulsegen command value for the given
        // scopeVampChange value.
        public static double PulsegenCalValuesExtraction(
            TestStepLib.Evaluator eval,
            TestStepLib.Test test,
            String targetScopeVamp)
        {
              double pulsegenCmnd = 0;

              foreach (KeyValuePair<Double, Double> entry in Globals.PulsegenCalValueStatic)
              {
                 // Matches by value, so "0.04" and "0.040" both match; returns 0 when no key
                 // matches.
                 if (entry.Key == Convert.ToDouble(targetScopeVamp))
                  {
                     pulsegenCmnd = entry.Value;
                  }
              }
                return pulsegenCmnd;
        }

        // Method definition for class Cust_Statics().
        // 
        // Writes the calibration values from the registry to system level 
        // configuration variables, for use later in the code.  Needed because
        // the calibration values are in the registry, and must be accessible by 
        // common 'per test run' variables.
        public static void
             LoadRegistryPulsegenCalibrationToConfigVarStatic()
        {
            String pulsegenCalKeyName = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA\\PulsegenCal";
            RegistryKey calDataKey = Registry.CurrentUser.OpenSubKey(pulsegenCalKeyName);
            Dictionary<Double, Double> targets = new Dictionary<Double, Double>();
            String debugInterpolationKeyName = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA\\PulsegenCal\\DebugInterpolation";
            RegistryKey calDbgIntrplKey = Registry.CurrentUser.OpenSubKey(debugInterpolationKeyName);
            Dictionary<Double, Double> interpolatedEntries = new Dictionary<Double, Double>();

            //If we're doing a full parametrized calibration sweep with debug enabled this is where we'll detect that and act accordingly
            if ((calDbgIntrplKey != null) && (calDataKey != null))
            {
                String dbgCalIntrplStatus = (String)calDbgIntrplKey.GetValue("DebugCalibrationAndInterpolationStatus");
                String regPulsegenStatus = (String)calDataKey.GetValue("PulsegenCalStatus");

                //First Case: Both calibration and interpolation are good
                if ((dbgCalIntrplStatus == "Success") && (regPulsegenStatus == "Success"))
                {
                    //Set to a decimal type so that I may use the Math.Round() method on the data I get from the registry
                    decimal calSteps = Math.Round(Convert.ToDecimal(calDbgIntrplKey.GetValue("DebugCalSteps")),3);
                    cfgVar.SetVariable("PulsegenCalibrationStatus", "Success");
                    cfgVar.SetVariable("DebugCalibrationAndInterpolationStatus", "Success");
                    cfgVar.SetVariable("VthreshDebugResponsetoInconsistentSteps",calSteps.ToString());

                    //We know it exists so let's get the data we need, put it in the config variables and save it in the run local dictionary.
                    String interpolatedValuesKeyName = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA\\PulsegenCal\\DebugInterpolation\\InterpolatedValues";
                    // CreateSubKey creates an empty key when it is missing, which leaves an empty
                    // dictionary as the calibration set.
                    RegistryKey calDbgIntrplValKey = Registry.CurrentUser.CreateSubKey(interpolatedValuesKeyName);

                    if (calDbgIntrplValKey != null)
                    {
                        foreach (String name in calDbgIntrplValKey.GetValueNames())
                        {
                            String value = (String)calDbgIntrplValKey.GetValue(name);
                            cfgVar.SetVariable(name, value);
                            // Names and values must parse as numbers; a duplicate key after
                            // parsing makes Add throw.
                            interpolatedEntries.Add(Convert.ToDouble(name), Convert.ToDouble(value));
                        }

                        calDbgIntrplValKey.Close();

                        //Replace the calibration values with the interpolated values read from the registry.
                        Globals.PulsegenCalValueStatic = interpolatedEntries;
                    }
                }
                //Second Case: There was an issue with the Calibration and/or Interpolation
                else if ((dbgCalIntrplStatus == "Failed") || (regPulsegenStatus == "Failed"))
                {

                    cfgVar.SetVariable("PulsegenCalibrationStatus", "Failed");
                    cfgVar.SetVariable("DebugCalibrationAndInterpolationStatus", "Failed");
                    cfgVar.SetVariable("VthreshDebugResponsetoInconsistentSteps", "null");             
                }
                //Close the registy keys we no longer need
                calDbgIntrplKey.Close();
                calDataKey.Close();
            }
            else if ((calDbgIntrplKey == null) && (calDataKey != null))
            {

                //Check that the calibration was done properly
                String regPulsegenStatus = (String)calDataKey.GetValue("PulsegenCalStatus");
                if (regPulsegenStatus == "Success")
                {

                    cfgVar.SetVariable("PulsegenCalibrationStatus", "Success");
                    cfgVar.SetVariable("DebugCalibrationAndInterpolationStatus", "null"); 

                    //Get the keyName and open the CurrentUser's registry to build my reading from the standard calibration, then read the targets in.
                    String targetKeyName = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA\\PulsegenCal\\Target";
                    // As above, a missing Target key is created, giving an empty target set.
                    RegistryKey regPulsegenTargetKey = Registry.CurrentUser.CreateSubKey(targetKeyName);

                    if (regPulsegenTargetKey != null)
                    {
                        foreach (String name in regPulsegenTargetKey.GetValueNames())
                        {
                            String value = (String)regPulsegenTargetKey.GetValue(name);
                            cfgVar.SetVariable(name, value);
                            targets.Add(Convert.ToDouble(name), Convert.ToDouble(value));
                        }
                        Globals.PulsegenCalValueStatic = targets;
                    }
                    // Called outside the null check, so a null key throws here.
                    regPulsegenTargetKey.Close();

                }
                else if (regPulsegenStatus == "Failed")
                {
                    cfgVar.SetVariable("PulsegenCalibrationStatus", "Failed");
                }
                //Close the registy keys we no longer need
                calDataKey.Close();
                // These are reset after either status, overwriting the values just set in the
                // success case.
                cfgVar.SetVariable("DebugCalibrationAndInterpolationStatus", "null");
                cfgVar.SetVariable("VthreshDebugResponsetoInconsistentSteps", "null");    
            }          
        }

        /// <summary>
        /// This Subroutine is used to setup measurement Histogram settings for the scope
        /// </summary>
        public static void HistogramSetup(string mode, string VertOrHorzAxis, int histSize, string scaleSource, double topLimit,
            double bottomLimit, double leftLimit, double rightLimit)
        {
            try
            {
                Sicl io = AgilentATE.Framework.FW.IO.Scope;
                //Send different commands
                io.Output((":HISTOGRAM:MODE " + mode));
                // Limits are formatted with a dot decimal separator whatever the culture.
                io.Output((":HISTOGRAM:SCALE:SIZE " + histSize));
                io.Output((":HISTOGRAM:WINDOW:SOURCE " + scaleSource));
                io.Output((":HISTOGRAM:WINDOW:LLIMIT " + leftLimit.ToString(CultureInfo.InvariantCulture)));
                io.Output((":HISTOGRAM:WINDOW:RLIMIT " + rightLimit.ToString(CultureInfo.InvariantCulture)));
                io.Output((":HISTOGRAM:WINDOW:BLIMIT " + bottomLimit.ToString(CultureInfo.InvariantCulture)));
                io.Output((":HISTOGRAM:WINDOW:TLIMIT " + topLimit.ToString(CultureInfo.InvariantCulture)));
                io.Output((":HISTOGRAM:AXIS " + VertOrHorzAxis));
            }
            catch (Exception e)
            {
                // Wraps any I/O error with this method's name; the original exception is not kept
                // as the inner exception.
                throw new Exception("Error thrown: \n" + e.Message + "\nfrom Cust_Statics->HistogramSetup");
            }
        }


        /// <summary>
        /// This function finds total sample size accordings to Technote to reach the correct sample size without having
        /// to go out of the RTE go get data to determine the sample size.
        /// </summary>
        public static double RealTimeEyeNumberOfPointsRequirements(string TestPattern, int samplesNeeded, double samplingRate, double dataRate)
        {
            Double size = 0;
            // HFTP needs seven samples per required sample and MFTP fourteen; any other pattern
            // gives size 0.
            if ((TestPattern == "HFTP"))
                size = 7 * samplesNeeded;
            else if ((TestPattern == "MFTP"))
                size = 7 * samplesNeeded * 2;
            // Example: HFTP with 1000 samples gives 7000 + 130000 = 137000. The sampling and data
            // rates are not used.
            return size + 130000;
        }

    }
}
