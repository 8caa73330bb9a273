/*
 * Scans an acquired oscilloscope record for COMINIT bursts on the filtered differential trace
 * FUNC4, stepping the time window forward until the view reaches 2 ms. Each time a rising crossing
 * is found, the window is aligned just before it, six bursts and five gaps are timed, and the
 * result is stored as one signal entry. Then the window jumps past the last burst and searching
 * resumes. When no crossing is in view, any FUNC4 swing over 8 mV aborts the scan; so does finding
 * more COMINITs than the configured tolerance. OOBRejectStatus reports the outcome: 0 after a full
 * scan, 1 after an abort.
 */
using System;
using System.Globalization;
using TestStepLib;
using TestStepLib.Steps;
using AgtAppUtilClass;
using MathWorks.MATLAB.NET.Arrays;

namespace Agilent.Velmevio.Apps.SATA2
{
    public class Cust_OOBDriveHostASRCOMINITRejectionDetection : TestStep
    {
        /// <summary>
        /// The float literal is widened to double; an edge-time reading above it is taken as "no
        /// crossing found" by the scan loop.
        /// </summary>
        const double IllegalValue = 9e+37f;
        int runningEdgeCounter;
        /// <summary>
        /// oobSignalCounterCOMINIT counts COMINITs stored so far and is the next free index in
        /// oobSignal; oobSignalCounterThreshold is the largest count allowed before the scan
        /// aborts.
        /// </summary>
        int oobSignalCounterCOMINIT; int oobSignalCounterThreshold;
        /// <summary>
        /// Entries 0 to oobSignalCounterCOMINIT-1 are filled; after a completed scan the array is
        /// trimmed to exactly that length.
        /// </summary>
        Cust_OOBSignal[] oobSignal;
        /// <summary>
        /// Both arrays are replaced on every BurstGapVerification call, so each stored signal keeps
        /// its own six bursts and five gaps.
        /// </summary>
        OOBBurst[] oobBurst;
        OOBGap[] oobGap;
        TriggerPulse[] triggerPulse;

        String triggerPolarity = "+";
        String diffEdgePolarity = "+";
        int runningTriggerEdgeCounter = 1;

        Sicl ScopeIO;
        Sicl PulseIO;
        Config cfgVar = Config.GetInstance();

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
        double oobSignalTime;
        double DutTxDiffSquareLPF2Vpp;
        double DutTxDiffSquareLPF2TVolt;
        int offsetCount;
        string targetOOBResponse = "";

        double screenOffset;
        /// <summary>
        /// Starts at 1 and only becomes 0 when OOBRejectDetection reaches the end of the scan
        /// without an OOBInconsistencyException.
        /// </summary>
        public double OOBRejectStatus = 1;
        int burstCounter; int gapCounter;

        /// <summary>
        /// With this constructor DutTxDiffSquareLPF2Vpp stays 0, so the crossing threshold
        /// InitializeDisplay derives from it is 0 V.
        /// </summary>
        public Cust_OOBDriveHostASRCOMINITRejectionDetection()
        {
        }

        /// <summary>
        /// The FUNC4 peak-to-peak value passed in sets the crossing threshold; the response name is
        /// overwritten with "COMINIT" before each burst capture.
        /// </summary>
        public Cust_OOBDriveHostASRCOMINITRejectionDetection(double DutTxDiffSquareLPF2Vpp, string targetOOBResponse)
        {            
            this.DutTxDiffSquareLPF2Vpp = DutTxDiffSquareLPF2Vpp;
            this.targetOOBResponse = targetOOBResponse;
        }
        public Cust_OOBDriveHostASRCOMINITRejectionDetection(double DutTxDiffSquareLPF2Vpp)
        {
            this.DutTxDiffSquareLPF2Vpp = DutTxDiffSquareLPF2Vpp;
        }
        

        /// <summary>
        /// Always reports success to the framework; the pass/fail outcome is left in
        /// OOBRejectStatus.
        /// </summary>
        public override bool ImplementPerformStep()
        {
            attemptOOBRejectionDetection();
            return true;
        }
        public void attemptOOBRejectionDetection()
        {
            OOBRejectDetection();
        }

        /// <summary>
        /// Must run before InitializeDisplay, which reads runningEdgeCounter, triggerPolarity and
        /// runningTriggerEdgeCounter to build its queries.
        /// </summary>
        public void InitializeVariables()
        {
            DutTxDiffSquareLPF2TVolt = 0.0;
            burstCounter = 0;
            gapCounter = 0;
            triggerPolarity = "+";
            diffEdgePolarity = "+";
            runningEdgeCounter = 1;
            runningTriggerEdgeCounter = 1;
            oobSignalCounterCOMINIT = 0;
            // A tolerance of 3 lets three COMINITs through; the fourth raises the count to 4,
            // which is over 3 and aborts.
            oobSignalCounterThreshold = Convert.ToInt32(cfgVar.GetVariable("AsyncCOMINITTol"));
            offsetCount = 0;
            screenOffset = 0;                        
            // 150 detections to start with; the scan grows the array when it is full, so a
            // tolerance of 150 or more fits too.
            oobSignal = new Cust_OOBSignal[150];            
            triggerPulse = new TriggerPulse[150];            
        }

        /// <summary>
        /// Requires ScopeIO to be set. It zooms to 5 µs per division and finds the first rising
        /// FUNC4 crossing, which seeds both DutTxDiffStartEdge and DutTxDiffBurstStart for the scan
        /// loop. Marker 1 is placed on that crossing and marker 2 on the first rising CHAN4
        /// crossing of 0 V.
        /// </summary>
        public void InitializeDisplay()
        {
                ScopeIO.Output(":TIMebase:SCALe 5E-6");
                ScopeIO.Output(":TIMebase:POSition 1E-6");

                // A FUNC4 swing of 0.2 V gives a threshold of 0.054 V; every crossing query in
                // this class uses this level.
                DutTxDiffSquareLPF2TVolt = 0.27 * DutTxDiffSquareLPF2Vpp;
                // The query takes level, edge direction with occurrence number, then source; here
                // it asks for the first rising crossing.
                DutTxDiffStartEdge = DutTxDiffBurstStart = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);

           

                ScopeIO.Output(":MARKer:X1Y1source FUNC4");
                ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffBurstStart.ToString(CultureInfo.InvariantCulture));

                DutTriggerPreviousEdge = 0;
                // Setting DutTriggerPreviousEdge to 0 first measures the trigger edge relative to
                // time zero.
                DutTriggerCurrentEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + "0," + triggerPolarity + runningTriggerEdgeCounter + ",CHAN4"), CultureInfo.InvariantCulture);//CHAN4

                ScopeIO.Output(":MARKer:X2Y2source CHAN4");
                ScopeIO.Output(":MARKER:Y2POSITION " + 0);
                ScopeIO.Output(":MARKER:X2POSITION " + DutTriggerCurrentEdge.ToString(CultureInfo.InvariantCulture));

        }
        /// <summary>
        /// Binds the scope and pulse generator connections, captures one wide record, then scans it
        /// by moving the timebase position. Only OOBInconsistencyException is caught here; other
        /// exceptions, including a cancel from BurstGapVerification, pass to the caller.
        /// </summary>
        public void OOBRejectDetection()
        {
            try
            {

                ScopeIO = AgilentATE.Framework.FW.IO.Scope;
                PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");

                // The capture uses 200 µs per division from position 0; later queries only move
                // and zoom the view over this stored record.
                ScopeIO.Output(":TIMebase:SCALe 200E-6");
                ScopeIO.Output(":TIMebase:POSition 0E-6");
                ScopeIO.Output(":DIG");
                // Gives the digitize time to finish before measurements are read.
                System.Threading.Thread.Sleep(3000);

                InitializeVariables();
                InitializeDisplay();
                
                // screenOffset is refreshed from the scope at the end of every pass, so the loop
                // ends once the view start reaches 2 ms.
                while (screenOffset < 0.002)
                {
                    // An edge time above IllegalValue means no threshold crossing exists in the
                    // current view.
                    if (DutTxDiffBurstStart > IllegalValue)//No edges
                    {
                        double funcVpp = Convert.ToDouble(ScopeIO.Query(":Measure:Vpp? " + "FUNC4"), CultureInfo.InvariantCulture);
                        // Any FUNC4 swing above 8 mV without a threshold crossing is treated as a
                        // signal the scan cannot classify, and the run aborts.
                        if (funcVpp > 0.008) 
                        {
                            throw new OOBInconsistencyException("Possible OOB Signal Presence Detected");
                        }

                        double screenoffsetinit = Convert.ToDouble(ScopeIO.Query(":TIMebase:POSition?"), CultureInfo.InvariantCulture);
                        double timebaseval = Convert.ToDouble(ScopeIO.Query(":TIMEBASE:RANGE?"), CultureInfo.InvariantCulture);
                        // Steps forward by one screen minus 10 µs so the windows overlap. With
                        // position 0 and a 50 µs range, the next position is 40 µs.
                        double nextScreenOffset = screenoffsetinit + timebaseval - 0.00001;
                        ScopeIO.Output(":TIMebase:POSition " + nextScreenOffset.ToString(CultureInfo.InvariantCulture));
                    }  
                    else
                    {
                        // Starts the view 5 µs before the found crossing so burst 1 is the first
                        // rising edge in the window.
                        double screenOffsetCOMINIT = DutTxDiffStartEdge - 0.000005;
                        ScopeIO.Output(":TIMebase:POSition " + screenOffsetCOMINIT.ToString(CultureInfo.InvariantCulture));//Set the screen to read only one COMINIT signal

                        //Setting the OOB Signal Response to COMINIT 
                        targetOOBResponse = "COMINIT";
                        // Fills oobBurst and oobGap for the COMINIT now in view; they are attached
                        // to the new signal entry next.
                        BurstGapVerification();

                        // The array grows by 150 entries whenever the scan has filled it, so every
                        // COMINIT before the 2 ms limit fits.
                        if (oobSignalCounterCOMINIT == oobSignal.Length)
                        {
                            Array.Resize(ref oobSignal, oobSignal.Length + 150);
                        }
                        //Setting object
                        oobSignal[oobSignalCounterCOMINIT] = new Cust_OOBSignal(oobSignalCounterCOMINIT, targetOOBResponse, oobBurst, oobGap);
                        
                        //Incrementing the count of COMINIT signal detected
                        oobSignalCounterCOMINIT = oobSignalCounterCOMINIT + 1;

                        // The check comes after storing and incrementing, so the entry that
                        // exceeds the tolerance is recorded before the abort.
                        if (oobSignalCounterCOMINIT > oobSignalCounterThreshold)
                        {
                            throw new OOBInconsistencyException("Number of COMINIT signal detected exceeded threshold. COMINIT Detected: " + oobSignalCounterCOMINIT + " COMINIT Threshold: " + oobSignalCounterThreshold + "\nAborted when OOB Signal Counter exceed Threshold");
                        }

                        // Moves the view 5 µs past the end of the sixth burst so the next search
                        // starts after this COMINIT.
                        double screenOffsetOOB = oobBurst[5].endTime + 0.000005;
                        ScopeIO.Output(":TIMebase:POSition " + screenOffsetOOB.ToString(CultureInfo.InvariantCulture));
                    }
                    
                    // After either branch, the first rising crossing in the new view is read
                    // again; its value decides the branch on the next pass.
                    runningEdgeCounter = 1;//Reset the counter to 1
                    DutTxDiffStartEdge = DutTxDiffBurstStart = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
                    ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
                    ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffBurstStart.ToString(CultureInfo.InvariantCulture));
                    // This position is what the loop condition tests against 2 ms.
                    screenOffset = Convert.ToDouble(ScopeIO.Query(":TIMEBASE:POSITION?"), CultureInfo.InvariantCulture);
            }

                //Resizing the array of COMINIT Signals to count
                Array.Resize(ref oobSignal, oobSignalCounterCOMINIT);
                // Restores the full 200 µs per division view from 0 once the scan is done.
                ScopeIO.Output(":TIMebase:POSition 0");
                ScopeIO.Output(":TIMebase:scale 200E-6");
                // Reached only when the scan finished without an abort.
                OOBRejectStatus = 0;
                System.Threading.Thread.Sleep(3000);
            }
            catch(OOBInconsistencyException e)
            {
                // The abort reason is published through the shared config so other steps can
                // report it.
                cfgVar.SetVariable("OOBGapVthreshErrorMesssage", e.Message);
                OOBRejectStatus = 1;
            }

        }

        //BURST AND GAP
        public void BurstGapVerification()
        {
            // Times six consecutive bursts in the current view from the rising and falling
            // threshold crossings numbered 1 to 6, and derives five gaps between them. Every burst
            // and gap is tagged with oobSignalCounterCOMINIT, which is the index the caller stores
            // this signal under. A pending user cancel is raised here, once per COMINIT.
            int tempBurstCounter;
            int tempGapCounter;
            tempBurstCounter = 0;
            tempGapCounter = 0;
            oobBurst = new OOBBurst[6];
            oobGap = new OOBGap[5];
            base.CheckForCancel();
            runningEdgeCounter = tempBurstCounter + 1;

            ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));

            // Burst k starts at the k-th rising crossing and ends at the k-th falling crossing;
            // marker 1 is moved to each for display.
            DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
            DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
            ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));

            DutTxDiffBurstStart = DutTxDiffStartEdge;
            DutTxDiffBurstEnd = DutTxDiffEndEdge;

            oobBurst[tempBurstCounter] = new OOBBurst(tempBurstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, this.targetOOBResponse, oobSignalCounterCOMINIT);
            tempBurstCounter = tempBurstCounter + 1;


            // The first burst has no predecessor, so gap building starts with the second burst.
            for (; tempBurstCounter < 6; tempBurstCounter++)
            {
                runningEdgeCounter = tempBurstCounter + 1;

                DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
                ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
                DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
                ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));

                DutTxDiffBurstStart = DutTxDiffStartEdge;
                DutTxDiffBurstEnd = DutTxDiffEndEdge;

                oobBurst[tempBurstCounter] = new OOBBurst(tempBurstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, this.targetOOBResponse, oobSignalCounterCOMINIT);

                if (tempGapCounter < 5)
                {
                    // Gap i runs from the end of burst i to the start of burst i+1. A burst 0 end
                    // at 1.0 µs and a burst 1 start at 1.3 µs give gap 0 from 1.0 to 1.3 µs.
                    DutTxDiffGapStart = oobBurst[tempBurstCounter - 1].endTime;
                    DutTxDiffGapEnd = oobBurst[tempBurstCounter].startTime;
                    oobGap[tempGapCounter] = new OOBGap(tempGapCounter, DutTxDiffGapStart, DutTxDiffGapEnd, this.targetOOBResponse, oobSignalCounterCOMINIT);
                    tempGapCounter = tempGapCounter + 1;
                }

            }
        }

        

    }
}
