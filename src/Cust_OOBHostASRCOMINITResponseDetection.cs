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
	/// Walks a 2 ms capture, reading each trigger pulse on channel 4 and the six bursts of the OOB
	/// signal inside it, and checks that they alternate between COMINIT and COMWAKE.
	/// </summary>
	public class Cust_OOBHostASRCOMINITResponseDetection : TestStep
	{

		#region Global Variables/Constants

		//Constant Variables
		const int targetOOBSignalOnScreen = 3; //Does not represent the number of oob signals detected on screen
		/// <summary>
		/// TVOLt replies above this value mean the edge was not found; it is used only as a "no
		/// edge" threshold.
		/// </summary>
		const double IllegalValue = 8.999999813669171e+37;


		//SICL Variables		
		private AgtAppUtilClass.Sicl ScopeIO;
		private AgtAppUtilClass.Sicl PulseIO;		


		//Initialized Local Variables
		TestStepLib.Config cfgVar = TestStepLib.Config.GetInstance();
		string triggerPolarity = "+"; 
		string diffEdgePolarity = "+";
		int runningTriggerEdgeCounter = 1; 
		bool throwOOBError = true;	
	
	
		//Uninitialized Local Variables
		//Test Level Variables
		private double DutTxDiffStartEdge;
		private double DutTxDiffEndEdge;
		private double DutTxDiffBurstStart;
		private double DutTxDiffBurstEnd;
		private double DutTxDiffGapStart;
		private double DutTxDiffGapEnd;		
		private double DutTriggerCurrentEdge;
		private double DutTriggerPreviousEdge;
		private double DutTriggerOffsetEdge;
		private double DutTriggerTimeBtwTrigger;		
		private double DutTxDiffFirstPosEdgeScreen;
		private double DutTxDiffFirstNegEdgeScreen;

		private double oobSignalTime; 
		
		private double DutTxDiffSquareLPF2TVolt;
		
		private int burstCounter; 
		private int gapCounter;
		private int runningEdgeMultiplier; 
		private int runningEdgeCounter;
		private int oobSignalCounter;
		private int oobSignalCounterOnScreen;
		private int speedNegotiationCounter;		
		private int totalTriggerEdgeCounter;
		private int offsetCount;
		private double screenOffset;		
		private int triggerOutDivisor;
		private double triggerPulseTimeTarget;
		

		//Interim Class Definitions Variables 
		private Cust_OOBSignal[] oobSignal;
		private OOBBurst[] oobBurst;
		private OOBGap[] oobGap;
		private TriggerPulse[] triggerPulse;
		private SpeedNegotiation[] speedNegotiation;	
	
		// User Inputs
		private string targetOOBResponse = "";		
		/// <summary>
		/// 1 means fail until a full scan completes; set to 0 only at the end of a run without
		/// exceptions.
		/// </summary>
		public double OOBResponseStatus = 1; 		

		//Test Level Variable for speed optimization
		private static int prevOOBResponse = 0; 
		private double DutTxDiffSquareLPF2Vpp;

		#endregion

		#region Constructor
		public Cust_OOBHostASRCOMINITResponseDetection()
		{
			
		}

		public Cust_OOBHostASRCOMINITResponseDetection(double DutTxDiffSquareLPF2Vpp, string targetOOBResponse)
		{
			this.DutTxDiffSquareLPF2Vpp = DutTxDiffSquareLPF2Vpp;
			this.targetOOBResponse = targetOOBResponse;
		}
		#endregion
		

		#region Test Methods

		//Begins OOB Response test execution
		///////////////////////////////////////////////////////////////
		// Description:  Implements Cust_OOBHostASRCOMINITResponseDetection() Step
		// Passed      : No parameters
		// Returns     : bool 
		// Throws      : Any exceptions that might occur
		//               Feel free to trap any exceptions and throw
		//               your own.
		///////////////////////////////////////////////////////////////
		public override bool ImplementPerformStep()
		{	
			// Always reports success; the outcome is carried only in OOBResponseStatus.
			attemptOOBResponseDetection();

			return true;
		}

		//Attempts to Detect OOB Response
		///////////////////////////////////////////////////////////////
		// Description:  Attempts detection for OOBResponse
		// Passed      : No parameters
		// Returns     : nothing 
		// Throws      : Any exceptions that might occur
		//               Feel free to trap any exceptions and throw
		//               your own.
		///////////////////////////////////////////////////////////////
		public void attemptOOBResponseDetection()
		{
			OOBResponseDetection();
		}

		//Initialize Variables 
		///////////////////////////////////////////////////////////////
		// Description:  Initializes Local Variables
		// Passed      : No parameters
		// Returns     : nothing 
		// Throws      : Any exceptions that might occur
		//               Feel free to trap any exceptions and throw
		//               your own.
		///////////////////////////////////////////////////////////////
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
			oobSignalCounter = 0;
			speedNegotiationCounter = 0;
			oobSignalCounterOnScreen = 0;
			totalTriggerEdgeCounter = 0;
			prevOOBResponse = 0;			
			offsetCount = 0;			
			screenOffset = 0;			
			throwOOBError = true;

			// 150 entries to start with; the scan grows the arrays it fills when they are full.
			oobSignal = new Cust_OOBSignal[150];
			speedNegotiation = new SpeedNegotiation[150];
			triggerPulse = new TriggerPulse[150];
		}//End InitializeVariables





		//Initialize Display 
		///////////////////////////////////////////////////////////////
		// Description:  Initializes display settings for oob detection
		// Passed      : No parameters
		// Returns     : nothing 
		// Throws      : Any exceptions that might occur
		//               Feel free to trap any exceptions and throw
		//               your own.
		///////////////////////////////////////////////////////////////
		public void InitializeDisplay()
		{			
			ScopeIO.Output(":TIMebase:SCALe 5E-6");
			ScopeIO.Output(":TIMebase:POSition 1E-6");
			// The threshold is 27% of the filtered peak-to-peak voltage, for example 0.27 times
			// 0.4 V gives 0.108 V.
			DutTxDiffSquareLPF2TVolt = 0.27 * (DutTxDiffSquareLPF2Vpp);
			triggerOutDivisor = Convert.ToInt32(base.Eval.GetVar("CurrentTriggerOutDivisor"));
			// 15 ns scaled by the divisor over 22.5, for example a divisor of 45 gives 3e-8
			// seconds.
			triggerPulseTimeTarget = triggerOutDivisor * (15e-9/22.5);

		}//End InitializeDisplay



		///////////////////////////////////////////////////////////////
		// Description:   OOBResponseDetection
		// Passed      : None
		// Returns     : 
		// Throws      : Any exceptions that might occur
		//               Feel free to trap any exceptions and throw
		//               your own.
		///////////////////////////////////////////////////////////////
		public void OOBResponseDetection()
		{			
			try
			{
				double triggerOffset;

				ScopeIO = FW.IO.Scope;
				PulseIO = FW.IO.GetConnection("pulsegen");
	
				ScopeIO.Output(":TIMebase:SCALe 200E-6");
				ScopeIO.Output(":TIMebase:POSition 0E-6");
				ScopeIO.Output(":DIG");
				// Waits 3 s after :DIG so the acquisition finishes before any measurement queries
				// are sent.
				System.Threading.Thread.Sleep(3000);

				InitializeVariables();
				InitializeDisplay();

				// Each pass moves the timebase past the last trigger pulse; the loop ends once the
				// position reaches 2 ms.
				while (screenOffset < 2e-3)
				{	
					VerifyFirstEdgeExists();

					oobSignalCounterOnScreen = 0;

					//Measures the current trigger edge
					DutTriggerPreviousEdge = DutTriggerCurrentEdge;
					// Measures at 0 V on the trigger channel, using the edge number set for this
					// pass.
					DutTriggerCurrentEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? 0," + triggerPolarity + runningTriggerEdgeCounter + ",CHAN4"), CultureInfo.InvariantCulture);

					// Set Marker on X2 for trigger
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
					// Obtain pulse value
					triggerPulse[totalTriggerEdgeCounter] = new TriggerPulse(DutTriggerPreviousEdge,DutTriggerCurrentEdge, totalTriggerEdgeCounter, triggerPulseTimeTarget);
								
					//Determines if COMINIT or COMWAKE expected
					DetermineTargetOOBReponse(false);

					//Measures and verifies the bursts and gaps of the current signal
					BurstGapVerification();										

					//Determines if COMINIT or COMWAKE expected
					DetermineTargetOOBReponse(true);
					
					//Instantiate the oobSignal[] object for the next signal on screen after the end edge has been validated
					oobSignal[oobSignalCounter] = new Cust_OOBSignal(oobSignalCounter, targetOOBResponse, oobBurst, oobGap);

					oobSignal[oobSignalCounter].VerifyOOBSignalWithinTriggerPulse(triggerPulse[totalTriggerEdgeCounter].startTrigEdge, triggerPulse[totalTriggerEdgeCounter].endTrigEdge);
						
					oobSignalCounter = oobSignalCounter + 1;
					oobSignalCounterOnScreen++;					
	
					//Move the timebase to the end trigger edge + 300ns
					triggerOffset = triggerPulse[totalTriggerEdgeCounter].endTrigEdge;		
					// Places the next screen 300 ns past the end trigger edge so the next read
					// starts on a new pulse.
					ScopeIO.Output(":TIMebase:POSition " + (triggerOffset + 3e-7).ToString(CultureInfo.InvariantCulture));
					screenOffset = Convert.ToDouble(ScopeIO.Query(":TIMEBASE:POSITION?"), CultureInfo.InvariantCulture);
					
					// Edges are counted from the new screen start, so the counter goes back to 1
					// each pass.
					runningTriggerEdgeCounter = 1;		
					totalTriggerEdgeCounter++;
					
				}//End While (detecting and verifying OOB signals)
				
				// The arrays are trimmed to the entries actually filled so later steps do not see
				// null slots.
				Array.Resize(ref oobSignal, oobSignalCounter);
				Array.Resize(ref triggerPulse, totalTriggerEdgeCounter);				
				
				//Ending Oscilloscope Functions
				ScopeIO.Output(":TIMebase:POSition 0");				
				ScopeIO.Output(":TIMebase:scale 200E-6");				

				OOBResponseStatus = 0;

				System.Threading.Thread.Sleep(3000);

			}//End Try

			catch (OOBInconsistencyException except)
			{ 
				//Log the message for the report
                cfgVar.SetVariable("OOBGapVthreshErrorMesssage", except.Message);
				OOBResponseStatus = 1;
			}
		}


		///////////////////////////////////////////////////////////////
		// Description:  Description: Measures a Speed Negotiation Sequence
		// Passed      : No parameters
		// Returns     : nothing 
		// Throws      : Any exceptions that might occur
		//               Feel free to trap any exceptions and throw
		//               your own.
		///////////////////////////////////////////////////////////////
		public void SpeedNegotiationVerification()
		{
			//Measures the Start time of the Speed Negotiation Sequence
			DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));

			//Measures the End time of the Speed Negotiation Sequence
			DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));

			//Instantiate the speedNegotiation[] object for the next speed negotiation sequence
			speedNegotiation[speedNegotiationCounter] = new SpeedNegotiation(DutTxDiffStartEdge,DutTxDiffEndEdge, speedNegotiationCounter);		

			speedNegotiationCounter ++;
			
		}

		///////////////////////////////////////////////////////////////
		// Description:  Description: Verify First Edge exists on screen
		// Passed      : No parameters
		// Returns     : nothing 
		// Throws      : Any exceptions that might occur
		//               Feel free to trap any exceptions and throw
		//               your own.
		///////////////////////////////////////////////////////////////
		public void VerifyFirstEdgeExists()
		{
			ScopeIO.Output(":MARKer:X1Y1source FUNC4");
			ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
			DutTxDiffFirstPosEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+1,FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstPosEdgeScreen.ToString(CultureInfo.InvariantCulture));
			DutTxDiffFirstNegEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-1,FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstNegEdgeScreen.ToString(CultureInfo.InvariantCulture));

			// Both a rising and a falling threshold crossing must exist on screen, or the scan
			// stops as a failure.
			if ((DutTxDiffFirstPosEdgeScreen > IllegalValue) || (DutTxDiffFirstNegEdgeScreen > IllegalValue))
			{				
				throw new OOBInconsistencyException("First positive edge and negative edge not detected on screen. Possible Failure, exiting!");
			}

		}
		//End Verify First Edge Exists

		///////////////////////////////////////////////////////////////
		// Description:  Description: Verify No Edge occurence
		// Passed      : No parameters
		// Returns     : nothing 
		// Throws      : Any exceptions that might occur
		//               Feel free to trap any exceptions and throw
		//               your own.
		///////////////////////////////////////////////////////////////
		public void VerifyNoEdgeOccurence()
		{
			//Measures the Start time of the Speed Negotiation Sequence
			DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));

			//Measures the End time of the Speed Negotiation Sequence
			DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));

			//Error is the COMINIT sequence in incorrect
			if ((DutTxDiffStartEdge < triggerPulse[totalTriggerEdgeCounter].endTrigEdge) || (DutTxDiffEndEdge < triggerPulse[totalTriggerEdgeCounter].endTrigEdge))
			{
				throw new OOBInconsistencyException("No Rising or Falling Edge should be detected after COMINIT verification. Possible occurence of COMWAKE or Speed Negotiation Sequence");
			}
		}//End Verify No Edge Occurence

		///////////////////////////////////////////////////////////////
		// Description:  Description: Determines the expected OOB response
		// Passed      : afterBurstGapVerification
		// Returns     : nothing 
		// Throws      : Any exceptions that might occur
		//               Feel free to trap any exceptions and throw
		//               your own.
		///////////////////////////////////////////////////////////////
		public void DetermineTargetOOBReponse(bool afterBurstGapVerification)
		{
			// For every signal after the first, the expected response alternates, starting with
			// COMWAKE after a 0.
			if (afterBurstGapVerification == false)
			{
				if (oobSignalCounter >= 1)
				{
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
			else if (afterBurstGapVerification == true)
			{
				// For the first signal the expectation comes from prevOOBResponse, which
				// BurstGapVerification has just set from the gaps.
				if (oobSignalCounter == 0)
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
		}//End DetermineTargetOOBResponse

		///////////////////////////////////////////////////////////////
		// Description:  BurstGapVerification
		// Passed      : 
		// Returns     : none 
		// Throws      : Any exceptions that might occur
		//               Feel free to trap any exceptions and throw
		//               your own.
		///////////////////////////////////////////////////////////////
		public void BurstGapVerification()
		{
			//Re-instantiate the oobBurst[] object	
			int intBurstCounter = 0;
			int intGapCounter = 0;

			// An OOB signal is taken as six bursts with five gaps between them.
			oobBurst = new OOBBurst[6];
			oobGap = new OOBGap[5];

			//Cancel test when not operational
			CheckForCancel();

			// Six edges per signal already on screen; for example the second signal on screen
			// starts at edge 7.
			runningEdgeMultiplier = oobSignalCounterOnScreen * 6;
			runningEdgeCounter = runningEdgeMultiplier + intBurstCounter + 1;

			ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
			DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));	
			DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
			
			//Set oobBurst[] start and end times						
			DutTxDiffBurstStart = DutTxDiffStartEdge;
			DutTxDiffBurstEnd = DutTxDiffEndEdge;
			oobBurst[intBurstCounter] = new OOBBurst(intBurstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, oobSignalCounter);			
			intBurstCounter++;

			for (; intBurstCounter < 6; intBurstCounter++)
			{						
				runningEdgeCounter = runningEdgeMultiplier + intBurstCounter + 1;					

				//Set oobBurst[] start and end times
				DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
				ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
				DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
				ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));

				DutTxDiffBurstStart = DutTxDiffStartEdge;
				DutTxDiffBurstEnd = DutTxDiffEndEdge;

				//Instantiate the oobBurst[] object for the next Burst on screen
				oobBurst[intBurstCounter] = new OOBBurst(intBurstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, oobSignalCounter);
			
				//Prevents indexed variable from going out of bounds
				if (intGapCounter < 5)
				{						
					// Each gap runs from the end of the previous burst to the start of the current
					// one.
					DutTxDiffGapStart = oobBurst[intBurstCounter - 1].endTime;							
					DutTxDiffGapEnd = oobBurst[intBurstCounter].startTime;		

					oobGap[intGapCounter] = new OOBGap(intGapCounter, DutTxDiffGapStart, DutTxDiffGapEnd, targetOOBResponse, oobSignalCounter, throwOOBError);
					intGapCounter++;	
				}					
			}
			
			//If no oobs exist, verify that all gaps are the same, throw error
			//If at least one oob exists, alternating behavior is expected, previously analyzed
			if (oobSignalCounter == 0)
			{
				if (CompareGapTypes(oobGap))
				{
					prevOOBResponse = oobGap[0].alternateRequestReturnedOOB;
				}
				else
				{
					throw new OOBInconsistencyException("Detected different Gap Types for first Host ASR OOB response" +
						"\nGap 0 " + oobGap[0].alternateRequestReturnedOOB + 
						" Gap 1 "+ oobGap[1].alternateRequestReturnedOOB +
						" Gap 2 " + oobGap[2].alternateRequestReturnedOOB +
						" Gap 3 " + oobGap[3].alternateRequestReturnedOOB +
						" Gap 4 " + oobGap[4].alternateRequestReturnedOOB);
				}
			}
		}//End Burst Gap Verification

		//Compares Gap Types in a gap      
		///////////////////////////////////////////////////////////////
		// Description:   Compares Gap Types
		// Passed      : oobCompareGap
		// Returns     : bool
		// Throws      : Any exceptions that might occur
		//               Feel free to trap any exceptions and throw
		//               your own.
		///////////////////////////////////////////////////////////////
		public bool CompareGapTypes(OOBGap[] oobCompareGap)
		{		
			bool gapsAreEquivalent = false;
			int gapOOBResponse = oobCompareGap[0].alternateRequestReturnedOOB;

			// Each gap is compared with the one before, so any change among the five returns
			// false.
			for (int i = 1; i < 5; i++)
			{
				if (gapOOBResponse == oobCompareGap[i].alternateRequestReturnedOOB) 
				{						
					gapsAreEquivalent = true;
				}
				else
				{
					gapsAreEquivalent = false;
					break;
				}
				gapOOBResponse = oobCompareGap[i].alternateRequestReturnedOOB;
			}
			return gapsAreEquivalent;
		}

		#endregion
	}//End Cust_OOBHostASRCOMINITResponseDetection		
}//End Namespace
