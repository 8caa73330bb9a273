/*
 * Scans a captured scope record for OOB bursts and checks that each group fits its trigger pulse
 * and is not followed by further crossings. OOBResponseDetection zooms into the capture and walks
 * it view by view. For each trigger pulse on CHAN4 it measures six bursts and five gaps on FUNC4
 * through BurstGapVerification, wraps them in a COMWAKE signal record and checks for a seventh
 * crossing with VerifyNoEdgeOccurence, then moves the timebase past the pulse. Counters and arrays
 * are shared fields that InitializeVariables resets before the scan. The outcome is
 * OOBRejectStatus: 0 when the scan reaches 2 ms, 1 when an OOBInconsistencyException stops it.
 */
using System;
using System.Globalization;
using System.Threading;
using TestStepLib;
using AgtAppUtilClass;

namespace Agilent.Velmevio.Apps.SATA2
{
    public class Cust_OOBHostCOMWAKERejectionDetection : TestStepLib.Steps.TestStep
    {
        #region Variables
        /// <summary>
        /// Receives the message of an OOBInconsistencyException under the
        /// OOBGapVthreshErrorMesssage variable.
        /// </summary>
        Config  cfgVar = Config.GetInstance();

        const int    targetOOBSignalOnScreen = 3;
        /// <summary>
        /// Edge-time replies above this value are taken as no crossing found by
        /// VerifyFirstEdgeExists and FirstResponsePolarityScrollScreen.
        /// </summary>
        const double IllegalValue = 8.999999813669171E+37;
        
        Sicl    ScopeIO;
        Sicl    PulseIO;

        /// <summary>
        /// Prefix of the edge argument to :MEASure:TVOLt?; together with runningTriggerEdgeCounter
        /// it forms "+1", the first positive crossing.
        /// </summary>
        string  triggerPolarity = "+";
        string  diffEdgePolarity = "+";

        double  DutTxDiffStartEdge;
        double  DutTxDiffEndEdge;
        double  DutTxDiffBurstStart;
        double  DutTxDiffBurstEnd;
        double  DutTxDiffGapStart;
        double  DutTxDiffGapEnd;
        /// <summary>
        /// Start times of the current and previous trigger pulses on CHAN4, shifted by one on each
        /// pass of the scan.
        /// </summary>
        double  DutTriggerCurrentEdge;
        double  DutTriggerPreviousEdge;
        double  DutTriggerOffsetEdge;
        double  DutTriggerTimeBtwTrigger;
        double  DutTxDiffFirstPosEdgeScreen;
        double  DutTxDiffFirstNegEdgeScreen;
        double  oobSignalTime;
        /// <summary>
        /// Crossing level for every FUNC4 edge measurement, set to 27 % of DutTxDiffSquareLPF2Vpp;
        /// e.g. 0.4 Vpp gives 0.108 V.
        /// </summary>
        double  DutTxDiffSquareLPF2TVolt;

        int     burstCounter;
        int     gapCounter;
        
        /// <summary>
        /// runningEdgeCounter is the occurrence number of the next FUNC4 crossing pair to measure;
        /// runningEdgeMultiplier offsets it by six for each signal already counted on screen.
        /// </summary>
        int     runningEdgeMultiplier;
        int     runningEdgeCounter;
        int     runningTriggerEdgeCounter = 1;

        int     oobSignalCounterCOMINIT;
        int     oobSignalCounterCOMWAKE;
        /// <summary>
        /// Reset to 0 at the start of each view, so BurstGapVerification starts at crossing 1 of
        /// the current view.
        /// </summary>
        int     oobSignalCounterOnScreen;
        int     speedNegotiationCounter;

        /// <summary>
        /// Index of the current trigger pulse; it advances together with oobSignalCounterCOMWAKE,
        /// so one capacity check covers both arrays.
        /// </summary>
        int     totalTriggerEdgeCounter;
        int     offsetCount;

        /// <summary>
        /// Timebase position read back after each view; the scan ends once it reaches 2E-3 s.
        /// </summary>
        double  screenOffset;
        int     triggerOutDivisor;
        /// <summary>
        /// Trigger out divisor times 6.666666666666666E-10 s; a divisor of 30 gives 2E-8 s. Each
        /// TriggerPulse receives it.
        /// </summary>
        double  triggerPulseTimeTarget;

        bool    throwOOBError = true;
        
        string  targetOOBResponse = "";
        int     currentOOBCountRespectToType;

        /// <summary>
        /// Result arrays start at 150 entries in InitializeVariables and are trimmed to their
        /// counters after the scan.
        /// </summary>
        Cust_OOBSignal[]    oobSignalCOMINIT;
        Cust_OOBSignal[]    oobSignalCOMWAKE;
        /// <summary>
        /// BurstGapVerification replaces these with new arrays for each signal, so each
        /// Cust_OOBSignal is handed arrays of its own.
        /// </summary>
        OOBBurst[]          oobBurst;
        OOBGap[]            oobGap;
        TriggerPulse[]      triggerPulse;
        SpeedNegotiation[]  speedNegotiation;

        double  DutTxDiffSquareLPF2Vpp;
        /// <summary>
        /// Not reset by InitializeVariables; only a scan that reaches the 2 ms limit sets it to 0.
        /// </summary>
        public double    OOBRejectStatus = 1; // 0 = Acceptable | 1 = Not resolved
        #endregion Variables

        #region Constructor
        /// <summary>
        /// Leaves DutTxDiffSquareLPF2Vpp at 0, which puts the crossing level at 0 V.
        /// </summary>
        public Cust_OOBHostCOMWAKERejectionDetection() { }
        /// <summary>
        /// The target response given here is replaced by "COMWAKE" on every pass of the scan.
        /// </summary>
        public Cust_OOBHostCOMWAKERejectionDetection(double DutTxDiffSquareLPF2Vpp, string targetOOBResponse)
        {
            this.DutTxDiffSquareLPF2Vpp = DutTxDiffSquareLPF2Vpp;
            this.targetOOBResponse = targetOOBResponse;
        }
        #endregion Constructor

        /// <summary>
        /// Always returns true; the outcome is reported through OOBRejectStatus and the
        /// OOBGapVthreshErrorMesssage variable, and exceptions other than OOBInconsistencyException
        /// leave this method.
        /// </summary>
        public override bool ImplementPerformStep()
        {
            attemptOOBResponseDetection();
            return true;
        }

        public void attemptOOBResponseDetection()
        {
            OOBResponseDetection();
        }

        /// <summary>
        /// Must run before each scan: it resets every counter and allocates the 150-entry arrays
        /// that the scan indexes, so a second run on the same instance starts from empty results.
        /// </summary>
        public void InitializeVariables()
        {
            DutTxDiffSquareLPF2TVolt = 0;
            burstCounter = 0;
            gapCounter = 0;
            triggerPolarity = "+";
            diffEdgePolarity = "+";
            DutTriggerCurrentEdge = 0;
            DutTriggerPreviousEdge = 0;
            runningEdgeMultiplier = 0;
            runningEdgeCounter = 1;
            runningTriggerEdgeCounter = 1;
            oobSignalCounterCOMINIT = 0;
            oobSignalCounterCOMWAKE = 0;
            speedNegotiationCounter = 0;
            oobSignalCounterOnScreen = 0;
            totalTriggerEdgeCounter = 0;
            currentOOBCountRespectToType = 0;
            offsetCount = 0;
            screenOffset = 0;
            throwOOBError = true;

            oobSignalCOMINIT = new Cust_OOBSignal[150];
            oobSignalCOMWAKE = new Cust_OOBSignal[150];
            speedNegotiation = new SpeedNegotiation[150];
            triggerPulse = new TriggerPulse[150];
        }

        #region OOB Detection Functions
        /// <summary>
        /// Zooms to 15E-6 s per division at position 1E-6, then derives the crossing level and the
        /// trigger pulse target; it needs DutTxDiffSquareLPF2Vpp set and the
        /// CurrentTriggerOutDivisor variable convertible to an integer.
        /// </summary>
        public void InitializeDisplay()
        {
            ScopeIO.Output(":TIMebase:SCALe 15E-6");
            ScopeIO.Output(":TIMebase:POSition 1E-6");
            DutTxDiffSquareLPF2TVolt = 0.27 * DutTxDiffSquareLPF2Vpp;

            //Calculate trigger pulse time target
            triggerOutDivisor = Convert.ToInt32(this.Eval.GetVar("CurrentTriggerOutDivisor"));
            triggerPulseTimeTarget = triggerOutDivisor * 6.666666666666666E-10;
        }

        /// <summary>
        /// Finds the first positive and negative crossings on FUNC4, marks each one, and throws if
        /// either is missing. When the negative crossing comes first, e.g. at 2E-6 s before a
        /// positive one at 3E-6 s, the timebase moves to 2.1E-6 s so the view starts just after it.
        /// </summary>
        public void FirstResponsePolarityScrollScreen() 
        {   
            ScopeIO.Output(":MARKer:X1Y1source FUNC4");
        
            ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));

            DutTxDiffFirstPosEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+1,FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstPosEdgeScreen.ToString(CultureInfo.InvariantCulture));

            DutTxDiffFirstNegEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-1,FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstNegEdgeScreen.ToString(CultureInfo.InvariantCulture));

            if (DutTxDiffFirstPosEdgeScreen > IllegalValue || DutTxDiffFirstNegEdgeScreen > IllegalValue)
                throw new OOBInconsistencyException("First positive edge and negative edge not detected on screen. Possible Failure, exiting!");

            if (DutTxDiffFirstNegEdgeScreen < DutTxDiffFirstPosEdgeScreen)
            {
                ScopeIO.Output(":TIMebase:POSition " + (DutTxDiffFirstNegEdgeScreen + 0.1E-6).ToString(CultureInfo.InvariantCulture));
            }
        }

        public void OOBResponseDetection()
        {
            try
            {
                // Starts from a wide 200E-6 s per division view at position 0 and digitizes, then
                // waits 3 seconds before any measurement.
                ScopeIO = AgilentATE.Framework.FW.IO.Scope;
                PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");

                ScopeIO.Output(":TIMebase:SCALe 200E-6");
                ScopeIO.Output(":TIMebase:POSition 0E-6");
                ScopeIO.Output(":DIG");

                Thread.Sleep(3000);

                InitializeVariables();
                InitializeDisplay();

                // Each pass handles one trigger pulse and moves the view to 300E-9 s past that
                // pulse's end, so screenOffset grows every pass until it reaches 2E-3 s; a failed
                // check throws and ends the scan early.
                while (screenOffset < 2E-3)
                {
                    VerifyFirstEdgeExists();
                    oobSignalCounterOnScreen = 0; //count how many oob signal are within current view

                    DutTriggerPreviousEdge = DutTriggerCurrentEdge;
                    // The edge argument is always "+1": the first positive crossing through 0 V on
                    // CHAN4 in the current view, which after each scroll is the next trigger
                    // pulse.
                    DutTriggerCurrentEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? 0," + triggerPolarity + runningTriggerEdgeCounter + ",CHAN4"), CultureInfo.InvariantCulture);

                    ///since both measure are beginning point in their respective trigger pulse, 
                    ///subtracts them will gives the trigger pulse length in between

                    ScopeIO.Output(":MARKer:X2Y2source CHAN4");
                    ScopeIO.Output(":MARKER:Y2POSITION " + 0);
                    ScopeIO.Output(":MARKER:X2POSITION " + DutTriggerCurrentEdge.ToString(CultureInfo.InvariantCulture));

                    // The arrays grow by 150 entries whenever the scan has filled them, so every
                    // trigger pulse before the 2 ms limit fits.
                    if (totalTriggerEdgeCounter == triggerPulse.Length)
                    {
                        Array.Resize(ref triggerPulse, triggerPulse.Length + 150);
                        Array.Resize(ref oobSignalCOMWAKE, oobSignalCOMWAKE.Length + 150);
                    }
                    // Each pulse spans from the previous measured edge to the current one, so
                    // pulse 0 starts at 0.
                    triggerPulse[totalTriggerEdgeCounter] = new TriggerPulse(DutTriggerPreviousEdge, DutTriggerCurrentEdge, totalTriggerEdgeCounter, triggerPulseTimeTarget);

                    // Overwrites any constructor value, so DetermineOOBCountType always picks the
                    // COMWAKE counter here.
                    targetOOBResponse = "COMWAKE";
                    DetermineOOBCountType();


                    BurstGapVerification();
                    // The signal is numbered by its COMWAKE count and then checked against the
                    // current pulse's startTrigEdge and endTrigEdge.
                    oobSignalCOMWAKE[oobSignalCounterCOMWAKE] = new Cust_OOBSignal(oobSignalCounterCOMWAKE, targetOOBResponse, oobBurst, oobGap);
                    oobSignalCOMWAKE[oobSignalCounterCOMWAKE].VerifyOOBSignalWithinTriggerPulse(triggerPulse[totalTriggerEdgeCounter].startTrigEdge, triggerPulse[totalTriggerEdgeCounter].endTrigEdge);
                    oobSignalCounterCOMWAKE++;
                    
                    oobSignalCounterOnScreen++;
                    // BurstGapVerification left runningEdgeCounter at 6, the last burst; this
                    // makes it 7, so VerifyNoEdgeOccurence measures the crossing after the sixth
                    // burst.
                    runningEdgeCounter++;
                    VerifyNoEdgeOccurence();

                    ScopeIO.Output(":TIMebase:POSition " + (triggerPulse[totalTriggerEdgeCounter].endTrigEdge + 300E-9).ToString(CultureInfo.InvariantCulture));
                    // The position is read back from the scope, and that value drives the loop
                    // condition.
                    screenOffset = Convert.ToDouble(ScopeIO.Query(":TIMEBASE:POSITION?"), CultureInfo.InvariantCulture);

                    // Resets the trigger edge occurrence to 1 for the next view.
                    runningTriggerEdgeCounter = 1;
                    totalTriggerEdgeCounter++;
                }// end of while loop

                //Resize variable to increase performance
                Array.Resize(ref oobSignalCOMINIT, oobSignalCounterCOMINIT);
                Array.Resize(ref oobSignalCOMWAKE, oobSignalCounterCOMWAKE);
                Array.Resize(ref speedNegotiation, speedNegotiationCounter);
                Array.Resize(ref triggerPulse, totalTriggerEdgeCounter);
                //End of Resize


                ScopeIO.Output(":TIMebase:POSition 0");
                ScopeIO.Output(":TIMebase:scale 200E-6");

                // Set only after the whole 2 ms scan completes without an
                // OOBInconsistencyException; the view has already been restored to 200E-6 s per
                // division.
                OOBRejectStatus = 0;
                Thread.Sleep(3000);
            }
            catch (OOBInconsistencyException e)
            {
                // The message is kept in configuration and the status set to 1; the view stays
                // where the failure happened.
                cfgVar.SetVariable("OOBGapVthreshErrorMesssage", e.Message);
                OOBRejectStatus = 1;
            }
        }

        /// <summary>
        /// Measures the positive and negative crossing numbered runningEdgeCounter on FUNC4 and
        /// records them as the next SpeedNegotiation entry, advancing speedNegotiationCounter.
        /// </summary>
        public void SpeedNegotiationVerification()
        {
            DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));

            DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
            speedNegotiation[speedNegotiationCounter] = new SpeedNegotiation(DutTxDiffStartEdge, DutTxDiffEndEdge, speedNegotiationCounter);
            speedNegotiationCounter++;
        }
        
        /// <summary>
        /// Check at the start of each view: it throws OOBInconsistencyException when the view has
        /// no positive or no negative crossing at the threshold, which ends the scan with status 1.
        /// </summary>
        public void VerifyFirstEdgeExists()
        {
            ScopeIO.Output(":MARKer:X1Y1source FUNC4");

            ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));

            DutTxDiffFirstPosEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+1,FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstPosEdgeScreen.ToString(CultureInfo.InvariantCulture));

            DutTxDiffFirstNegEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-1,FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstNegEdgeScreen.ToString(CultureInfo.InvariantCulture));

            if (DutTxDiffFirstPosEdgeScreen > IllegalValue || DutTxDiffFirstNegEdgeScreen > IllegalValue)
                throw new OOBInconsistencyException("First positive edge and negative edge not detected on screen. Possible Failure, exiting!");
        }

        /// <summary>
        /// Measures crossing pair runningEdgeCounter, 7 during the scan, and throws if either
        /// crossing falls before the end of the current trigger pulse. With an end of 5E-6 s, a
        /// seventh crossing at 4E-6 s throws, while one at 6E-6 s passes.
        /// </summary>
        public void VerifyNoEdgeOccurence()
        {
            DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));

            DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));

            if (DutTxDiffStartEdge < triggerPulse[totalTriggerEdgeCounter].endTrigEdge || DutTxDiffEndEdge < triggerPulse[totalTriggerEdgeCounter].endTrigEdge)  //Test Edges are next to OOB signal
                throw new OOBInconsistencyException("No Rising or Falling Edge should be detected after COMWAKE verification. " +
                                                    "Possible occurence of COMWAKE or Speed Negotiation Sequence");
        }

        /// <summary>
        /// Measures six bursts as positive/negative crossing pairs numbered runningEdgeMultiplier +
        /// 1 to + 6. It also records five gaps, each running from one burst's endTime to the next
        /// burst's startTime. With oobSignalCounterOnScreen at 0 the pairs are crossings 1 to 6 of
        /// the current view, and runningEdgeCounter is left at the last pair number.
        /// </summary>
        public void BurstGapVerification()
        {
            int burstCounter = 0; //from 0 to 5, 6 Bursts
            int gapCounter = 0; //from 0 to 4, 5 Gaps
            oobBurst = new OOBBurst[6];
            oobGap = new OOBGap[5];

            CheckForCancel();

            runningEdgeMultiplier = oobSignalCounterOnScreen * 6;
            runningEdgeCounter = (runningEdgeMultiplier + burstCounter + 1);
            
            ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));

            DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));

            DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
            
            DutTxDiffBurstStart = DutTxDiffStartEdge;
            DutTxDiffBurstEnd = DutTxDiffEndEdge;
            // The first burst is measured before the loop because it has no earlier burst to form
            // a gap with.
            oobBurst[burstCounter] = new OOBBurst(burstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, currentOOBCountRespectToType);
            burstCounter++;

            for (; burstCounter < 6; burstCounter++)
            {
                runningEdgeCounter = (runningEdgeMultiplier + burstCounter + 1);

                DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
                ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));

                DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
                ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));

                DutTxDiffBurstStart = DutTxDiffStartEdge;
                DutTxDiffBurstEnd = DutTxDiffEndEdge;
                oobBurst[burstCounter] = new OOBBurst(burstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, currentOOBCountRespectToType);
                
                // gapCounter trails burstCounter by one, so each pass from the second burst on
                // adds one gap, five in all.
                if (gapCounter < 5)
                {
                    DutTxDiffGapStart = oobBurst[burstCounter - 1].endTime;
                    DutTxDiffGapEnd = oobBurst[burstCounter].startTime;
                    oobGap[gapCounter] = new OOBGap(gapCounter, DutTxDiffGapStart, DutTxDiffGapEnd, targetOOBResponse, currentOOBCountRespectToType, throwOOBError);
                    gapCounter++;
                }
            }
        }
        #endregion

        /// <summary>
        /// Copies the running count for the current target type; a target other than COMINIT or
        /// COMWAKE keeps the previous value.
        /// </summary>
        public void DetermineOOBCountType()
        {
            if (targetOOBResponse == "COMINIT")
            {
                currentOOBCountRespectToType = oobSignalCounterCOMINIT;
            }
            else if (targetOOBResponse == "COMWAKE")
            {
                currentOOBCountRespectToType = oobSignalCounterCOMWAKE;
            }
        }
    }
}
