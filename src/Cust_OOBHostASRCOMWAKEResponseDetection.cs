/*
 * Runs on the scope a scan of the host's out-of-band response on the threshold-crossing waveform
 * FUNC4, paced by the trigger edges on CHAN4. OOBResponseDetection resets the shared counters and
 * arrays, derives the crossing threshold, then walks the capture one window at a time until the
 * timebase position reaches 2 ms. In each pass it pairs the previous and current trigger edges,
 * builds six bursts and five gaps, wraps them in a Cust_OOBSignal checked against that trigger
 * pulse, and records one speed-negotiation crossing pair. It then moves the timebase past the
 * pulse. Any OOBInconsistencyException raised inside the scan ends it, sets OOBResponseStatus to 1
 * and stores the message in a config variable.
 */
namespace Agilent.Velmevio.Apps.SATA2
{
    using System;
    using System.Globalization;
    using System.Windows.Forms;
    using System.Threading;
    using System.Xml.Serialization;
    using AgilentATE;
    using AgilentATE.Services;
    using TestStepLib;
    using TestStepLib.Steps;

    /// <summary>
    /// burst/gap related files
    /// This class Detects the 1st pos and 1st neg transition for OOB strt up.
    /// This class also detects the Speed Negotiation period transition (Slower OOBSignal)
    /// Assumptions:
    /// ============
    /// 1. OOB power and Speed Negotiation power are together
    /// 2. No jitter in the transition along the slope for OOB power detection.
    /// </summary>
    ///
    public class Cust_OOBHostASRCOMWAKEResponseDetection : TestStepLib.Steps.TestStep
    {
        /// <summary>
        /// Sign prefix for the CHAN4 crossing query, joined with runningTriggerEdgeCounter into an
        /// occurrence such as "+1".
        /// </summary>
        private string triggerPolarity = "+";
        private string diffEdgePolarity = "+";
        private double DutTxDiffStartEdge = 0.0;
        private double DutTxDiffEndEdge = 0.0;
        private double DutTxDiffBurstStart = 0.0;
        private double DutTxDiffBurstEnd = 0.0;
        private double DutTxDiffGapStart = 0.0;
        private double DutTxDiffGapEnd = 0.0;
        /// <summary>
        /// Crossing threshold in volts, 27% of DutTxDiffSquareLPF2Vpp; it stays 0 until
        /// InitializeDisplay runs.
        /// </summary>
        private double DutTxDiffSquareLPF2TVolt = 0.0;
        private double DutTriggerCurrentEdge = 0.0;
        private double DutTriggerPreviousEdge = 0.0;
        private double DutTriggerOffsetEdge = 0.0;
        private double DutTriggerTimeBtwTrigger = 0.0;
        private double DutTxDiffFirstPosEdgeScreen = 0.0;
        private double DutTxDiffFirstNegEdgeScreen = 0.0;
        private double DutTxDiffFirstPosNegDeviation = 0.0;
        private double firstMeasuredDutTxDiffFirstNegEdgeScreen = 0.0;
        private int burstCounter = 0;
        private int gapCounter = 0;
        /// <summary>
        /// Occurrence index of the FUNC4 rising and falling crossing that the next TVOLt query asks
        /// for.
        /// </summary>
        private int runningEdgeMultiplier = 0;
        private int runningEdgeCounter = 0;
        private int runningTriggerEdgeCounter = 1;
        private int oobSignalCounterCOMINIT = 0;
        private int oobSignalCounterCOMWAKE = 0;
        private AgtAppUtilClass.Sicl ScopeIO;
        private AgtAppUtilClass.Sicl PulseIO;
        private Agilent.Velmevio.Apps.SATA2.Cust_OOBSignal[] oobSignalCOMINIT; 
        private Agilent.Velmevio.Apps.SATA2.Cust_OOBSignal[] oobSignalCOMWAKE;
        private Agilent.Velmevio.Apps.SATA2.Cust_OOBSignal[] oobSignal;
        private OOBBurst[] oobBurst;
        private OOBGap[] oobGap;
        private double oobSignalTime = 0.0;
        /// <summary>
        /// Starts at 1 and is set to 0 only after a full scan completes, so a step that never runs
        /// still reads as failed.
        /// </summary>
        public double OOBResponseStatus = 1.000;// 0:pass 1:fail for DDJ IL case
        private int oobSignalCounter = 0;
        private int oobSignalCounterOnScreen = 0;
        private int speedNegotiationCounter = 0;
        private int totalTriggerEdgeCounter = 0;
        private int offsetCount = 0;
        /// <summary>
        /// Timebase position read back from the scope after each pass; the scan loop ends once it
        /// reaches 0.002 s.
        /// </summary>
        private double screenOffset =0.00;
        private double DutTxDiffSquareLPF2Vpp = 0.0;
        private int triggerOutDivisor = 0;
        /// <summary>
        /// Expected trigger pulse period in seconds, the divisor times 0.6667 ns; for example a
        /// divisor of 16 gives about 10.67 ns.
        /// </summary>
        private double triggerPulseTimeTarget = 0.0;
        private Agilent.Velmevio.Apps.SATA2.TriggerPulse[] triggerPulse;
        private Agilent.Velmevio.Apps.SATA2.SpeedNegotiation[] speedNegotiation;
        private TestStepLib.Config cfgVar = TestStepLib.Config.GetInstance();
        private const int targetOOBSignalOnScreen = 3;
        /// <summary>
        /// Measurement results above this value are treated as "no crossing found" by the on-screen
        /// edge check.
        /// </summary>
        private const double IllegalValue = 8.999999813669171e+37;  //scpi standard: 8.99999981E+37
        /// <summary>
        /// Static, so the value is shared by every instance of the step; InitializeVariables sets
        /// it back to 0.
        /// </summary>
        private static int prevOOBResponse = 0;
        /// <summary>
        /// Passed to every OOBGap built in BurstGapVerification; the scan sets it to true before
        /// each pass.
        /// </summary>
        private bool throwOOBError = true;
        private string targetOOBResponse = "";

        public Cust_OOBHostASRCOMWAKEResponseDetection()
        {

        }

        /// <summary>
        /// The Vpp sets the crossing threshold, and the target response string is handed to every
        /// burst, gap and signal the scan builds.
        /// </summary>
        public Cust_OOBHostASRCOMWAKEResponseDetection(double DutTxDiffSquareLPF2Vpp, string targetOOBResponse)
        {
            this.DutTxDiffSquareLPF2Vpp = DutTxDiffSquareLPF2Vpp;
            this.targetOOBResponse = targetOOBResponse;
        }

        /// <summary>
        /// This method validates Variable values entered by user and sends a scope Query.
        /// </summary>
        /// <returns>returns true if passed</returns>
        public override bool ImplementPerformStep()
        {
            // Always returns true; the outcome is carried by OOBResponseStatus and the
            // error-message config variable instead.
            attemptOOBResponseDetection();
            return true;
        }

        public void attemptOOBResponseDetection()
        {
            OOBResponseDetection();
        }

        /// <summary>
        /// Must run before InitializeDisplay and the scan loop, because the loop indexes the fresh
        /// 150-entry arrays by the counters reset here.
        /// </summary>
        public void InitializeVariables()
        {
            DutTxDiffSquareLPF2TVolt = 0;
            burstCounter = 0;
            gapCounter = 0;
            triggerPolarity = "+";
            diffEdgePolarity = "+";
            DutTriggerCurrentEdge = 0.0;
            DutTriggerPreviousEdge = 0.0;
            runningEdgeMultiplier = 0;
            runningEdgeCounter = 1;
            runningTriggerEdgeCounter = 1;
            oobSignalCounterCOMINIT = 0;
            oobSignalCounterCOMWAKE = 0;
            oobSignalCounter = 0;
            speedNegotiationCounter = 0;
            oobSignalCounterOnScreen = 0;
            totalTriggerEdgeCounter = 0;
            prevOOBResponse = 0;
            DutTxDiffFirstPosEdgeScreen = 0;
            DutTxDiffFirstNegEdgeScreen = 0;
            DutTxDiffFirstPosNegDeviation = 0;
            offsetCount = 0;
            screenOffset = 0;
            throwOOBError = true;

            oobSignalCOMINIT = new Cust_OOBSignal[150];
            oobSignalCOMWAKE = new Cust_OOBSignal[150];
            oobSignal = new Cust_OOBSignal[150];
            speedNegotiation = new SpeedNegotiation[150];
            triggerPulse = new TriggerPulse[150];
        }

        public void InitializeDisplay()
        {
            // Narrows the view to 15 µs per division at position 0, so the per-pass edge queries
            // cover one window of the 200 µs/div capture.
            ScopeIO.Output(":TIMebase:SCALe 15E-6");
            ScopeIO.Output((":TIMebase:POSition 0E-6"));
            // For example, a Vpp of 0.4 V gives a threshold of 0.108 V.
            DutTxDiffSquareLPF2TVolt = 0.27 * DutTxDiffSquareLPF2Vpp;
            triggerOutDivisor = Convert.ToInt32(Eval.GetVar("CurrentTriggerOutDivisor"));
            triggerPulseTimeTarget = triggerOutDivisor * 6.666666666666666E-10;
        }

        /// <summary>
        /// Finds the first rising and first falling threshold crossing in the current window. If
        /// the falling one comes first, the window opens mid-burst, so the timebase moves 100 ns
        /// past that falling edge and the window then opens on a rising crossing.
        /// </summary>
        public void FirstResponsePolarityScrollScreen()
        {
            ScopeIO.Output(":MARKer:X1Y1source FUNC4");    //for SATA3 function4 is usedd for source waveform
            ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
            DutTxDiffFirstPosEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+1,FUNC4"), CultureInfo.InvariantCulture);

            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstPosEdgeScreen.ToString(CultureInfo.InvariantCulture));
            DutTxDiffFirstNegEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-1,FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstNegEdgeScreen.ToString(CultureInfo.InvariantCulture));

            // Either query returning the out-of-range value means the window holds no complete
            // response. The resulting exception ends the whole scan through the catch in
            // OOBResponseDetection.
            if ((DutTxDiffFirstPosEdgeScreen > IllegalValue) || (DutTxDiffFirstNegEdgeScreen > IllegalValue))
            {
                throw new OOBInconsistencyException("First positive edge and negative edge not detected on screen. Possible Failure, exiting!");
            }

            if (DutTxDiffFirstNegEdgeScreen < DutTxDiffFirstPosEdgeScreen)
            {
				ScopeIO.Output(":TIMebase:POSition " + (DutTxDiffFirstNegEdgeScreen + 0.0000001).ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The order is fixed: connect, capture at 200 µs/div, reset state, set the threshold and
        /// window, then scan. The scan relies on ScopeIO being assigned here before any helper uses
        /// it.
        /// </summary>
        public void OOBResponseDetection()
        {
	        try
	        {
                ScopeIO = AgilentATE.Framework.FW.IO.Scope;
                PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");

                ScopeIO.Output(":TIMebase:SCALe 200E-6");
                ScopeIO.Output((":TIMebase:POSition 0E-6"));
		        // A single :DIG acquisition, followed by a 3 s pause before any measurement is
		        // queried.
		        ScopeIO.Output(":DIG");
			    Thread.Sleep(3000);

		        // Counters must be reset before InitializeDisplay derives the threshold and pulse
		        // target; the arrays start at 150 entries and grow when the scan has filled them.
		        InitializeVariables();
		        InitializeDisplay();	
				
                while (screenOffset < 0.002)
                {
                    // Zeroing this per pass makes BurstGapVerification's edge multiplier 0, so
                    // every pass reads crossings 1 to 6 of the newly positioned window.
                    oobSignalCounterOnScreen = 0;

                    FirstResponsePolarityScrollScreen();
                    DutTriggerPreviousEdge = DutTriggerCurrentEdge;
                    // On the first pass the previous edge is still 0.0, so the first trigger pulse
                    // spans from time zero to the first rising 0 V crossing on CHAN4.
                    DutTriggerCurrentEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? 0," + triggerPolarity + runningTriggerEdgeCounter + ",CHAN4"), CultureInfo.InvariantCulture);
                    ScopeIO.Output(":MARKer:X2Y2source CHAN4");
                    ScopeIO.Output(":MARKER:Y2POSITION 0");
                    ScopeIO.Output(":MARKER:X2POSITION " + DutTriggerCurrentEdge.ToString(CultureInfo.InvariantCulture));
                    // The arrays grow by 150 entries whenever the scan has filled them, so every
                    // trigger pulse before the 2 ms limit fits.
                    if (totalTriggerEdgeCounter == triggerPulse.Length)
                    {
                        Array.Resize(ref triggerPulse, triggerPulse.Length + 150);
                        Array.Resize(ref oobSignal, oobSignal.Length + 150);
                        Array.Resize(ref speedNegotiation, speedNegotiation.Length + 150);
                    }
                    triggerPulse[totalTriggerEdgeCounter] = new TriggerPulse(DutTriggerPreviousEdge, DutTriggerCurrentEdge, totalTriggerEdgeCounter, triggerPulseTimeTarget);
                    throwOOBError = true; //true -> flag no errors. GapDetection for an oobSignal only. set false only while verifying multi bursts in one oob signal
                    // Replaces the oobBurst and oobGap fields that the next line captures into the
                    // new signal.
                    BurstGapVerification();
                    oobSignal[oobSignalCounter] = new Cust_OOBSignal(oobSignalCounter, targetOOBResponse, oobBurst, oobGap);
                    oobSignal[oobSignalCounter].VerifyOOBSignalWithinTriggerPulse(triggerPulse[totalTriggerEdgeCounter].startTrigEdge, triggerPulse[totalTriggerEdgeCounter].endTrigEdge); // detect OOB signal across target computer delay

                    oobSignalCounter = oobSignalCounter + 1; //total no of oob signals 
                    oobSignalCounterOnScreen = oobSignalCounterOnScreen + 1;  //oob sig count on screen to incr the shift by screen
                    // BurstGapVerification left this at 6, the sixth crossing. The increment makes
                    // it 7, so SpeedNegotiationVerification reads the crossing pair that follows
                    // the six bursts.
                    runningEdgeCounter = runningEdgeCounter + 1; 

                    SpeedNegotiationVerification();
                    // The new position is 300 ns past the end of the trigger pulse, so the next
                    // pass starts on the following pulse. The value read back, not the value
                    // requested, decides whether the loop goes on.
                    oobSignalTime = triggerPulse[totalTriggerEdgeCounter].endTrigEdge;
					ScopeIO.Output(":TIMebase:POSition " + (oobSignalTime + 0.0000003).ToString(CultureInfo.InvariantCulture));
                    screenOffset = Convert.ToDouble(ScopeIO.Query(":TIMEBASE:POSITION?"), CultureInfo.InvariantCulture);
                    // Each new window is measured from its own first trigger edge.
                    runningTriggerEdgeCounter = 1;
                    totalTriggerEdgeCounter = totalTriggerEdgeCounter + 1;
                }

                // Shrinks each array to the entries actually filled, so unused trailing slots are
                // dropped.
                Array.Resize(ref oobSignal, oobSignalCounter);
                Array.Resize(ref oobSignalCOMINIT, oobSignalCounterCOMINIT);
                Array.Resize(ref oobSignalCOMWAKE, oobSignalCounterCOMWAKE);
                Array.Resize(ref speedNegotiation, speedNegotiationCounter);
                Array.Resize(ref triggerPulse, totalTriggerEdgeCounter); //intended to use all triggerpulses for signal/gap verification

                ScopeIO.Output(":TIMebase:POSition 0");
                ScopeIO.Output(":TIMebase:scale 200E-6");
                OOBResponseStatus = 0;
                Thread.Sleep(3000);
            }
            catch (OOBInconsistencyException e)
            {
                cfgVar.SetVariable("OOBGapVthreshErrorMesssage", e.Message);
                OOBResponseStatus = 1;
            }
        }

        /// <summary>
        /// Depends on runningEdgeCounter as left by the scan loop, and appends one entry per call
        /// at speedNegotiationCounter.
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
        /// Builds six bursts from the rising and falling crossings at occurrences multiplier+1 to
        /// multiplier+6, where the multiplier is 6 times oobSignalCounterOnScreen. It also builds
        /// five gaps, each running from one burst's end to the next burst's start. With a
        /// multiplier of 0, burst 0 uses crossings +1 and -1, and gap 0 spans from burst 0's end to
        /// burst 1's start.
        /// </summary>
        public void  BurstGapVerification()
        {
            // These locals shadow the fields of the same name, so the counting here does not touch
            // the class fields.
            int burstCounter = 0;
            int gapCounter = 0;
            oobBurst = new OOBBurst[6];
            oobGap = new OOBGap[5];

            // Polled once per trigger pulse, so a cancel takes effect between passes.
            CheckForCancel(); //check if user has clicked on the cancel button

            runningEdgeMultiplier = oobSignalCounterOnScreen * 6; 
            runningEdgeCounter = runningEdgeMultiplier + burstCounter + 1;
            ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
            DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
            DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));

            DutTxDiffBurstStart = DutTxDiffStartEdge;
            DutTxDiffBurstEnd = DutTxDiffEndEdge;
            // The first burst is built outside the loop because no earlier burst exists to form a
            // gap with it.
            oobBurst[burstCounter] = new OOBBurst(burstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, oobSignalCounter);
            burstCounter = burstCounter + 1;
	        for (; burstCounter < 6; burstCounter++)
            {
                runningEdgeCounter = runningEdgeMultiplier + burstCounter + 1;
                DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture); 
                ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
                DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
                ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));

                DutTxDiffBurstStart = DutTxDiffStartEdge;
                DutTxDiffBurstEnd = DutTxDiffEndEdge;
                oobBurst[burstCounter] = new OOBBurst(burstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, oobSignalCounter);

                // Gap index gapCounter sits between bursts gapCounter and gapCounter+1.
                if (gapCounter < 5)
                {
                    DutTxDiffGapStart = oobBurst[burstCounter - 1].endTime;
                    DutTxDiffGapEnd = oobBurst[burstCounter].startTime;
                    oobGap[gapCounter] = new OOBGap(gapCounter, DutTxDiffGapStart, DutTxDiffGapEnd, targetOOBResponse, oobSignalCounter, throwOOBError);
                    gapCounter = gapCounter + 1;
                }
            }
        }

        /// <summary>
        /// Returns true only when entries 0 to 4 all have the same alternateRequestReturnedOOB. The
        /// array needs at least five entries. For values 1,1,1,1,2 the loop breaks at index 4 and
        /// returns false.
        /// </summary>
        public bool CompareGapTypes(OOBGap[] oobCompareGap)
        {
            bool result = false;
            int prevresult = 0;
            prevresult = oobCompareGap[0].alternateRequestReturnedOOB;
            for (int i = 1; i < 5; i++)
            {
                if (prevresult == oobCompareGap[i].alternateRequestReturnedOOB)
                {
                    result = true;
                }
                else
                {
                    result = false;
                    break;
                }
                prevresult = oobCompareGap[i].alternateRequestReturnedOOB;
            }
            return result;
        }
    }
}
