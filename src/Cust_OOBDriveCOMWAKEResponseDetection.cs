/// <summary>
/// Step to detect if OOB has been received.
/// </summary>
///
using System;
using System.Globalization;
using System.Security.Cryptography;
using AgilentATE.Framework;
using MathWorksLib10;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// Detects one COMINIT and one COMWAKE sequence per trigger pulse, paging the timebase forward
    /// until its position reaches 2 ms. Each sequence is stored as six bursts and five gaps.
    /// </summary>
    public class Cust_OOBDriveCOMWAKEResponseDetection : TestStepLib.Steps.TestStep
    {
        public Cust_OOBDriveCOMWAKEResponseDetection()
        {

        }

        /// <summary>
        /// Used when the step is built in code instead of deserialized. The Vpp value sets the
        /// threshold used for every edge search on FUNC4.
        /// </summary>
        public Cust_OOBDriveCOMWAKEResponseDetection(double DutTxDiffSquareLPF2Vpp, string targetOOBResponse)
        {
            this.DutTxDiffSquareLPF2Vpp = DutTxDiffSquareLPF2Vpp;
            this.targetOOBResponse = targetOOBResponse;
        }

        const int targetOOBSignalOnScreen = 3;
        /// <summary>
        /// Threshold for telling a real time from the scope's no-edge result. Any measured edge
        /// above it is treated as not found.
        /// </summary>
        const double IllegalValue = 8.999999813669171E+37;

        AgtAppUtilClass.Sicl ScopeIO;
        AgtAppUtilClass.Sicl PulseIO;

        TestStepLib.Config cfgVar = TestStepLib.Config.GetInstance();

        double DutTxDiffStartEdge, DutTxDiffEndEdge;
        double DutTxDiffBurstStart;
        double DutTxDiffBurstEnd;
        double DutTxDiffGapStart;
        double DutTxDiffGapEnd;
        double DutTriggerCurrentEdge;
        double DutTriggerPreviousEdge;
        double DutTriggerOffsetEdge;
        double DutTriggerTimeBtwTrigger;
        double DutTxDiffFirstPosEdgeScreen;
        double DutTxDiffFirstNegEdgeScreen;
        double oobSignalTime;
        double DutTxDiffSquareLPF2TVolt;

        string triggerPolarity = "+";              // determines if what type of trigger edge is needed
        string diffEdgePolarity = "+";            // determines if what type of diff edge is needed

        int burstCounter;
        int gapCounter;
        int runningEdgeMultiplier;
        int runningEdgeCounter;
        int runningTriggerEdgeCounter = 1;
        int oobSignalCounterCOMINIT;
        int oobSignalCounterCOMWAKE;
        int oobSignalCounterOnScreen;
        int speedNegotiationCounter;
        int totalTriggerEdgeCounter;
        int offsetCount;
        double screenOffset;
        int triggerOutDivisor;
        double triggerPulseTimeTarget;

        string targetOOBResponse = "";

        Cust_OOBSignal[] oobSignalCOMINIT = null;
        Cust_OOBSignal[] oobSignalCOMWAKE = null;
        OOBBurst[] oobBurst = null;
        OOBGap[] oobGap = null;
        TriggerPulse[] triggerPulse = null;
        SpeedNegotiation[] speedNegotiation = null;


        private double DutTxDiffSquareLPF2Vpp;
        /// <summary>
        /// Stays 1 unless the whole scan completes. The catch path sets it back to 1, so callers
        /// can read 0 as success.
        /// </summary>
        public double OOBResponseStatus = 1;
        private int currentOOBCountRespectToType;

        #region "ImplementPerformStep"
        public override bool ImplementPerformStep()
        {
            attemptOOBResponseDetection();
            return true;
        }
        #endregion

        public void attemptOOBResponseDetection()
        {
            OOBResponseDetection();
        }
        #region InitializeVariables
        /// <summary>
        /// Must run before each scan. The result arrays start at 150 entries; the scan grows them
        /// when they are full.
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
            oobSignalCOMINIT = new Cust_OOBSignal[150];
            oobSignalCOMWAKE = new Cust_OOBSignal[150];
            speedNegotiation = new SpeedNegotiation[150];
            triggerPulse = new TriggerPulse[150];
        }
        #endregion

        #region InitializeDisplay
        public void InitializeDisplay()
        {
            ScopeIO.Output(":TIMebase:SCALe 14E-6");
            ScopeIO.Output(":TIMebase:POSition 1E-6");
            // The threshold is 27% of the differential Vpp. For example, 0.8 Vpp gives a TVOLt
            // level of 0.216 V.
            DutTxDiffSquareLPF2TVolt = (.27 * DutTxDiffSquareLPF2Vpp);
            triggerOutDivisor = Convert.ToInt32(Eval.GetVar("CurrentTriggerOutDivisor"));
            // The expected trigger pulse width is the divisor times 666.67 ps. For example, a
            // divisor of 40 gives about 26.7 ns.
            triggerPulseTimeTarget = (triggerOutDivisor * 6.666666666666666E-10);
        }
        #endregion

        #region FirstResponsePolarityVerification
        public void FirstResponsePolarityScrollScreen()
        {
            // find if diffv equation is first above or below tvolt, and scroll left to view equation measurement

            // turn on horizontal marker X1 and make it the source for FUNC4
            ScopeIO.Output(":MARKer:X1Y1source FUNC4");
            // position horizontal marker X1 at tvolt
            ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));

            // find the first edge that is currently on the screen
            DutTxDiffFirstPosEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+1,FUNC4"), CultureInfo.InvariantCulture);


            // position horizontal marker X1 at first positive edge of mulitplied diff path  
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstPosEdgeScreen.ToString(CultureInfo.InvariantCulture));

            // see if the first negative edge is before or after then first positive edge, if the positive edge is first, then position will scroll a little
            DutTxDiffFirstNegEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-1,FUNC4"), CultureInfo.InvariantCulture);


            // position horizontal marker X1 at first negative edge of mulitplied diff path  
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstNegEdgeScreen.ToString(CultureInfo.InvariantCulture));

            // A missing positive or negative edge ends the whole scan through the catch in
            // OOBResponseDetection. Nothing is recorded for the current screen.
            if ((DutTxDiffFirstPosEdgeScreen > IllegalValue) || (DutTxDiffFirstNegEdgeScreen > IllegalValue))
            {
                throw (new OOBInconsistencyException("First positive edge and negative edge not detected on screen. Possible Failure, exiting!"));
            }
            else
            // first negative edge occurs before first positive edge
            {
                // If the falling edge comes first, the screen begins mid-burst. Moving the
                // timebase 100 ns past that edge realigns it so the first edge found is a rising
                // one.
                if (DutTxDiffFirstNegEdgeScreen < DutTxDiffFirstPosEdgeScreen)
                // delay timebase to be within the first pargraph of screen and match the markers
                {
                    ScopeIO.Output(":TIMebase:POSition " + (DutTxDiffFirstNegEdgeScreen + .00000010).ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        //end FirstResponsePolarityVerification
        #endregion

        #region OOBResponseDetection (driver for detection test)
        public void OOBResponseDetection()
        {
            try
            {
                // setup scope
                ScopeIO = AgilentATE.Framework.FW.IO.Scope;
                // Opened here but never used again in this step.
                PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");
                ScopeIO.Output(":TIMebase:SCALe 200E-6");
                ScopeIO.Output(":TIMebase:POSition 0E-6");

                // Acquires a fresh capture, then waits 3 s so the edge searches below run on
                // settled data.
                ScopeIO.Output(":DIG");
                System.Threading.Thread.Sleep(3000);


                InitializeVariables();
                InitializeDisplay();

                // Loops until the timebase has moved past 2 ms. Each pass moves it to 300 ns after
                // the current trigger pulse's end.
                while (screenOffset < 0.0020)
                {
                    oobSignalCounterOnScreen = 0;
                    FirstResponsePolarityScrollScreen();
                    // The previous edge is carried over from the last pass. On the first pass it
                    // is 0, so the first TriggerPulse starts at time zero.
                    DutTriggerPreviousEdge = DutTriggerCurrentEdge;

                    this.DutTriggerCurrentEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? 0," + triggerPolarity + runningTriggerEdgeCounter + ",CHAN4"), CultureInfo.InvariantCulture);
                    // The arrays grow by 150 entries whenever the scan has filled them, so every
                    // trigger pulse before the 2 ms limit fits.
                    if (totalTriggerEdgeCounter == triggerPulse.Length)
                    {
                        Array.Resize(ref triggerPulse, triggerPulse.Length + 150);
                        Array.Resize(ref oobSignalCOMINIT, oobSignalCOMINIT.Length + 150);
                        Array.Resize(ref oobSignalCOMWAKE, oobSignalCOMWAKE.Length + 150);
                        Array.Resize(ref speedNegotiation, speedNegotiation.Length + 150);
                    }
                    triggerPulse[totalTriggerEdgeCounter] = new TriggerPulse(DutTriggerPreviousEdge, DutTriggerCurrentEdge, totalTriggerEdgeCounter, triggerPulseTimeTarget);

                    ScopeIO.Output(":MARKer:X2Y2source CHAN4");
                    ScopeIO.Output(":MARKER:Y1POSITION 0");
                    ScopeIO.Output(":MARKER:X2POSITION " + DutTriggerCurrentEdge.ToString(CultureInfo.InvariantCulture));

                    // COMINIT: find signal
                    targetOOBResponse = "COMINIT";
                    // Must run before BurstGapVerification, because it picks which per-type index
                    // gets stamped on the bursts and gaps.
                    DetermineOOBCountType();
                    BurstGapVerification();
                    // The constructor receives the arrays BurstGapVerification has just replaced.
                    // It must be built before the next call overwrites oobBurst and oobGap.
                    oobSignalCOMINIT[oobSignalCounterCOMINIT] = new Cust_OOBSignal(oobSignalCounterCOMINIT, targetOOBResponse, oobBurst, oobGap);
                    oobSignalCOMINIT[oobSignalCounterCOMINIT].VerifyOOBSignalWithinTriggerPulse(triggerPulse[totalTriggerEdgeCounter].startTrigEdge, triggerPulse[totalTriggerEdgeCounter].endTrigEdge);
                    oobSignalCounterCOMINIT++;
                    oobSignalCounterOnScreen++;

                    // COMWAKE: find signal
                    targetOOBResponse = "COMWAKE";
                    DetermineOOBCountType();
                    BurstGapVerification();
                    oobSignalCOMWAKE[oobSignalCounterCOMWAKE] = new Cust_OOBSignal(oobSignalCounterCOMWAKE, targetOOBResponse, oobBurst, oobGap);
                    oobSignalCOMWAKE[oobSignalCounterCOMWAKE].VerifyOOBSignalWithinTriggerPulse(triggerPulse[totalTriggerEdgeCounter].startTrigEdge, triggerPulse[totalTriggerEdgeCounter].endTrigEdge);
                    oobSignalCounterCOMWAKE++;
                    oobSignalCounterOnScreen++;

                    // Moves the edge index past both sequences on this screen.
                    // SpeedNegotiationVerification then searches the edge that follows them.
                    runningEdgeCounter++;

                    // SpeedNegotiation: verification
                    SpeedNegotiationVerification();

                    // Timebase
                    ScopeIO.Output(":TIMebase:POSition " + (triggerPulse[totalTriggerEdgeCounter].endTrigEdge + .00000030).ToString(CultureInfo.InvariantCulture));
                    screenOffset = Convert.ToDouble(ScopeIO.Query(":TIMEBASE:POSITION?"), CultureInfo.InvariantCulture);

                    // The timebase has moved, so edge numbering restarts from the first trigger
                    // edge on the new screen.
                    runningTriggerEdgeCounter = 1;
                    totalTriggerEdgeCounter++;
                }

                // Resize
                Array.Resize<Cust_OOBSignal>(ref oobSignalCOMINIT, oobSignalCounterCOMINIT);
                Array.Resize<Cust_OOBSignal>(ref oobSignalCOMWAKE, oobSignalCounterCOMWAKE);
                Array.Resize<SpeedNegotiation>(ref speedNegotiation, speedNegotiationCounter);
                Array.Resize<TriggerPulse>(ref triggerPulse, totalTriggerEdgeCounter);

                ScopeIO.Output(":TIMebase:POSition 0");
                ScopeIO.Output(":TIMebase:scale 200E-6");

                // Reached only when the scan finishes without an OOBInconsistencyException. Any
                // other exception type passes through uncaught.
                OOBResponseStatus = 0;
                System.Threading.Thread.Sleep(3000);
            }
            catch (OOBInconsistencyException eee)
            {
                // Hands the failure text to later steps through the config variable named here.
                cfgVar.SetVariable("OOBGapVthreshErrorMesssage", eee.Message);
                OOBResponseStatus = 1;
            }

        }
        #endregion

        #region SpeedNegotiationVerification
        public void SpeedNegotiationVerification()
        {
            // Speed Negotiation Burst: Locate Burst
            DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query((":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4")), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));

            DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query((":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4")), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));

            speedNegotiation[speedNegotiationCounter] = new SpeedNegotiation(DutTxDiffStartEdge, DutTxDiffEndEdge, speedNegotiationCounter);
            speedNegotiationCounter++;
        }
        #endregion

        #region BurstGapVerification
        public void BurstGapVerification()
        {

            const int expectedNumOOBBursts = 6;
            const int expectedNumOOBGaps = 5;

            // These locals hide the fields with the same names. Counting restarts at 0 for every
            // sequence, and the fields are left unchanged.
            int burstCounter = 0;
            int gapCounter = 0;

            oobBurst = new OOBBurst[expectedNumOOBBursts];
            oobGap = new OOBGap[expectedNumOOBGaps];

            CheckForCancel();
            // each OOB signalling sequence is made of six bursts and five gaps


            // timebase is already delayed to the appropriate trigger pulse before
            // the burst is found, therefore no through shifting is necessary

            runningEdgeMultiplier = (oobSignalCounterOnScreen * expectedNumOOBBursts);
            // Edge indices are counted from the screen start. The second sequence on a screen
            // begins at edge 7, because the offset is 1 × 6.
            runningEdgeCounter = runningEdgeMultiplier + burstCounter + 1;

            // position horizontal marker X1 at tvolt 
            ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));

            //  find first edge of diff x 1.3 measurement going positive and position marker 1 at that edge (this is the first edge of the burst)
            DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query((":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4")), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));

            //  find first edge of diff x 1.3 measurement going negative and position marker 1 at that edge (this is the last edge of the burst)
            DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query((":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4")), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));

            DutTxDiffBurstStart = DutTxDiffStartEdge;
            DutTxDiffBurstEnd = DutTxDiffEndEdge;
            oobBurst[burstCounter] = new OOBBurst(burstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, currentOOBCountRespectToType);
            burstCounter++;

            while (burstCounter < expectedNumOOBBursts)
            // find all bursts
            {
                runningEdgeCounter = runningEdgeMultiplier + burstCounter + 1;

                //Find the first edge of diff x 1.3 measurement going positive and position marker 1 at that edge (this is the first edge of the burst)
                DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query((":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4")), CultureInfo.InvariantCulture);
                ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));

                // find the first edge of diff x 1.3 measurement going negative and position marker 1 at that edge (this is the second edge of the burst)         
                DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query((":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4")), CultureInfo.InvariantCulture);
                ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));

                // calculate the height, width and distance between the interested burst
                DutTxDiffBurstStart = DutTxDiffStartEdge;
                DutTxDiffBurstEnd = DutTxDiffEndEdge;
                oobBurst[burstCounter] = new OOBBurst(burstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, currentOOBCountRespectToType);

                // calcuate the gap after each expectedNumOOBBursts
                if (gapCounter < expectedNumOOBGaps)
                {
                    // Gap i runs from the end of burst i to the start of burst i+1, so the gap
                    // count is always one less than the burst count.
                    DutTxDiffGapStart = oobBurst[burstCounter - 1].endTime;
                    DutTxDiffGapEnd = oobBurst[burstCounter].startTime;
                    oobGap[gapCounter] = new OOBGap(gapCounter, DutTxDiffGapStart, DutTxDiffGapEnd, targetOOBResponse, currentOOBCountRespectToType);
                    gapCounter++;
                }

                burstCounter = burstCounter + 1;
            }
            #endregion
        }

        /// <summary>
        /// Leaves the previous value unchanged for any response name other than COMINIT or COMWAKE.
        /// </summary>
        public void DetermineOOBCountType()
        {
            if (targetOOBResponse == "COMINIT")
                currentOOBCountRespectToType = oobSignalCounterCOMINIT;
            else if (targetOOBResponse == "COMWAKE")
                currentOOBCountRespectToType = oobSignalCounterCOMWAKE;
        }
    }
}
