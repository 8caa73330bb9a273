/*
 * Models an out-of-band signal as six bursts and six gaps and checks its timing. Each OOBBurst
 * computes its width from its start and end times. It throws OOBInconsistencyException when that
 * width falls outside a window widened by the OOBResTestBurstTol config value, and its constructor
 * already runs this check. Cust_OOBSignal copies the burst and gap arrays it is given and verifies
 * them when OOBSignalTime is read. It reports the span from the first burst's start to gap[4]'s
 * end and can test that span against a trigger window.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace Agilent.Velmevio.Apps.SATA2
{
	public class Cust_OOBSignal
	{
		// used to keep list of Cust_OOBSignal
		private ArrayList OOBSignalArray = new ArrayList();
		/// <summary>
		/// Reading returns the i-th stored signal, but assigning ignores i and appends the value to
		/// the list.
		/// </summary>
		public Cust_OOBSignal this[int i]
		{
			get{return (Cust_OOBSignal) OOBSignalArray[i];}
			set{OOBSignalArray.Add(value);}
		}

		// key Cust_OOBSignal information
		private double oobStartTime;
		private double oobEndTime;

		// Cust_OOBSignal members
		public OOBBurst[] oobBurst = new OOBBurst[6];
		public OOBGap[] oobGap = new OOBGap[6];
		private int OOBSignalNumber;
		private string OOBType = "";
		private double oobSignalTime;

		private bool throwError = true;
		public bool inconsistencyDetected = false;

		public Cust_OOBSignal(int OOBSignalNumber, string OOBType, OOBBurst[] oobBursts, OOBGap[] oobGaps)
		{
			this.OOBSignalNumber = OOBSignalNumber;
			this.OOBType = OOBType;
			// Array.Clone makes a shallow copy: the array is new, but the OOBBurst and OOBGap
			// objects are shared with the caller.
			this.oobBurst = (OOBBurst[]) oobBursts.Clone();
			this.oobGap = (OOBGap[]) oobGaps.Clone();
		}

		/// <summary>
		/// Same as the first constructor, but lets the caller turn off throwing in OOBSignalTime.
		/// </summary>
		public Cust_OOBSignal(int OOBSignalNumber, string OOBType, OOBBurst[] oobBursts, OOBGap[] oobGaps, bool throwError)
		{
			this.throwError = throwError;
			this.OOBSignalNumber = OOBSignalNumber;
			this.OOBType = OOBType;
			this.oobBurst = (OOBBurst[]) oobBursts.Clone();
			this.oobGap = (OOBGap[]) oobGaps.Clone();
		}


		public double OOBSignalTime
		{
			get
			{
				// Checks bursts 0-5 and gaps 0-4. A bad burst throws from VerifyOOBBurst itself,
				// so the else branch is reached only when a check returns false.
				if(oobBurst[0].VerifyOOBBurst() && oobBurst[1].VerifyOOBBurst() && oobBurst[2].VerifyOOBBurst() &&
					oobBurst[3].VerifyOOBBurst() && oobBurst[4].VerifyOOBBurst() && oobBurst[5].VerifyOOBBurst() &&
					oobGap[0].VerifyOOBGap() && oobGap[1].VerifyOOBGap() && oobGap[2].VerifyOOBGap() &&
					oobGap[3].VerifyOOBGap() && oobGap[4].VerifyOOBGap())
				{
					oobSignalTime = oobGap[4].endTime - oobBurst[0].startTime;
				}
				else
				{
					// With throwError false, the getter returns the previously stored
					// oobSignalTime (0 or the last value set), and only this flag records the
					// failure; nothing here clears it.
					inconsistencyDetected = true;
					if(throwError == true)
					{
						throw new OOBInconsistencyException("Inconsistency detected at " + OOBType + ": OOBSignalResponse Number " + OOBSignalNumber, OOBSignalNumber, OOBType);
					}
				}
				
				return oobSignalTime;
			}

			set{this.oobSignalTime = value;}
		}


		/// <summary>
		/// Both ends must lie within the inclusive bracket; otherwise this throws instead of
		/// returning false, so callers only ever see true.
		/// </summary>
		public bool VerifyOOBSignalWithinTriggerPulse(double triggerStart, double triggerEnd)
		{
			if(this.OOBSignalStartTime < triggerStart || this.OOBSignalStartTime >triggerEnd ||
				this.OOBSignalEndTime < triggerStart || this.OOBSignalEndTime > triggerEnd)
			{
				throw new OOBInconsistencyException("Detected current OOB Signal not within current pulse generator trigger pulse bracket!");
			}
			return true;
		}

		public double OOBSignalStartTime
		{
			get{return oobBurst[0].startTime;}
			set{this.oobStartTime = value;}
		}

		public double OOBSignalEndTime
		{
			get{return oobGap[4].endTime;}
			set{this.oobEndTime = value;}
		}
	}



	//========================================================================================
	//
	// OOBBurst Class
	//
	//========================================================================================


	public class OOBBurst
	{
		TestStepLib.Config cfgVar = TestStepLib.Config.GetInstance();

		private OOBBurst[] burst = new OOBBurst[6];

		private double burstNumber;
		private double startBurstTime;
		private double endBurstTime;
		private double burstTime;
		private int signalCount;
		private bool burstVerified;
		private string OOBBurstType;

		/// <summary>
		/// Accepted burst width in seconds, 103.5 to 109.9 ns before the constructor widens it.
		/// </summary>
		private double burstTimeLowerMargin = 103.5e-9;
		private double burstTimeUpperMargin = 109.9e-9;


		public OOBBurst this[int i]
		{
			get{return burst[i];}
			set{burst[i] = value;}
		}

		public OOBBurst(double burstNum, double startBurst, double endBurst, string OOBType, int signalIndexCount)
		{
			burstNumber = burstNum;
			startBurstTime = startBurst;
			endBurstTime = endBurst;
			burstTime = 0;
			OOBBurstType = OOBType;
			signalCount = signalIndexCount;

			// Changing margins based on resolution test
			burstTimeLowerMargin = burstTimeLowerMargin - ( System.Convert.ToDouble(cfgVar.GetVariable("OOBResTestBurstTol")) ) * 1.0e-9;
			burstTimeUpperMargin = burstTimeUpperMargin + ( System.Convert.ToDouble(cfgVar.GetVariable("OOBResTestBurstTol")) ) * 1.0e-9;

			// Because the check runs here, a burst whose width is out of range can't be
			// constructed; the constructor throws.
			burstVerified = VerifyOOBBurst();
		}

		public double startTime
		{
			get{return startBurstTime;}
			set{startBurstTime = value;}
		}
	
		public double endTime
		{
			get{return endBurstTime;}
			set{endBurstTime = value;}
		}

		public double burstNum
		{
			get{return burstNumber;}
			set{burstNumber = value;}
		}

		public string oobType
		{
			get{return OOBBurstType;}
		}

		public bool VerifyOOBBurst()
		{
			// Example: start 1.000 us and end 1.106 us give 106 ns, which is inside the default
			// window.
			burstTime = endBurstTime - startBurstTime;
			if(burstTime < burstTimeLowerMargin || burstTime > burstTimeUpperMargin)
			{
				throw new OOBInconsistencyException("Inconsistency detected while expecting " + oobType + " Burst" + burstNumber + " at OOB index count " + signalCount + " with after Low Passed Filter detected burst width of " + String.Format(Globals.Format000point00ns, burstTime) + "s", burstNumber, oobType, burstTime, signalCount);
			}

			return true;
		}
	}

} // End of namespace
