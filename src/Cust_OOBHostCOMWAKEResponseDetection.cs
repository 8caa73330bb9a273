/*
 * Scans about 2 ms of one scope capture, one trigger pulse per pass, and records a six-burst
 * COMWAKE pattern, its five gaps, the edge after them and the trigger pulse around them.
 * OOBResponseDetection drives the work: it takes a single acquisition, resets state and zooms the
 * timebase, then each pass calls FirstResponsePolarityScrollScreen, DetermineOOBCountType,
 * BurstGapVerification and SpeedNegotiationVerification before moving the timebase past the
 * trigger's end edge. The methods share instance fields for the threshold voltage, edge indices,
 * counters and result arrays, so InitializeVariables and InitializeDisplay must run before the
 * loop. The outcome is reported through OOBResponseStatus, and a failure message is stored in a
 * config variable.
 */
using System;
using System.Globalization;
using TestStepLib;
using TestStepLib.Steps;
using AgilentATE.SATA.Utils;
using System.Threading;
using AgtAppUtilClass;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// Runs as a test step whose pass or fail outcome is carried by OOBResponseStatus rather than
	/// by the return value of ImplementPerformStep.
	/// </summary>
	public class Cust_OOBHostCOMWAKEResponseDetection : TestStep
	{
		private Config cfgVar = TestStepLib.Config.GetInstance();

		private const int targetOOBSignalOnScreen = 3;
		/// <summary>
		/// An edge-time query result above this value is treated as no edge found on screen.
		/// </summary>
		private const double IllegalValue = 8.999999813669171E+37;
		private AgtAppUtilClass.Sicl ScopeIO;
		private AgtAppUtilClass.Sicl PulseIO;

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
		
		private string triggerPolarity = "+";
		private string diffEdgePolarity = "+";
		
		private double DutTxDiffSquareLPF2TVolt;
		private int burstCounter;
		private int gapCounter;
		private int runningEdgeMultiplier;
		private int runningEdgeCounter;
		/// <summary>
		/// Starts at 1 so the trigger query asks for the first rising crossing on the current
		/// screen.
		/// </summary>
		private int runningTriggerEdgeCounter = 1;
		private int oobSignalCounterCOMINIT;
		private int oobSignalCounterCOMWAKE;
		private int oobSignalCounterOnScreen;
		private int speedNegotiationCounter;
		private int totalTriggerEdgeCounter;
		private int offsetCount;
		private double screenOffset;
		private int triggerOutDivisor;
		private double triggerPulseTimeTarget;
		private bool throwOOBError = true;
		
		private Cust_OOBSignal[] oobSignalCOMINIT; 
		private Cust_OOBSignal[] oobSignalCOMWAKE; 
		private OOBBurst[] oobBurst;
		private OOBGap[] oobGap;
		private TriggerPulse[] triggerPulse;
		private SpeedNegotiation[] speedNegotiation;

		private double DutTxDiffSquareLPF2Vpp;
		private string targetOOBResponse = "";
		private int currentOOBCountRespectToType;
		/// <summary>
		/// Starts at 1.0 and is set to 0.0 only after a full scan completes, so an early stop
		/// leaves the failure value.
		/// </summary>
		public double OOBResponseStatus = 1.0;

		public Cust_OOBHostCOMWAKEResponseDetection()
		{
		}

		/// <summary>
		/// The stored target response is overwritten with "COMWAKE" on every pass of the scan, so
		/// the value passed here does not change what is measured.
		/// </summary>
		public Cust_OOBHostCOMWAKEResponseDetection(double DutTxDiffSquareLPF2Vpp, string targetOOBResponse)
		{
			this.DutTxDiffSquareLPF2Vpp = DutTxDiffSquareLPF2Vpp;
			this.targetOOBResponse = targetOOBResponse;
		}

		/// <summary>
		/// Returns true whenever it returns; callers must read OOBResponseStatus for the result.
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
			// Each sweep pass fills one slot in these arrays; they start at 150 slots, grow when
			// the sweep has filled them and are trimmed to the used count after the sweep.
			oobSignalCOMINIT = new Cust_OOBSignal[150];
			oobSignalCOMWAKE = new Cust_OOBSignal[150];
			speedNegotiation = new SpeedNegotiation[150];
			triggerPulse = new TriggerPulse[150];
		}

		public void InitializeDisplay()
		{
			// Shrinks the view from the 200 µs/div capture scale to 15 µs/div; later position
			// changes move this window through the capture.
			ScopeIO.Output(":TIMebase:SCALe 15E-6");
			ScopeIO.Output(":TIMebase:POSition 1E-6");
			// The crossing threshold is 27% of the peak-to-peak voltage, e.g. 0.4 V gives 0.108 V;
			// with the default constructor it is 0 V.
			DutTxDiffSquareLPF2TVolt = (0.27 * DutTxDiffSquareLPF2Vpp);
			triggerOutDivisor = Convert.ToInt32(Eval.GetVar("CurrentTriggerOutDivisor"));
			// The target time scales with the divisor, e.g. a divisor of 3 gives 2.0e-9 s.
			triggerPulseTimeTarget = triggerOutDivisor * 6.666666666666666E-10;
		}

		public void FirstResponsePolarityScrollScreen()
		{
			ScopeIO.Output(":MARKer:X1Y1source FUNC4");
			ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
			// Finds the first rising, then the first falling crossing of FUNC4 at the threshold,
			// placing marker 1 on each.
			DutTxDiffFirstPosEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+1,FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstPosEdgeScreen.ToString(CultureInfo.InvariantCulture));
			DutTxDiffFirstNegEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-1,FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffFirstNegEdgeScreen.ToString(CultureInfo.InvariantCulture));
			// A missing edge throws OOBInconsistencyException, which ends the whole scan through
			// the catch in OOBResponseDetection.
			if (DutTxDiffFirstPosEdgeScreen > IllegalValue || DutTxDiffFirstNegEdgeScreen > IllegalValue)
			{
				throw new OOBInconsistencyException("First positive edge and negative edge not detected on screen. Possible Failure, exiting!");
			}
			// A falling edge first means the screen opens inside a pulse, so the view moves 100 ns
			// past it; e.g. falling 5.0e-6, rising 5.2e-6 gives position 5.1e-6. The stored edge
			// times are not re-measured after the shift.
			if (DutTxDiffFirstNegEdgeScreen < DutTxDiffFirstPosEdgeScreen)
			{
				ScopeIO.Output(":TIMebase:POSition " + (DutTxDiffFirstNegEdgeScreen + 1E-07).ToString(CultureInfo.InvariantCulture));
			}
		}

		public void OOBResponseDetection()
		{
			try
			{
				ScopeIO = AgilentATE.Framework.FW.IO.Scope;
				PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");

				// Takes one wide acquisition at 200 µs/div from position 0 and pauses 3 s before
				// any measurement query.
				ScopeIO.Output(":TIMebase:SCALe 200E-6");
				ScopeIO.Output(":TIMebase:POSition 0E-6");
				ScopeIO.Output(":DIG");
				Thread.Sleep(3000);

				InitializeVariables();
				InitializeDisplay();

				// The loop ends once the position reported by the scope reaches 2 ms; each pass
				// advances it past one trigger pulse.
				while (screenOffset < 0.002)
				{
					// Reset each pass so BurstGapVerification's edge multiplier is 0 and its edge
					// indices start at 1 on the scrolled screen.
					oobSignalCounterOnScreen = 0;
					FirstResponsePolarityScrollScreen();
					// On the first pass the previous edge is 0, because InitializeVariables zeroes
					// the current edge.
					DutTriggerPreviousEdge = DutTriggerCurrentEdge;
					// Builds a query such as ":MEASure:TVOLt? 0,+1,CHAN4", the first rising zero
					// crossing of the trigger channel.
					DutTriggerCurrentEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? 0," + triggerPolarity + runningTriggerEdgeCounter + ",CHAN4"), CultureInfo.InvariantCulture);
					ScopeIO.Output(":MARKer:X2Y2source CHAN4");
					ScopeIO.Output(":MARKER:Y2POSITION 0");
					ScopeIO.Output(":MARKER:X2POSITION " + DutTriggerCurrentEdge.ToString(CultureInfo.InvariantCulture));
					// The arrays grow by 150 entries whenever the scan has filled them, so every
					// trigger pulse before the 2 ms limit fits.
					if (totalTriggerEdgeCounter == triggerPulse.Length)
					{
						Array.Resize(ref triggerPulse, triggerPulse.Length + 150);
						Array.Resize(ref oobSignalCOMWAKE, oobSignalCOMWAKE.Length + 150);
						Array.Resize(ref speedNegotiation, speedNegotiation.Length + 150);
					}
					// The start and end edges of this pulse bound the signal check and set the
					// next screen position.
					triggerPulse[totalTriggerEdgeCounter] = new TriggerPulse(DutTriggerPreviousEdge, DutTriggerCurrentEdge, totalTriggerEdgeCounter, triggerPulseTimeTarget);
					// Every gap built this pass receives this flag through OOBGap's constructor.
					throwOOBError = true;

					// Fixing the type makes DetermineOOBCountType select the COMWAKE counter,
					// which BurstGapVerification passes to each burst and gap.
					targetOOBResponse = "COMWAKE";
					DetermineOOBCountType();
					BurstGapVerification();
					// The COMWAKE counter, speedNegotiationCounter and totalTriggerEdgeCounter
					// each rise once per pass, so they stay equal and fit the arrays grown
					// together above.
					oobSignalCOMWAKE[oobSignalCounterCOMWAKE] = new Cust_OOBSignal(oobSignalCounterCOMWAKE,targetOOBResponse,oobBurst,oobGap);
					oobSignalCOMWAKE[oobSignalCounterCOMWAKE].VerifyOOBSignalWithinTriggerPulse(triggerPulse[totalTriggerEdgeCounter].startTrigEdge, triggerPulse[totalTriggerEdgeCounter].endTrigEdge);
					oobSignalCounterCOMWAKE++;

					// BurstGapVerification leaves runningEdgeCounter at 6; the increment makes
					// SpeedNegotiationVerification measure crossing 7, the one after the six
					// bursts.
					oobSignalCounterOnScreen++;
					runningEdgeCounter++;
					SpeedNegotiationVerification();

					// Moves the view 300 ns past the trigger's end edge, then reads the position
					// back so the loop test uses the scope's own value.
					ScopeIO.Output(":TIMebase:POSition " + (triggerPulse[totalTriggerEdgeCounter].endTrigEdge + 3E-07).ToString(CultureInfo.InvariantCulture));
					screenOffset = Convert.ToDouble(ScopeIO.Query(":TIMEBASE:POSITION?"), CultureInfo.InvariantCulture);
					runningTriggerEdgeCounter = 1;
					totalTriggerEdgeCounter++;
				}

				// Trims the arrays to the passes actually done; the three counters are equal here,
				// giving one entry per pass in each.
				Array.Resize(ref oobSignalCOMWAKE, oobSignalCounterCOMWAKE);
				Array.Resize(ref speedNegotiation, speedNegotiationCounter);
				Array.Resize(ref triggerPulse, totalTriggerEdgeCounter);

				ScopeIO.Output(":TIMebase:POSition 0");
				ScopeIO.Output(":TIMebase:scale 200E-6");

				OOBResponseStatus = 0.0;
				Thread.Sleep(3000);
			}
			catch (OOBInconsistencyException exp)
			{
				cfgVar.SetVariable("OOBGapVthreshErrorMesssage", exp.Message);
				OOBResponseStatus = 1.0;
			}
		}

		public void SpeedNegotiationVerification()
		{
			// Uses the edge index set by the caller; with 7 the queries end ",+7,FUNC4" and
			// ",-7,FUNC4".
			DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
			DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
			speedNegotiation[speedNegotiationCounter] = new SpeedNegotiation(DutTxDiffStartEdge, DutTxDiffEndEdge, speedNegotiationCounter);
			speedNegotiationCounter++;
		}

		/// <summary>
		/// Builds six bursts from matching rising and falling threshold crossings and five gaps,
		/// each running from one burst's end to the next burst's start.
		/// </summary>
		public void BurstGapVerification()
		{
			int burstCntr = 0;
			int gapCntr = 0;

			// Fresh arrays each call, so the signal built afterwards holds only this pass's bursts
			// and gaps.
			oobBurst = new OOBBurst[6];
			oobGap = new OOBGap[5];

			CheckForCancel();

			// The multiplier is 6 times the on-screen signal count; it is 0 during the scan, so
			// edges 1 to 6 are read, and a count of 1 would read 7 to 12.
			runningEdgeMultiplier = oobSignalCounterOnScreen * 6;
			runningEdgeCounter = runningEdgeMultiplier + burstCntr + 1;
			ScopeIO.Output(":MARKER:Y1POSITION " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
			DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
			DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));

			// Burst 0 has no earlier burst, so no gap is made for it.
			DutTxDiffBurstStart = DutTxDiffStartEdge;
			DutTxDiffBurstEnd = DutTxDiffEndEdge;
			oobBurst[burstCntr] = new OOBBurst(burstCntr, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, currentOOBCountRespectToType);
			burstCntr++;

			// burstCntr runs from 1 to 5, so gapCntr reaches exactly 5 and fills the gap array.
			for (; burstCntr < 6; burstCntr++)
			{
				runningEdgeCounter = runningEdgeMultiplier + burstCntr + 1;
				DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",+" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
				ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
				DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? " + DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) + ",-" + runningEdgeCounter + ",FUNC4"), CultureInfo.InvariantCulture);
				ScopeIO.Output(":MARKER:X1POSITION " + DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
				DutTxDiffBurstStart = DutTxDiffStartEdge;
				DutTxDiffBurstEnd = DutTxDiffEndEdge;
				oobBurst[burstCntr] = new OOBBurst(burstCntr, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, currentOOBCountRespectToType);
				if (gapCntr < 5)
				{
					// For example, burst 0 ending at 1.0e-6 and burst 1 starting at 1.2e-6 give
					// gap 0 over that interval.
					DutTxDiffGapStart = oobBurst[burstCntr - 1].endTime;
					DutTxDiffGapEnd = oobBurst[burstCntr].startTime;
					oobGap[gapCntr] = new OOBGap(gapCntr, DutTxDiffGapStart, DutTxDiffGapEnd, targetOOBResponse, currentOOBCountRespectToType, throwOOBError);
					gapCntr++;
				}
			}
		}

		/// <summary>
		/// Any other type string leaves the previous count in place.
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
