/*
 * Walks a 2 ms single-shot scope capture one trigger pulse at a time. For each pulse it measures
 * six bursts and five gaps on FUNC4 and wraps them into OOB objects that are checked against the
 * pulse window. OOBResponseDetection drives everything: it sets a wide timebase, digitizes, and
 * calls InitializeVariables then InitializeDisplay. It then loops, shifting the timebase past each
 * trigger pulse until the reported position reaches 2 ms. All measurement state lives in fields
 * shared between these methods. An OOBInconsistencyException ends the scan, stores its message in
 * config and sets OOBResponseStatus to 1; a completed scan sets it to 0.
 */
using System;
using System.Globalization;
using TestStepLib.Steps;
using TestStepLib;
using System.Windows.Forms;
using AutomatedTestEngine;
using System.Threading;
using AgilentATE.Framework;
using AgtAppUtilClass;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// Summary description for Cust_OOBDriveHostCOMINITResponseDetection.
	/// </summary>
	public class Cust_OOBDriveHostCOMINITResponseDetection : TestStep
	{		
		/// <summary>
		/// Number of OOB signals expected on one screen; not read anywhere in this class.
		/// </summary>
		const int targetOOBSignalOnScreen = 3;
		/// <summary>
		/// Any FUNC4 edge time above this is taken as edge not found by VerifyFirstEdgeExists.
		/// </summary>
		const double IllegalValue = 8.999999813669171E+37;
		/// <summary>
		/// Assigned at the start of OOBResponseDetection, so the other measuring methods depend on
		/// that call having run.
		/// </summary>
		Sicl ScopeIO;
		Sicl PulseIO;
		Config cfgVar = Config.GetInstance();
		/// <summary>
		/// Last rising and falling crossing times read from FUNC4; every edge query overwrites
		/// them.
		/// </summary>
		double DutTxDiffStartEdge;
		double DutTxDiffEndEdge;
		double DutTxDiffBurstStart;
		double DutTxDiffBurstEnd;
		double DutTxDiffGapStart;
		double DutTxDiffGapEnd;
		/// <summary>
		/// Each loop pass copies the current trigger edge into the previous one before querying a
		/// new one. The first TriggerPulse therefore starts at 0.
		/// </summary>
		double DutTriggerCurrentEdge;
		double DutTriggerPreviousEdge;
		double DutTriggerOffsetEdge;
		double DutTriggerTimeBtwTrigger;
		double DutTxDiffFirstPosEdgeScreen;
		double DutTxDiffFirstNegEdgeScreen;
		double oobSignalTime;
		/// <summary>
		/// Threshold for every FUNC4 crossing query, set to 0.27 × DutTxDiffSquareLPF2Vpp. Example:
		/// 0.4 Vpp gives 0.108 V.
		/// </summary>
		double DutTxDiffSquareLPF2TVolt;
		int currentOOBCountRespectToType;
		int burstCounter;
		int gapCounter;
		int runningEdgeMultiplier;	
		int runningEdgeCounter;
		int oobSignalCounter;
		/// <summary>
		/// Reset to 0 at the top of every loop pass, so the multiplier in BurstGapVerification
		/// comes out 0 and edges 1 to 6 of the current screen are read.
		/// </summary>
		int oobSignalCounterOnScreen;
		int speedNegotiationCounter;
		int totalTriggerEdgeCounter;
		int offsetCount;
		double screenOffset;
		/// <summary>
		/// Read from CurrentTriggerOutDivisor in InitializeDisplay. Example: a divisor of 40 gives
		/// a pulse time target of 40 × 6.667e-10 ≈ 2.67e-8 s.
		/// </summary>
		int triggerOutDivisor;
		double triggerPulseTimeTarget;
		string triggerPolarity = "+";
		string diffEdgePolarity = "+";
		/// <summary>
		/// Always 1 when queried, so each pass asks for the first rising CHAN4 edge on the shifted
		/// screen.
		/// </summary>
		int runningTriggerEdgeCounter =1;											
		bool throwOOBError = true;
		string targetOOBResponse = "";
		/// <summary>
		/// Callers read this rather than the return of ImplementPerformStep. It is 1 until a scan
		/// completes.
		/// </summary>
		public double OOBResponseStatus = 1;
		double DutTxDiffSquareLPF2Vpp;		
		/// <summary>
		/// oobBurst and oobGap are replaced on every BurstGapVerification call, so each
		/// Cust_OOBSignal receives the arrays for its own trigger pulse.
		/// </summary>
		Cust_OOBSignal[] oobSignal;
		OOBBurst[] oobBurst;
		OOBGap[] oobGap;
		TriggerPulse[] triggerPulse;
		SpeedNegotiation[] speedNegotiation;

		/// <summary>
		/// 
		/// </summary>
		public Cust_OOBDriveHostCOMINITResponseDetection()
		{
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="DutTxDiffSquareLPF2Vpp"></param>
		/// <param name="targetOOBResponse"></param>
		public Cust_OOBDriveHostCOMINITResponseDetection(double DutTxDiffSquareLPF2Vpp, string targetOOBResponse)
		{			
			// With the parameterless constructor, DutTxDiffSquareLPF2Vpp stays 0 and so does the
			// crossing threshold.
			this.DutTxDiffSquareLPF2Vpp = DutTxDiffSquareLPF2Vpp;
			this.targetOOBResponse = targetOOBResponse;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public override bool ImplementPerformStep()
		{
			attemptOOBResponseDetection();

			// Returns true even when detection failed; the outcome is in OOBResponseStatus.
			return true;
		}

		/// <summary>
		/// 
		/// </summary>
		public void attemptOOBResponseDetection()
		{		
			OOBResponseDetection();		
		}

		/// <summary>
		/// 
		/// </summary>
		public void InitializeVariables()
		{	
			// Zeroes the threshold, so this must run before InitializeDisplay, which sets it.
			DutTxDiffSquareLPF2TVolt = 0.00;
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
			offsetCount = 0;			
			screenOffset = 0;			
			throwOOBError = true;
			// 150 signals and trigger pulses to start with; the scan grows the arrays it fills when
			// they are full.
			oobSignal = new Cust_OOBSignal[150];
			speedNegotiation = new SpeedNegotiation[150];
			triggerPulse = new TriggerPulse[150];			
		}

		/// <summary>
		/// 
		/// </summary>
		public void InitializeDisplay()
		{
			// Zooms to 5 µs/div for the per-pulse edge measurements that follow the wide single
			// acquisition.
			ScopeIO.Output(":TIMebase:SCALe 5E-6");
			ScopeIO.Output(":TIMebase:POSition 1E-6");
			DutTxDiffSquareLPF2TVolt = 0.27*DutTxDiffSquareLPF2Vpp;
			// A non-numeric divisor throws a conversion error, which is not caught by the
			// OOBInconsistencyException handler.
			triggerOutDivisor = Convert.ToInt32(Eval.GetVar("CurrentTriggerOutDivisor"));
			triggerPulseTimeTarget = triggerOutDivisor*6.666666666666666E-10;
		}

		/// <summary>
		/// 
		/// </summary>
		public void OOBResponseDetection()
		{			
			try
			{
				//set all references in SATAScopeIO and perform initialisation steps
				ScopeIO = FW.IO.Scope;	
				PulseIO = FW.IO.GetConnection("pulsegen");
				// Takes one wide 200 µs/div acquisition with :DIG and waits 3 s before measuring.
				ScopeIO.Output(":TIMebase:SCALe 200E-6");
				ScopeIO.Output(":TIMebase:POSition 0E-6");
				ScopeIO.Output(":DIG");
				Thread.Sleep(3000);				
				InitializeVariables();
				InitializeDisplay();
				while (screenOffset<2E-3)
				{
					VerifyFirstEdgeExists();					
					oobSignalCounterOnScreen = 0;
					//Query the trigger edge time
					DutTriggerPreviousEdge = DutTriggerCurrentEdge;  
					// The crossing level is 0 V on CHAN4, and the invariant culture parses the
					// scope's decimal point.
					DutTriggerCurrentEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? 0,"+triggerPolarity+runningTriggerEdgeCounter+",CHAN4"), CultureInfo.InvariantCulture);						
					ScopeIO.Output(":MARKer:X2Y2source CHAN4");	
					ScopeIO.Output(":MARKER:Y2POSITION 0");
					ScopeIO.Output(":MARKER:X2POSITION "+DutTriggerCurrentEdge.ToString(CultureInfo.InvariantCulture));
					// The arrays grow by 150 entries whenever the scan has filled them, so every
					// trigger pulse before the 2 ms limit fits.
					if (totalTriggerEdgeCounter == triggerPulse.Length)
					{
						// triggerPulse and oobSignal grow together because their counters start at
						// 0 and rise once per pass, so they always index the same slot.
						Array.Resize(ref triggerPulse, triggerPulse.Length + 150);
						Array.Resize(ref oobSignal, oobSignal.Length + 150);
					}
					triggerPulse[totalTriggerEdgeCounter] = new TriggerPulse(DutTriggerPreviousEdge, DutTriggerCurrentEdge, totalTriggerEdgeCounter, triggerPulseTimeTarget);					
					// Must run before the next line, which captures the oobBurst and oobGap arrays
					// this call fills.
					BurstGapVerification();
					oobSignal[oobSignalCounter] = new Cust_OOBSignal(oobSignalCounter,targetOOBResponse,oobBurst,oobGap);					
					oobSignal[oobSignalCounter].VerifyOOBSignalWithinTriggerPulse(triggerPulse[totalTriggerEdgeCounter].startTrigEdge, triggerPulse[totalTriggerEdgeCounter].endTrigEdge);
					oobSignalCounter++;
					oobSignalCounterOnScreen++;
					DutTriggerOffsetEdge = triggerPulse[totalTriggerEdgeCounter].endTrigEdge;
					// Moves the screen 300 ns past the end trigger edge. Example: an edge at
					// 1.2e-4 gives position 1.203e-4. The loop then tests the position the scope
					// reports back.
					ScopeIO.Output(":TIMebase:POSition " + (DutTriggerOffsetEdge+300e-9).ToString(CultureInfo.InvariantCulture));
					screenOffset = Convert.ToDouble(ScopeIO.Query(":TIMEBASE:POSITION?"), CultureInfo.InvariantCulture);
					runningTriggerEdgeCounter = 1;
					totalTriggerEdgeCounter++;

				}
				// Trims both arrays to the entries actually filled.
				Array.Resize(ref oobSignal, oobSignalCounter);
				Array.Resize(ref triggerPulse, totalTriggerEdgeCounter);
				ScopeIO.Output(":TIMebase:POSition 0");
				ScopeIO.Output(":TIMebase:scale 200E-6");
				OOBResponseStatus = 0.00;
				Thread.Sleep(3000);
			}
			catch(OOBInconsistencyException e)
			{
				// Stored under the config name exactly as spelled here.
				cfgVar.SetVariable("OOBGapVthreshErrorMesssage",e.Message);				
				OOBResponseStatus = 1.00;
			}		
		}

		/// <summary>
		/// 
		/// </summary>
		public void SpeedNegotiationVerification()
		{
			// Reads the runningEdgeCounter-th rising and falling crossing and records them as one
			// SpeedNegotiation entry.
			DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "+DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)+",+"+runningEdgeCounter+",FUNC4"), CultureInfo.InvariantCulture);		
			ScopeIO.Output(":MARKER:X1POSITION "+DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
			DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "+DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)+",-"+runningEdgeCounter+",FUNC4"), CultureInfo.InvariantCulture);			
			ScopeIO.Output(":MARKER:X1POSITION "+DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
			speedNegotiation[speedNegotiationCounter] = new SpeedNegotiation(DutTxDiffStartEdge, DutTxDiffEndEdge, speedNegotiationCounter);
			speedNegotiationCounter++;
		}

		/// <summary>
		/// 
		/// </summary>
		public void VerifyFirstEdgeExists()
		{
			ScopeIO.Output(":MARKer:X1Y1source FUNC4");	
			ScopeIO.Output(":MARKER:Y1POSITION "+DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));			
			DutTxDiffFirstPosEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "+DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)+",+1,FUNC4"), CultureInfo.InvariantCulture);						
			ScopeIO.Output(":MARKER:X1POSITION "+DutTxDiffFirstPosEdgeScreen.ToString(CultureInfo.InvariantCulture));
			DutTxDiffFirstNegEdgeScreen = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "+DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)+",-1,FUNC4"), CultureInfo.InvariantCulture);			
			ScopeIO.Output(":MARKER:X1POSITION "+DutTxDiffFirstNegEdgeScreen.ToString(CultureInfo.InvariantCulture));		
			// Either first edge missing ends the scan through the handler in OOBResponseDetection.
			if(DutTxDiffFirstPosEdgeScreen>IllegalValue || DutTxDiffFirstNegEdgeScreen>IllegalValue)
				throw new OOBInconsistencyException("First positive edge and negative edge not detected on screen. Possible Failure, exiting!");			
		}

		/// <summary>
		/// 
		/// </summary>
		public void VerifyNoEdgeOccurence()
		{
			DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "+DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)+",+"+runningEdgeCounter+",FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION "+DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
			DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "+DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)+",-"+runningEdgeCounter+",FUNC4"), CultureInfo.InvariantCulture);	
			ScopeIO.Output(":MARKER:X1POSITION "+DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
			// Throws if the n-th rising or falling crossing falls before the end edge of the
			// triggerPulse entry at the current count.
			if(DutTxDiffStartEdge < triggerPulse[totalTriggerEdgeCounter].endTrigEdge || DutTxDiffEndEdge < triggerPulse[totalTriggerEdgeCounter].endTrigEdge)  
				throw new OOBInconsistencyException("No Rising or Falling Edge should be detected after COMINIT verification. Possible occurence of COMWAKE or Speed Negotiation Sequence");
		}

		/// <summary>
		/// 
		/// </summary>
		public void BurstGapVerification()
		{
			// These locals hide the fields of the same name, which this method leaves untouched.
			int burstCounter = 0;	
			int gapCounter = 0;
			// Six bursts with one gap between each adjacent pair gives five gaps.
			oobBurst = new OOBBurst[6];
			oobGap = new OOBGap[5];													
			// Checked once per trigger pulse, before any measurement.
			CheckForCancel();
			//Calculate the multipliers to determine how many rising edges and falling edges to count
			//6 is the number of edges in each signal
			runningEdgeMultiplier = (oobSignalCounterOnScreen*6);			
			// Example: multiplier 0 and burst 0 give edge 1; inside the loop, burst k reads edge
			// k+1, so edges 1 to 6 are read.
			runningEdgeCounter = runningEdgeMultiplier+burstCounter+1;
			ScopeIO.Output(":MARKER:Y1POSITION "+DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
			DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "+DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)+",+"+runningEdgeCounter+",FUNC4"), CultureInfo.InvariantCulture);
			ScopeIO.Output(":MARKER:X1POSITION "+DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
			DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "+DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)+",-"+runningEdgeCounter+",FUNC4"), CultureInfo.InvariantCulture);			
			ScopeIO.Output(":MARKER:X1POSITION "+DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
			DutTxDiffBurstStart = DutTxDiffStartEdge; DutTxDiffBurstEnd = DutTxDiffEndEdge;
			// The first burst is built outside the loop because it has no earlier burst to form a
			// gap with.
			oobBurst[burstCounter] = new OOBBurst(burstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, oobSignalCounter);
			burstCounter++;
			for(;burstCounter < 6;burstCounter++)
			{
				runningEdgeCounter = runningEdgeMultiplier+burstCounter+1;
				DutTxDiffStartEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "+DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)+",+"+runningEdgeCounter+",FUNC4"), CultureInfo.InvariantCulture);						
				ScopeIO.Output(":MARKER:X1POSITION "+DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
				DutTxDiffEndEdge = Convert.ToDouble(ScopeIO.Query(":MEASure:TVOLt? "+DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)+",-"+runningEdgeCounter+",FUNC4"), CultureInfo.InvariantCulture);			
				ScopeIO.Output(":MARKER:X1POSITION "+DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
				DutTxDiffBurstStart = DutTxDiffStartEdge; DutTxDiffBurstEnd = DutTxDiffEndEdge;
				oobBurst[burstCounter] = new OOBBurst(burstCounter, DutTxDiffBurstStart, DutTxDiffBurstEnd, targetOOBResponse, oobSignalCounter);
				// The loop runs for bursts 1 to 5, so gapCounter goes 0 to 4 and this test is
				// always true.
				if (gapCounter < 5)
				{
					// Example: burst 0 ending at 1.0e-7 and burst 1 starting at 2.5e-7 give a gap
					// from 1.0e-7 to 2.5e-7.
					DutTxDiffGapStart = oobBurst[burstCounter-1].endTime;
					DutTxDiffGapEnd = oobBurst[burstCounter].startTime;
					oobGap[gapCounter] = new OOBGap(gapCounter, DutTxDiffGapStart, DutTxDiffGapEnd, targetOOBResponse, oobSignalCounter, throwOOBError);
					gapCounter++;
				}					
			}			
	}
	}
}
