using System;
using System.Globalization;
using System.Xml.Serialization;

using TestStepLib;
using TestStepLib.Steps; 

using AutomatedTestEngine;

using AgtAppUtilClass;  // MyUtils
using AgilentATE;


namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	///   Do SSC Spec per Dual version.
	/// </summary>
	public class Cust_SSCFrequencyAndDeviationStep : TestStep
	{
		/// <summary>
		/// Results at or above this value are treated as invalid; SpecialGetSSCStatFunc only
		/// records a reading when the returned frequency is below it.
		/// </summary>
		private const double IllegalValue = 8.999999813669171E+37;
		private AgtAppUtilClass.Sicl ScopeIO;
		private double SSC_MaxTrendUnitInterval;
		private double SSC_MinTrendUnitInterval;
		private double SSCVertRange;
		private double SSCVertScale;
		private double SSCVertOffset;
		private double optimizedNewTimeBase;
		/// <summary>
		/// History arrays are sized in ParseUserConfigVars to the configured cycle count, and are
		/// trimmed to their counters before averaging.
		/// </summary>
		private double[] SSCVmax;
		private double[] SSCVmin;
		private double[] SSCFrequency;
		private int SSCVmaxCounter;
		private int SSCVminCounter;
		private int SSCFrequencyCounter;
		private double SSCVmaxTotal;
		private double SSCVminTotal;
		private double SSCFrequencyTotal;
		private double SSCVmaxMean;
		private double SSCVminMean;
		private double SSCFrequencyMean;
		private int SSCFrequencyNumberOfMeas;
		private double scopeMaxMemory;
		private int NumberOfSamplesPerSSCCycle;
		private int specialGetStatInvalidCount;

		public Cust_SSCFrequencyAndDeviationStep()
		{
		}

		Config cfgVar = Config.GetInstance();
		private int NumberofSSCCyclesNeeded = 10;
		private string SSCAutoManual = "Auto";

		/// <summary>
		/// Order matters: counters are reset before the config is read, and the display is set up
		/// before either measurement path, because both rely on the trend scaling computed there.
		/// </summary>
		public override bool ImplementPerformStep()
		{
			try
			{
				CheckForCancel();
				InitializeVars();
				ParseUserConfigVars();
				SSCDisplaySetup();
				// The comparison ignores case, so "Auto" (the default) and "Manual" match.
				if (SSCAutoManual.ToUpper() == "AUTO")
				{
					RepeatAutoSSCAcquisitions();
				}
				else if (SSCAutoManual.ToUpper() == "MANUAL")
				{
					ManualSSCMeasurement();
				}
				CalculateSSCResults();         
			}
			catch (System.Exception exe)
			{
				UserMsg.Tell(exe.Message, UserMsg.EMsgType.Error);
				CancelTest();
			}
			return base.ImplementPerformStep ();
		}

		/// <summary>
		///   Initializes all of the variables in this module.  This includes user
		///   configuration variables, and counters for the history arrays.
		/// </summary>
		public void InitializeVars()
		{
			SSCVmaxCounter = 0;
			SSCVminCounter = 0;
			SSCFrequencyCounter = 0;
			SSCVmaxTotal = 0;
			SSCVminTotal = 0;
			SSCFrequencyTotal = 0;
			SSCVmaxMean = 0;
			SSCVminMean = 0;
			SSCFrequencyMean = 0;
			SSCFrequencyNumberOfMeas = 0;
			NumberofSSCCyclesNeeded = 10;
			scopeMaxMemory = 0;
			NumberOfSamplesPerSSCCycle = 0;
			specialGetStatInvalidCount = 0;
		}

		/// <summary>
		///   Any user configuration variables to be used in this module are parsed
		///   here.
		/// </summary>
		public void ParseUserConfigVars()
		{
			// The history arrays are allocated from this count, so it also caps how many readings
			// either measurement path can store.
			NumberofSSCCyclesNeeded = System.Convert.ToInt32(cfgVar.GetVariable("SSCSamplingCycle"));
			SSCVmax = new double[NumberofSSCCyclesNeeded];
			SSCVmin = new double[NumberofSSCCyclesNeeded];
			SSCFrequency = new double[NumberofSSCCyclesNeeded];
			SSCAutoManual = cfgVar.GetVariable("DebugSSCMeasurementMethod");
			// This reads the variable named ScopeMaxMemoryDepth; the memory cap used below comes
			// from it.
			scopeMaxMemory = Eval.StringToInt("ScopeMaxMemoryDepth");
		}

		/// <summary>
		///   This function takes care of the scope display setup.
		/// </summary>
		public void SSCDisplaySetup()
		{
			try
			{
				CheckForCancel();
				ScopeIO = AgilentATE.Framework.FW.IO.Scope;
				ScopeIO.Output(":CDISPLAY");
				ScopeIO.Output(":MEASURE:CLEAR");
				ScopeIO.Output(":DISPLAY:GRATicule GRID");
				// Two graticules are shown so the differential trend and the saved memory trace
				// can be displayed in separate grids.
				ScopeIO.Output(":DISPLAY:GRATicule:NUMBer 2");   //2 grat showing, using partial screen coordinates
				ScopeIO.Output(":DISPLAY:GRATicule:SETGrat FN4,2");
				ScopeIO.Output(":DISPLAY:GRATicule:SETGrat IFN3,1");
				ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":SCALe " + Eval.GetVar("DutTxPosScale").ToString(CultureInfo.InvariantCulture));
				ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":OFFSet " + Eval.GetVar("DutTxPosOffset").ToString(CultureInfo.InvariantCulture));
				ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":SCALe " + Eval.GetVar("DutTxPosScale").ToString(CultureInfo.InvariantCulture));
				ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":OFFSet " + Eval.GetVar("DutTxPosOffset").ToString(CultureInfo.InvariantCulture));
				ScopeIO.Output(":FUNC4:SUBT " + cfgVar.GetVariable("DutTxPos") + "," + cfgVar.GetVariable("DutTxNeg"));
				ScopeIO.Output(":FUNC4:VERTICAL MANUAL");
				ScopeIO.Output(":FUNC4:RANGE " + Eval.GetVar("DutTxDiffRange").ToString(CultureInfo.InvariantCulture));
				ScopeIO.Output(":FUNC4:OFFSET " + Eval.GetVar("DutTxDiffOffset").ToString(CultureInfo.InvariantCulture));
				ScopeIO.Output(":FUNC4:DISPLAY ON");
				ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY OFF");
				ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY OFF");
				ScopeIO.Output(":STOP");
				ScopeIO.Output(":CDISPLAY"); 
				ScopeIO.Output(":ACQUIRE:SRATE 10G");
				ScopeIO.Output(":ACQUIRE:POINTS 2050000");
				CheckForCancel();
				ScopeIO.Output(":ACQUIRE:INTERPOLATE OFF");
				ScopeIO.Output(":DISPLAY:CGRADE OFF");
				ScopeIO.Output(":TRIGGER:SWEEP TRIGGERED");
				ScopeIO.Output(":TRIGger:MODE EDGE");
				ScopeIO.Output(":TRIGger:EDGE:SOURCE " + cfgVar.GetVariable("DutTxPos"));
				ScopeIO.Output(":TRIGger:EDGE:SLOPE POSITIVE");
				ScopeIO.Output(":TRIGGER:LEVEL " + cfgVar.GetVariable("DutTxPos") + "," + Eval.GetVar("DutTriggerLevel").ToString(CultureInfo.InvariantCulture));
				ScopeIO.Output(":TIMEBASE:SCALE 20E-6");
				ScopeIO.Output(":TIMEBASE:POSITION 0");
				ScopeIO.Output(":TIMEBASE:REFERENCE CENTER");
				ScopeIO.Output(":MARKer:MODE MEASurement");
				ScopeIO.Output(":MEASURE:UNITinterval FUNC4,semi," + Eval.GetVar("Nominal_DUT_DataRate").ToString(CultureInfo.InvariantCulture));
				ScopeIO.Output(":MEASure:JITTer:TRENd:SMOoth:POINts " + Eval.GetVar("TrendSmooth").ToString(CultureInfo.InvariantCulture));
				ScopeIO.Output(":MEASure:JITTer:TRENd:SMOoth ON");
				ScopeIO.Output(":MEASure:JITTer:TRENd:VERTical AUTo");
				ScopeIO.Output(":MEASure:JITTer:TRENd ON");
				ScopeIO.Output(":MEAS:DEF TOPBASE, standard, MTREND");
				ScopeIO.Output(":MEAS:DEF THR,PERC,90,50,10,MTREND");
				ScopeIO.Output(":MEASURE:VMAX MTREnd");
				ScopeIO.Output(":MEASURE:VMIN MTREnd");
				ScopeIO.Output(":DIG");
				CheckForCancel();

				Cust_Statics.GetStatStepStatic(Evaluator, Test, "V max", "mt");
				SSC_MaxTrendUnitInterval = Eval.GetVar("GetStatResult_mean");
				Cust_Statics.GetStatStepStatic(Evaluator, Test, "V min", "mt");
				SSC_MinTrendUnitInterval = Eval.GetVar("GetStatResult_mean");
				// The trend's vertical window is the measured span plus 20% headroom, centred on
				// its midpoint. For example, Vmax 1.0 and Vmin 0.6 give range 0.48, scale 0.06 per
				// division (8 divisions) and offset 0.8.
				SSCVertRange = (SSC_MaxTrendUnitInterval - SSC_MinTrendUnitInterval)*1.2;
				SSCVertScale = SSCVertRange/8;
				SSCVertOffset = ((SSC_MaxTrendUnitInterval - SSC_MinTrendUnitInterval)/2)+SSC_MinTrendUnitInterval;
				ScopeIO.Output(":MEASure:JITTer:TRENd:VERTical MANual");
				ScopeIO.Output(":MEASure:JITTer:TRENd:VERTical:OFFSet " + SSCVertOffset.ToString(CultureInfo.InvariantCulture));
				ScopeIO.Output(":MEASure:JITTER:TRENd:VERTical:RANGe " + SSCVertRange.ToString(CultureInfo.InvariantCulture));
				ScopeIO.Output(":MEASure:CLOCK:METHOD FIXED, AUTo");
			}
			catch (System.Exception e)
			{
				throw new System.Exception("Error thrown: \n" + e.Message + "\nfrom Cust_SSCFrequencyAndDeviationStep");
			}
		}

		
		/// <summary>
		///   This function repeats the acquisitions in user defined "partial" amounts, that is, we
		///   don't acquire all needed acquisitions in one measurement, instead, we do it so that
		///   the instrument's main memory doesn't fill up.
		/// </summary>
		public void RepeatAutoSSCAcquisitions()
		{
			try
			{
				CheckForCancel();
				ScopeIO = AgilentATE.Framework.FW.IO.Scope;
				bool resultGood = false;
				// One SSC cycle is taken as 33.33 us, about a 30 kHz modulation. At 0.1 ns between
				// samples (10 GSa/s) that is 333,333 intervals, so 333,334 samples per cycle.
				double timeRange = 3.3333333333333335E-05;
				double timeBtwSamples = 1E-10;
				NumberOfSamplesPerSSCCycle = (System.Convert.ToInt32(System.Math.Round(timeRange/timeBtwSamples)) + 1);
				// Three spare cycles are added so that a record which starts mid-cycle still holds
				// the required number of complete cycles.
				int numOfSSCCyclesForMemory = NumberofSSCCyclesNeeded + 3;
				// With 10 cycles: 333,334 x 13 = 4,333,342 points. This is int arithmetic and
				// overflows once the configured cycle count goes above about 6,400.
				int recordLength = NumberOfSamplesPerSSCCycle*numOfSSCCyclesForMemory;
				int optimizedAcqPts = 0;
				if (recordLength<scopeMaxMemory)
				{
					optimizedAcqPts = recordLength;
				}
				else
				{
					optimizedAcqPts = ((int)this.scopeMaxMemory);
					//Notice this conversion to be within the actual allowed
					//memory size for this scope model in the preso mode
				}
				ScopeIO.Output(":ACQuire:POINts " + optimizedAcqPts);
				optimizedNewTimeBase = OptimizedTimeBase(timeBtwSamples, optimizedAcqPts);
				ScopeIO.Output(":TIMebase:RANGe " + optimizedNewTimeBase.ToString(CultureInfo.InvariantCulture));
				long accumulatedSamples = 0;
				long oldAccumulatedSamples = 0;

				long neededSamples = recordLength;
				CheckForCancel();
				while (neededSamples>0)
				{
					// The retry count only grows while acquisitions fail to add samples; any
					// successful acquisition resets it. The fifth consecutive invalid result
					// aborts the step.
					if (accumulatedSamples == oldAccumulatedSamples && specialGetStatInvalidCount>0)
					{
						if (specialGetStatInvalidCount >=5)
						{
							throw new System.Exception("Questionable SSC Frequency Results, retried " + specialGetStatInvalidCount + " times.");
						}
					}
					else if (accumulatedSamples != oldAccumulatedSamples)
					{
						specialGetStatInvalidCount = 0;
					}
					oldAccumulatedSamples = accumulatedSamples;
					// Stops as soon as the scope reports enough SSC cycles, even if samples are
					// still needed.
					if (SSCFrequencyNumberOfMeas >= NumberofSSCCyclesNeeded)
					{
						break;
					}
					// Each pass asks for only the remaining samples, clamped to scope memory like
					// the first setting above.
					optimizedAcqPts = (int)Math.Min(neededSamples, this.scopeMaxMemory);
					ScopeIO.Output(":ACQuire:POINts " + optimizedAcqPts);
					optimizedNewTimeBase = OptimizedTimeBase(timeBtwSamples, optimizedAcqPts);
					ScopeIO.Output(":TIMebase:RANGe " + optimizedNewTimeBase.ToString(CultureInfo.InvariantCulture));
					ScopeIO.Output(":DIG");
					CheckForCancel();

					// Saving the trend to memory 4 lets the frequency measurement run on a stored
					// trace with a fixed vertical window instead of the live auto-scaled trend.
					ScopeIO.Output(":WMEMORY4:SAVE MTREND");
					ScopeIO.Output(":WMEMORY4:YOFFSET " + SSCVertOffset.ToString(CultureInfo.InvariantCulture));
					ScopeIO.Output(":WMEMORY4:YRANGE " + SSCVertRange.ToString(CultureInfo.InvariantCulture));
					// Offset 0 aligns the start of the memory trace with the start of the
					// acquisition.
					ScopeIO.Output(":WMEMORY4:XOFFSET " + 0); //0 for now, since start of memory will be at start
					//of the time domain signal.
					ScopeIO.Output(":WMEMORY4:XRANGE " + optimizedNewTimeBase.ToString(CultureInfo.InvariantCulture));
					ScopeIO.Output(":DISPLAY:GRATicule:SETGrat MEM4,1");
					ScopeIO.Output(":WMEMORY4:DISPLAY ON");
					ScopeIO.Output(":MEASure:JITTer:STATistics ON");
					ScopeIO.Output(":MEASURE:FREQuency WMEMORY4,RISing");
					ScopeIO.Output(":MEASure:JITTer:MEASurement measurement4");

					ScopeIO.Output(":MEASure:JITTer:TRENd:VERTical MANual");
					ScopeIO.Output(":MEASure:JITTer:TRENd:VERTical:OFFSet " + SSCVertOffset.ToString(CultureInfo.InvariantCulture));
					ScopeIO.Output(":MEASure:JITTER:TRENd:VERTical:RANGe " + SSCVertRange.ToString(CultureInfo.InvariantCulture));
                    ScopeIO.Output(":MEASure:JITTer:TRENd:SMOoth:POINts " + Eval.GetVar("TrendSmooth").ToString(CultureInfo.InvariantCulture));
					ScopeIO.Output(":MEASure:JITTer:TRENd:SMOoth ON");
					ScopeIO.Output(":MEASure:JITTer:TRENd ON");
					CheckForCancel();

					// Only a valid reading adds samples; an invalid one leaves neededSamples
					// unchanged, so the same acquisition is repeated.
					resultGood = SpecialGetSSCStatFunc();
					if (resultGood)
					{
						accumulatedSamples = accumulatedSamples + optimizedAcqPts;
						neededSamples = recordLength-accumulatedSamples;
					}
					int tmpNumberofSSCCyclesNeeded = NumberofSSCCyclesNeeded - SSCFrequencyNumberOfMeas;
					if (tmpNumberofSSCCyclesNeeded < 0)
					{
						//Enough samples taken
						break;
					}
					//tmpAccumulatedSamples is the accumulated samples with respect to the instantaneous
					//Ssc Cycle Phase.  For example, if we have taken two SSc Cycles, and a few
					//extra samples, tmpAccumulatedSamples may be equal to the number of samples required
					//to complete that last SSC cycle that we just started.  That is, if we saw x number
					//of SSC cycles, and we wanted to see 10 SSC cycles, that leaves 10 - x number of SSC
					//cycles, where the number of these samples is:
					//		tmpAccumulatedSamples = (10-x) * NumberOfSamplesPerSSCCycle
					//To calculate if we have taken too many samples, we need to add
					//a few sample cycles to x number of SSC cycles to this calculation.  We arbitrarily
					//set x+3 SSC cycles.  For example
					//		((10-x)+3) * NumberOfSamplesPerSSCCycle
					//		((10-x)) * NumberOfSamplesPerSSCCycle + 3 * NumberOfSamplesPerSSCCycle
					//		tmpAccumulatedSamples + 3 * NumberOfSamplesPerSSCCycle
					//	total = tmpAccumulatedSamples + 3 * NumberOfSamplesPerSSCCycle
					int tmpAccumulatedSamples = tmpNumberofSSCCyclesNeeded * NumberOfSamplesPerSSCCycle;
					int tmpAccumulatedSamples2 = NumberOfSamplesPerSSCCycle * 3;
					int total = tmpAccumulatedSamples + tmpAccumulatedSamples2;
					// When fewer samples remain than the remaining cycles plus three need, the
					// request is raised to that amount, and recordLength grows by three cycles so
					// accumulatedSamples can still reach it.
					if (neededSamples < total)
					{
						//Too many samples taken in comparison to left over cycles, reduce the needed samples by
						//a maximum of (10 - SSCFrequencyNumberOfMeas)+3
						numOfSSCCyclesForMemory = tmpNumberofSSCCyclesNeeded + 3;
						neededSamples = NumberOfSamplesPerSSCCycle * numOfSSCCyclesForMemory;
						recordLength = recordLength + tmpAccumulatedSamples2;
					}
				}
			}
			catch (System.Exception e2)
			{
				throw new System.Exception("Error thrown: \n" + e2.Message + "\nfrom Cust_SSCFrequencyAndDeviationStep->RepeatAutoSSCAcquisitions");
			}
		}

		 
		/// <summary>
		///   This function calculates the final SSC results and sets up variables to be used by other
		///   steps.
		/// </summary>
		public void CalculateSSCResults()
		{
			try
			{
				// Arrays are trimmed to the counters so that unused slots do not lower the means.
				Array.Resize(ref SSCVmax, SSCVmaxCounter);
				Array.Resize(ref SSCVmin, SSCVminCounter);
				Array.Resize(ref SSCFrequency, SSCFrequencyCounter);
				// All three counters advance together in both paths, so the arrays share one
				// length. If no reading was taken, every mean is NaN (0/0).
				for (int i=0; i<SSCVmax.Length; i++)
				{
					SSCVmaxTotal = SSCVmaxTotal + SSCVmax[i];
					SSCVminTotal = SSCVminTotal + SSCVmin[i];
					SSCFrequencyTotal = SSCFrequencyTotal + SSCFrequency[i];
				}
				SSCVmaxMean = SSCVmaxTotal / SSCVmax.Length;
				SSCVminMean = SSCVminTotal / SSCVmin.Length;
				SSCFrequencyMean = SSCFrequencyTotal / SSCFrequency.Length;
				Eval.SetVar("SSCVmaxMean", SSCVmaxMean);
				Eval.SetVar("SSCVminMean", SSCVminMean);
				Eval.SetVar("SSCFrequencyMean", SSCFrequencyMean);
				// The cycle total is exported rather than the number of stored readings: the
				// scope's count in auto mode, one per marker reading in manual mode.
				Eval.SetVar("SSCCycles", (double)SSCFrequencyNumberOfMeas);
			}
			catch (System.Exception e)
			{
				throw new System.Exception("Error thrown: \n" + e.Message + "\nfrom Cust_SSCFrequencyAndDeviationStep->CalculateSSCResults");
			}
		}
		
		/// <summary>
		///   Calculates what the new time base should be, in order not
		///   to exceed the instrument's capacity.
		/// </summary>
		public double OptimizedTimeBase(double timeBtwSamples, int optimizedAcqPts)
		{
			// The memory limit is applied again here, so the time base never exceeds what the
			// scope can hold.
			if (optimizedAcqPts > Eval.StringToInt("ScopeMaxMemoryDepth"))
			{
				optimizedAcqPts = Eval.StringToInt("ScopeMaxMemoryDepth");
			}
			// Example: 2,050,000 points x 0.1 ns x 1.01 = about 207 us.
			double optimizedNewTimeBase = optimizedAcqPts * timeBtwSamples * 1.01; //add 1% of the full timebase range to aid in the possibility
			// that a truncated waveform may still give meaningful range.
			return optimizedNewTimeBase;
		}

		/// <summary>
		///   This function runs the actual scope measurement to acquire the minimum amount of 
		///   scope acquisitions to satisfy the number of SSC cycles required.
		/// </summary>
		public bool SpecialGetSSCStatFunc()
		{
			bool retResult = false;
			try
			{
				ScopeIO = AgilentATE.Framework.FW.IO.Scope;
				long oldTimeout = ScopeIO.Timeout;
				// A 3-minute timeout is set because the statistics query over a long record can be
				// slow. The previous timeout is only restored if the query succeeds.
				ScopeIO.Timeout = 180000;
				string stringResults = ScopeIO.Query(":meas:res?");
				ScopeIO.Timeout = (int)oldTimeout;
				string[] tokens = stringResults.Split(',');
				// Fields are read by position in the :meas:res? reply. Field 4 is the mean
				// frequency and decides validity; 18, 11 and 6 are taken as Vmax, Vmin and the
				// cycle count.
				double meanFrequency = System.Convert.ToDouble(tokens[4], CultureInfo.InvariantCulture);
				if (meanFrequency < IllegalValue)
				{
					SSCVmax[SSCVmaxCounter] = System.Convert.ToDouble(tokens[18], CultureInfo.InvariantCulture);
					SSCVmin[SSCVminCounter] = System.Convert.ToDouble(tokens[11], CultureInfo.InvariantCulture);
					SSCFrequencyNumberOfMeas = SSCFrequencyNumberOfMeas + (int)System.Convert.ToDouble(tokens[6], CultureInfo.InvariantCulture);
					SSCFrequency[SSCFrequencyCounter] = System.Convert.ToDouble(tokens[4], CultureInfo.InvariantCulture);
					SSCVmaxCounter ++;
					SSCVminCounter ++;
					SSCFrequencyCounter ++;
					retResult = true;
				}
				else
				{
					retResult = false;
					this.specialGetStatInvalidCount++;
				}
			}
			catch (System.Exception e)
			{
				// Errors here cancel the test instead of being rethrown, so the caller sees false.
				UserMsg.Tell("Error thrown: \n" + e.Message + "\nfrom Cust_SSCFrequencyDeviationStep->SpecialGetStatFunc", UserMsg.EMsgType.Error);
				CancelTest();
			}
			return retResult;
		}

		/// <summary>
		///   Manual measurement of SSC cycles instead of fully automatic.
		///   This measurement method is used for highly distorted or low amplitude signals
		///   where the oscilloscope has difficulty identifying the edges.  We user the user's
		///   help in identifying these signal edges by:
		///		1.  identify the Vmax and Vmin of the trend.
		///		2.  with Vmax and Vmin, calculate Vrange.
		///		3.  with Vrange, calculate Vmiddle.
		///     4.  use oscilloscope's measurement system to identify the trends and its crossings through
		///		    Vmiddle.
		///		5.  use user's help to identify if the rising edge Ax and falling edge Bx are correct.
		///		    It's possible for those Ax and Bx to be one or two samples off.
		///		6.  use Ax and Bx to calculate Frequency, as F=1/(Ax-Bx).
		///		
		///		7.  loop this process for NumberOfSSCCyclesNeeded.
		/// </summary>
		private void ManualSSCMeasurement()
		{
			try
			{
				
				ScopeIO = AgilentATE.Framework.FW.IO.Scope;
				int failedReadings =0;
				double trendFrequency = 0;
				PercentComplete = 0;
				// The loop runs once per stored frequency, until the configured count is reached
				// or the test is cancelled.
				while ((this.SSCFrequencyCounter < this.NumberofSSCCyclesNeeded)&&(!Test.IsCancelled()))
				{
					double ax = 0;
					double bx = 0;
					double middleY = 0;
					bool waveFound = false;
					bool manualFixRequired = false;
					while (!manualFixRequired && !Test.IsCancelled() && !waveFound)
					{
						ScopeIO.Output(":ACQuire:POINts 2.05E+6");
						ScopeIO.Output(":ACQUIRE:SRATE 20E+9");
						optimizedNewTimeBase = OptimizedTimeBase(5E-11, 2050000);
						ScopeIO.Output(":TIMebase:RANGe " + optimizedNewTimeBase.ToString(CultureInfo.InvariantCulture));
						ScopeIO.Output(":MEASURE:FREQuency MTREND,RISing");
						ScopeIO.Output(":MARKer:MODE MEASurement");
						ScopeIO.Output(":DIG");
						// Vmin and Vmax of the latest try go in this sample's slot, so their counters
						// stay in step with the frequency counter.
						this.SSCVmin[this.SSCFrequencyCounter] = System.Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:Vmin? MTREND", ScopeIO), CultureInfo.InvariantCulture);
						this.SSCVminCounter = this.SSCFrequencyCounter + 1;
						this.SSCVmax[this.SSCFrequencyCounter] = System.Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:Vmax? MTREND", ScopeIO), CultureInfo.InvariantCulture);
						this.SSCVmaxCounter = this.SSCFrequencyCounter + 1;
						trendFrequency = System.Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:FREQuency? MTREnd,RISing", ScopeIO), CultureInfo.InvariantCulture);
						// A frequency above 300 kHz, or the no-result value, counts as a failed
						// edge. The rising edge is tried first, then the falling edge.
						if (trendFrequency == 9.99999E+37 || (trendFrequency > 300000))
						{
							trendFrequency = System.Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:FREQuency? MTREnd,FALLing", ScopeIO), CultureInfo.InvariantCulture);
							if (trendFrequency == 9.99999E+37 || (trendFrequency > 300000))
								failedReadings++;
							else
							{
								waveFound = true;
								failedReadings = 1;
							}
						}
						else
						{
							waveFound = true;
							failedReadings = 1;
						}
						// After three failed tries in a row, the operator places the markers by
						// hand, starting from zero.
						if (failedReadings > 2)
						{
							manualFixRequired = true;
							waveFound = false;
						}
					}
					if (waveFound)
					{
						ax = System.Convert.ToDouble(MyUtils.ReturnQuery(":MARKer:X1Position?", ScopeIO), CultureInfo.InvariantCulture);
						bx = System.Convert.ToDouble(MyUtils.ReturnQuery(":MARKer:X2Position?", ScopeIO), CultureInfo.InvariantCulture);
					}
					else
					{
						ax = 0;
						bx = 0;
					}
					double tmpVMax = System.Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:VMAX? MTREnd", ScopeIO), CultureInfo.InvariantCulture);
					double tmpVMin = System.Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:VMIN? MTREnd", ScopeIO), CultureInfo.InvariantCulture);
					// Both Y markers are put on the trend midpoint, which is where the operator
					// aligns the crossing edges.
					middleY = tmpVMin + ((tmpVMax-tmpVMin)/2);
					ScopeIO.Output(":MARKer:MODE MANual");
					ScopeIO.Output(":MARKer:X1Position " + ax.ToString(CultureInfo.InvariantCulture));
					ScopeIO.Output(":MARKer:X2Position " + bx.ToString(CultureInfo.InvariantCulture));
					ScopeIO.Output(":MARKer:Y1Position " + middleY.ToString(CultureInfo.InvariantCulture));
					ScopeIO.Output(":MARKer:Y2Position " + middleY.ToString(CultureInfo.InvariantCulture));
					System.Windows.Forms.DialogResult result = 	UserMsg.Ask("The oscilloscope has identified the potential measurement points." +
						"\nPlease manually adjust Ax and Bx if neccessary." +
						"\nWhen finish, click on the OK button to proceed." +
						"\n\nCurrently taking sample "+ (this.SSCFrequencyCounter + 1) + " of total " + this.NumberofSSCCyclesNeeded,
						"", 
						System.Windows.Forms.MessageBoxButtons.OKCancel, 
						System.Windows.Forms.MessageBoxDefaultButton.Button1);
					if (result == System.Windows.Forms.DialogResult.Cancel)
					{
						CancelTest();
					}
					// The frequency is taken from the operator's final marker spacing, F = 1/|dX|;
					// a zero spacing is stored as 0 Hz.
					double ax2mBx2 = Math.Abs(System.Convert.ToDouble(MyUtils.ReturnQuery(":MARKer:XDELta?", ScopeIO), CultureInfo.InvariantCulture));
					if (ax2mBx2 == 0)
					{
						this.SSCFrequency[this.SSCFrequencyCounter] = 0;
					}
					else
					{
						this.SSCFrequency[this.SSCFrequencyCounter] = 1/ax2mBx2;
					}
					this.SSCFrequencyCounter ++;
					this.SSCFrequencyNumberOfMeas ++;
					PercentComplete = ((double)(this.SSCFrequencyCounter)*1/this.NumberofSSCCyclesNeeded);
				}
			}
			catch (System.Exception e)
			{
				throw new System.Exception("Error thrown: \n" + e.Message +"\nfrom Cust_SSCFrequencyAndDeviationStep->ManualSSCMeasurement");
			}
		}
	}
}
