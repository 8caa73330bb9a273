/*
 * Checks that an oscilloscope registers a trigger, driving a pulse generator when needed, as one
 * step of a test plan. ImplementPerformStep first loads every numeric and text setting from the
 * XML attributes. It then runs either the FERT check, which re-arms the pulse generator between
 * scope polls, or the BIST check, which only polls the scope and lets the operator retry.
 * VerifyTrigger and AttemptTriggerSearch share the isTriggerRegistered flag: once a poll reads
 * "+1" the flag stays set until a method resets it, and that ends every later poll loop. Failures
 * show a critical dialog and cancel the test rather than returning an error.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using TestStepLib;
using AgtAppUtilClass;
using AgilentATE.TestPlanAPI;

namespace Agilent.Velmevio.Apps.SATA2
{
    using System.Xml.Serialization;

    public class Cust_AttemptTriggerSearch : TestStepLib.Steps.TestStep
    {
        #region Variables

        /// <summary>
        /// Shared configuration store; BIST mode reads CurrentTestPattern from it to name the
        /// missing signal in the retry prompt.
        /// </summary>
        Config cfgVar = Config.GetInstance();

        /// <summary>
        /// Each method that uses these connections fetches them again from the framework and
        /// disconnects them in its finally block; VerifyTrigger and RepeatPulsegenFire use whatever
        /// the calling method connected.
        /// </summary>
        Sicl     PulseIO;
        Sicl     ScopeIO;

        /// <summary>
        /// Stimulus frequencies per generation as parsed from the attributes;
        /// PulseGeneratorFrequency scales them by 1E+09 into the value sent with a Hz suffix.
        /// </summary>
        decimal  nPulsegenStimulusFreqGen1;
        decimal  nPulsegenStimulusFreqGen2;
        /// <summary>
        /// Search window and step, both in parts per million of PulseGeneratorFrequency.
        /// </summary>
        int      nPulsegenFreqRangeTrigAttemptPPM;
        int      nPulsegenFreqTrigAttemptStepResolutionPPM;
        /// <summary>
        /// Number of stop/start re-arm cycles RepeatPulsegenFire issues per call; each cycle waits
        /// 3 seconds, and zero or a negative count skips them.
        /// </summary>
        int      nPulsegenRefirePerTrigger;
        
        /// <summary>
        /// Set by a "+1" reply from the scope and never cleared by VerifyTrigger itself, so each
        /// search method resets it before polling.
        /// </summary>
        bool     isTriggerRegistered = false;

        string   Generation = "";
        string   TestPatternToValidate = "";
        string   TestMode = "";

        /// <summary>
        /// Frequency at which the last AttemptTriggerSearch saw a trigger; 0 means none yet, and
        /// then the search starts from the configured stimulus frequency.
        /// </summary>
        decimal  currentPulsegenFrequency = 0;
        /// <summary>
        /// Backing value for PulseGeneratorFrequency; the getter overwrites it whenever Generation
        /// is "Gen I" or "Gen II".
        /// </summary>
        decimal  pulsegenFreq;

        #region Test Parameter Attributes

        /// <summary>
        /// attribGeneration
        /// </summary>
        [XmlAttribute()]
        public string attribGeneration = "";

        /// <summary>
        /// attribPulsegenStimulusFreqGen1
        /// </summary>
        [XmlAttribute()]
        public string attribPulsegenStimulusFreqGen1 = "";

        /// <summary>
        /// attribPulsegenStimulusFreqGen2
        /// </summary>
        [XmlAttribute()]
        public string attribPulsegenStimulusFreqGen2 = "";
        
        /// <summary>
        /// attribPulsegenFreqRangeTrigAttempt
        /// </summary>
        [XmlAttribute()]
        public string attribPulsegenFreqRangeTrigAttemptPPM = "";

        /// <summary>
        /// attribPulsegenFreqTrigAttempStepResolution
        /// </summary>
        [XmlAttribute()]
        public string attribPulsegenFreqTrigAttemptStepResolutionPPM = "";

        /// <summary>
        /// attribPulsegenRefirePerTrigger
        /// </summary>
        [XmlAttribute()]
        public string attribPulsegenRefirePerTrigger = "";

        /// <summary>
        /// attribTestPatternToValidate
        /// </summary>
        [XmlAttribute()]
        public string attribTestPatternToValidate = "";

        /// <summary>
        /// attribTestMode
        /// </summary>
        [XmlAttribute()]
        public string attribTestMode = "";

        #endregion

        #endregion

        #region Constructors
        
        public Cust_AttemptTriggerSearch()
        {
            
        }

        #endregion

        #region Properties

        /// <summary>
        /// The getter recomputes from the stimulus setting of the matching generation, so a value
        /// given to the setter is returned only when Generation is neither "Gen I" nor "Gen II".
        /// Example: Generation "Gen I" with a Gen1 setting of 1.5 yields 1.5 × 1E+09 = 1500000000.
        /// </summary>
        public decimal PulseGeneratorFrequency
        {
            set
            {
                pulsegenFreq = value;
            }
            get
            {
                if (Generation == "Gen I")
                {
                    pulsegenFreq = nPulsegenStimulusFreqGen1 * Convert.ToDecimal(1E+09);
                }
                else if (Generation == "Gen II")
                {
                    pulsegenFreq = nPulsegenStimulusFreqGen2 * Convert.ToDecimal(1E+09);
                }
                return pulsegenFreq;
            }
        }

        /// <summary>
        /// Converts the step size from ppm to Hz: 100 ppm at 1500000000 Hz gives 100 × 1500000000 /
        /// 1000000 = 150000 Hz.
        /// </summary>
        public decimal PulseGeneratorSearchStepResInFreq
        {
            get
            {
                return (nPulsegenFreqTrigAttemptStepResolutionPPM * PulseGeneratorFrequency) / Convert.ToDecimal(1E+06);
            }
        }

        /// <summary>
        /// Converts the search window from ppm to Hz the same way; 5000 ppm at 1500000000 Hz gives
        /// 7500000 Hz, so with 150000 Hz steps the upward sweep covers at most 50 steps.
        /// </summary>
        public decimal PulseGeneratorTrigSearchRangeInFreq
        {
            get
            {
                return (nPulsegenFreqRangeTrigAttemptPPM * PulseGeneratorFrequency) / Convert.ToDecimal(1E+06);
            }
        }

        #endregion


        #region Overrides
        
        /// <summary>
        /// This method returns the step return result
        /// </summary>
        public override bool ImplementPerformStep()
        {
            try
            {
                // Parsing runs on every execution, so an empty or non-numeric attribute throws
                // here even in BIST mode, which never uses the pulse generator values; the catch
                // reports it and cancels the test.
                ParseUserConfigVars();
                // The bool results of both checks are ignored here because each cancels the test
                // itself when no trigger is found; a TestMode other than "FERT" or "BIST" runs
                // neither check.
                if (TestMode == "FERT")
                {
                    AttemptTriggerFERTMode();
                }
                else if (TestMode == "BIST")
                {
                    AttemptTriggerBISTMode();
                }
            }
            catch (Exception e)
            {
                UserMsg.Tell("Error thrown: \n" + e.Message + "\nFrom Cust_AttemptTriggerSearch", UserMsg.EMsgType.mtDsp_DlgCritical);
                Test.CancelTest();
            }
            // The base result is returned in every case; failure is signalled only through
            // Test.CancelTest, not through this return value.
            return base.ImplementPerformStep();
        }
        #endregion

        /// <summary>
        /// Sets the pulse generator to its start frequency and checks for a trigger. If none is
        /// seen, it sweeps the frequency upward in PulseGeneratorSearchStepResInFreq steps until
        /// VerifyTrigger succeeds or the window end is reached. The frequency that produced the
        /// trigger is kept in currentPulsegenFrequency as the start point for the next call. The
        /// method returns nothing, so failure shows up only as a cancelled test.
        /// </summary>
        public void AttemptTriggerSearch()
        {
            try
            { 
                // Reset so that VerifyTrigger actually polls; a flag left true from an earlier
                // call would make it report success without a new trigger.
                isTriggerRegistered = false;

                if (currentPulsegenFrequency != 0)
                {
                    // Reuses the last successful frequency; whether the getter returns it depends
                    // on Generation, as described on PulseGeneratorFrequency.
                    PulseGeneratorFrequency = currentPulsegenFrequency;
                }

                ScopeIO = AgilentATE.Framework.FW.IO.Scope;
                PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");
                
                ScopeIO.Connect();
                PulseIO.Connect();

                // The re-arm cycles run before the frequency is set, then one more stop/start arms
                // the generator at the new frequency.
                RepeatPulsegenFire(ref PulseIO);
                PulseIO.Output(":FREQ " + PulseGeneratorFrequency.ToString(CultureInfo.InvariantCulture) + "Hz");
                PulseIO.Output(":ARM:Stop");
                PulseIO.Output(":ARM:Start");

                if (!VerifyTrigger()) //VerifyTrigger() returns "false"
                {
                    // The window is measured from the start frequency, e.g. 1500000000 Hz plus
                    // 7500000 Hz ends the sweep at 1507500000 Hz.
                    decimal pulsegenSearchRangeEndFrequency = PulseGeneratorFrequency + PulseGeneratorTrigSearchRangeInFreq;
                    decimal pulsegenCurrentFrequency = PulseGeneratorFrequency;
                    // Each VerifyTrigger call can take several seconds, and it leaves
                    // isTriggerRegistered true once a trigger is found. The sweep only goes upward;
                    // reaching the edge of the range without a trigger cancels the test.
                    while (pulsegenCurrentFrequency < pulsegenSearchRangeEndFrequency && VerifyTrigger() == false)
                    {
                        RepeatPulsegenFire(ref PulseIO);

                        // The step is derived from PulseGeneratorFrequency, not from the current
                        // sweep frequency, so it stays the same size on every pass.
                        pulsegenCurrentFrequency += PulseGeneratorSearchStepResInFreq;
                        PulseIO.Output(":FREQ " + pulsegenCurrentFrequency.ToString(CultureInfo.InvariantCulture) + "Hz");
                        PulseIO.Output(":ARM:Stop");
                        PulseIO.Output(":ARM:Start");
                    }
                    // The loop also exits when the window end is reached, so the flag, not the
                    // frequency, tells which exit happened.
                    if (isTriggerRegistered == false)
                    {
                        throw new TriggerNotFoundException("From Cust_AttemptTriggerSearch->AttemptTriggerSearch: Trigger Not Found. Test will be cancelled.");
                    }
                    // Records the frequency last sent to the generator, the one at which the
                    // loop's VerifyTrigger call saw the trigger.
                    currentPulsegenFrequency = pulsegenCurrentFrequency;
                }
                else if (VerifyTrigger() == true) // VerifyTrigger() returns "true" 
                {
                    currentPulsegenFrequency = PulseGeneratorFrequency;
                }

            }
            catch (Exception e)
            {
                // The TriggerNotFoundException thrown above also lands here, so a failed sweep is
                // reported and cancels the test.
                UserMsg.Tell("Error thrown: \n" + e.Message + "\nFrom Cust_AttemptTriggerSearch->AttemptTriggerSearch", UserMsg.EMsgType.mtDsp_DlgCritical);
                Test.CancelTest();
            }
            finally
            {
                PulseIO.Disconnect();
                ScopeIO.Disconnect();
            }
        }

        /// <summary>
        /// Re-arms the pulse generator, starts the scope in triggered mode and polls the trigger
        /// status up to three times, running RepeatPulsegenFire between polls. It returns true only
        /// after a "+1" reply and then also stores "true" in the TriggerRegistered configuration
        /// variable. Otherwise the user sees the message, the test is cancelled and false is
        /// returned.
        /// </summary>
        public bool AttemptTriggerFERTMode()
        {
            try
            { 
                isTriggerRegistered = false;

                ScopeIO = AgilentATE.Framework.FW.IO.Scope;
                ScopeIO.Connect();
                PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");
                PulseIO.Connect();
                
                Thread.Sleep(1500);
                PulseIO.Output(":ARM:Stop");
                Thread.Sleep(1500);
                PulseIO.Output(":ARM:Start");

                // The wait after each poll grows by 500 ms, so a run with no trigger sleeps 1500,
                // 2000 and 2500 ms after its three queries, on top of the 1.5-second wait after
                // :RUN and the re-arm cycles.
                int counter = 0;
                int timeDelay = 1500;
                
                // Stop, triggered sweep, *CLS status clear and run give the scope a fresh
                // acquisition before the first status query.
                ScopeIO.Output(":STOP");
                ScopeIO.Output(":TRIGger:SWEep TRIGGered");
                ScopeIO.Output("*CLS");
                ScopeIO.Output(":RUN");
                Thread.Sleep(timeDelay);

                while (counter < 3 && !isTriggerRegistered)
                {
                    string result = "";
                    result = ScopeIO.Query(":TER?");

                    Thread.Sleep(timeDelay);
                    // Nulls and newlines are stripped so that the reply can be compared with the
                    // exact strings "+1" and "+0"; any other reply leaves the flag unchanged and
                    // counts as a failed poll.
                    result = result.Trim('\0');
                    result = result.Trim('\n');
                    if (result.Equals("+1"))
                    {
                        isTriggerRegistered = true;
                        // Leaving at once skips the clear and rerun below, so the scope is stopped
                        // right after the successful read.
                        break;
                    }
                    else if (result.Equals("+0"))
                    {
                        isTriggerRegistered = false;
                    }
                    ScopeIO.Output("*CLS");
                    ScopeIO.Output(":RUN");
                    counter++;
                    timeDelay = timeDelay + 500;

                    RepeatPulsegenFire(ref PulseIO);
                }
                ScopeIO.Output(":STOP");

                if (isTriggerRegistered == false)
                {
                    throw new TriggerNotFoundException("From Cust_AttemptTriggerSearch->AttemptTriggerFERTMode: Trigger Not Found. Test will be cancelled.");
                }
                // bool.ToString gives "True", so lowercasing stores "true".
                Config.GetInstance().SetVariable("TriggerRegistered", isTriggerRegistered.ToString().ToLower());
            }
            catch (TriggerNotFoundException ex)
            {
                UserMsg.Tell(ex.Message, UserMsg.EMsgType.mtDsp_DlgCritical);
                Test.CancelTest();
            }
            catch (Exception e)
            {
                UserMsg.Tell("Error thrown: \n" + e.Message + "\nFrom Cust_AttemptTriggerSearch->AttemptTriggerFERTMode", UserMsg.EMsgType.mtDsp_DlgCritical);
                Test.CancelTest();
            }
            finally
            {
                // PulseIO is still unassigned when the scope connection fails on the first run.
                if (PulseIO != null)
                    PulseIO.Disconnect();
                ScopeIO.Disconnect();
            }
            return isTriggerRegistered;
        }

        /// <summary>
        /// Polls the scope only, with no pulse generator. Each "+0" reply asks the operator to
        /// retry or cancel and names the CurrentTestPattern value. Retry clears and restarts the
        /// scope and calls Cust_Statics.VerifyOPCStatic with 3000 and 2000 before the next poll.
        /// Cancel throws CancelTestException, which cancels the test without a message box. On
        /// success it stores "true" in TriggerRegistered and returns true.
        /// </summary>
        public bool AttemptTriggerBISTMode()
        {
            try
            {
                isTriggerRegistered = false;

                ScopeIO = AgilentATE.Framework.FW.IO.Scope;
                ScopeIO.Connect();

                int timeDelay = 1500;

                DialogResult userChoice = DialogResult.Retry; 

                ScopeIO.Output(":STOP");
                ScopeIO.Output(":TRIGger:SWEep TRIGGered");
                ScopeIO.Output("*CLS");
                ScopeIO.Output(":RUN");
                Thread.Sleep(timeDelay);
                
                // Polling goes on until "+1" arrives or the operator cancels, because Cancel
                // throws before userChoice is checked again; a reply other than "+1" or "+0"
                // repeats the poll without a prompt.
                while (userChoice == DialogResult.Retry && isTriggerRegistered == false)
                {
                    string result = "";
                    result = ScopeIO.Query(":TER?");
                    result = result.Trim('\0');
                    result = result.Trim('\n');
                    if (result.Equals("+1"))
                    {
                        isTriggerRegistered = true;
                        break;
                    }
                    else if (result.Equals("+0"))
                    {
                        isTriggerRegistered = false;
                        userChoice = UserMsg.Ask("Trigger not found, please ensure the required signal " + cfgVar.GetVariable("CurrentTestPattern") + " is available from the DUT", "", MessageBoxButtons.RetryCancel, MessageBoxDefaultButton.Button1);
                        if (userChoice == DialogResult.Cancel)
                        {
                            throw new CancelTestException("");
                        }
                    }

                    ScopeIO.Output("*CLS");
                    ScopeIO.Output(":STOP");
                    ScopeIO.Output(":RUN");

                    Cust_Statics.VerifyOPCStatic(ScopeIO, 3000, 2000);
                    timeDelay = timeDelay + 500;
                }
                ScopeIO.Output(":STOP");
                if (isTriggerRegistered == false)
                {
                    throw new TriggerNotFoundException("From Cust_AttemptTriggerSearch->AttemptTriggerBISTMode: Trigger Not Found. Test will be cancelled!");
                }
                Config.GetInstance().SetVariable("TriggerRegistered", isTriggerRegistered.ToString().ToLower());

            }
            catch (CancelTestException)
            {
                Test.CancelTest();
            }
            catch (TriggerNotFoundException ex)
            {
                UserMsg.Tell(ex.Message, UserMsg.EMsgType.mtDsp_DlgCritical);
                Test.CancelTest();
            }
            catch (Exception e)
            {
                UserMsg.Tell("\n" + e.Message + "\nFrom Cust_AttemptTriggerSearch->AttemptTriggerBISTMode", UserMsg.EMsgType.mtDsp_DlgCritical);
                Test.CancelTest();
            }
            finally
            {
                ScopeIO.Disconnect();
            }
            return isTriggerRegistered;
        }

        /// <summary>
        /// Each attribute passes through Eval.SubstituteVars before parsing. int.Parse and
        /// decimal.Parse use the current culture and throw on empty or non-numeric text, and values
        /// parsed before a failing one are kept.
        /// </summary>
        public void ParseUserConfigVars()
        {
            nPulsegenFreqTrigAttemptStepResolutionPPM = int.Parse(this.Eval.SubstituteVars(attribPulsegenFreqTrigAttemptStepResolutionPPM));
            nPulsegenFreqRangeTrigAttemptPPM = int.Parse(this.Eval.SubstituteVars(attribPulsegenFreqRangeTrigAttemptPPM));
            nPulsegenRefirePerTrigger = int.Parse(this.Eval.SubstituteVars(attribPulsegenRefirePerTrigger));
            nPulsegenStimulusFreqGen1 = decimal.Parse(this.Eval.SubstituteVars(attribPulsegenStimulusFreqGen1));
            nPulsegenStimulusFreqGen2 = decimal.Parse(this.Eval.SubstituteVars(attribPulsegenStimulusFreqGen2));
            Generation = this.Eval.SubstituteVars(attribGeneration);
            TestPatternToValidate = this.Eval.SubstituteVars(attribTestPatternToValidate);
            TestMode = this.Eval.SubstituteVars(attribTestMode);
        }

        /// <summary>
        /// Errors are shown to the user but not rethrown, so the caller goes on polling the scope
        /// with the generator in whatever state it was left.
        /// </summary>
        public void RepeatPulsegenFire(ref Sicl PulseRef)
        {
            try
            {
                for (int i = 0; i < nPulsegenRefirePerTrigger; i++)
                {
                    Thread.Sleep(1500);
                    PulseRef.Output(":ARM:Stop");
                    Thread.Sleep(1500);
                    PulseRef.Output(":ARM:Start");
                }
            }
            catch (Exception e)
            {
                UserMsg.Tell("Error thrown: \n" + e.Message + "\nFrom Cust_AttemptTriggerSearch->repeatPulsegenFire", UserMsg.EMsgType.mtDsp_DlgCritical);
            }
        }

        /// <summary>
        /// Restarts the scope in triggered mode, reads its trigger status up to three times and
        /// returns the shared flag, sleeping 1500, then 2000, then 2500 ms after each read. It
        /// needs ScopeIO already connected. Because it never clears isTriggerRegistered, it returns
        /// true after only the initial 1.5-second wait when the flag is already set. It does not
        /// break on "+1"; the loop condition ends the loop after the clear and rerun.
        /// </summary>
        public bool VerifyTrigger()
        {
            int resultCounter = 0;
            int timeDelay = 1500;

            ScopeIO.Output(":STOP");
            ScopeIO.Output(":TRIGger:SWEep TRIGGered");
            ScopeIO.Output("*CLS");
            ScopeIO.Output(":RUN");
            Thread.Sleep(timeDelay);

            while (resultCounter < 3 && isTriggerRegistered == false)
            {
                string result = "";
                result = ScopeIO.Query(":TER?");

                Thread.Sleep(timeDelay);
                result = result.Trim('\0');
                result = result.Trim('\n');
                if (result.Equals("+1"))
                {
                    isTriggerRegistered = true;
                }
                else if (result.Equals("+0"))
                {
                    isTriggerRegistered = false;
                }

                ScopeIO.Output("*CLS");
                ScopeIO.Output(":RUN");
                resultCounter++;
                timeDelay = timeDelay + 500;
            }
            ScopeIO.Output(":STOP");
            return isTriggerRegistered;
        }
    }
}
