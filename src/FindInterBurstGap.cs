using System;
using System.Globalization;
using TestStepLib;
using TestStepLib.Steps;
using System.Xml.Serialization;
using AgtAppUtilClass;

namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// This test step is programmed to find OOB Burst and Gaps using Trigger less capture.
    /// The values obtained from this test step will be used in next test step.  
    /// </summary>
    public class FindInterBurstGap : TestStep
    {
        private int NumberOfEdge = 2;
        /// <summary>
        /// The scope's reply is compared against this exact value to mean "no edge of that number
        /// exists in the record". Every edge query below is checked against it before its time is
        /// used.
        /// </summary>
        private const float IllegalValue = 9.99999e+37f;
        /// <summary>
        /// Gap threshold for COMInit and COMReset. Two consecutive same-polarity edges further
        /// apart than 150 ns are treated as lying on either side of a gap between bursts.
        /// </summary>
        private const float ComInitInterBurstRef = 150E-9f;
        /// <summary>
        /// Gap threshold for COMWake, used for any OOB value other than COMInit or COMReset. For
        /// example, edges at 1.00 us and 1.12 us differ by 120 ns, which is more than 50 ns, so a
        /// gap is recorded between them.
        /// </summary>
        private const float ComWakeInterBurstRef = 50E-9f;
        private Sicl ScopeIO;
        /// <summary>
        /// Edge number at which the last gap was found on rising edges. The next search starts from
        /// here instead of from edge 1. It is reset at the start of each run because the step
        /// object is reused.
        /// </summary>
        private int PreviousRisingEdgeNo = 0;
        private int PreviousFallingEdgeNo = 0;
        private int LargestGapIndex;
        bool FirstEdgeDetectedFlag = false;
        bool FirstRisingEdgeDetectionFlag = false;
        bool FirstFallingEdgeDetectionFlag = false;
        bool LastRisingEdgeDetectionFlag = false;
        bool LastFallingEdgeDetectionFlag = false;
        bool COMWakeFirstEdgeDetectedFlag = false;
        bool NoSignalOnChannel = false;
        float FirstRisingEdge = 0;
        float FirstFallingEdge = 0;
        float CurrentTimeStamp = 0;
        float PreviousTimeStamp = 0;
        float TimeDifferences = 0;
        float RisingEdgeTimeStamp = 0;
        float FallingEdgeTimeStamp = 0;
        float LastFallingEdge = 0;
        float LastRisingEdge = 0;
        float InterBurstReferenceTime;
        private string mDeviceName = "scope";
        [XmlAttribute("DeviceName")]
        public string DeviceName
        {
            get { return mDeviceName; }
            // The device is looked up again on every assignment, including when the value is set
            // from the XML attribute during deserialization.
            set
            {
                mDeviceName = value;
                mUpdateDevice();
            }
        }

        private void mUpdateDevice()
        {
            mDevice = SiclDevices.GetDevice(DeviceName);
        }

        private SiclDevice mDevice = null;

        /// <summary>
        /// Takes Device Under Test String ( SATADUT1, SATADUT2 or SATADUT3)
        /// </summary>
        [XmlAttribute("DUT")]
        public String Dut = "";

        /// <summary>
        /// Takes channel value as string
        /// </summary>
        [XmlAttribute("Channel")]
        public String Channel = "";

        /// <summary>
        /// Takes OOB as string (SATAOOB1, SATAOOB2 or SATAOOB3)
        /// </summary>
        [XmlAttribute("OOB")]
        public String OOB = "";

        /// <summary>
        /// Takes VTop (Levels to find SATA OOB Signals) as string
        /// </summary>
        [XmlAttribute("VTop")]
        public String VTop = "";

        /// <summary>
        /// Takes VBase(Levels to find SATA OOB Signals) as string
        /// </summary>
        [XmlAttribute("VBase")]
        public String VBase = "";

        /// <summary>
        /// Takes Boolean as String for detecting first edge of OOB Burst(True = 1st Edge only,  False =  1st and last edge)
        /// </summary>
        [XmlAttribute("FirstEdgeOnly")]
        public String FirstEdgeOnly = "";

        /// <summary>
        /// This constructor is called when TestStep is instantiated.
        /// </summary>
        public FindInterBurstGap()
        {
        }

        /// <summary>
        /// This function is called when ITestStep.PerformStep is invoked
        /// by the Test Step Engine.
        /// </summary>
        public override bool ImplementPerformStep()
        {

            string Channelstring;
            String eyeName = "";
            string OutBandSignal = ""; ;
            string firstEdgeOnly = "";
            string ParamTopLevel;
            string ParamBaseLevel;

            // The substituted DUT value is not kept; only Channel, OOB and FirstEdgeOnly are used
            // below.
            Eval.SubstituteVars(Dut);
            Channelstring = Eval.SubstituteVars(Channel);
            OutBandSignal = Eval.SubstituteVars(OOB);
            firstEdgeOnly = Eval.SubstituteVars(FirstEdgeOnly);
            // The round trip through double turns a non-numeric level into a FormatException. This
            // happens before the try block, so it is not replaced by the generic OOB error
            // message.
            ParamTopLevel = Convert.ToString(Convert.ToDouble(Eval.SubstituteVars(VTop)));
            ParamBaseLevel = Convert.ToString(Convert.ToDouble(Eval.SubstituteVars(VBase)));
            eyeName = "";

            if (mDevice == null)
                mUpdateDevice();

            // A second lookup is tried before giving up, because the device may not have been
            // registered when DeviceName was set.
            if (mDevice == null)
                throw new Exception("device not found: " + DeviceName);

            ScopeIO = AgilentATE.Framework.FW.IO.Scope;
            // Exactly six bursts are measured. Later index arithmetic (gaps 0..4, bursts 0..5,
            // [LargestGapIndex + 1]) depends on this length.
            BurstProperty[] OOBBurstProperty = new BurstProperty[6];
            for (int BurstIndex = 0; BurstIndex < OOBBurstProperty.Length; BurstIndex++)
            {
                OOBBurstProperty[BurstIndex] = new BurstProperty();
            }

            try
            {
                ScopeIO.Connect();

                //Determining COMINIT or COMWake 
                //Interburst Reference Time which will be used to find
                //time difference between the 2 bursts.

                if (OutBandSignal == "COMInit" || OutBandSignal == "COMReset")
                {
                    InterBurstReferenceTime = ComInitInterBurstRef;
                    eyeName = "COMInit";
                }
                else
                {
                    InterBurstReferenceTime = ComWakeInterBurstRef;
                    eyeName = "COMWake";
                }

                // Global Variable initialization,
                //So that this test  step can be used repeatedly without any error.
                FirstEdgeDetectedFlag = false;
                // These fields must be cleared here. Otherwise a second run of the same step would
                // start its edge search from the previous run's edge numbers and times.
                FirstRisingEdge = 0;
                FirstFallingEdge = 0;
                CurrentTimeStamp = 0;
                PreviousTimeStamp = 0;
                TimeDifferences = 0;
                RisingEdgeTimeStamp = 0;
                FallingEdgeTimeStamp = 0;
                LastFallingEdge = 0;
                LastRisingEdge = 0;
                NumberOfEdge = 2;
                PreviousRisingEdgeNo = 0;
                PreviousFallingEdgeNo = 0;

                // Set up the user-defined OOB markers
                ScopeIO.Output(":MARKer:X1Y1source " + Channelstring);
                // Both markers are tied to the measured channel before any marker position is
                // written, so positions refer to this channel's trace.
                ScopeIO.Output(":MARKer:X2Y2source " + Channelstring);

                //Setting up loop for 1st edge detection of OOB 
                //Signal and finding time difference between edges.

                for (int i = 0; i < 6; i++)
                {
                    CheckForCancel();

                    // The first pass finds only the very first edge in the record. Every later
                    // pass instead searches for the next gap.
                    if (!FirstEdgeDetectedFlag)
                    {

                        //Setting up the top base and mid level along the requested channel
                        //RISING EDGE DETECTION
                        // Detection of first 1st edge of OOB
                        ScopeIO.Output(":MEASURE:DEFINE TOPBASE,0.15,50E-3," + Channelstring);
                        // Rising edges are measured with a top of 150 mV and a base of 50 mV.
                        // Falling edges use -50 mV and -150 mV, so each polarity of the OOB signal
                        // gets its own middle threshold.
                        ScopeIO.Output(":MEASURE:DEFINE THResholds,PERCent,100,50,0," + Channelstring);
                        FirstRisingEdge = Convert.ToSingle(ScopeIO.Query(":MEASURE:TEDGE? MIDDLE, +1," + Channelstring), CultureInfo.InvariantCulture);

                        //FALLING EDGE DETECTION
                        // Detection of first 1st edge of OOB
                        ScopeIO.Output(":MEASURE:DEFINE TOPBASE,-50E-3,-0.15," + Channelstring);
                        ScopeIO.Output(":MEASURE:DEFINE THResholds,PERCent,100,50,0," + Channelstring);
                        FirstFallingEdge = Convert.ToSingle(ScopeIO.Query(":MEASURE:TEDGE? MIDDLE, -1," + Channelstring), CultureInfo.InvariantCulture);

                        // The step continues if either polarity returned an edge. Only when both
                        // replies are the no-edge value is the channel treated as empty and the
                        // test cancelled.
                        if (FirstRisingEdge != IllegalValue || FirstFallingEdge != IllegalValue)
                        {
                            // Whichever edge comes earlier in time becomes the burst's first edge,
                            // so a burst may start with either polarity.
                            if (FirstRisingEdge > FirstFallingEdge)
                            {
                                OOBBurstProperty[i].TimeStampOfFirstEdge = FirstFallingEdge;
                                //store the first edge value in the Eval
                                this.Eval.SetVar("FirstEdgeTime", Convert.ToDouble(FirstFallingEdge));
                            }
                            else
                            {
                                OOBBurstProperty[i].TimeStampOfFirstEdge = FirstRisingEdge;

                                //store the first edge value(high to low edge of the burst) in the Eval
                                this.Eval.SetVar("FirstEdgeTime", Convert.ToDouble(FirstRisingEdge));
                            }
                            FirstEdgeDetectedFlag = true;
                            OOBBurstProperty[i].FirstEdgeObtainedFlag = true;
                            NoSignalOnChannel = false;

                            //Added this to display the team mates of markers
                            //so that ii can be easily used for GGJ measurement

                            ScopeIO.Output( ":MARKER:X1POSITION "+ FirstRisingEdge.ToString(CultureInfo.InvariantCulture));

                        }
                        else
                        {
                            NoSignalOnChannel = true;
                            UserMsg.Tell("Could not find valid OOB signals for the measurement. The current test will be cancelled.", UserMsg.EMsgType.Exclaim);
                            Test.CancelTest();
                            // This break leaves the six-burst loop. The code after the loop still
                            // runs, including the screenshot.
                            break;
                        }
                    }
                    else if (firstEdgeOnly != "true")
                    {
                        //Subtract 20 Edges from Previous Rising Edge. Subtract 20 edges only if it is not the second burst.
                        //The reason of subtracting 20 edges is to save Calculation time. 

                        NumberOfEdge = PreviousRisingEdgeNo - 20;
                        if (i == 0)
                            NumberOfEdge = 20;

                        //Setting up the top base and mid level along the requested channel
                        //Rising Edge
                        ScopeIO.Output(":MEASURE:DEFINE TOPBASE,0.15,50E-3," + Channelstring);
                        ScopeIO.Output(":MEASURE:DEFINE THResholds,PERCent,100,50,0," + Channelstring);

                        //Faking to be in the consitent situation with the old logic
                        PreviousTimeStamp =
                            Convert.ToSingle(
                                ScopeIO.Query(":MEASURE:TEDGE? MIDDLE, +" + (NumberOfEdge - 1) + "," + Channelstring), CultureInfo.InvariantCulture);
                        FirstRisingEdgeDetectionFlag = false;

                        // The edge number is capped at 600, so a record with no qualifying gap
                        // ends the search instead of querying forever.
                        while (NumberOfEdge < 600 && !FirstRisingEdgeDetectionFlag)
                        {
                            CurrentTimeStamp =
                                Convert.ToSingle(
                                    ScopeIO.Query(":MEASURE:TEDGE? MIDDLE, +" + NumberOfEdge + "," + Channelstring), CultureInfo.InvariantCulture);

                            // A missing edge cancels the test only for bursts 0 to 4. For the
                            // sixth burst the no-edge value is allowed through: its huge
                            // difference from the previous edge exceeds the threshold, so running
                            // off the end of the record counts as the gap.
                            if (CurrentTimeStamp == IllegalValue && i <= 4)
                            {

                                UserMsg.Tell("Unable to locates OOB Burst to continue measurement. Please check if you have a working DUT and proper setup, and restart the test.", UserMsg.EMsgType.Exclaim);

                                Test.CancelTest();
                                // This break ends only this search loop. The remaining searches
                                // for this burst still run.
                                break;
                                
                            }

                            TimeDifferences = Math.Abs(CurrentTimeStamp - PreviousTimeStamp);

                            // A spacing above the reference time means CurrentTimeStamp is the
                            // first edge after a gap and PreviousTimeStamp is the last edge before
                            // it.
                            if (TimeDifferences > InterBurstReferenceTime)
                            {
                                RisingEdgeTimeStamp = CurrentTimeStamp;
                                LastRisingEdge = PreviousTimeStamp;
                                FirstRisingEdgeDetectionFlag = true;
                                PreviousRisingEdgeNo = NumberOfEdge;
                            }

                            // The marker follows the search on screen. It is moved on every edge
                            // tested.
                            ScopeIO.Output( ":MARKER:X1POSITION "+CurrentTimeStamp.ToString(CultureInfo.InvariantCulture));
                            PreviousTimeStamp = CurrentTimeStamp;
                            NumberOfEdge++;
                        }

                        //Subtract 20 Edges from Falling Edge. Subtract 20 edges only if it is not the second burst.
                        NumberOfEdge = PreviousFallingEdgeNo - 20;
                        if (i == 0)
                            NumberOfEdge = 20;


                        //Setting up the top base and mid level along the requested channel
                        //Falling Edge
                        ScopeIO.Output(":MEASURE:DEFINE TOPBASE,-50E-3,-0.15," + Channelstring);
                        ScopeIO.Output(":MEASURE:DEFINE THResholds,PERCent,100,50,0," + Channelstring);

                        //Faking to be in the consitent situation with the old logic
                        PreviousTimeStamp =
                            Convert.ToSingle(
                                ScopeIO.Query(":MEASURE:TEDGE? MIDDLE, -" + (NumberOfEdge - 1) + "," + Channelstring), CultureInfo.InvariantCulture);
                        FirstFallingEdgeDetectionFlag = false;
                        while (NumberOfEdge < 600 && !FirstFallingEdgeDetectionFlag)
                        {
                            CurrentTimeStamp =
                                Convert.ToSingle(
                                    ScopeIO.Query(":MEASURE:TEDGE? MIDDLE, -" + NumberOfEdge + "," + Channelstring), CultureInfo.InvariantCulture);

                            if (CurrentTimeStamp == IllegalValue && i <= 4)
                            {
                                UserMsg.Tell("Unable to locates OOB Burst to continue measurement. Please check if you have a working DUT and proper setup, and restart the test.", UserMsg.EMsgType.Exclaim);
                                Test.CancelTest();
                                break;
                            }

                            TimeDifferences = Math.Abs(CurrentTimeStamp - PreviousTimeStamp);

                            if (TimeDifferences > InterBurstReferenceTime)
                            {
                                FallingEdgeTimeStamp = CurrentTimeStamp;
                                LastFallingEdge = PreviousTimeStamp;
                                FirstFallingEdgeDetectionFlag = true;
                                PreviousFallingEdgeNo = NumberOfEdge;
                            }

                            ScopeIO.Output( ":MARKER:X1POSITION "+CurrentTimeStamp.ToString(CultureInfo.InvariantCulture));
                            PreviousTimeStamp = CurrentTimeStamp;
                            NumberOfEdge++;
                        }
                        // The earlier of the rising and falling gap edges becomes this burst's
                        // first edge, matching the rule used for the first burst.
                        if (RisingEdgeTimeStamp > FallingEdgeTimeStamp)
                        {
                            OOBBurstProperty[i].TimeStampOfFirstEdge = FallingEdgeTimeStamp;
                            OOBBurstProperty[i].FirstEdgeObtainedFlag = true;
                        }
                        else
                        {
                            OOBBurstProperty[i].TimeStampOfFirstEdge = RisingEdgeTimeStamp;
                            OOBBurstProperty[i].FirstEdgeObtainedFlag = true;
                        }
                    }
                    // The last edge is searched for only when a first edge was stored for this
                    // burst and FirstEdgeOnly is not exactly "true".
                    if (OOBBurstProperty[i].FirstEdgeObtainedFlag && firstEdgeOnly != "true")//Used for OOB Measurement
                    {
                        // The search for the last edge starts 20 edges past the burst's first
                        // edge. This assumes each burst holds more than 20 edges of this polarity.
                        // Otherwise the skip would pass the burst's end and find the following
                        // gap.
                        NumberOfEdge = PreviousRisingEdgeNo + 20;
                        LastRisingEdgeDetectionFlag = false;

                        //Setting up the top base and mid level along the requested channel
                        // Rising Edge
                        ScopeIO.Output(":MEASURE:DEFINE TOPBASE,0.15,50E-3," + Channelstring);
                        ScopeIO.Output(":MEASURE:DEFINE THResholds,PERCent,100,50,0," + Channelstring);

                        PreviousTimeStamp =
                            Convert.ToSingle(
                                ScopeIO.Query(":MEASURE:TEDGE? MIDDLE, +" + (NumberOfEdge - 1) + "," + Channelstring), CultureInfo.InvariantCulture);


                        //Searching last edge of OOB on Rising Edge from previous rising
                        //edge + 20 edges

                        while (NumberOfEdge < 600 && !LastRisingEdgeDetectionFlag)
                        {
                            CurrentTimeStamp =
                                Convert.ToSingle(
                                    ScopeIO.Query(":MEASURE:TEDGE? MIDDLE, +" + NumberOfEdge + "," + Channelstring), CultureInfo.InvariantCulture);

                            if (CurrentTimeStamp == IllegalValue && i <= 4)
                            {

                                UserMsg.Tell("Unable to locates OOB Burst to continue measurement. Please check if you have a working DUT and proper setup, and restart the test.", UserMsg.EMsgType.Exclaim);
                                
                                Test.CancelTest();
                                break;
                            }

                            TimeDifferences = Math.Abs(CurrentTimeStamp - PreviousTimeStamp);

                            // Here PreviousTimeStamp is the final edge before the gap, so it is
                            // kept as the burst's last edge. The edge number is kept as the start
                            // point for the next burst.
                            if (TimeDifferences > InterBurstReferenceTime)
                            {
                                LastRisingEdge = PreviousTimeStamp;
                                LastRisingEdgeDetectionFlag = true;
                                PreviousRisingEdgeNo = NumberOfEdge;
                            }
                            // X2 is placed on the previous edge, not the current one, so it ends
                            // on the last edge inside the burst.
                            ScopeIO.Output(":MARKER:X2POSITION "+PreviousTimeStamp.ToString(CultureInfo.InvariantCulture));
                            PreviousTimeStamp = CurrentTimeStamp;
                            NumberOfEdge++;
                        }

                        // The falling search starts 20 edges past the first-edge search's falling
                        // index, mirroring the rising case.
                        NumberOfEdge = PreviousFallingEdgeNo + 20;

                        //Setting up the top base and mid level along the requested channel
                        // Falling Edge
                        ScopeIO.Output(":MEASURE:DEFINE TOPBASE,-50E-3,-0.15," + Channelstring);
                        ScopeIO.Output(":MEASURE:DEFINE THResholds,PERCent,100,50,0," + Channelstring);

                        // Measurement of Last 
                        PreviousTimeStamp =
                            Convert.ToSingle(
                                ScopeIO.Query(":MEASURE:TEDGE? MIDDLE, -" + (NumberOfEdge - 1) + "," + Channelstring), CultureInfo.InvariantCulture);

                        LastFallingEdgeDetectionFlag = false;

                        //Searching last edge of OOB on Falling Edge from previous Falling
                        // edge + 20 edges

                        while (NumberOfEdge < 600 && !LastFallingEdgeDetectionFlag)
                        {
                            CurrentTimeStamp =
                                Convert.ToSingle(
                                    ScopeIO.Query(":MEASURE:TEDGE? MIDDLE, -" + NumberOfEdge + "," + Channelstring), CultureInfo.InvariantCulture);

                            if (CurrentTimeStamp == IllegalValue && i <= 4)
                            {

                                UserMsg.Tell("Unable to locates OOB Burst to continue measurement. Please check if you have a working DUT and proper setup, and restart the test.", UserMsg.EMsgType.Exclaim);
                                Test.CancelTest();
                                break;

                            }

                            TimeDifferences = Math.Abs(CurrentTimeStamp - PreviousTimeStamp);

                            if (TimeDifferences > InterBurstReferenceTime)
                            {
                                LastFallingEdge = PreviousTimeStamp;
                                LastFallingEdgeDetectionFlag = true;
                                PreviousFallingEdgeNo = NumberOfEdge;
                            }

                            ScopeIO.Output(":MARKER:X2POSITION "+PreviousTimeStamp.ToString(CultureInfo.InvariantCulture));
                            PreviousTimeStamp = CurrentTimeStamp;
                            NumberOfEdge++;
                        }

                        //As mentioned above, we need to determine the level of the last edge.
                        //Assume that we cannot rely on the level of the last burst is the same
                        //as the first burst. Although it is highly unlikely that they are the
                        //opposite. Most likely they are the same. We are doing this for safety.

                        if (LastRisingEdge < LastFallingEdge)
                        {
                            OOBBurstProperty[i].TimeStampOfLastEdge = LastFallingEdge;
                            OOBBurstProperty[i].LastEdgeObtainedFlag = true;
                            // PreviousFallingEdgeNo is overwritten with the index where the
                            // falling loop stopped, whichever branch is taken.
                            PreviousFallingEdgeNo = NumberOfEdge;

                        }
                        else
                        {
                            OOBBurstProperty[i].TimeStampOfLastEdge = LastRisingEdge;
                            OOBBurstProperty[i].LastEdgeObtainedFlag = true;
                            PreviousFallingEdgeNo = NumberOfEdge;
                        }
                    }
                }
                //This is done here because in the loop the last edge was not yet calculated and gaps were -ve 
                if (firstEdgeOnly != "true")
                {
                    float LargestOOBGap, LargestOOBBurst, SmallestOOBGap, SmallestOOBBurst;
                    float temporaryOOBGaps, temporaryOOBValue;
                    // firs edge of the 1st burst is Burst[0]
                    // Last edge of the last burst is Burst[5]
                    // last edge of Brust1[0] - First edge of the Burst 2[1]
                    // Last edge of the Burst 2[1] - first edge of the Burst 3[2]....
                    // Last Edge of the Brust6[5] - first egde of the Burst1[0]
                    //Use 1st burst and Last Edge to calculate the COMINIT Linearity Mask Scaling factor
                    LargestOOBGap = Math.Abs(OOBBurstProperty[0].TimeStampOfLastEdge - OOBBurstProperty[1].TimeStampOfFirstEdge);
                    LargestOOBBurst = Math.Abs(OOBBurstProperty[0].TimeStampOfLastEdge - OOBBurstProperty[0].TimeStampOfFirstEdge);
                    SmallestOOBBurst = Math.Abs(OOBBurstProperty[0].TimeStampOfLastEdge - OOBBurstProperty[0].TimeStampOfFirstEdge);
                    SmallestOOBGap = Math.Abs(OOBBurstProperty[0].TimeStampOfLastEdge - OOBBurstProperty[1].TimeStampOfFirstEdge);
                    // LargestGapIndex marks the gap whose end bursts receive the markers. It must stay
                    // at 4 or below, because burst [LargestGapIndex + 1] is read later.
                    LargestGapIndex = 0;
                    temporaryOOBGaps = 0;
                    temporaryOOBValue = 0;

                    //Calculation for the OOB Gap 
                    for (int i = 0; i < 5; i++)
                    {
                        temporaryOOBGaps = Math.Abs(OOBBurstProperty[i].TimeStampOfLastEdge - OOBBurstProperty[i + 1].TimeStampOfFirstEdge);
                        //Finding the Largest OOB Gap for GGJ and MAsk measurement
                        if (temporaryOOBGaps > LargestOOBGap)
                        {
                            LargestOOBGap = temporaryOOBGaps;
                            // Only a strictly larger gap moves the index, so on a tie the earlier
                            // gap keeps it.
                            LargestGapIndex = i;
                        }
                        // Finding the smallest OOB Gap
                        if (temporaryOOBGaps < SmallestOOBGap)
                        {
                            SmallestOOBGap = temporaryOOBGaps;

                        }

                        //Storing the OOB Gap Values for the DataLogging.
                        Eval.SetVar(eyeName + "OOBGap" + i, Convert.ToString(temporaryOOBGaps));  
                    }

                    //Calculation for the OOB Burst 
                    for (int i = 0; i < 6; i++)
                    {
                        temporaryOOBValue = Math.Abs(OOBBurstProperty[i].TimeStampOfLastEdge - OOBBurstProperty[i].TimeStampOfFirstEdge);

                        //Finding the Largest OOB Burst for GGJ and MAsk measurement
                        if (temporaryOOBValue > LargestOOBBurst)
                        { LargestOOBBurst = temporaryOOBValue; }

                        // Finding the smallest OOB Burst
                        if (temporaryOOBValue < SmallestOOBBurst)
                        { SmallestOOBBurst = temporaryOOBValue; }

                        //Storing the OOB Burst Values for the DataLogging.
                        Eval.SetVar(eyeName + "OOBBurst" + i, Convert.ToString(temporaryOOBValue)); 
                    }

                    // Set markers for GGJ results first
                    ScopeIO.Output(":MARKER:X1POSITION " + OOBBurstProperty[LargestGapIndex].TimeStampOfLastEdge.ToString(CultureInfo.InvariantCulture));
                    ScopeIO.Output(":MARKER:X2POSITION " + OOBBurstProperty[LargestGapIndex + 1].TimeStampOfFirstEdge.ToString(CultureInfo.InvariantCulture));

                    //Finding the difference between the first edge of the first burst and the last edge of the sixth Burst
                    float COMInitMeasuerdSpec = Math.Abs(OOBBurstProperty[5].TimeStampOfLastEdge - OOBBurstProperty[0].TimeStampOfFirstEdge);

                    // Below function is used for later COMINIT linearity test
                    if (OutBandSignal == "COMInit" || OutBandSignal == "COMReset")
                    {

                        // Only one of the two scaling-factor names is written per run, chosen by
                        // the same OOB test that selected the threshold.
                        this.Eval.SetVar("COMInitMaskScalingFactor", Convert.ToString(COMInitMeasuerdSpec));

                    }
                    else
                    {

                        this.Eval.SetVar("COMWakeMaskScalingFactor", Convert.ToString(COMInitMeasuerdSpec));

                    }
                }

                //The Screenshot is stored into the Report path in 
                //PNG format which will be used for the HTML report generation.

                //The screenshots are saved as COMInit*.png or COMWake*.png		
                if (OutBandSignal == "COMInit" || OutBandSignal == "COMReset")
                {
                    ComplianceStep COMIIMAGE = new ComplianceStep();
                    COMIIMAGE.ActualDescriptor = "COMINIT Image";
                    // This firing is expected to write the image file whose name is then read from
                    // Imagefile, and the copy below depends on that file existing.
                    this.FireNewScopeImage(this, new ReportImageArgs(mTest, COMIIMAGE, COMIIMAGE.GetHashCode(), false));
                    String FilePath = "";
                    TranslateParam("%STG:ReportDir%", ref FilePath);
                    FilePath = FilePath + @"\" + COMIIMAGE.Imagefile;
                    // Copying to a fixed file name with overwrite enabled means each run replaces
                    // the previous run's image for the report.
                    System.IO.File.Copy(FilePath, Settings.GetInstance().ReportFilesDir + @"\COMINITImage.png", true);
                    TestStepLib.Config.GetInstance().SetVariable("COMINITImage", Settings.GetInstance().ReportFilesDir + @"\COMINITImage.png");
                }
                else
                {
                    ComplianceStep COMWIMAGE = new ComplianceStep();
                    COMWIMAGE.ActualDescriptor = "COMWAKE Image";
                    this.FireNewScopeImage(this, new ReportImageArgs(mTest, COMWIMAGE, COMWIMAGE.GetHashCode(), false));
                    String FilePath = "";
                    TranslateParam("%STG:ReportDir%", ref FilePath);
                    FilePath = FilePath + @"\" + COMWIMAGE.Imagefile;
                    System.IO.File.Copy(FilePath, Settings.GetInstance().ReportFilesDir + @"\COMWAKEImage.png", true);
                    TestStepLib.Config.GetInstance().SetVariable("COMWAKEImage", Settings.GetInstance().ReportFilesDir + @"\COMWAKEImage.png");
                }
                


            }
            catch
            {
                // Throw new exception if there is a problem.
                // Otherwise following test steps will still be attempted to perform.
                throw new Exception("There was an error while performing OOB test. Please check if you have a working DUT and proper setup, and restart the test.");
            }
            finally
            {
                

                // The scope is always disconnected, whether the step succeeds, is cancelled or
                // throws.
                ScopeIO.Disconnect();

            }
            return base.ImplementPerformStep();
        }
    }
}
