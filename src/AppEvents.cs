/*
 * Handles the test application's lifecycle events. At startup it probes the oscilloscope for its
 * highest sample rate and memory depth, seeds configuration variables, and installs the
 * MWArray.dll assembly into the global assembly cache. Later hooks run for each trial to set a
 * comment label and the current connection from configuration flags, and to refuse projects saved
 * by versions 2.0 and 2.1. The probed maxima are kept in Globals, where mAdjustControlValidRange
 * can use them to hide combo-box choices outside the supported range.
 */
using System;
using System.Security.Cryptography;

using TestStepLib;
using TestStepLib.Objects;

using AgilentATE.Framework;

namespace Agilent.Velmevio.Apps.SATA2
{
    public class AppEvents : AppEventSink
    {
        // variable naming convention prefix:
        //		"m" indicates a member variable
        //		"s" indicates a static variable
        private const double mDeepMemoryRequired	= 1000000;  // 1Mpts
        private const double mMinSampleRate			= 1.0;		// Avoid division by zero errors
        private const double mMinMemoryDepth		= 1.0;		// Avoid division by zero errors

        /// <summary>
        /// Names of the user configuration combos whose choice lists are clipped to the probed
        /// scope limits.
        /// </summary>
        private const string mMemDepthVariable = "MemoryDepth";
        private const string mSRateVariable = "SRate";

        SiclDevice mScopeDevice;
        int previousTrial =1;
        /// <summary>
        /// Shared configuration singleton that OnStartingTrial reads and writes.
        /// </summary>
        Config cfgVar = Config.GetInstance();

        public AppEvents()
        {
            

        }

        /// <summary>
        /// Order matters here. The scope is probed before SetConfigureVariables runs, and the
        /// assembly install happens last, so a probe failure reported inside
        /// mCheckScopeCapabilities does not stop the rest of startup.
        /// </summary>
        public override void OnAppStartup()
        {

            mScopeDevice = new SiclDevice();
            mScopeDevice.FormattedAddress = Settings.GetInstance().GetScopeAddress();

            mCheckScopeCapabilities();

            SetConfigureVariables();

            // The code below will import the 
            // .net assembly to GAC
            // This is needed for the .Net/MATLAB connection
            System.EnterpriseServices.Internal.Publish pubAPI = new System.EnterpriseServices.Internal.Publish();

            // The install path depends on the scope frame version: version 1 or later uses the
            // shared user-defined functions folder, and older frames use a folder under C:\scope.
            if (FW.IO.Scope.FrameVersion >= 1)
            {
                pubAPI.GacInstall("C:\\Documents and Settings\\All Users\\Documents\\Velmevio\\User-Defined Functions\\MWArray.dll");
            }
            else
            {
                pubAPI.GacInstall("C:\\scope\\MATLAB\\MWArray.dll");
            }
            
        }

        

        public override void OnStartingRun()
        {   

            base.OnStartingRun();
        }

        public override void OnStartingTrial()
        {
            // The string comparison is exact, so only "True" selects the debug comment label; any
            // other value, including "true", gives the plain "Comments" label.
            if (cfgVar.GetVariable("UserDebugMode") == "True")
                cfgVar.SetVariable("VthreshMaxResponseComments", "Comments(last failed Vthresh debug waveform)");
            else
                cfgVar.SetVariable("VthreshMaxResponseComments", "Comments");

            // If either attenuator flag is exactly "true", the current connection switches to the
            // attenuator connection before the base trial setup runs; otherwise the connection is
            // left unchanged.
            if (cfgVar.GetVariable("StartedAttenuatorsConnections") == "true" || cfgVar.GetVariable("StartedAttenuatorsConnectionsForVthreshOnly") == "true")
            {
                TestStepLib.Settings.GetInstance().SetSetting("CurrentConnection", "DUT_FERT_Attenuator_Connection");
            }

            base.OnStartingTrial();
        }

        public override void OnControlChanging(OneOfNCombo cbo)
        {

            base.OnControlChanging(cbo);
        }
        #region Load Project


        /// <summary>
        /// Rejects only projects whose version is 2.0 or 2.1. For example, 2.1 returns false, while
        /// 2.2, 1.5 and 3.0 all load.
        /// </summary>
        public override bool OnLoadProject(Version appVersion)
        {
              if ((appVersion.Major == 2) && (appVersion.Minor < 2))
                  return false;
            else
                return true;
        }
        #endregion

		/// <summary>
		/// Adjust valid sample rate and memory values based on memory setting.
		/// </summary>
        private void mAdjustControlValidSets()
        {
            // The limits come from the values stored by mCheckScopeCapabilities, so this is
            // meaningful only after startup probing has succeeded; otherwise the Globals values
            // are whatever they held before.
            mAdjustControlValidRange(mSRateVariable, mMinSampleRate, Globals.MaxSRate);

            mAdjustControlValidRange(mMemDepthVariable, mMinMemoryDepth, Globals.MaxMemoryAtFullSampleRate);
        }
        private void mAdjustControlValidRange(string VariableName, double min, double max)
        {
            // A config name that is not found returns null, and the method then does nothing.
            OneOfNCombo oneOfNCombo = UserConfigs.GetInstance().GetConfig(VariableName);

            if (oneOfNCombo != null)
            {
                oneOfNCombo.Max = max;
                oneOfNCombo.Min = min;

                double val;
                // Choices outside [min, max] are hidden, but choices inside are never set back to
                // shown, so a choice hidden earlier stays hidden. Each Value must parse as a
                // double or Double.Parse throws.
                foreach (Choice choice in oneOfNCombo.Choices)
                {
                    val = Double.Parse(choice.Value);
                    if ((val > max) || (val < min))
                        choice.Show = false;
                }
                oneOfNCombo.UpdateChoices();
            }
        }
        /// <summary>
        /// Resets the scope and asks for a very high sample rate and point count. It then reads
        /// back what the scope actually set and stores those values as the maxima. The deep-memory
        /// tests are enabled when the read-back depth reaches 1,000,000 points.
        /// </summary>
        private void mCheckScopeCapabilities()
        {
            AgtAppUtilClass.Sicl scopeSicl = FW.IO.Scope;

            try
            {
                scopeSicl.Connect(); //connect

                scopeSicl.Output(":SYSTEM:PRESET"); // set scope to default settings:
                scopeSicl.Output("ACQ:SRATE 40E+9"); // increase scope default sample rate
                scopeSicl.Output("ACQ:POINTS 2.05E+9"); // increase scope default memory depth
                // Clears the error queue after the setup commands, so errors from them are not
                // left for later queries.
                scopeSicl.ClearErrorQueue();

                Globals.MaxSRate = scopeSicl.QueryDouble(":ACQ:SRATE?");
                Globals.MaxMemoryAtFullSampleRate = scopeSicl.QueryDouble(":ACQ:POINTS?");
                Globals.ShowDeepMemoryTests = (Globals.MaxMemoryAtFullSampleRate >= mDeepMemoryRequired);
            }
            catch (Exception e)
            {
                // Any failure is only shown to the user; startup continues, and the Globals maxima
                // keep their previous values.
                TestStepLib.AppDebug.ShowException(e, "Error checking scope capabilities", "Error checking scope capabilities");
            }
            finally
            {
                // The scope is disconnected whether or not the probe succeeded.
                if (scopeSicl != null)
                    scopeSicl.Disconnect();
                
            }
        }
        /// <summary>
        /// Seeds fixed default values into Config and the evaluator. It runs at startup after the
        /// scope probe, and LoadPulsegenCalSettings later reads GenericScopeVppDiffSettings from
        /// here.
        /// </summary>
        public void SetConfigureVariables()
        {
           
            TestStepLib.Config.GetInstance().SetVariable("GenericScopeVppDiffSettings" ,"300");
            TestStepLib.Config.GetInstance().SetVariable("JTF" ,"1.55E+6");
            TestStepLib.Config.GetInstance().SetVariable("DampingFactor" ,"0.707");

            TestStepLib.Evaluator.Instance.SetVar("VthreshDebugResponsetoInconsistentStepsUpperBoundary", "0.210");
            TestStepLib.Evaluator.Instance.SetVar("VthreshDebugResponsetoInconsistentStepsLowerBoundary", "0.040");

        }
    }
}
