using System;
using System.Globalization;
using TestStepLib;
using TestStepLib.Steps;
using TestStepLib.Measurements;
using TestStepLib.Limits;
using AgilentATE.Framework;
using TestStepLib.Connections;
using AgtAppUtilClass;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// Summary description for cust_OOBHostCOMINITRejectionDetection.
	/// </summary>
	public class Cust_OOBHostCOMINITRejectionDetection: TestStep
	{
		#region Constants

		/// <summary>
		/// This is the sentinel the scope returns for a measurement it cannot make, such as no edge
		/// found.
		/// </summary>
		private const double IllegalValue = 8.999999813669171E+37;

		#endregion
	
		#region Basic OOB Signal Verification Arguments and Outputs
		private Config cfgVar = Config.GetInstance();		// Configuration
		private Sicl ScopeIO;										// Oscilloscope SICL object
		private Sicl PulseIO;										// Pulse generator SICL Object
		private double DutTxDiffStartEdge;						// Mkr1 position used to determine various OOB Signal Edges
		private double DutTxDiffEndEdge;						//		DutTxDiffStartEdge
		private double DutTxDiffBurstStart;
		private double DutTxDiffBurstEnd;
		private double DutTxDiffGapStart;
		private double DutTxDiffGapEnd;
		private double DutTriggerCurrentEdge;					// Mkr2 position used to determine trigger pulses 
		private double DutTriggerPreviousEdge;					//		DutTriggerCurrentEdge
		private double	DutTriggerOffsetEdge;					// Required in case the trigger pulse is offset in time	
		private double	DutTriggerTimeBtwTrigger;
		private string triggerPolarity="+";					    // Trigger Polarity
		private string diffEdgePolarity="+";					// Differential Edge Polarity
		private int	runningEdgeCounter;							// Counter to track the current edge
		private int runningTriggerEdgeCounter=1;				// Counter to track the trigger pulse
		private int	oobSignalCounterCOMINIT=0;					// oobSignal object array resizing
		private int	oobSignalCounterThreshold;					// specifies which oobSignal edge did the operation fail
		private int offsetCount=0;
		private double oobSignalTime;							// Additional Time from the start of the OOB Signal
		private string targetOOBResponse="";					// Target OOB Response for the Host or Drive
		private double screenOffset=0.0;						// Used in Ideal OOB Signal cases to see if the time has elapsed.
		private int burstCounter = 0;							// Burst counter
		private int gapCounter = 0;								// Gap counter
		private double DutTxDiffSquareLPF2TVolt = 0.0;			// New input to account for low Vpp values (reduced to 27% from 80%)

		// Public so that other test steps can read the rejection result
		public double OOBRejectStatus = 1.0;
	
		private Cust_OOBSignal[] oobSignal;						// OOB       oobSignal array
		private OOBBurst[] oobBurst;							// OOB Burst oobBurst array
		private OOBGap[] oobGap;								// OOB Gap   oobGap array
		private TriggerPulse[] triggerPulse;					// n TriggerPulse triggerPulse array
		private double DutTxDiffSquareLPF2Vpp = 0.0;			// New input from Parent to determine Voltage Threshold Crossing

		#endregion

		public Cust_OOBHostCOMINITRejectionDetection():base()
		{
			
		}
		/// <summary>
		/// Overloaded constructor that sets the Vpp and the target OOB response.
		/// </summary>
		/// <param name="DutTxDiffSquareLPF2Vpp">Vpp used to determine the voltage threshold crossing</param>
		/// <param name="targetOOBResponse">Target OOB response for the Host or Drive</param>
		public Cust_OOBHostCOMINITRejectionDetection(double DutTxDiffSquareLPF2Vpp, string targetOOBResponse)
		{
			this.DutTxDiffSquareLPF2Vpp = DutTxDiffSquareLPF2Vpp;
			this.targetOOBResponse = targetOOBResponse;
		}

		// Default OOB
		public Cust_OOBHostCOMINITRejectionDetection(double DutTxDiffSquareLPF2Vpp)
		{
			this.DutTxDiffSquareLPF2Vpp = DutTxDiffSquareLPF2Vpp;
		}

		public override bool ImplementPerformStep()
		{
			this.attemptOOBRejectionDetection();
			return true;
		}

		/// <summary>
		/// Public access method for child classes to access attemptOOBRejectionDetection().
		/// </summary>
		public void attemptOOBRejectionDetection()
		{
			this.OOBRejectDetection();
		}

		/// <summary>
		/// Resets the working variables.
		/// </summary>
		public void InitializeVariables()
		{
			//	Create a temporary variable consisting of a given portion of Vpp
			this.DutTxDiffSquareLPF2TVolt = 0.0;
			this.burstCounter = 0;
			this.gapCounter = 0;
			this.triggerPolarity = "+";		
			this.diffEdgePolarity = "+";	
			this.runningEdgeCounter=1;		
			this.runningTriggerEdgeCounter=1;
			this.oobSignalCounterCOMINIT=0;
			this.offsetCount=0;
			this.screenOffset=0.0;
			// Both arrays are fixed at 150 entries, so more edges than that would overflow the
			// index.
			this.oobSignal = new Cust_OOBSignal[150];
			this.triggerPulse = new TriggerPulse[150];
		}

		/// <summary>
		/// Sets up the display and places the markers on the first edges.
		/// </summary>
		public void InitializeDisplay()
		{
			// Manipulate Time Base Values to 5us and position the displayed OOB signal correctly
			this.ScopeIO.Output(":TIMebase:SCALe 5E-6");
			this.ScopeIO.Output(":TIMebase:POSition 1.2E-6");
			// Calculate the temp Tvolt
			this.DutTxDiffSquareLPF2TVolt = 0.27 * this.DutTxDiffSquareLPF2Vpp; // 0.27 is equivalent to the original in real life testing

			// Find the initial rising diff edge
			this.DutTxDiffStartEdge
				= this.DutTxDiffBurstStart
				= System.Convert.ToDouble(this.ScopeIO.Query(":MEASure:TVOLt? "
					+ this.DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)
					+ ",+"
					+ this.runningEdgeCounter
					+ ",FUNC4"), CultureInfo.InvariantCulture);
			this.ScopeIO.Output(":MARKer:X1Y1source FUNC4");
			this.ScopeIO.Output(":MARKER:Y1POSITION " + this.DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
			this.ScopeIO.Output(":MARKER:X1POSITION " + this.DutTxDiffBurstStart.ToString(CultureInfo.InvariantCulture));

			// Find the rising trigger pulse edge
			this.DutTriggerPreviousEdge=0.0;
			// Set trigger pulse measurement on channel 4
			this.DutTriggerCurrentEdge
				= System.Convert.ToDouble(this.ScopeIO.Query(":MEASure:TVOLt? "
					+ "0,"
					+ this.triggerPolarity
					+ this.runningTriggerEdgeCounter
					+ ",CHAN4"), CultureInfo.InvariantCulture);
			this.ScopeIO.Output(":MARKer:X2Y2source CHAN4");
			this.ScopeIO.Output(":MARKER:Y2POSITION 0");
			this.ScopeIO.Output(":MARKER:X2POSITION " + this.DutTriggerCurrentEdge.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Steps through the captured signal and verifies that no OOB signal is present.
		/// </summary>
		public void OOBRejectDetection()
		{
			// Create a pointer to the instrument
			try
			{
				this.ScopeIO = FW.IO.Scope;
				this.PulseIO = FW.IO.GetConnection("pulsegen");
				// Adjust the current timebase to 200us.
				this.ScopeIO.Output(":TIMebase:SCALe 200E-6");
				this.ScopeIO.Output(":TIMebase:POSition 0E-6");
				this.ScopeIO.Output(":DIG");

				// The 3 s wait gives :DIG time to finish. Measurements taken before the
				// acquisition completes would read the previous capture.
				System.Threading.Thread.Sleep(3000);	// Need to wait until digitize completes.

				// Variables must be reset before InitializeDisplay, which depends on the reset
				// edge counters and polarity strings.
				InitializeVariables();
				InitializeDisplay();

				// The loop walks the capture in timebase steps until the screen position reaches 2
				// ms. Each pass either throws or advances the position, so it ends only by one of
				// those two.
				while(this.screenOffset < 0.002)
				{
					// A TVOLt query returns a value above IllegalValue when no edge crosses the
					// threshold on screen. Any real edge time is far smaller, so a crossing means
					// an edge was found and the rejection fails.
					if(this.DutTxDiffBurstStart > IllegalValue)
					{
						//First Measure Vpp of the measured Channel.  If value is greater than 8mV 
						//an OOB signal is present.
						double vpp = System.Convert.ToDouble(this.ScopeIO.Query(":Measure:Vpp? FUNC4"), CultureInfo.InvariantCulture);
						// With no edge at the threshold, a peak-to-peak above 8 mV still counts as
						// a signal that did not reach the 27% crossing. Raising this limit makes
						// the check less sensitive.
						if(vpp > 0.008)  //Increased to 8 mV
						{
							throw new OOBInconsistencyException("Possible OOB Signal Presence Detected");
						}
						else
						{
							double timePosition = System.Convert.ToDouble(this.ScopeIO.Query(":TIMebase:POSition?"), CultureInfo.InvariantCulture);
							double timeRange = System.Convert.ToDouble(this.ScopeIO.Query(":TIMEBASE:RANGE?"), CultureInfo.InvariantCulture); 
							double timebaseOffset = timePosition+timeRange;
							// The next position is the current position plus one full range, less
							// 10 us. The windows overlap slightly so an edge on the boundary is
							// not missed. For example, position 0 with a range of 50 us gives a
							// next position of 40 us.
							double updatedTimeOffset = timebaseOffset-.00001;
							this.ScopeIO.Output(":TIMebase:POSition " + updatedTimeOffset.ToString(CultureInfo.InvariantCulture));
						}
					}
					else
					{
						throw new OOBInconsistencyException("Possible OOB Signal Edge Detected");
					}
					// The edge index resets to 1 because each new screen is searched from its
					// first crossing.
					this.runningEdgeCounter=1;
					this.DutTxDiffStartEdge
					    = this.DutTxDiffBurstStart
					    = System.Convert.ToDouble(this.ScopeIO.Query(":MEASure:TVOLt? "
						    + this.DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)
						    + ",+"
						    + this.runningEdgeCounter
						    + ",FUNC4"), CultureInfo.InvariantCulture);
					this.ScopeIO.Output(":MARKER:Y1POSITION " + this.DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
					this.ScopeIO.Output(":MARKER:X1POSITION " + this.DutTxDiffBurstStart.ToString(CultureInfo.InvariantCulture));
					// The position is read back from the scope, not computed, so the loop test
					// uses whatever value the instrument actually accepted.
					this.screenOffset
						= System.Convert.ToDouble(this.ScopeIO.Query(":TIMEBASE:POSITION?"), CultureInfo.InvariantCulture);
				}

				// oobSignalCounterCOMINIT is never incremented here, so the array is resized to
				// length zero.
				System.Array.Resize(ref this.oobSignal, this.oobSignalCounterCOMINIT);
				this.ScopeIO.Output(":TIMebase:POSition 0");
				this.ScopeIO.Output(":TIMebase:scale 200E-6");

				// Status 0.0 means pass and is set only after the whole 2 ms span was scanned
				// without a throw. Any OOBInconsistencyException leaves the status at 1.0.
				this.OOBRejectStatus = 0.0;

				System.Threading.Thread.Sleep(3000);
			}
				// Catch potential error messages
			catch (OOBInconsistencyException oobIEx)
			{
				// The message goes to a shared config variable that the calling step clears before
				// each run.
				cfgVar.SetVariable("OOBGapVthreshErrorMesssage", oobIEx.Message);
				this.OOBRejectStatus = 1.0;
			}
		}

		/// <summary>
		/// Measures the burst and gap timing of each burst gap combination in the OOB Signal
		/// and stores them in the burst and gap arrays.
		/// </summary>
		public void BurstGapVerification()
		    {
			    // Initialize all the variables
			    int burstCount=0;
			    int gapCount=0;
			    this.oobBurst = new OOBBurst[6];
			    this.oobGap = new OOBGap[5];
			    // Find the initial rising burst edge
			    this.CheckForCancel();
			    // TVOLt edge indices are 1-based, while burstCount is 0-based.
			    this.runningEdgeCounter=burstCount+1;
			    this.ScopeIO.Output(":MARKER:Y1POSITION " + this.DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture));
			    this.DutTxDiffStartEdge =  System.Convert.ToDouble(this.ScopeIO.Query(":MEASure:TVOLt? " 
				    + this.DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) 
				    + ",+"
				    + this.runningEdgeCounter 
				    + ",FUNC4"), CultureInfo.InvariantCulture);
			    this.ScopeIO.Output(":MARKER:X1POSITION " + this.DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
			    // Find the initial falling burst edge
			    this.DutTxDiffEndEdge = System.Convert.ToDouble(this.ScopeIO.Query(":MEASure:TVOLt? " 
				    + this.DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)
				    + ",-"
				    + this.runningEdgeCounter
				    + ",FUNC4"), CultureInfo.InvariantCulture);
			    this.ScopeIO.Output(":MARKER:X1POSITION " + this.DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
			    // Create the burst length in terms of start and end times
			    this.DutTxDiffBurstStart=this.DutTxDiffStartEdge;
			    this.DutTxDiffBurstEnd=this.DutTxDiffEndEdge;
			    // Assign the burst length into the outside public array
			    this.oobBurst[burstCount]= new OOBBurst(burstCount, this.DutTxDiffBurstStart, this.DutTxDiffBurstEnd,this.targetOOBResponse, oobSignalCounterCOMINIT);
			    burstCount=burstCount+1;
			    // Begin looking for the subsequent 5 burst lengths and 5 gap lengths:
			    for (burstCount=1; burstCount < 6; burstCount++)
			    {
				    this.runningEdgeCounter=burstCount+1;
				    // Find the rising burst edge
				    this.DutTxDiffStartEdge = System.Convert.ToDouble(this.ScopeIO.Query(":MEASure:TVOLt? " 
					    + this.DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture) 
					    + ",+"
					    + this.runningEdgeCounter 
					    + ",FUNC4"), CultureInfo.InvariantCulture);
				    this.ScopeIO.Output(":MARKER:X1POSITION " + this.DutTxDiffStartEdge.ToString(CultureInfo.InvariantCulture));
				    // Find the falling burst edge
				    this.DutTxDiffEndEdge = System.Convert.ToDouble(this.ScopeIO.Query(":MEASure:TVOLt? " 
					    + this.DutTxDiffSquareLPF2TVolt.ToString(CultureInfo.InvariantCulture)
					    + ",-"
					    + this.runningEdgeCounter
					    + ",FUNC4"), CultureInfo.InvariantCulture);
				    this.ScopeIO.Output(":MARKER:X1POSITION " + this.DutTxDiffEndEdge.ToString(CultureInfo.InvariantCulture));
				    // Create the burst length in terms of start and end times
				    this.DutTxDiffBurstStart=this.DutTxDiffStartEdge;
				    this.DutTxDiffBurstEnd=this.DutTxDiffEndEdge;
				    // Assign the burst length into the outside public array
				    this.oobBurst[burstCount]= new OOBBurst(burstCount, this.DutTxDiffBurstStart, this.DutTxDiffBurstEnd,this.targetOOBResponse,oobSignalCounterCOMINIT);
				    // Calculate the gap lengths
				    if(gapCount<5)
				    {
					    this.DutTxDiffGapStart=this.oobBurst[burstCount-1].endTime;
					    this.DutTxDiffGapEnd=this.oobBurst[burstCount].startTime;
					    this.oobGap[gapCount]=new OOBGap(gapCount, this.DutTxDiffGapStart, this.DutTxDiffGapEnd, this.targetOOBResponse, oobSignalCounterCOMINIT);
					    gapCount++;
				    }
			    }
		    }
	}
}
