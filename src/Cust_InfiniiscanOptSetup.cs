using System;
using System.Globalization;
using Agilent.AgilentATE;
using Agilent.AgilentATE.AgtLib;
using Agilent.AgilentATE.Framework;
using TestStepLib;
using TestStepLib.Steps;
using AgtAppUtilClass;


namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// Test step that turns the scope's serial pattern trigger on or off, or restores earlier
    /// settings, but only when the installed options include "SWT".
    /// </summary>
    public class Cust_InfiniiscanOptSetup : TestStep
    {
        //User Config Parameter Variables
        [System.Xml.Serialization.XmlAttribute]
        public string attribTestPattern = "";
        [System.Xml.Serialization.XmlAttribute]
        public string attribInfiniiscanSerialSwitch = "";
        [System.Xml.Serialization.XmlAttribute]
        public string attribTriggerSource = "";
        [System.Xml.Serialization.XmlAttribute]
        public string attribGeneration = "";
        [System.Xml.Serialization.XmlAttribute]
        public string attribMemoryDepth = "";
        [System.Xml.Serialization.XmlAttribute]
        public string attribClockRecovery = "";
        /// <summary>
        /// Working copies of the attributes above, filled by ParseUserConfigVars after variable
        /// substitution; the step reads these, not the raw attributes.
        /// </summary>
        string TestPattern = "";
        string InfiniiscanSerialSwitch = "";
        string TriggerSource = "";
        string Generation = "";
        string ClockRecovery = "";
        //Local Variables
        int memoryDepth;
        decimal DUTNominalFreq;
        decimal loopBW;
        decimal dampingFactor;
        /// <summary>
        /// Backups taken on the "ON" path; static, so that the "RECOVERY" step, another instance,
        /// writes them back to the scope.
        /// </summary>
        static string originalInfiniiscanMode = "";
        static string originalClockRecoveryMethod = "";
        static string originalMemoryDepth = "";
        //External I/O Resource
        AgtAppUtilClass.Sicl ScopeIO;
        //Constructor
        public Cust_InfiniiscanOptSetup() { }

        //Returns the proper trigger search pattern based upon the trigger 
        //input channel and the test pattern used
        public string TriggerSearchString
        {
            // Returns an empty string for any source other than channel 1 or 3, for any unlisted
            // pattern, and for every pattern except HFTP and MFTP.
            get
            {
                string triggerSearchString = "";

                // The comparison ignores case for the source but not for the pattern, so "hftp"
                // yields an empty string.
                if (TriggerSource.ToUpper() == "CHANNEL1" || TriggerSource.ToUpper() == "CHAN1")
                {
                    switch (TestPattern)
                    {
                        case "HFTP":
                            triggerSearchString = "10101010101010101010101010101010101010101010101010101010101010101010101010101010";
                            break;
                        case "MFTP":
                            triggerSearchString = "11001100110011001100110011001100110011001100110011001100110011001100110011001100";
                            break;
                        case "LFTP":
                            triggerSearchString = "";
                            break;
                        case "LBP":
                            triggerSearchString = "";
                            break;
                        case "COMP":
                            triggerSearchString = "";
                            break;
                        case "LFSCP":
                            triggerSearchString = "";
                            break;
                        case "LTDP":
                            triggerSearchString = "";
                            break;
                        case "HTDP":
                            triggerSearchString = "";
                            break;
                        case "SSOP":
                            triggerSearchString = "";
                            break;
                    }
                }

                // The channel 3 strings are the bitwise inverse of the channel 1 strings, so the
                // two channels carry opposite polarity of the same lane.
                if (TriggerSource.ToUpper() == "CHANNEL3" || TriggerSource.ToUpper() == "CHAN3")
                {
                    switch (TestPattern)
                    {
                        // 80 characters of alternating bits, starting with 0 here and with 1 on
                        // channel 1.
                        case "HFTP":
                            triggerSearchString = "01010101010101010101010101010101010101010101010101010101010101010101010101010101";
                            break;
                        case "MFTP":
                            triggerSearchString = "00110011001100110011001100110011001100110011001100110011001100110011001100110011";
                            break;
                        case "LFTP":
                            triggerSearchString = "";
                            break;
                        case "LBP":
                            triggerSearchString = "";
                            break;
                        case "COMP":
                            triggerSearchString = "";
                            break;
                        case "LFSCP":
                            triggerSearchString = "";
                            break;
                        case "LTDP":
                            triggerSearchString = "";
                            break;
                        case "HTDP":
                            triggerSearchString = "";
                            break;
                        case "SSOP":
                            triggerSearchString = "";
                            break;
                    }
                }

                return triggerSearchString;
            }
        } // End of TriggerSearchString

        //Sets the proper clock recovery method.
        public void ClockRecoverySettings()
        {
            try
            {
                ScopeIO = FW.IO.Scope;

                // Any other generation string leaves the rate, bandwidth and damping at zero or at
                // the values from an earlier run.
                if (Generation == "Gen I")
                {
                    // 1.5 times 1e9 gives a nominal rate of 1.5e9, with a loop bandwidth of 3e6,
                    // which is the rate divided by 500.
                    DUTNominalFreq = (decimal)1.5 * Convert.ToDecimal(1e9);
                    loopBW = Convert.ToDecimal(3e6);
                    dampingFactor = Convert.ToDecimal(0.707);
                }
                else if (Generation == "Gen II")
                {
                    // 3.0e9 with a 6e6 loop bandwidth keeps the same 500 to 1 ratio as Gen I.
                    DUTNominalFreq = 3.0m * Convert.ToDecimal(1e9);
                    loopBW = Convert.ToDecimal(6e6);
                    dampingFactor = Convert.ToDecimal(0.707);
                }

                //Set the clock recovery method
                //Velmevio Software will also set the clock recovery method for the channels used to setup the source for the
                //Infiniiscan:Serial parameters. If the IScan source is set first, the source channel clock recovery method will be
                //overwritten thereby corrupting the display, or affecting testing measurements.

                if (ClockRecovery == "SOPLL")
                {
                    //Induced Divergence 2nd Order Clock Recovery is used
                    ScopeIO.Output(":MEASure:CLOCK:METHOD SOPLL," + DUTNominalFreq.ToString(CultureInfo.InvariantCulture) + "," + loopBW.ToString(CultureInfo.InvariantCulture) + "," + dampingFactor.ToString(CultureInfo.InvariantCulture));
                }
                else if (ClockRecovery == "CONST")
                {
                    //Constant Nominal Rate Clock Recovery is used
                    ScopeIO.Output(":MEASure:CLOCk:METHod fixed,semi," + DUTNominalFreq.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception except)
            {
                // Rethrown so the caller reports it and cancels the test instead of enabling the
                // serial trigger without clock recovery.
                throw new Exception("Error thrown: \n" + except.Message + "\nfrom Cust_InfiniiscanOptSetup->ClockRecoverySettings");
            }
        }
        // End of ClockRecoverySettings

        ///////////////////////////////////////////////////////////////
        // Description:  First, make Program inherit from TestStep
        //               Do NOT change the calling parameters
        //               Next, override ImplementPerformStep() 
        //               Do NOT change the return type (bool)
        // 
        //               ImplementPerformStep() runs the test.
        // Passed      : No parameters
        // Returns     : bool 
        // Throws      : Any exceptions that might occur
        //               Feel free to trap any exceptions and throw
        //               your own.
        ///////////////////////////////////////////////////////////////
        public override bool ImplementPerformStep()
        {
            try
            {
                // Must run first; the option check and serial control read only the parsed fields.
                ParseUserConfigVars();

                // Without the "SWT" option the step does nothing and still reports its base
                // result.
                if (InfiiniscanOptCheck() == true)
                {
                    InfiiniscanSerialControl();
                }
            }
            catch (Exception except)
            {
                // Failures become a message rather than a failed step; the return value below does
                // not reflect them.
                UserMsg.Tell("Error thrown: \n" + except.Message + "\nfrom Cust_InfiniiscanOptSetup", UserMsg.EMsgType.Error);
            }

            // Tell the step engine we were succesfull otherwise we'll generate a fail
            return base.ImplementPerformStep();
        }

        /// <summary>
        /// Static so other steps can ask for the option without an instance; query errors are
        /// rethrown with this method's name added.
        /// </summary>
        public static bool InfiiniscanOptCheck()
        {
            bool InfiniiscanOpt = false;

            try
            {
                AgtAppUtilClass.Sicl ScopeIO;
                string usedOpt;
                string[] Opt;

                ScopeIO = AgilentATE.Framework.FW.IO.Scope;
                usedOpt = ScopeIO.Query("*OPT?");
                // The *OPT? reply is comma separated; each entry, trimmed of spaces and the reply's
                // terminator, must match "SWT" exactly.
                Opt = usedOpt.Split(',');

                foreach (string element in Opt)
                {
                    if (element.Trim() == "SWT")
                    {
                        InfiniiscanOpt = true;
                    }
                }
            }
            catch (Exception except)
            {
                throw new Exception("Error thrown: \n" + except.Message + "\nFrom Cust_InfiniiscanOptSetup->InfiiniscanOptCheck");
            }

            return InfiniiscanOpt;
        } // End of InfiiniscanOptCheck

        // The intent is to parse the parameters from the UI to some format understandable by the instrument.
        public void ParseUserConfigVars()
        {
            //Test Pattern
            TestPattern = this.Eval.SubstituteVars(attribTestPattern);
            //Infiniscan Serial On or Off
            InfiniiscanSerialSwitch = this.Eval.SubstituteVars(attribInfiniiscanSerialSwitch);
            //Trigger Source
            TriggerSource = this.Eval.SubstituteVars(attribTriggerSource);
            //Generation
            Generation = this.Eval.SubstituteVars(attribGeneration);
            //MemoryDepth
            memoryDepth = this.Eval.StringToInt(attribMemoryDepth);
            //Clock Recovery
            ClockRecovery = this.Eval.SubstituteVars(attribClockRecovery);
        } // End of ParseUserConfigVars

        /// <summary>
        /// "ON", "OFF" and "RECOVERY" are matched case-sensitively; any other value sends nothing
        /// but still disconnects the scope.
        /// </summary>
        public void InfiiniscanSerialControl()
        {
            try
            {
                ScopeIO = FW.IO.Scope;

                if (InfiniiscanSerialSwitch == "ON")
                {
                    //Back up the original settings
                    originalInfiniiscanMode = ScopeIO.Query(":ISCAN:MODE?");
                    // The clock method is saved before ClockRecoverySettings changes it so
                    // "RECOVERY" can send it back verbatim.
                    originalClockRecoveryMethod = ScopeIO.Query(":measure:clock:method?");
                    originalMemoryDepth = ScopeIO.Query(":ACQuire:POINts?");
                    //Set-up the clock recovery to current Gen
                    ClockRecoverySettings();
                    //Set the memory depth
                    ScopeIO.Output(":ACQuire:POINts " + memoryDepth);
                    //Set-up the Infiniscan Serial Test
                    ScopeIO.Output(":ISCAN:MODE Serial");
                    // Clock recovery is set before the source, as the comment in
                    // ClockRecoverySettings requires, so the source channel's method is not
                    // overwritten.
                    ScopeIO.Output(":ISCan:SERial:SOURce " + TriggerSource);
                    // An empty search string is still sent, inside quotes, for patterns that have
                    // no defined bit sequence.
                    ScopeIO.Output(":ISCan:SERial:PATTern \"" + TriggerSearchString + "\"");
                }
                else if (InfiniiscanSerialSwitch == "OFF")
                {
                    //Turn off Infiniiscan
                    ScopeIO.Output(":ISCAN:MODE OFF");
                    // Turning the mode off also resets clock recovery to fixed automatic rather
                    // than to the saved method.
                    ScopeIO.Output(":MEASure:CLOCK:METHOD FIXED,AUTo");
                }
                else if (InfiniiscanSerialSwitch == "RECOVERY")
                {
                    //Return the original values
                    ScopeIO.Output(":ISCAN:MODE " + originalInfiniiscanMode);
                    // The saved query replies are sent back unchanged, including any trailing
                    // newline they carry.
                    ScopeIO.Output(":MEASure:CLOCK:METHOD " + originalClockRecoveryMethod);
                    ScopeIO.Output(":ACQuire:POINts " + originalMemoryDepth);
                }
            }
            catch (Exception except)
            {
                UserMsg.Tell("Error thrown: \n" + except.Message + "\nFrom Cust_InfiniiscanOptSetup->InfiiniscanSerialControl", UserMsg.EMsgType.Error);
                // Unlike the other handlers, a failure here cancels the whole test.
                Test.CancelTest();
            }
            finally
            {
                // Runs even after cancelling; if FW.IO.Scope threw, ScopeIO still holds the
                // previous value.
                ScopeIO.Disconnect();
            }
        } // End of InfiiniscanSerialControl
    }
}
