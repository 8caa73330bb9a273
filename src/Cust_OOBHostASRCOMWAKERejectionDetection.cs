/*
 * Steps a zoomed oscilloscope view along one capture, one trigger pulse at a time, and checks that
 * the burst pattern after each pulse fits an alternating COMINIT/COMWAKE sequence.
 * OOBResponseDetection captures, resets state and derives the edge threshold. Then, for each
 * screen, it measures the trigger pulse on CHAN4 and six bursts with five gaps on FUNC4, and
 * records them as TriggerPulse, OOBBurst, OOBGap and Cust_OOBSignal objects. The first signal's
 * gap type seeds a static response flag, which later signals toggle. An OOBInconsistencyException
 * stops the scan with OOBRejectStatus at 1; reaching 2 ms sets it to 0.
 */
using System;
using System.Globalization;
using TestStepLib;
using TestStepLib.Steps;
using TestStepLib.TestEnumerations;
using AgilentATE.Framework;
using System.Threading;
using Microsoft.Win32;

namespace Agilent.Velmevio.Apps.SATA2
{
    public class Cust_OOBHostASRCOMWAKERejectionDetection: TestStep
    {
        #region Variables
	
        AgtAppUtilClass.Sicl ScopeIO;
        AgtAppUtilClass.Sicl PulseIO;

        const int targetOOBSignalOnScreen = 3;
        /// <summary>
        /// A scope measurement above this value is treated by VerifyFirstEdgeExists as no edge
        /// found.
        /// </summary>
        const double IllegalValue = 8.999999813669171E+37;
        double DutTxDiffStartEdge;
        double DutTxDiffEndEdge;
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
        int burstCounter;
        int gapCounter;
        int runningEdgeMultiplier;
        int runningEdgeCounter;
        int oobSignalCounter;
        int oobSignalCounterOnScreen;
        int speedNegotiationCounter;
        int totalTriggerEdgeCounter;
        int offsetCount;
        double screenOffset;
        int triggerOutDivisor;
        double triggerPulseTimeTarget;
        /// <summary>
        /// Static, so the last response type carries over between instances and runs, and
        /// InitializeVariables does not reset it. DetermineTargetOOBReponse acts only on the values
        /// 0 and 1.
        /// </summary>
        static int prevOOBResponse = 0;
        /// <summary>
        /// oobSignal and triggerPulse grow with the scan, while BurstGapVerification recreates
        /// oobBurst and oobGap with 6 and 5 entries for each signal.
        /// </summary>
        Cust_OOBSignal[] oobSignal;
        OOBBurst[] oobBurst;
        OOBGap[] oobGap;
        TriggerPulse[] triggerPulse;
        SpeedNegotiation[] speedNegotiation;
        #endregion

        #region Declared Variables

        Config cfgVar = Config.GetInstance();
        string triggerPolarity = "+";
        string diffEdgePolarity = "+";
        /// <summary>
        /// Reset to 1 on every pass, so the trigger edge taken is always the first crossing on the
        /// current screen.
        /// </summary>
        int runningTriggerEdgeCounter = 1;
        bool throwOOBError = true;
        double DutTxDiffSquareLPF2Vpp;
        string targetOOBResponse = "";
        /// <summary>
        /// Stays 1 unless OOBResponseDetection completes its scan; ImplementPerformStep returns
        /// true either way, so callers must read the result from here.
        /// </summary>
        public double OOBRejectStatus = 1.0f;// reject-1; accept-0
        #endregion
        public Cust_OOBHostASRCOMWAKERejectionDetection()
        {
        }

        /// <summary>
        /// The peak-to-peak voltage sets the edge threshold. The target response labels the first
        /// signal's bursts and gaps until DetermineTargetOOBReponse replaces it.
        /// </summary>
        public Cust_OOBHostASRCOMWAKERejectionDetection(double DutTxDiffSquareLPF2Vpp, string targetOOBResponse)
        {
            this.DutTxDiffSquareLPF2Vpp = DutTxDiffSquareLPF2Vpp;
            this.targetOOBResponse = targetOOBResponse;
        }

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
        /// Initializes Variables
        /// </summary>
        public void InitializeVariables()
        {
            // Must run before each scan, because the counters index the result arrays and the
            // arrays are replaced, dropping any earlier results.
            DutTxDiffSquareLPF2TVolt = 0;
            burstCounter = 0;
            gapCounter = 0;
            triggerPolarity = "+";
            diffEdgePolarity = "+";
            DutTriggerCurrentEdge = 0.0f;
            DutTriggerPreviousEdge = 0.0f;
            runningEdgeMultiplier = 0;
            runningEdgeCounter = 1;
            runningTriggerEdgeCounter = 1;
            oobSignalCounter = 0;
            speedNegotiationCounter = 0;
            oobSignalCounterOnScreen = 0;
            totalTriggerEdgeCounter = 0;
            offsetCount = 0;
            screenOffset = 0.0f;
            throwOOBError = true;
            // 150 entries to start with; the scan grows the arrays it fills when they are full.
            oobSignal = new Cust_OOBSignal[150];
            // speedNegotiation is never grown, so SpeedNegotiationVerification fits at most 150
            // calls per scan.
            speedNegotiation = new SpeedNegotiation[150];
            triggerPulse = new TriggerPulse[150];
        }
        /// <summary>
        /// Initializes the timebase, the threshold voltage and the trigger pulse time target
        /// </summary>
        public void InitializeDisplay()
        {
            // 15 µs per division zooms in so that one trigger pulse and its bursts are examined at
            // a time.
            ScopeIO.Output(":TIMebase:SCALe 15E-6");
            ScopeIO.Output(":TIMebase:POSition 0E-6");
            // The edge threshold is 27% of the peak-to-peak voltage; for 0.4 V this gives 0.108 V.
            DutTxDiffSquareLPF2TVolt = 0.27 * DutTxDiffSquareLPF2Vpp;

            triggerOutDivisor = Convert.ToInt32(Eval.GetVar("CurrentTriggerOutDivisor"));
            // The expected trigger pulse length is the divisor times one period at 1.5 GHz; a
            // divisor of 64 gives about 42.67 ns.
            triggerPulseTimeTarget = triggerOutDivisor * (1.00 / 1.5e9);
        }
        /// <summary>
        /// Detects OOB response on Screen
        /// </summary>
        public void OOBResponseDetection()
        {
            try
            {
                ScopeIO = FW.IO.Scope;
                PulseIO = FW.IO.GetConnection("pulsegen");
                ScopeIO.Output(":TIMebase:SCALe 200E-6");
                ScopeIO.Output(":TIMebase:POSition 0E-6");
                // No further :DIG follows, so every later measurement reads this one capture; the
                // 3 s wait gives it time to finish.
                ScopeIO.Output(":DIG");
                Thread.Sleep(3000);

                // Must come before InitializeDisplay, which sets the threshold that
                // InitializeVariables clears to 0.
                InitializeVariables();
                InitializeDisplay();
               
                // Each pass handles one trigger pulse and the OOB signal after it, until the
                // timebase position reaches 2 ms.
                while (screenOffset < 0.002)
                {
                    VerifyFirstEdgeExists();
                    // Reset on every pass, so BurstGapVerification always counts edges from 1 on
                    // the current screen.
                    oobSignalCounterOnScreen = 0;
                    DutTriggerPreviousEdge = DutTriggerCurrentEdge;
                    // Takes the first 0 V crossing on CHAN4; the previous pass's edge, which is 0
                    // on the first pass, goes with it into TriggerPulse. The invariant culture
                    // keeps the scope's decimal point parseable under any locale.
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
                    }
                    triggerPulse[totalTriggerEdgeCounter] = new TriggerPulse(DutTriggerPreviousEdge, DutTriggerCurrentEdge, totalTriggerEdgeCounter, triggerPulseTimeTarget);
                    
                    // Before the bursts, a second or later signal toggles the expected response.
                    // After them, the first signal takes its response from the gap type that
                    // BurstGapVerification just stored. Example: first gaps of type 0 give
                    // COMINIT, and the next pass toggles to COMWAKE.
                    DetermineTargetOOBReponse(false);

                    BurstGapVerification();

                    DetermineTargetOOBReponse(true);


                    // oobSignalCounter and totalTriggerEdgeCounter both rise once per pass, so
                    // oobSignal grows in step with triggerPulse and stays within its bounds.
                    oobSignal[oobSignalCounter] = new Cust_OOBSignal(oobSignalCounter, targetOOBResponse, oobBurst, oobGap);
                    oobSignal[oobSignalCounter].VerifyOOBSignalWithinTriggerPulse(triggerPulse[totalTriggerEdgeCounter].startTrigEdge, triggerPulse[totalTriggerEdgeCounter].endTrigEdge);
                    oobSignalCounter++;
                    oobSignalCounterOnScreen++;
                    double offset = triggerPulse[totalTriggerEdgeCounter].endTrigEdge;
                    // Moves the view 300 ns past the end of this trigger pulse, so the next pass's
                    // first edges belong to the following pulse; the position read back drives the
                    // loop test.
                    ScopeIO.Output(":TIMebase:POSition " + (offset + 300e-9).ToString(CultureInfo.InvariantCulture));
                    screenOffset = Convert.ToDouble(ScopeIO.Query(":TIMEBASE:POSITION?"), CultureInfo.InvariantCulture);
                    runningTriggerEdgeCounter = 1;
                    totalTriggerEdgeCounter++;
                }

                // Trimmed to the number of pulses actually scanned.
                Array.Resize(ref oobSignal, oobSignalCounter);
                Array.Resize(ref triggerPulse, totalTriggerEdgeCounter);
                ScopeIO.Output(":TIMebase:POSition 0");
                ScopeIO.Output(":TIMebase:scale 200E-6");
                OOBRejectStatus = 0.0; // Pass
                Thread.Sleep(3000);
            }
            catch (OOBInconsistencyException e)
            {
                // Only OOBInconsistencyException is caught here; any other exception leaves the
                // method and OOBRejectStatus keeps its earlier value.
                cfgVar.SetVariable("OOBGapVthreshErrorMesssage", e.Message);
                OOBRejectStatus = 1.0; // Fail
            }
        }
        /// <summary>
        /// Detects SpeedNegotiation on Screen & records SpeedNegotiation
        /// </summary>
        public void SpeedNegotiationVerification()
        {
            // Stores the rising and falling threshold crossings at runningEdgeCounter as one
            // SpeedNegotiation entry, indexed by speedNegotiationCounter.
            DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
            //Start EdgeCounter Marker

            DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
            //End EdgeCounter Marker

            speedNegotiation[speedNegotiationCounter] = new SpeedNegotiation(DutTxDiffStartEdge, DutTxDiffEndEdge, speedNegotiationCounter);
            speedNegotiationCounter++;
        }

        public void VerifyFirstEdgeExists() 
        {
            // Puts marker 1 on FUNC4 at the threshold, then requires both a first rising and a
            // first falling crossing on screen; if either reads above IllegalValue, the whole scan
            // fails.
            ScopeIO.Output(":MARKer:X1Y1source FUNC4");
            ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
            DutTxDiffFirstPosEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+1,FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstPosEdgeScreen.ToString(CultureInfo.InvariantCulture));
            DutTxDiffFirstNegEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-1,FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstNegEdgeScreen.ToString(CultureInfo.InvariantCulture));
            if ((DutTxDiffFirstPosEdgeScreen > IllegalValue || DutTxDiffFirstNegEdgeScreen > IllegalValue))
            {
                throw new OOBInconsistencyException("First positive edge and negative edge not detected on screen. Possible Failure, exiting!");
            }
        }

        public void VerifyNoEdgeOccurence()
        {
            // Throws when the rising or falling crossing at runningEdgeCounter lies before the end
            // of the trigger pulse at totalTriggerEdgeCounter, so that index must point at a
            // stored pulse.
            DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
            //Start EdgeCounter Marker
            DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
            //End EdgeCounter Marker

            if (DutTxDiffStartEdge < triggerPulse[totalTriggerEdgeCounter].endTrigEdge || DutTxDiffEndEdge < triggerPulse[totalTriggerEdgeCounter].endTrigEdge)
            {
                throw new OOBInconsistencyException("No Rising or Falling Edge should be detected after COMINIT verification. Possible occurence of COMWAKE or Speed Negotiation Sequence");
            }
        }

        public void DetermineTargetOOBReponse(bool afterBurstGapVerification)
        {
            // Only a second or later signal toggles here: 0 gives COMWAKE and stores 1, and 1
            // gives COMINIT and stores 0.
            if (!afterBurstGapVerification)
            {
                if (oobSignalCounter >= 1)
                {

                    //Toggle targetOOB Response
                    if (prevOOBResponse == 0)
                    {
                        targetOOBResponse = "COMWAKE";
                        prevOOBResponse = 1;
                    }
                    else if (prevOOBResponse == 1)
                    {
                        targetOOBResponse = "COMINIT";
                        prevOOBResponse = 0;
                    }
                }
            }
            else if (afterBurstGapVerification && oobSignalCounter == 0)
            {
                if (prevOOBResponse == 0)
                {
                    targetOOBResponse = "COMINIT";
                }
                else if (prevOOBResponse == 1)
                {
                    targetOOBResponse = "COMWAKE";
                }
            }
        }


        public void BurstGapVerification()
        {
            // These locals hide the fields with the same names, so counting restarts at 0 for
            // every signal and the fields are never changed here.
            int burstCounter = 0;
            int gapCounter = 0;
            oobBurst = new OOBBurst[6];
            oobGap = new OOBGap[5];
            CheckForCancel();

            // oobSignalCounterOnScreen is 0 here on every pass, so the six bursts are crossing
            // pairs 1 to 6 of the current screen.
            runningEdgeMultiplier = (oobSignalCounterOnScreen * 6);
            runningEdgeCounter = runningEdgeMultiplier + burstCounter + 1;

            ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));

            DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
            //Start EdgeCounter Marker

            DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
            //End EdgeCounter Marker



            DutTxDiffBurstStart = DutTxDiffStartEdge;
            DutTxDiffBurstEnd = DutTxDiffEndEdge;
            // Burst 0 is recorded before the loop, so every gap can take its start from the end of
            // the previous burst.
            oobBurst[burstCounter] = new OOBBurst(burstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, oobSignalCounter);

            burstCounter++;

            // Bursts 1 to 5 each add the gap from the previous burst's endTime to this burst's
            // startTime, giving five gaps for six bursts.
            while (burstCounter < 6)
            {
                runningEdgeCounter = runningEdgeMultiplier + burstCounter + 1;
                DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
                ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
                //Start EdgeCounter Marker

                DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
                ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
                //End EdgeCounter Marker
                DutTxDiffBurstStart = DutTxDiffStartEdge;
                DutTxDiffBurstEnd = DutTxDiffEndEdge;
                oobBurst[burstCounter] = new OOBBurst(burstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, oobSignalCounter);

                if (gapCounter < 5)
                {
                    DutTxDiffGapStart = oobBurst[burstCounter - 1].endTime;
                    DutTxDiffGapEnd = oobBurst[burstCounter].startTime;
                    oobGap[gapCounter] = new OOBGap(gapCounter, DutTxDiffGapStart, DutTxDiffGapEnd, targetOOBResponse, oobSignalCounter, throwOOBError);
                    gapCounter++;
                }
                burstCounter++;
            }
            // All five gaps of the first signal must share one type, which seeds prevOOBResponse
            // for the alternation; otherwise the scan fails with all five types in the message.
            if (oobSignalCounter == 0)
            {
                if (CompareGapTypes(oobGap))
                {
                    prevOOBResponse = oobGap[0].alternateRequestReturnedOOB;
                }
                else
                {
                    throw new OOBInconsistencyException("Detected different Gap Types for first Host ASR OOB response\nGap 0 " + oobGap[0].alternateRequestReturnedOOB + " Gap 1 " + oobGap[1].alternateRequestReturnedOOB + " Gap 2 " + oobGap[2].alternateRequestReturnedOOB + " Gap 3 " + oobGap[3].alternateRequestReturnedOOB + " Gap 4 " + oobGap[4].alternateRequestReturnedOOB);
                }
            }
        }
        public bool CompareGapTypes(OOBGap[] oobCompareGap)
        {
            // Compares each gap with the one before it, which amounts to all five matching gap 0,
            // and stops at the first mismatch; for example, {1, 1, 0, 1, 1} returns false at index
            // 2. It needs at least five non-null entries.
            bool gap_Response_Flag = false;
            int gap_0_OOBResponse = oobCompareGap[0].alternateRequestReturnedOOB;

            for (int gap_Response_Iter = 1; gap_Response_Iter < 5; gap_Response_Iter++)
            {
                if (gap_0_OOBResponse == oobCompareGap[gap_Response_Iter].alternateRequestReturnedOOB)
                {
                    gap_Response_Flag = true;
                }
                else
                {
                    gap_Response_Flag = false;
                    break;
                }
                gap_0_OOBResponse = oobCompareGap[gap_Response_Iter].alternateRequestReturnedOOB;
            }
            return gap_Response_Flag;
        }
    }//End Class Cust_OOBHostASRCOMWAKERejectionDetection
}//End Namespace Agilent.Velmevio.Apps.SATA2
