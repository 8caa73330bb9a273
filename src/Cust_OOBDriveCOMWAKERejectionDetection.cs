/*
 * Scans a captured scope waveform one trigger pulse at a time. It checks that each pulse window
 * holds a six-burst out-of-band signal on FUNC4 and no seventh threshold crossing before the pulse
 * ends. OOBResponseDetection digitizes once, resets state through InitializeVariables and sets the
 * threshold in InitializeDisplay. It then loops: find the CHAN4 trigger edge, record a
 * TriggerPulse, measure bursts and gaps in BurstGapVerification, wrap them in a COMINIT
 * Cust_OOBSignal, and move the timebase just past the pulse until its position reaches 2 ms. Each
 * check fails by throwing OOBInconsistencyException, which ends the scan.
 */
using System;
using System.Globalization;
using AgtAppUtilClass;
using AgilentATE.Framework;

namespace Agilent.Velmevio.Apps.SATA2
{
    public class Cust_OOBDriveCOMWAKERejectionDetection : TestStepLib.Steps.TestStep
    
    { 
// Severwin 1772 variables
        private const int targetOOBSignalOnScreen = 3;
        /// <summary>
        /// Edge-time readings above this value are treated as "edge not found" by
        /// VerifyFirstEdgeExists.
        /// </summary>
        private const double IllegalValue = 8.999999813669171E+37;
        private Sicl ScopeIO;
        private Sicl PulseIO;
        /// <summary>
        /// Configuration singleton that receives the failure message when the scan stops on an
        /// OOBInconsistencyException.
        /// </summary>
        private TestStepLib.Config cfgVar = TestStepLib.Config.GetInstance();

        /// <summary>
        /// Sign placed before the edge number in the CHAN4 trigger query, so "+" with edge 1 yields
        /// "0,+1,CHAN4"; InitializeVariables resets both polarities to "+".
        /// </summary>
        private string triggerPolarity = "+";   //To support negative edge detection
        private string diffEdgePolarity = "+";   //To support negative edge detection
        private double DutTxDiffStartEdge, DutTxDiffEndEdge;
        private double DutTxDiffBurstStart, DutTxDiffBurstEnd;
        private double DutTxDiffGapStart, DutTxDiffGapEnd;
        private double DutTriggerCurrentEdge, DutTriggerPreviousEdge, DutTriggerOffsetEdge, DutTriggerTimeBtwTrigger;
        private double DutTxDiffFirstPosEdgeScreen, DutTxDiffFirstNegEdgeScreen;
        /// <summary>
        /// Number of the rising CHAN4 edge taken as the current trigger; it is reset to 1 after
        /// each window shift, so it picks the first trigger edge after the new position.
        /// </summary>
        private int runningTriggerEdgeCounter = 1;
        private int burstCounter, gapCounter;
        private double oobSignalTime;
        private double DutTxDiffSquareLPF2TVolt;
        /// <summary>
        /// runningEdgeCounter is the FUNC4 crossing number sent in each TVOLt query;
        /// runningEdgeMultiplier offsets it by six crossings for each OOB signal already counted on
        /// the screen.
        /// </summary>
        private int runningEdgeMultiplier, runningEdgeCounter;
        private int oobSignalCounterCOMINIT = 0, oobSignalCounterCOMWAKE = 0, oobSignalCounterOnScreen = 0;
        private int speedNegotiationCounter;
        /// <summary>
        /// totalTriggerEdgeCounter indexes triggerPulse and counts the windows completed across the
        /// whole scan.
        /// </summary>
        private int totalTriggerEdgeCounter, offsetCount;
        /// <summary>
        /// Timebase position read back from the scope after each shift; the scan ends once it
        /// reaches 0.002 s.
        /// </summary>
        private double screenOffset;
        private int triggerOutDivisor;
        /// <summary>
        /// Target pulse duration handed to each TriggerPulse, derived from the trigger-out divisor
        /// in InitializeDisplay.
        /// </summary>
        private double triggerPulseTimeTarget;

        private Cust_OOBSignal[] oobSignalCOMINIT;
        private Cust_OOBSignal[] oobSignalCOMWAKE;
        private OOBBurst[] oobBurst;
        private OOBGap[] oobGap;
        private TriggerPulse[] triggerPulse;
        private SpeedNegotiation[] speedNegotiation;

// Severwin 1320 variables
        public double OOBRejectStatus = 1;
        private double DutTxDiffSquareLPF2Vpp;

        private int currentOOBCountRespectToType;
        private bool throwOOBError = true;

        /// <summary>
        /// Passed into every OOBBurst, OOBGap and Cust_OOBSignal; the scan loop sets it to
        /// "COMINIT" before each signal, replacing any value from the constructor.
        /// </summary>
        private string targetOOBResponse = "";


        /// <summary>
        /// Leaves DutTxDiffSquareLPF2Vpp at 0, which makes the FUNC4 threshold 0 V.
        /// </summary>
        public Cust_OOBDriveCOMWAKERejectionDetection()
        {
        }

        /// <summary>
        /// The Vpp sets the FUNC4 threshold, 27% of it, used for every burst edge measurement.
        /// </summary>
        public Cust_OOBDriveCOMWAKERejectionDetection(double DutTxDiffSquareLPF2Vpp, string targetOOBResponse)
        {
            this.DutTxDiffSquareLPF2Vpp = DutTxDiffSquareLPF2Vpp;
            this.targetOOBResponse = targetOOBResponse;
        }

        /// <summary>
        /// Always returns true; the outcome is in OOBRejectStatus, 0 after a full 2 ms scan and 1
        /// after an OOBInconsistencyException, while other exceptions leave it unchanged.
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

// Severwin 1772
        public void InitializeVariables()
        {
            // Must run before InitializeDisplay, which reads runningEdgeCounter, and before the
            // scan loop, which relies on the counters starting at 0 and on the arrays existing.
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
            // 150 entries to start with; the scan grows the arrays it fills when they are full.
            oobSignalCOMINIT = new Cust_OOBSignal[150];
            oobSignalCOMWAKE = new Cust_OOBSignal[150];
            speedNegotiation = new SpeedNegotiation[150];
            triggerPulse = new TriggerPulse[150];
        }

        public void InitializeDisplay()
        {
            // Switches from the 200 µs/div capture view to 15 µs/div at a 1 µs position before the
            // first edge is measured.
            ScopeIO.Output(":TIMebase:SCALe 15E-6");     //Set TIMebase
            ScopeIO.Output(":TIMebase:POSition 1E-6");   //Set TIMebase Position

            // Example: a Vpp of 0.4 V gives a threshold of 0.108 V; every FUNC4 crossing in this
            // class is measured at this level.
            DutTxDiffSquareLPF2TVolt = 0.27 * DutTxDiffSquareLPF2Vpp;    //Calculate VThreshold Value
            // The query has the form ":MEASure:TVOLt? <volts>,<sign><n>,<source>" and returns the
            // time of the n-th crossing in that direction; here n is 1, the first rising crossing
            // on screen.
            DutTxDiffBurstStart = DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "
                                                                                                    + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)
                                                                                                    + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);

            //Set Marker
            ScopeIO.Output(":MARKer:X1Y1source FUNC4");
            ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffBurstStart.ToString(CultureInfo.InvariantCulture));

            triggerOutDivisor = Convert.ToInt32(Eval.GetVar("CurrentTriggerOutDivisor"));    // Get from Trigger Out Divisor
            // 0.6666666666666666E-9 s equals 1/1.5E+9, so a divisor of 4 gives a 2.67 ns target.
            triggerPulseTimeTarget = triggerOutDivisor * 0.6666666666666666E-9;    // Get from Trigger Out Divisor
        }

//Severwin 1772

        public void OOBResponseDetection()
        {
            try
            {

// SeverWin 1772
                ScopeIO = AgilentATE.Framework.FW.IO.Scope;
                PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");

                // ScopeIO, assigned just above, must be set here before InitializeDisplay and the
                // other methods use it.
                ScopeIO.Output(":TIMebase:SCALe 200E-6");       //Set TIMebase        
                ScopeIO.Output(":TIMebase:POSition 0E-6");    //Set TIMebase Position   
                ScopeIO.Output(":DIG");    //Digitize   

                // Waits 3 s after :DIG before any measurement is queried.
                System.Threading.Thread.Sleep(3000);

                InitializeVariables();
                InitializeDisplay();
// End, SeverWin 1772



                while (screenOffset < 0.002)
                {
                    // Each loop pass handles one trigger pulse and moves the window forward at its
                    // end, so the loop stops only when the read-back position reaches 2 ms or a
                    // check throws; this call throws if the window lacks a first rising or a first
                    // falling FUNC4 crossing.
                    VerifyFirstEdgeExists();

                    // Reset for each window because BurstGapVerification derives edge numbers from
                    // this count; at 0 it measures crossings 1 to 6 of the new screen.
                    oobSignalCounterOnScreen = 0;
                    // On the first pass the previous edge is 0, from InitializeVariables.
                    DutTriggerPreviousEdge = DutTriggerCurrentEdge;     //Refreshed running trigger Current Edge

                    // Trigger edges are timed at the 0 V crossing on CHAN4.
                    DutTriggerCurrentEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? 0,"     // Severwin 1772
                                                                                            + triggerPolarity
                                                                                            + runningTriggerEdgeCounter
                                                                                            + ",CHAN4"), CultureInfo.InvariantCulture);

                    ScopeIO.Output(":MARKer:X2Y2source CHAN4");
                    ScopeIO.Output(":MARKER:Y2POSITION 0");
                    ScopeIO.Output(":MARKER:X2POSITION " + DutTriggerCurrentEdge.ToString(CultureInfo.InvariantCulture));

                    // The arrays grow by 150 entries whenever the scan has filled them, so every
                    // trigger pulse before the 2 ms limit fits.
                    if (totalTriggerEdgeCounter == triggerPulse.Length)
                    {
                        // triggerPulse and oobSignalCOMINIT grow together because their counters
                        // advance in step, once per pass.
                        Array.Resize(ref triggerPulse, triggerPulse.Length + 150);
                        Array.Resize(ref oobSignalCOMINIT, oobSignalCOMINIT.Length + 150);
                    }
                    //Spawn class to store TriggerPulse Information 
                    triggerPulse[totalTriggerEdgeCounter] = new TriggerPulse(DutTriggerPreviousEdge, DutTriggerCurrentEdge, totalTriggerEdgeCounter, triggerPulseTimeTarget);

                    // Spawn class to store OOB Information

                    targetOOBResponse = "COMINIT";
                    // Must run before BurstGapVerification so the bursts and gaps carry the
                    // current COMINIT count.
                    DetermineOOBCountType();
                    BurstGapVerification();
                    oobSignalCOMINIT[oobSignalCounterCOMINIT] = new Cust_OOBSignal(oobSignalCounterCOMINIT, targetOOBResponse, oobBurst, oobGap);
                    // Checks the new signal against this pulse's start and end edge times.
                    oobSignalCOMINIT[oobSignalCounterCOMINIT].VerifyOOBSignalWithinTriggerPulse(triggerPulse[totalTriggerEdgeCounter].startTrigEdge, triggerPulse[totalTriggerEdgeCounter].endTrigEdge);
                    oobSignalCounterCOMINIT++;
                    oobSignalCounterOnScreen++;


                    // BurstGapVerification leaves this at 6 when the multiplier is 0; the
                    // increment makes it 7, so the next call looks at the seventh crossing.
                    runningEdgeCounter++;
                    // Throws if a seventh rising or falling crossing lies before the trigger pulse
                    // end.
                    VerifyNoEdgeOccurence();

                    // Moves the window to 0.3 µs past this pulse's end; for example, an end at 120
                    // µs gives a position of 120.3 µs, so the next pass's first-edge queries refer
                    // to what follows this pulse.
                    ScopeIO.Output(":TIMebase:POSition " + (triggerPulse[totalTriggerEdgeCounter].endTrigEdge + 0.3E-6).ToString(CultureInfo.InvariantCulture));   //Set TIMebase Position
                    // Read back rather than computed, so the loop test uses the position the scope
                    // actually accepted.
                    screenOffset = Convert.ToDouble(ScopeIO.Query(":TIMEBASE:POSITION?"), CultureInfo.InvariantCulture);
                    runningTriggerEdgeCounter = 1;
                    totalTriggerEdgeCounter++;
                }

                // SeverWin 1772
                Array.Resize(ref oobSignalCOMINIT, oobSignalCounterCOMINIT);
                // Together with the resize above, trims both arrays to the entries filled, so each
                // Length equals the number of pulses scanned.
                Array.Resize(ref triggerPulse, totalTriggerEdgeCounter);
                // Restores the 200 µs/div view at position 0.
                ScopeIO.Output(":TIMebase:POSition 0");
                ScopeIO.Output(":TIMebase:scale 200E-6");
// End, SeverWin 1772
                OOBRejectStatus = 0;

                System.Threading.Thread.Sleep(3000);

            }
            catch (OOBInconsistencyException ex)
            {
                // Only OOBInconsistencyException is handled here; any other exception leaves this
                // method with OOBRejectStatus unchanged.
                cfgVar.SetVariable("OOBGapVthreshErrorMesssage", ex.Message);
                OOBRejectStatus = 1;
            }
        }

        public void VerifyFirstEdgeExists()  // RD 1772 Doesn't support other EDge
        {
            // Points marker 1 back at FUNC4 at the threshold before showing the two first-edge
            // times.
            ScopeIO.Output(":MARKer:X1Y1source FUNC4");
            ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));

            DutTxDiffFirstPosEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "
                                                                        + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)
                                                                        + ",+1,FUNC4"), CultureInfo.InvariantCulture);

            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstPosEdgeScreen.ToString(CultureInfo.InvariantCulture));

            DutTxDiffFirstNegEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "
                                                                        + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)
                                                                        + ",-1,FUNC4"), CultureInfo.InvariantCulture);

            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstNegEdgeScreen.ToString(CultureInfo.InvariantCulture));

            // A missing edge of either direction fails the window.
            if ((DutTxDiffFirstPosEdgeScreen > IllegalValue) || (DutTxDiffFirstNegEdgeScreen > IllegalValue))
            {
                throw new OOBInconsistencyException("First positive edge and negative edge not detected on screen. Possible Failure, exiting!");
            }
        }

        public void VerifyNoEdgeOccurence()
        {
            // Uses runningEdgeCounter as the caller left it, 7 for the first signal on screen.
            DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "
                                                                                                + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)
                                                                                                + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);

            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));

            DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "
                                                                                            + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)
                                                                                            + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);




            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));


            // A missing crossing reads above IllegalValue, which is not earlier than the pulse
            // end, so its absence passes; any earlier crossing fails.
            if ((DutTxDiffStartEdge < triggerPulse[totalTriggerEdgeCounter].endTrigEdge) ||
                (DutTxDiffEndEdge < triggerPulse[totalTriggerEdgeCounter].endTrigEdge))
            {
                throw new OOBInconsistencyException("No Rising or Falling Edge should be detected after COMINIT verification. " +
                                                    "Possible occurence of COMWAKE or Speed Negotiation Sequence");
            }
        }
        public void BurstGapVerification()
        {
            int x, y;
            x = y = 0;

            // Fresh arrays on each call: six bursts and the five gaps between them.
            oobBurst = new OOBBurst[6];
            oobGap = new OOBGap[5];

            CheckForCancel();
            //Calculate Running Edge Counter Multiplier and Current Edge Counter 
            runningEdgeMultiplier = oobSignalCounterOnScreen * 6;   //6 edges to next OOB cycle
            // Example: with one signal already counted on screen the multiplier is 6 and the first
            // burst uses crossing 7; in the scan loop the count is 0, so it uses crossing 1.
            runningEdgeCounter = runningEdgeMultiplier + x + 1;

            //Set Marker
            ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));

            // A burst starts at the n-th rising crossing and ends at the n-th falling crossing at
            // the threshold.
            DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "
                                                                                                + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)
                                                                                                + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);

            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));

            DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "
                                                                                            + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)
                                                                                            + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);

            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));


            DutTxDiffBurstStart = DutTxDiffStartEdge;
            DutTxDiffBurstEnd = DutTxDiffEndEdge;
            // Each burst gets its index, times, OOB type and type count; the gaps receive the same
            // type and count.
            oobBurst[x] = new OOBBurst(x, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, currentOOBCountRespectToType);
            x++;

            //Perform Rest Burst - 5 times with Gap
            for (; x < 6; x++)
            {
                // Burst x uses crossing multiplier + x + 1, so with a multiplier of 0 bursts 0 to
                // 5 use crossings 1 to 6.
                runningEdgeCounter = runningEdgeMultiplier + x + 1;

                DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "
                                                                                                    + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)
                                                                                                    + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);

                ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));

                DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "
                                                                                                + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)
                                                                                                + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);

                ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));


                DutTxDiffBurstStart = DutTxDiffStartEdge;
                DutTxDiffBurstEnd = DutTxDiffEndEdge;

                oobBurst[x] = new OOBBurst(x, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, currentOOBCountRespectToType);

                // y always equals x − 1 here, so this holds on every pass and gap y spans from the
                // end of burst y to the start of burst y+1.
                if (y < 5)
                {
                    DutTxDiffGapStart = oobBurst[x - 1].endTime;
                    DutTxDiffGapEnd = oobBurst[x].startTime;

                    // throwOOBError is true after InitializeVariables and is passed to every gap.
                    oobGap[y] = new OOBGap(y, DutTxDiffGapStart, DutTxDiffGapEnd, targetOOBResponse, currentOOBCountRespectToType, throwOOBError);
                    y++;
                }

            }

        }

        public void DetermineOOBCountType()
        {
            // Any other value leaves the count as it was.
            if (targetOOBResponse == "COMINIT") { currentOOBCountRespectToType = oobSignalCounterCOMINIT; }
            else if (targetOOBResponse == "COMWAKE") { currentOOBCountRespectToType = oobSignalCounterCOMWAKE; }
        }
    }
}
