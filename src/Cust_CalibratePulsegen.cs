/*
 * Calibrates a pulse generator so that the differential amplitude an oscilloscope measures between
 * two configured channels reaches each of a list of target voltages. StartCalibrationProc fills
 * the target list and loads a command file into the generator. For each target it then presets the
 * scope, builds FUNC4 as the positive channel minus the negative channel, and lets
 * CalibratePulsegen first scale the generator voltage by the measured gain until it is within 5
 * mV, then step it 1 mV at a time across the target. The ScopeIO and PulseIO handles and the DutTx
 * measurement fields are shared state that every setup, rescale and measure step rewrites. Results
 * go to current-user registry keys, the Config store and a static global; then either the
 * completion event fires or, in debug-threshold mode, an interpolation run starts.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using AgtAppUtilClass;
using TestStepLib;
using TestStepLib.Steps;


namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// Create instances with the bool constructor; StartCalibrationProc runs the whole sequence and
    /// reports through CompleteEvent.
    /// </summary>
    public class Cust_CalibratePulsegen :TestStep
    {
        /// <summary>
        /// Raised only inside ActivateCalCompleteEvent, either for this object when DebugThreshold
        /// is false or for the interpolation object started in debug mode; the args carry
        /// CalibrationStatus and DebugThreshold.
        /// </summary>
        public event EventHandler<CalibrationCompleteEventArgs> CompleteEvent;

        /// <summary>
        /// Shared configuration store that supplies the scope channel names DutTxPos and DutTxNeg
        /// and receives the status and the per-target results.
        /// </summary>
        private Config cfgVar = Config.GetInstance();
        //Set Vpp calibration status to false by Default
        private string calibrationStatus = "Failed";
        /// <summary>
        /// Read once when the object is built; LoadToPulsegen appends the command-file path to it.
        /// </summary>
        string testConfigDirectory = Settings.GetInstance().GetTestConfigDir();
        string cmdFilePath = "";

        /// <summary>
        /// Most methods fetch both connections again from the framework, so these fields hold only
        /// the latest handle; RescaleScreen uses ScopeIO without fetching it and depends on an
        /// earlier method having set it.
        /// </summary>
        private Sicl PulseIO;
        private Sicl ScopeIO;

        //Variables created for Default Cal procedure.
        private double DutTxPosVTop;
        private double DutTxPosVBase;
        private double DutTxNegVTop;
        private double DutTxNegVBase;
        private double DutTxPosVpp;
        private double DutDiffCh1minusCh3;
        private double DutTxVertScalePos;
        private double DutTxVertScaleNeg;
        private double DutTxOffset;
        private double DutTxTriggerLevel;
        private double DutTxDiffVmin;
        private double DutTxDiffVMax;
        private double DutTxDiffVpp;
        private double DutTxDiffRange;
        private double DutTxDiffScale;
        private double DutTxDiffOffset;
        private double DutTxDiffVampCurrent;
        private double DutTxDiffVampPrevious;
        /// <summary>
        /// Input list: the key is the target differential amplitude on the scope in volts, and the
        /// value is the starting generator Vpp written to both channels before that target is
        /// calibrated.
        /// </summary>
        Dictionary<double, double> scopePulsegenVppMatchPair;
        /// <summary>
        /// The key is the final measured scope amplitude and the value is the chosen generator Vpp;
        /// saved under the Actual registry subkey.
        /// </summary>
        Dictionary<double, double> scopePulsegenVppMatchResults;
        /// <summary>
        /// The key is the requested target and the value is the chosen generator Vpp; saved under
        /// the Target subkey, written into Config under the target as name, and published as
        /// Globals.PulsegenCalValueStatic.
        /// </summary>
        Dictionary<double, double> scopePulsegenTargetMatchResults;
        /// <summary>
        /// Created once by the bool constructor and reused; SaveCalibrationSettings sets its
        /// CalibrationStatus before CheckVthreshDebugInterpolate passes it on with the event.
        /// </summary>
        CalibrationCompleteEventArgs calibrationCompleteEventArgs;
        private bool boolDebugThreshold;
        /// <summary>
        /// CalibratePulsegen overwrites these for every target and copies them into the result
        /// dictionaries when that target ends.
        /// </summary>
        private double finalPulsegenVpp;
        private double finalScopeVpp;

        /// <summary>
        /// When true, PopulateCalibrationInputs uses ten targets instead of three, a successful run
        /// starts interpolation instead of raising the event directly, and a failed run writes
        /// debug status entries.
        /// </summary>
        public bool debugThreshold
        {
            get
            {
                return this.boolDebugThreshold;
            }

            set
            {
                this.boolDebugThreshold = value;
            }
        }

        /// <summary>
        /// Leaves the dictionaries and the event args null; only the bool constructor creates them,
        /// so StartCalibrationProc needs an instance built that way.
        /// </summary>
        public Cust_CalibratePulsegen()
        {

        }

        public Cust_CalibratePulsegen(bool vthreshDebugMode)
        {
            this.scopePulsegenVppMatchPair = new System.Collections.Generic.Dictionary<double,double>();
            this.scopePulsegenVppMatchResults = new System.Collections.Generic.Dictionary<double, double>();
            this.scopePulsegenTargetMatchResults = new System.Collections.Generic.Dictionary<double, double>();
            this.debugThreshold = vthreshDebugMode;
            this.calibrationCompleteEventArgs = new CalibrationCompleteEventArgs();
            
        }

        /// <summary>
        /// The order matters. SaveCalibrationSettings in the finally block writes the status into
        /// the event args and Config, and only after that does CheckVthreshDebugInterpolate read
        /// calibrationStatus to choose between interpolation and raising the event. Each catch sets
        /// "Failed", so an exception out of SetupAndCalibrate always ends in the failure branch of
        /// SaveCalibrationSettings; "Success" can only come from CalibratePulsegen.
        /// </summary>
        public void StartCalibrationProc()
        {
            try
            {
                this.PopulateCalibrationInputs(this.scopePulsegenVppMatchPair);
                this.SetupAndCalibrate();
               
            }
            catch (CalibrationFailureException e)
            {
               
                this.calibrationStatus = "Failed";
                UserMsg.Tell("\n" + e.Message + "\n" + "Message From: Cust_CalibratePulsegen->" + "SetupAndCalibrate", UserMsg.EMsgType.Error);
            }
            catch (ThreadAbortException abortEx)
            {
                this.calibrationStatus = "Failed";
                UserMsg.Tell("Calibration Process Aborted" + "\n" + abortEx.Message + "\n" + "Aborting From Cust_CalibratePulsegen->" + "SetupAndCalibrate" + " \nStackTrace: " + abortEx.StackTrace, UserMsg.EMsgType.Info);
            }
            catch (Exception ex)
            {
               
                this.calibrationStatus = "Failed";
                UserMsg.Tell("Error thrown: \n" + ex.Message + "\n" + "from Cust_CalibratePulsegen->" + "SetupAndCalibrate", UserMsg.EMsgType.Error);
            }
            finally
            {
                
                this.SaveCalibrationSettings();
                // A 450 Hz tone for 700 ms marks the end of the run, whether it succeeded or
                // failed.
                Console.Beep(450, 700);
            }

            this.CheckVthreshDebugInterpolate();
            

        }

        /// <summary>
        /// An instance of this class is filtered: its event is passed on only when DebugThreshold
        /// is false. Any other sender, such as the Cust_CalInterpolation object subscribed in
        /// CheckVthreshDebugInterpolate, is forwarded unconditionally. Nothing is raised when
        /// CompleteEvent has no subscribers.
        /// </summary>
        public void ActivateCalCompleteEvent(object sender, CalibrationCompleteEventArgs e)
        {
            if (sender is Cust_CalibratePulsegen)
            {
                if (CompleteEvent != null && !e.DebugThreshold)
                {
                    CompleteEvent(sender, e);
                }
            }
            else
            {
                if (CompleteEvent != null)
                {
                    CompleteEvent(sender, e);
                }
            }
        }

        /// <summary>
        /// Fills the given dictionary with pairs of target amplitude and starting generator Vpp,
        /// where each starting value is 5.5 times its target; for example 0.060 gives 0.33, stored
        /// as 0.32999999999999996. Debug mode adds ten targets from 0.210 down to 0.040, normal
        /// mode adds three. All exceptions are swallowed, so a second call on the same dictionary
        /// stops silently at the first duplicate key and keeps the earlier entries, and a null
        /// dictionary simply stays unfilled.
        /// </summary>
        public void PopulateCalibrationInputs(Dictionary<double, double> scopePulsegenVppMatchPair)
        {
            try
            {
                if(debugThreshold)
                {
                    scopePulsegenVppMatchPair.Add(0.210, 1.155);
                    scopePulsegenVppMatchPair.Add(0.200, 1.100);
                    scopePulsegenVppMatchPair.Add(0.180, 0.99);
                    scopePulsegenVppMatchPair.Add(0.160, 0.88);
                    scopePulsegenVppMatchPair.Add(0.140, 0.77);
                    scopePulsegenVppMatchPair.Add(0.120, 0.6599999999999999);
                    scopePulsegenVppMatchPair.Add(0.100, 0.55);
                    scopePulsegenVppMatchPair.Add(0.080, 0.44);
                    scopePulsegenVppMatchPair.Add(0.060, 0.32999999999999996);
                    scopePulsegenVppMatchPair.Add(0.040, 0.22);

                }
                else
                {
                    scopePulsegenVppMatchPair.Add(0.210, 1.155);
                    scopePulsegenVppMatchPair.Add(0.060, 0.32999999999999996);
                    scopePulsegenVppMatchPair.Add(0.040, 0.22);
                }
            }
            catch(ThreadAbortException)
            {
                //Do nothing
            }
            catch(Exception)
            {
                //Do nothing
            }
        }

        /// <summary>
        /// Runs after the results are saved. Only a successful debug-threshold run starts
        /// Cust_CalInterpolation, whose completion comes back through ActivateCalCompleteEvent.
        /// Every other case clears DebugThreshold on the shared args and raises the event directly,
        /// so failed runs are reported as well.
        /// </summary>
        public void CheckVthreshDebugInterpolate()
        {
            try
            {
                if (debugThreshold && this.calibrationStatus == "Success")
                {
                    Cust_CalInterpolation c = new Cust_CalInterpolation();
                    c.InterpolateEventCompletion += new EventHandler<CalibrationCompleteEventArgs>(ActivateCalCompleteEvent);
                    // The search point is the Config value converted to decimal and rounded to
                    // three places; for example 0.12345 becomes 0.123 before it goes to
                    // PerformInterpolation.
                    decimal vthreshDebugCriticalSearchPt = Math.Round(Convert.ToDecimal(cfgVar.GetVariable("VthreshDebugResponsetoInconsistentSteps")),3);
                    c.PerformInterpolation(vthreshDebugCriticalSearchPt);
                }
                else
                {
                    // DebugThreshold is forced to false so that ActivateCalCompleteEvent lets this
                    // object's own event through, even after a failed debug-mode run.
                    calibrationCompleteEventArgs.DebugThreshold = false;
                    this.ActivateCalCompleteEvent(this, calibrationCompleteEventArgs);
                }
            }
            catch (ThreadAbortException)
            {
                //Do Nothing
            }
            
            
        }

        /// <summary>
        /// Loads the generator command file first, then calibrates each target in the dictionary's
        /// enumeration order. Both generator channels are set to the pair's starting Vpp and
        /// confirmed with *OPC? before SetupScopeAndPulsegen autoscales and measures, because that
        /// setup sizes the scope around whatever signal the generator is producing at that moment.
        /// </summary>
        public void SetupAndCalibrate()
        {
            this.LoadToPulsegen();
            //Set IO configuration for the Scope and Pulsegen Sicl
            ScopeIO = AgilentATE.Framework.FW.IO.Scope;
            PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");
            
            foreach (KeyValuePair<double, double> scopePulsegenVppPairs in this.scopePulsegenVppMatchPair)
            {
                // InvariantCulture keeps a period as the decimal mark in the SCPI command on any
                // locale, for example 1.155 rather than 1,155.
                PulseIO.Output(":VOLT1 " + scopePulsegenVppPairs.Value.ToString(CultureInfo.InvariantCulture));
                PulseIO.Output(":VOLT2 " + scopePulsegenVppPairs.Value.ToString(CultureInfo.InvariantCulture));
                VerifyOPC(PulseIO);
                this.SetupScopeAndPulsegen();
                this.CalibratePulsegen(scopePulsegenVppPairs.Key);
            }
            
        }

        /// <summary>
        /// Prepares the scope for one target: preset, arm the generator manually, autoscale, narrow
        /// each configured channel around the measured pulse, then define FUNC4 as positive minus
        /// negative with a range sized from its own Vpp. The results are stored in the DutTx
        /// fields. Exceptions other than a thread abort are shown to the user and cancel the test
        /// without being rethrown, so this method never changes calibrationStatus.
        /// </summary>
        public void SetupScopeAndPulsegen()
        {
            try
            {
                //Set IO configuration for the Scope and Pulsegen Sicl
                ScopeIO = AgilentATE.Framework.FW.IO.Scope;
                PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");

                ScopeIO.Output(":SYSTEM:PRESET");
                ScopeIO.Output(":STOP");
                PulseIO.Output(":ARM:SOURCE MANUAL");
                PulseIO.Output(":ARM:START");
                ScopeIO.Output(":AUTOSCALE");
                VerifyOPC(ScopeIO);

                DutTxVertScalePos = Convert.ToDouble(ScopeIO.Query(":" + cfgVar.GetVariable("DutTxPos") + ":scale?"), CultureInfo.InvariantCulture);
                DutTxVertScaleNeg = Convert.ToDouble(ScopeIO.Query(":" + cfgVar.GetVariable("DutTxNeg") + ":scale?"), CultureInfo.InvariantCulture);
                // First FUNC4 range, taken as the autoscaled positive-channel scale times 16; for
                // example 0.05 gives 0.8 V. It is used only for the first FUNC4 setup, before a
                // differential Vpp has been measured.
                DutTxDiffRange = DutTxVertScalePos * 2 * 8;

                ScopeIO.Output(":CHANNEL1:DISPLAY OFF");
                ScopeIO.Output(":CHANNEL3:DISPLAY OFF");
                ScopeIO.Output(":CHANNEL4:DISPLAY OFF");
                //Hard Limits
                ScopeIO.Output(":ACQUIRE:SRATE 40G");
                ScopeIO.Output(":ACQUIRE:POINTS 100E+3");

                ScopeIO.Output(":TIMEBASE:REFERENCE LEFT");
                ScopeIO.Output(":TIMEBASE:POSITION 0");
                ScopeIO.Output(":TIMEBASE:SCALE 250E-9");
                //Update in case user did not reload PulseOutOBTestSettings.cfg
                ScopeIO.Output(cfgVar.GetVariable("DutTxPos") + ":SCAL " + DutTxVertScalePos.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(cfgVar.GetVariable("DutTxPos") + ":OFFSET 0");
                ScopeIO.Output(cfgVar.GetVariable("DutTxNeg") + ":SCAL " + DutTxVertScaleNeg.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(cfgVar.GetVariable("DutTxNeg") + ":OFFSET 0");

                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY ON");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY ON");


                // RescaleScreen repeats the rest of this setup but not these trigger commands.
                ScopeIO.Output(":TRIGger:MODE EDGE");
                ScopeIO.Output(":TRIGger:EDGE:SLOPE POSITIVE");
                ScopeIO.Output(":TRIGger:EDGE:SOURCE Channel4");
                ScopeIO.Output(":TRIGger:LEVEL Channel4,75E-3");
                ScopeIO.Output(":TRIGger:SWEEP SINGLE");

                ScopeIO.Output(":DIG");
                VerifyOPC(ScopeIO);

                //Initial Vpp, Base and Top measurement to determine Offset and VampProbe trigger Level
                ScopeIO.Output(":MEAS:VPP " + cfgVar.GetVariable("DutTxPos"));
                ScopeIO.Output(":MEAS:VMIN " + cfgVar.GetVariable("DutTxPos"));
                ScopeIO.Output(":MEAS:VMIN " + cfgVar.GetVariable("DutTxNeg"));


                // The positive channel's Vpp and minimum feed the scale and offset computed below.
                DutTxPosVpp = Convert.ToDouble(ScopeIO.Query(":MEAS:VPP? " + cfgVar.GetVariable("DutTxPos")), CultureInfo.InvariantCulture);
                DutTxPosVBase = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? " + cfgVar.GetVariable("DutTxPos")), CultureInfo.InvariantCulture);
                DutTxNegVBase = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? " + cfgVar.GetVariable("DutTxNeg")), CultureInfo.InvariantCulture);

                //Display Positive difference signal alone on scope
                DutTxVertScalePos = DutTxPosVpp * 1.1 / 8;
                // The offset is the pulse midpoint, Vbase + Vpp/2, and the scale is Vpp*1.1/8. For
                // example, Vpp 0.4 V with base -0.2 V gives scale 0.055 and offset 0.0.
                DutTxOffset = ((DutTxPosVpp + DutTxPosVBase + DutTxPosVBase) / 2);
                DutTxTriggerLevel = ((DutTxVertScalePos * 8) * 0.2) + DutTxOffset;

                ScopeIO.Output(":MEAS:CLEAR");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY OFF");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY OFF");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":SCAL " + DutTxVertScalePos.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":OFFSET " + DutTxOffset.ToString(CultureInfo.InvariantCulture));


                // The negative channel gets the positive channel's scale and offset, so both
                // inputs to the subtraction share one vertical setting.
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":SCAL " + DutTxVertScalePos.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":OFFSET " + DutTxOffset.ToString(CultureInfo.InvariantCulture));

                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY ON");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY ON");


                ScopeIO.Output(":DIG"); VerifyOPC(ScopeIO);


                //Subtract both displayed waveforms on Scope, equivalent to Differential Signal.
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY OFF");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY OFF");
                // FUNC4 is DutTxPos minus DutTxNeg; every later amplitude measurement, and so the
                // calibration itself, is taken on FUNC4.
                ScopeIO.Output(":FUNC4:SUBT " + cfgVar.GetVariable("DutTxPos") + "," + cfgVar.GetVariable("DutTxNeg"));
                ScopeIO.Output(":FUNC4:OFFSET 0");
                ScopeIO.Output(":FUNC4:VERTICAL MANUAL");
                ScopeIO.Output(":FUNC4:VERTICAL:RANGE " + DutTxDiffRange.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":FUNC4:DISPLAY ON");
                ScopeIO.Output(":DIG");
                VerifyOPC(ScopeIO);
                
                //Measure Differential(Func4) Vamp
                ScopeIO.Output(":MEAS:VPP Func4");
                ScopeIO.Output(":MEAS:VMIN Func4");
                ScopeIO.Output(":MEAS:VMAX Func4");

                DutTxDiffVpp = Convert.ToDouble(ScopeIO.Query(":MEAS:VPP? Func4"), CultureInfo.InvariantCulture);
                DutTxDiffVmin = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? Func4"), CultureInfo.InvariantCulture);
                DutTxDiffVMax = Convert.ToDouble(ScopeIO.Query(":MEAS:VMAX? Func4"), CultureInfo.InvariantCulture);
                // Second sizing pass: the range becomes 1.3 times the measured differential Vpp
                // and the offset its midpoint, Vmin + Vpp/2. For example, Vpp 0.2 V and Vmin -0.1
                // V give range 0.26 V and offset 0.0. That puts the Vpp at about 77% of the range,
                // inside the 75–85% window CalibratePulsegen checks before it decides to rescale.
                DutTxDiffRange = DutTxDiffVpp * 1.3;
                DutTxDiffScale = DutTxDiffRange / 8;
                DutTxDiffOffset = (DutTxDiffVpp / 2) + DutTxDiffVmin;

                ScopeIO.Output(":FUNC4:RANGE " + DutTxDiffRange.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":FUNC4:OFFSET " + DutTxDiffOffset.ToString(CultureInfo.InvariantCulture));

                VerifyOPC(ScopeIO);

            }
            catch (ThreadAbortException)
            {
                //Do nothing
            }
            catch (Exception ex)
            {
                UserMsg.Tell("Error thrown: \n" + ex.Message + "\n" + "from Cust_CalibratePulsegen->" + "SetupScopeAndPulsegen", UserMsg.EMsgType.Error);
                Test.CancelTest();
            }

        }

        /// <summary>
        /// Calibrates one target in two phases. Phase 1 treats the signal path as linear: gain is
        /// the measured FUNC4 amplitude divided by the current generator Vpp, and the next Vpp is
        /// the target divided by that gain, repeated until the amplitude is within 5 mV. Phase 2
        /// moves the Vpp 1 mV at a time toward the target until the amplitude reaches or crosses
        /// it, checks that the last error is at most 1.5 mV, and keeps one of the two bracketing
        /// steps via vMarginSelection. Any failure leaves as CalibrationFailureException for
        /// StartCalibrationProc.
        /// </summary>
        public void CalibratePulsegen(double scopeVppTarget)
        {
            //Set IO configuration for the Scope and Pulsegen Sicl
            try
            {
                ScopeIO = AgilentATE.Framework.FW.IO.Scope;
                PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");

                //zero out measurement buffer
                ScopeIO.Output(":MEASURE:Scratch");
                double pulsegenVpp = 0;
                double pulsegenPreVpp;
                double deviation = 0;
                double DifferentialVampPrevious = 0;


                //Two sets of Differential Vamptd measurments to be recorded.(Minimizing Uncertainties)
                ScopeIO.Output(":MEAS:DEF TOPBASE, STANdard, Func4");
                ScopeIO.Output(":MEAS:Vamp Func4");
                VerifyOPC(ScopeIO);
                this.MultipleDig();


                //Get Vampt
                DutTxDiffVampCurrent = this.getCalibratedVamp();
                deviation = scopeVppTarget - DutTxDiffVampCurrent;


                //Starting at New Pulsegen Vpp
                pulsegenPreVpp = Convert.ToDouble(PulseIO.Query(":VOLT1?"), CultureInfo.InvariantCulture);
                DifferentialVampPrevious = DutTxDiffVampCurrent;

                // A measured differential amplitude larger than the generator's own Vpp is treated
                // as a wiring error and aborts this target.
                if (DutTxDiffVampCurrent > pulsegenPreVpp)
                {
                    throw new CalibrationFailureException("Measured Vamp value is larger than Pulsegen Vpp. Please configure according to the calibration connection diagram.");
                }

                
                // Example: for target 0.21 with the generator at 1.155 V and a measured 0.20 V,
                // the gain is 0.20 / 1.155 ≈ 0.1732 and the new Vpp is 0.21 / 0.1732 ≈ 1.2128 V. A
                // measured amplitude of 0 makes the gain 0 and the result positive infinity, which
                // the 2 V check below rejects.
                pulsegenVpp = scopeVppTarget / (DifferentialVampPrevious/pulsegenPreVpp);

                // Any computed Vpp above the 2 V per-channel limit named in the message aborts
                // before it is written to the generator.
                if(pulsegenVpp > 2)
                {
                    throw new CalibrationFailureException("Please configure according to the calibration connection diagram. Pulsegen Vpp can go up to only 2V per channel. \nCurrent Pulsegen Vpp is " + Math.Round(pulsegenVpp,3) + " Volts");
                }
                
                

                PulseIO.Output(":VOLT1 " + pulsegenVpp.ToString(CultureInfo.InvariantCulture));
                PulseIO.Output(":VOLT2 " + pulsegenVpp.ToString(CultureInfo.InvariantCulture));
                VerifyOPC(PulseIO);
                
                ScopeIO.Output(":DIG"); VerifyOPC(ScopeIO);



                // Phase 1 loop. Each pass first rescales if the FUNC4 Vpp is outside 75–85% of the
                // range; for a 0.26 V range that window is 0.195–0.221 V. It then measures,
                // recomputes the gain from the Vpp read back from the generator, writes the new
                // Vpp and measures again. Only that second measurement is tested by the loop
                // condition.
                do
                {

                    double func4Vpp = Convert.ToDouble(ScopeIO.Query(":MEAS:Vpp? Func4"), CultureInfo.InvariantCulture);
                    VerifyOPC(ScopeIO);

                    double func4Range = Convert.ToDouble(ScopeIO.Query(":Function4:Range?"), CultureInfo.InvariantCulture);
                    VerifyOPC(ScopeIO);

                    double upperScreenMargin = 0.85 * func4Range;
                    double lowerScreenMargin = 0.75 * func4Range;

                    if ((func4Vpp > upperScreenMargin) || (func4Vpp < lowerScreenMargin))
                    {
                        RescaleScreen();
                        VerifyOPC(ScopeIO);
                    }

                    //-Get Intiial Vpp from Scope, current Pulsegen Vpp
                    //-Calculate new Pulsegen Vpp
                    ScopeIO.Output(":MEASURE:Scratch");
                    ScopeIO.Output(":MEAS:Vamp Func4");
                    VerifyOPC(ScopeIO);
                    this.MultipleDig();

                    DutTxDiffVampCurrent = getCalibratedVamp();
                    deviation = scopeVppTarget - DutTxDiffVampCurrent;
                    // The read-back Vpp is the setting that produced the amplitude just measured,
                    // so the gain pairs matching values; a read-back above 2 V aborts.
                    pulsegenPreVpp = Convert.ToDouble(PulseIO.Query(":VOLT1?"), CultureInfo.InvariantCulture);

                    if (pulsegenPreVpp > 2) //if it exceedes 2000mv- cancel test because pulse gen cant output anymore than 2V
                    {
                        throw new CalibrationFailureException("Please configure according to the calibration connection diagram. Pulsegen Vpp can go up to only 2V per channel. \nCurrent Pulsegen Vpp is " + Math.Round(pulsegenPreVpp,3) + " Volts");
                    }
                    DifferentialVampPrevious = DutTxDiffVampCurrent;

                    if (DutTxDiffVampCurrent > pulsegenPreVpp)
                    {
                        throw new CalibrationFailureException("Measured Vamp value is larger than Pulsegen Vpp. Please configure according to the calibration connection diagram.");
                    }


                    pulsegenVpp = scopeVppTarget / (DifferentialVampPrevious/pulsegenPreVpp);
                    
                    if(pulsegenVpp > 2)
                    {
                        throw new CalibrationFailureException("Please configure according to the calibration connection diagram. Pulsegen Vpp can go up to only 2V per channel. \nCurrent Pulsegen Vpp is " + Math.Round(pulsegenVpp,3) + " Volts");
                    }
                    

                    PulseIO.Output(":VOLT1 " + pulsegenVpp.ToString(CultureInfo.InvariantCulture));
                    PulseIO.Output(":VOLT2 " + pulsegenVpp.ToString(CultureInfo.InvariantCulture));
                    Thread.Sleep(3000);
                    ScopeIO.Output(":MEASURE:Scratch");
                    ScopeIO.Output(":MEAS:Vamp Func4");
                    VerifyOPC(ScopeIO);
                    this.MultipleDig();
                    DutTxDiffVampCurrent = getCalibratedVamp();
                    deviation = scopeVppTarget - DutTxDiffVampCurrent;

                } while (Math.Abs(deviation) > 0.005);

                //Refine result to be one tick above and below until verified. (increase precision)
                deviation = scopeVppTarget - DutTxDiffVampCurrent;

                //Phase 2 - Microscopic Search
                if (Math.Abs(deviation) <= 0.005)
                {
                    // An exact zero deviation keeps the current Vpp and takes one fresh amplitude
                    // reading, without the repeated acquisitions used elsewhere.
                    if (deviation == 0)
                    {
                        this.finalPulsegenVpp = pulsegenVpp;
                        ScopeIO.Output(":MEASURE:Scratch");
                        ScopeIO.Output(":MEAS:Vamp Func4");
                        finalScopeVpp = getCalibratedVamp();
                        
                    }


                    // A negative deviation means the amplitude is above the target, so the Vpp
                    // drops 1 mV per step until the first step whose amplitude is at or below the
                    // target. pulsegenPreVpp and DutTxDiffVampPrevious keep the step before, so
                    // the last two steps bracket the target. For example, for target 0.060
                    // starting at 0.0612, readings of 0.0604 and then 0.0597 end the loop after
                    // two steps, with 0.0604 as the previous value.
                    if (deviation < 0)
                    {
                        while (deviation < 0)
                        {
                            this.DutTxDiffVampPrevious = this.DutTxDiffVampCurrent;
                            pulsegenPreVpp = pulsegenVpp;
                            pulsegenVpp = pulsegenVpp - 0.001;
                            PulseIO.Output(":VOLT1 " + pulsegenVpp.ToString(CultureInfo.InvariantCulture));
                            PulseIO.Output(":VOLT2 " + pulsegenVpp.ToString(CultureInfo.InvariantCulture));
                            ScopeIO.Output(":MEASURE:Scratch");
                            ScopeIO.Output(":MEAS:Vamp Func4");
                            this.MultipleDig();
                            VerifyOPC(ScopeIO);
                            this.DutTxDiffVampCurrent = this.getCalibratedVamp();
                            deviation = scopeVppTarget - this.DutTxDiffVampCurrent;
                        }

                        // Only the error of the final step is checked; more than 1.5 mV on either
                        // side throws.
                        CheckCalibratedErrorRange(deviation);

                        // The two picks are made separately for generator Vpp and for amplitude.
                        // Continuing the example, target 0.060 keeps the smaller of each pair: the
                        // generator Vpp of the last step and the amplitude 0.0597.
                        finalPulsegenVpp = vMarginSelection(pulsegenPreVpp, pulsegenVpp, scopeVppTarget);
                        finalScopeVpp = vMarginSelection(DutTxDiffVampPrevious, DutTxDiffVampCurrent, scopeVppTarget);
                    }
                    else if(deviation > 0)
                    {
                        // The mirror of the branch above: the amplitude is below the target, so
                        // the Vpp rises 1 mV per step until the amplitude reaches or passes the
                        // target.
                        while (deviation > 0)
                        {
                            this.DutTxDiffVampPrevious = this.DutTxDiffVampCurrent;
                            pulsegenPreVpp = pulsegenVpp;
                            pulsegenVpp = pulsegenVpp + 0.001;
                            PulseIO.Output(":VOLT1 " + pulsegenVpp.ToString(CultureInfo.InvariantCulture));
                            PulseIO.Output(":VOLT2 " + pulsegenVpp.ToString(CultureInfo.InvariantCulture));
                            ScopeIO.Output(":MEASURE:Scratch");
                            ScopeIO.Output(":MEAS:Vamp Func4");
                            this.MultipleDig();
                            VerifyOPC(ScopeIO);
                            this.DutTxDiffVampCurrent = this.getCalibratedVamp();
                            deviation = scopeVppTarget - this.DutTxDiffVampCurrent;
                        }

                        CheckCalibratedErrorRange(deviation);

                        finalPulsegenVpp = vMarginSelection(pulsegenPreVpp, pulsegenVpp, scopeVppTarget);
                        finalScopeVpp = vMarginSelection(DutTxDiffVampPrevious, DutTxDiffVampCurrent, scopeVppTarget);
                    }
                    


                    // Set for each target as it completes; a later target that throws out of
                    // SetupAndCalibrate stops the loop, and StartCalibrationProc's catch sets
                    // "Failed" again.
                    this.calibrationStatus = "Success";
                    // The key is the measured scope value, and Dictionary.Add throws if two
                    // targets end at the same measured value. That exception goes to the generic
                    // catch below, which fails the calibration.
                    scopePulsegenVppMatchResults.Add(finalScopeVpp, finalPulsegenVpp);
                    // Keys here are the input targets, which are already unique dictionary keys,
                    // so this Add does not collide.
                    scopePulsegenTargetMatchResults.Add(scopeVppTarget, finalPulsegenVpp);
                }
                else
                {
                    // Records the failure in Config, the event args and the registry status before
                    // throwing. OpenCreateKey deletes the whole PulsegenCal tree first, so saved
                    // Actual and Target values are removed as well.
                    this.calibrationStatus = "Failed";
                    cfgVar.SetVariable("PulsegenCalibrationStatus", "Failed");
                    calibrationCompleteEventArgs.CalibrationStatus = "Failed";
                    string KeyName = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA\\PulsegenCal";
                    RegistryKey NewKey = OpenCreateKey(KeyName);
                    NewKey.SetValue("PulsegenCalStatus", this.calibrationStatus);
                    NewKey.Close();
                    
                    throw new CalibrationFailureException("Possible Calibration Failure Detected. Aborting...");
                }
            }
            catch (CalibrationFailureException calFailureEx)
            {
                // A calibration failure is thrown again to StartCalibrationProc, which sets
                // calibrationStatus to "Failed"; the generic catch below does so for the others.
                throw new CalibrationFailureException(calFailureEx.Message);
            }
            catch (ThreadAbortException)
            {
                //Do Nothing
            }
            catch (Exception ex)
            {
                // Any other exception, such as a reply too short for getCalibratedVamp, a registry
                // error or a duplicate result key, is wrapped so StartCalibrationProc reports it
                // as a calibration failure.
                throw new CalibrationFailureException("Error thrown: \n" + ex.Message + "\n" + "from Cust_CalibratePulsegen->" + "CalibratePulsegen");
            }

        }

        /// <summary>
        /// Persists the outcome of the run. On success it rewrites the PulsegenCal status key and
        /// the Actual and Target subkeys from the result dictionaries, and copies the target
        /// results into Config. On failure it writes only the status, plus debug-interpolation
        /// entries in debug mode, or in normal mode resets them to "null" in Config when they are
        /// left over. It runs from StartCalibrationProc's finally block, so it sees the final
        /// calibrationStatus.
        /// </summary>
        private void SaveCalibrationSettings()
        {
            string KeyName;
            if (this.calibrationStatus == "Success")
            {
                KeyName = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA\\PulsegenCal";
                RegistryKey NewKey = OpenCreateKey(KeyName);
                NewKey.SetValue("PulsegenCalStatus", this.calibrationStatus);
                cfgVar.SetVariable("PulsegenCalibrationStatus", "Success");
                calibrationCompleteEventArgs.CalibrationStatus = "Success";
                string KeyName2 = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA\\PulsegenCal\\Actual";
                // OpenCreateKey has just deleted the whole PulsegenCal tree, so this lookup finds
                // nothing and the subkey is created fresh below.
                RegistryKey NewKey2 = Registry.CurrentUser.OpenSubKey(KeyName2, true);
                if (NewKey2 != null)
                {
                    Registry.CurrentUser.DeleteSubKey(KeyName2);
                }

                NewKey2 = Registry.CurrentUser.CreateSubKey(KeyName2);
                
                foreach (KeyValuePair<double, double> pair in scopePulsegenVppMatchResults)
                {
                    // One registry value per result: the name is the measured amplitude and the
                    // data is the generator Vpp, both stored as strings.
                    NewKey2.SetValue(pair.Key.ToString(), pair.Value.ToString());
                }
                NewKey2.Close();

                string KeyName3 = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA\\PulsegenCal\\Target";
                RegistryKey NewKey3 = Registry.CurrentUser.OpenSubKey(KeyName3, true);
                if (NewKey3 != null)
                {
                    Registry.CurrentUser.DeleteSubKey(KeyName3);
                }

                NewKey3 = Registry.CurrentUser.CreateSubKey(KeyName3);
                foreach (KeyValuePair<double, double> pair in scopePulsegenTargetMatchResults)
                {
                    NewKey3.SetValue(pair.Key.ToString(), pair.Value.ToString());
                    cfgVar.SetVariable(pair.Key.ToString(), pair.Value.ToString());
                }
                // This assigns the same dictionary instance rather than a copy, so the global
                // refers to this object's target results.
                Globals.PulsegenCalValueStatic = this.scopePulsegenTargetMatchResults;
                NewKey3.Close();
                
            }
            else if (this.calibrationStatus == "Failed")
            {
                KeyName = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA\\PulsegenCal";
                RegistryKey NewKey = OpenCreateKey(KeyName);
                NewKey.SetValue("PulsegenCalStatus", this.calibrationStatus);
                cfgVar.SetVariable("PulsegenCalibrationStatus", "Failed");
                calibrationCompleteEventArgs.CalibrationStatus = "Failed";
                
                // In debug mode both the registry subkey and Config receive the literal string
                // "null" as the search point.
                if (debugThreshold)
                {
                    string KeyName2 = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA\\PulsegenCal\\DebugInterpolation";
                    RegistryKey NewKey2 = OpenCreateKey(KeyName2);
                    NewKey2.SetValue("DebugCalibrationAndInterpolationStatus", "Failed");
                    NewKey2.SetValue("VthreshDebugResponsetoInconsistentSteps", "null");
                    NewKey2.Close();

                    cfgVar.SetVariable("DebugCalibrationAndInterpolationStatus", "Failed");
                    cfgVar.SetVariable("VthreshDebugResponsetoInconsistentSteps", "null");
                }
                else
                {
                    if (cfgVar.VariableExists("DebugCalibrationAndInterpolationStatus"))
                    {
                        cfgVar.SetVariable("DebugCalibrationAndInterpolationStatus", "null");
                        cfgVar.SetVariable("VthreshDebugResponsetoInconsistentSteps", "null");
                    }
                }
               
            }
        }

        /// <summary>
        /// Recreates a current-user key empty: if it exists, the key and all its subkeys are
        /// deleted, then it is created and returned open for writing.
        /// </summary>
        private static RegistryKey OpenCreateKey(string KeyName)
        {
            RegistryKey NewKey = Registry.CurrentUser.OpenSubKey(KeyName, true);
            if (NewKey != null)
            {
                Registry.CurrentUser.DeleteSubKeyTree(KeyName);
            }
            NewKey = Registry.CurrentUser.CreateSubKey(KeyName);

            return NewKey;
        }

        /// <summary>
        /// Picks which of two bracketing values to keep: the smaller for targets 0.04 and 0.06, the
        /// larger for 0.21 and for any other target. The tests use exact double equality, which
        /// holds because the targets come from the same literal values in
        /// PopulateCalibrationInputs; a target such as 0.039999 would fall to the larger-value
        /// branch. For example, target 0.21 with 1.213 and 1.212 returns 1.213.
        /// </summary>
        private double vMarginSelection(double previousValue, double currentValue, double scopeVppTarget)
        {
            double selectedValueMargin = 0.0;

            if (scopeVppTarget == 0.04)
            {
                selectedValueMargin = Math.Min(previousValue,currentValue);
            }
            else if (scopeVppTarget == 0.06)
            {
                selectedValueMargin = Math.Min(previousValue, currentValue);
            }
            else if (scopeVppTarget == 0.21)
            {
                selectedValueMargin = Math.Max(previousValue, currentValue);
            }
            else
            {
                selectedValueMargin = Math.Max(previousValue, currentValue);
            }

            return selectedValueMargin;
        }

        /// <summary>
        /// Connects to the generator and runs the command file from the test configuration
        /// directory; the replies to the two *IDN? queries are discarded. Errors that RunCmdFile
        /// reports go to PulsegenCmdFileError. Other exceptions are rethrown as a plain Exception
        /// that carries only the message, and StartCalibrationProc's general catch reports it.
        /// </summary>
        private void LoadToPulsegen()
        {
           
            try
            {
                cmdFilePath = testConfigDirectory + "\\app\\81134\\OOB\\" + "DRIVEHOSTCOMINIT320nsIDEAL.CMD";

                PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");
                PulseIO.Connect();
                PulseIO.Query("*IDN?");
                PulseIO.RunCmdFile(cmdFilePath, PulsegenCmdFileError);
                PulseIO.Query("*IDN?");
                
            }
            catch (ThreadAbortException)
            {
                //Do nothing
            }
            catch (Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
            
        }

        /// <summary>
        /// Shows a fixed error message to the user; it neither throws nor changes
        /// calibrationStatus.
        /// </summary>
        private void PulsegenCmdFileError(int code, string message)
        {
            UserMsg.Tell("Error in Pulsegen Command File Creation in Cust_CalibratePulsegen", UserMsg.EMsgType.Error);
        }

        /// <summary>
        /// Repeats the scope part of SetupScopeAndPulsegen (autoscale, channel scales, FUNC4
        /// subtraction and sizing) without the preset, generator arming or trigger setup, and ends
        /// by clearing the measurements. It has no catch, so its errors surface in
        /// CalibratePulsegen's general catch.
        /// </summary>
        public void RescaleScreen()
        {

            ScopeIO.Output(":AUTOSCALE");
            VerifyOPC(ScopeIO);

            DutTxVertScalePos = Convert.ToDouble(ScopeIO.Query(":" + cfgVar.GetVariable("DutTxPos") + ":scale?"), CultureInfo.InvariantCulture);
            DutTxVertScaleNeg = Convert.ToDouble(ScopeIO.Query(":" + cfgVar.GetVariable("DutTxNeg") + ":scale?"), CultureInfo.InvariantCulture);
            DutTxDiffRange = DutTxVertScalePos * 2 * 8;

            ScopeIO.Output(":CHANNEL1:DISPLAY OFF");
            ScopeIO.Output(":CHANNEL3:DISPLAY OFF");
            ScopeIO.Output(":CHANNEL4:DISPLAY OFF");
            //Hard Limits
            ScopeIO.Output(":ACQUIRE:SRATE 40G");
            ScopeIO.Output(":ACQUIRE:POINTS 100E+3");

            ScopeIO.Output(":TIMEBASE:REFERENCE LEFT");
            ScopeIO.Output(":TIMEBASE:POSITION 0");
            ScopeIO.Output(":TIMEBASE:SCALE 250E-9");
            //Update in case user did not reload PulseOutOBTestSettings.cfg
            ScopeIO.Output(cfgVar.GetVariable("DutTxPos") + ":SCAL " + DutTxVertScalePos.ToString(CultureInfo.InvariantCulture));
            ScopeIO.Output(cfgVar.GetVariable("DutTxPos") + ":OFFSET 0");
            ScopeIO.Output(cfgVar.GetVariable("DutTxNeg") + ":SCAL " + DutTxVertScaleNeg.ToString(CultureInfo.InvariantCulture));
            ScopeIO.Output(cfgVar.GetVariable("DutTxNeg") + ":OFFSET 0");

            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY ON");
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY ON");

            //Initial Vpp, Base and Top measurement to determine Offset and VampProbe trigger Level
            ScopeIO.Output(":MEAS:VPP " + cfgVar.GetVariable("DutTxPos"));
            ScopeIO.Output(":MEAS:VMIN " + cfgVar.GetVariable("DutTxPos"));
            ScopeIO.Output(":MEAS:VMIN " + cfgVar.GetVariable("DutTxNeg"));


            DutTxPosVpp = Convert.ToDouble(ScopeIO.Query(":MEAS:VPP? " + cfgVar.GetVariable("DutTxPos")), CultureInfo.InvariantCulture);
            DutTxPosVBase = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? " + cfgVar.GetVariable("DutTxPos")), CultureInfo.InvariantCulture);
            DutTxNegVBase = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? " + cfgVar.GetVariable("DutTxNeg")), CultureInfo.InvariantCulture);

            //Display Positive difference signal alone on scope then calibrate
            //Update Vertical Scale, Re-adjust for potential large initial vertical scale
            DutTxVertScalePos = DutTxPosVpp * 1.1 / 8;
            // Same midpoint offset and Vpp*1.1/8 scale as in SetupScopeAndPulsegen; for example,
            // Vpp 0.4 V with base -0.2 V gives scale 0.055 and offset 0.0.
            DutTxOffset = ((DutTxPosVpp + DutTxPosVBase + DutTxPosVBase) / 2);
            DutTxTriggerLevel = ((DutTxVertScalePos * 8) * 0.2) + DutTxOffset;

            ScopeIO.Output(":MEAS:CLEAR");
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY OFF");
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY OFF");
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":SCAL " + DutTxVertScalePos.ToString(CultureInfo.InvariantCulture));
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":OFFSET " + DutTxOffset.ToString(CultureInfo.InvariantCulture));


            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":SCAL " + DutTxVertScalePos.ToString(CultureInfo.InvariantCulture));
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":OFFSET " + DutTxOffset.ToString(CultureInfo.InvariantCulture));

            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY ON");
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY ON");


            ScopeIO.Output(":DIG"); VerifyOPC(ScopeIO);


            //Subtract both displayed waveforms on Scope, equivalent to Differential Signal.
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY OFF");
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY OFF");
            ScopeIO.Output(":FUNC4:SUBT " + cfgVar.GetVariable("DutTxPos") + "," + cfgVar.GetVariable("DutTxNeg"));
            ScopeIO.Output(":FUNC4:OFFSET 0");
            ScopeIO.Output(":FUNC4:VERTICAL MANUAL");
            ScopeIO.Output(":FUNC4:VERTICAL:RANGE " + DutTxDiffRange.ToString(CultureInfo.InvariantCulture));
            ScopeIO.Output(":FUNC4:DISPLAY ON");

            ScopeIO.Output(":DIG");
            VerifyOPC(ScopeIO);
            //Measure Differential Vamp

            ScopeIO.Output(":MEAS:VPP Func4");
            ScopeIO.Output(":MEAS:VMIN Func4");
            ScopeIO.Output(":MEAS:VMAX Func4");

            DutTxDiffVpp = Convert.ToDouble(ScopeIO.Query(":MEAS:VPP? Func4"), CultureInfo.InvariantCulture);
            DutTxDiffVmin = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? Func4"), CultureInfo.InvariantCulture);
            DutTxDiffVMax = Convert.ToDouble(ScopeIO.Query(":MEAS:VMAX? Func4"), CultureInfo.InvariantCulture);
            // Resizes FUNC4 so its Vpp sits at about 77% of the range (1/1.3), back inside the
            // 75–85% window that CalibratePulsegen tests.
            DutTxDiffRange = DutTxDiffVpp * 1.3;
            DutTxDiffScale = DutTxDiffRange / 8;
            DutTxDiffOffset = (DutTxDiffVpp / 2) + DutTxDiffVmin;

            ScopeIO.Output(":FUNC4:RANGE " + DutTxDiffRange.ToString(CultureInfo.InvariantCulture));

            VerifyOPC(ScopeIO);

            ScopeIO.Output(":FUNC4:OFFSET " + DutTxDiffOffset.ToString(CultureInfo.InvariantCulture));

            VerifyOPC(ScopeIO);
            // Clears the measurement list; CalibratePulsegen adds the Vamp measurement again right
            // after a rescale.
            ScopeIO.Output(":MEAS:CLEAR");

       
        }

       /// <summary>
       /// Final acceptance check for phase 2: a deviation more than 1.5 mV from the target on
       /// either side throws. For example, -0.0016 fails and 0.0015 passes.
       /// </summary>
       public void CheckCalibratedErrorRange(double VtargetDeviation)
        {
           if (Math.Abs(VtargetDeviation) > 0.0015)
           {
               throw new CalibrationFailureException("Possible Calibration Failure Detected.\nCalibration error deviation of more than 1.5mVpp Vampt Differential Voltage on Scope.\nPossible causes include faulty SMA cables and loosely attached connections \nresulting in large amount of voltage fluctuations and reflections which introduces more unlinear and uncertain voltage steps during Vamptd measurements.");
           }
       }

       /// <summary>
       /// Polls the scope's result list: query it, wait 1.5 s, split on commas, and repeat while
       /// *OPC? answers "+0". It returns the fifth field parsed with the invariant culture, and a
       /// reply with fewer than five fields throws IndexOutOfRangeException. It reads whatever
       /// measurements the caller has set up.
       /// </summary>
       public double getCalibratedVamp()
       {
           ScopeIO = AgilentATE.Framework.FW.IO.Scope;
           string[] results;
           do
           {
               string reply = ScopeIO.Query(":meas:res?");
               Thread.Sleep(1500);
               results = reply.Split(',');
           } while (ScopeIO.Query("*OPC?") == "+0");

           return Convert.ToDouble(results[4], CultureInfo.InvariantCulture);
           
       }

       /// <summary>
       /// Takes repeatAcq + 1 acquisitions after a 1 s pause, each confirmed by VerifyOPC; a value
       /// of 0 gives a single acquisition.
       /// </summary>
       public void MultipleDig(int repeatAcq)
       {
           ScopeIO = AgilentATE.Framework.FW.IO.Scope;
           Thread.Sleep(1000);
           ScopeIO.Output(":DIG");
           this.VerifyOPC(ScopeIO);
           for (int n = 0; n < repeatAcq; n++)
           {
               ScopeIO.Output(":DIG");
               this.VerifyOPC(ScopeIO);
           }
       }

       /// <summary>
       /// Works like the overload but chooses the repeat count itself: 100 extra acquisitions when
       /// the scope's FrameVersion is at least 1, otherwise 5, so 101 or 6 in total.
       /// CalibratePulsegen calls it before most amplitude readings.
       /// </summary>
       public void MultipleDig()
       {
           int repeatAcq = 0;
           ScopeIO = AgilentATE.Framework.FW.IO.Scope;
           Thread.Sleep(1000);
           ScopeIO.Output(":DIG");
           this.VerifyOPC(ScopeIO);

           if (AgilentATE.Framework.FW.IO.Scope.FrameVersion >= 1)
           {
               repeatAcq = 100;
           }
           else
           {
               repeatAcq = 5;
           }

           for (int n = 0; n < repeatAcq; n++)
           {
               ScopeIO.Output(":DIG");
               this.VerifyOPC(ScopeIO);
           }
       }

       /// <summary>
       /// Polls *OPC? until the reply is no longer "+0", sleeping 2 s after each "+0". The tenth
       /// "+0" throws TriggerNotFoundException after about 20 s of waiting. Any other reply,
       /// including error text, ends the wait.
       /// </summary>
       public void VerifyOPC(Sicl IO)
       {
           int retry = 0;
           int timeout = IO.Timeout;

           while (IO.Query("*OPC?") == "+0")
           {
               retry = retry + 1; Thread.Sleep(2000);

               if (retry == 10)
               {
                   throw new TriggerNotFoundException("From Cust_CalibratePulsegen->VerifyOPC: Operation Complete Error. Test will be cancelled.");
               }
           }
       }

    }
}
