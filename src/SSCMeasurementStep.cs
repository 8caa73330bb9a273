/*
 * Measures the spread-spectrum modulation frequency on the oscilloscope over a set number of
 * cycles. It publishes the mean frequency together with the mean minimum and maximum of the
 * measurement trend. ImplementPerformStep connects the scope and runs either the automatic loop or
 * the marker-based manual loop, then averages the samples in CalculateResults. Both loops fill the
 * per-run VminArray and VmaxArray fields and a frequency array, and trim the frequency array to
 * the samples actually taken. The scope is disconnected in every case, including when a
 * measurement throws.
 */
using System;
using System.Globalization;
using System.Security;
using System.Windows.Forms;


using AgtAppUtilClass;
using AutomatedTestEngine;
using TestStepLib.Steps;
using TestStepLib.Max;
using System.Xml.Serialization;

namespace Agilent.Velmevio.Apps.SATA2
{
	///<version = V1.0.0    date=18-Mar-09-------------------------
	///  This is the initial release version of the 
	///  new MAX SATA2 version
	///--------------------------------------->
	public class SSCMeasurementStep : TestStepLib.Steps.TestStep
	{
		/// <summary>
		/// Sized to the requested cycle count at the start of each run and filled slot by slot by
		/// the measurement loops. CalculateResults reads only as many entries as the trimmed
		/// frequency array holds.
		/// </summary>
		private double[] VminArray;
		private double[] VmaxArray;
		private double Vmin_mean;
		private double Vmax_mean;
		[XmlAttribute("method")]
		public string method = "auto";
		[XmlAttribute("timeout")]
		public string timeout = "40000";
		[XmlAttribute("numberofcycles")]
		public string numberofcycles = "10";
		/// <summary>
		/// Reset to true on each run. The automatic loop clears it when it gives up on finding a
		/// valid reading.
		/// </summary>
		private bool SuccessFlag = true;
	
		public SSCMeasurementStep()
		{
		}

		public override bool ImplementPerformStep()
		{
			// The string attributes may hold variables, so each is substituted before parsing. A
			// non-numeric result throws before the scope is connected.
			int iIoTimeout = int.Parse(Eval.SubstituteVars(timeout));
            int NumberOfCycles = int.Parse(Eval.SubstituteVars(numberofcycles)); //for testing during validation, make sure at least 3 cycles
			string strSSCMode = Eval.SubstituteVars(method);
			double[] SSCArray = new double[NumberOfCycles];
			double SSCMean = 0;
			VminArray = new double[NumberOfCycles];
			VmaxArray = new double[NumberOfCycles];
			SuccessFlag = true;
				
			AgtAppUtilClass.Sicl Scope;
			Scope = AgilentATE.Framework.FW.IO.Scope;
			try
			{
				Scope.Connect(iIoTimeout);
                // Any method text other than "auto", in any letter case, selects the manual,
                // operator-assisted measurement.
                if (strSSCMode.ToUpper() == "AUTO")
                {
                    AutoSSCMeasurement(ref Scope, NumberOfCycles, ref SSCArray);
                }
                else
                {
                    ManualSSCMeasurement(ref Scope, NumberOfCycles, ref SSCArray);
                }
				CalculateResults(ref SSCMean, SSCArray);
				Eval.SetVar("SSC_Frequency", SSCMean);
				Eval.SetVar("SSC_MinTrendUnitInterval_mean", Vmin_mean);
				Eval.SetVar("SSC_MaxTrendUnitInterval_mean", Vmax_mean);
			}
			catch (Exception e)
			{
				// The finally block still disconnects when a measurement throws; nothing is
				// published then.
				throw e;
			}
			finally
			{
				Scope.Disconnect();
			}
			return base.ImplementPerformStep();
		}

		private void AutoSSCMeasurement(ref AgtAppUtilClass.Sicl ScopeDevice, int NumberOfCycles, ref double[] MeasArray)
		{
			int iAlternateZero = 0;
			int k = 0;
			bool CancelFlag = false;
			double SSC = 0;
			double minSSC = 0;
			double maxSSC = 0;

			PercentComplete = 0;
			// A cancelled run leaves the remaining slots unfilled; they are cut off after the loop
			// so that they are not counted in the means.
			while ((k < NumberOfCycles) && (!CancelFlag))
			{
				bool SampleFound = false;
				bool SampleFoundWithError = false;

				// Retries until a reading is accepted, the test is cancelled, or too many
				// consecutive readings fail. The trend is redigitized on each attempt.
				while ((!SampleFoundWithError) && (!Test.IsCancelled()) && (!SampleFound))
				{
					ScopeDevice.Output(":DIG");
					SSC = Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:FREQuency? MTREnd,RISing",ScopeDevice), CultureInfo.InvariantCulture);
					minSSC = Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:Vmin? MTREND",ScopeDevice), CultureInfo.InvariantCulture);
					maxSSC = Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:Vmax? MTREND",ScopeDevice), CultureInfo.InvariantCulture);

					// A rising-edge reading equal to 9.9999900000000005E+37 or above 3E+05 is
					// rejected, and the falling edge is tried instead. If that also fails, the
					// display is cleared and the failure counted.
					if (SSC == 9.9999900000000005E+37 || SSC > 3E+05)
					{
						SSC = Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:FREQuency? MTREnd,FALLing",ScopeDevice), CultureInfo.InvariantCulture);
						minSSC = Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:Vmin? MTREND",ScopeDevice), CultureInfo.InvariantCulture);
						maxSSC = Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:Vmax? MTREND",ScopeDevice), CultureInfo.InvariantCulture);

						if (SSC == 9.9999900000000005E+37 || SSC > 3E+05)
						{
							ScopeDevice.Output(":CDISPLAY");
							iAlternateZero++;
						}
						else
						{
							//found a good reading
							iAlternateZero = 0;
							VminArray[k] = minSSC;
							VmaxArray[k] = maxSSC;
							MeasArray[k] = SSC;
							SampleFound = true;

						}
					}
					else
					{
						//found a good reading
						iAlternateZero = 0;
						VminArray[k] = minSSC;
						VmaxArray[k] = maxSSC;
						MeasArray[k] = SSC;
						SampleFound = true;
					}

					// Every good reading resets the counter, so this trips on the 31st consecutive
					// failure. It ends the sample search and cancels the whole test.
					if (iAlternateZero > 30)
					{
						SampleFoundWithError = true;
						SuccessFlag = false;
						UserMsg.Tell("No valid SSC is available for Spread Spectrum Modulation Frequency measurement. Please make sure the device under test with SSC has been enabled before running the test again.", UserMsg.EMsgType.MSG_ERROR);
						Test.CancelTest();
					}
				}
				if (SampleFound)
					k++;
				// Stored as a fraction: 3 of 10 cycles gives 0.3.
				PercentComplete = (double)k * 1.0 / NumberOfCycles;
				CancelFlag = Test.IsCancelled();
			}
			Array.Resize(ref MeasArray, k);
		}
 
		private void ManualSSCMeasurement(ref AgtAppUtilClass.Sicl ScopeDevice, int NumberOfCycles, ref double[] MeasArray)
		{
			// Unlike in the automatic loop, this counter is not reset between cycles, and a good
			// reading sets it to 1. The first search therefore allows three failures and later
			// searches allow two. After a failed search, the next failure ends the search at once.
			int iAlternateZero = 0;
			int k = 0;
			double SSC = 0;
			double minSSC = 0;
			double maxSSC = 0;

			PercentComplete = 0;
			while ((k < NumberOfCycles) && (!Test.IsCancelled()) )
			{
				double Ax = 0;
				double Bx = 0;
				double y = 0;
				bool SampleFound = false;
				bool manualFixRequired = false;

				while ( (!manualFixRequired) && (!Test.IsCancelled()) && (!SampleFound))
				{
					ScopeDevice.Output(":MARKer:MODE MEASurement");
                    ScopeDevice.Output(":DIG");
					
				

					minSSC = Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:Vmin? MTREND",ScopeDevice), CultureInfo.InvariantCulture);
					maxSSC = Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:Vmax? MTREND",ScopeDevice), CultureInfo.InvariantCulture);

					// The trend limits are stored for this slot on every attempt, before the
					// frequency is checked, so the last attempt's values are the ones kept.
					VminArray[k] = minSSC;
					VmaxArray[k] = maxSSC;

					SSC = Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:FREQuency? MTREnd,RISing",ScopeDevice), CultureInfo.InvariantCulture);
					if (SSC == 9.9999900000000005E+37 || SSC > 3E+05)
					{
						SSC = Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:FREQuency? MTREnd,FALLing",ScopeDevice), CultureInfo.InvariantCulture);
						if (SSC == 9.9999900000000005E+37 || SSC > 3E+05)
						{
							iAlternateZero++;
						
						} 
						else
						{
							//found a good reading
							iAlternateZero = 1;
							SampleFound = true;
						} 
					} 
					else 
					{
						//found a good reading
						iAlternateZero = 1;
						SampleFound = true;
					} 



					if (iAlternateZero > 2)
					{
						manualFixRequired = true;
						SampleFound = false;
					}
				}

				// Without a valid reading, the markers start at 0 for the operator to place by
				// hand.
				if (SampleFound)
				{
					Ax = Convert.ToDouble(MyUtils.ReturnQuery(":MARKer:X1Position?",ScopeDevice), CultureInfo.InvariantCulture);
					Bx = Convert.ToDouble(MyUtils.ReturnQuery(":MARKer:X2Position?",ScopeDevice), CultureInfo.InvariantCulture);
				} 
				else 
				{
					Ax = 0;
					Bx = 0;
				} 
				double tempMax = Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:VMAX? MTREnd",ScopeDevice), CultureInfo.InvariantCulture);
				double tempMin = Convert.ToDouble(MyUtils.ReturnQuery(":MEASURE:VMIN? MTREnd",ScopeDevice), CultureInfo.InvariantCulture);
				// Places both horizontal markers midway up the trend: a min of 0.4 and a max of
				// 0.6 give 0.5.
				y = tempMin + (tempMax - tempMin) / 2;

				ScopeDevice.Output(":MARKer:MODE MANual");
				ScopeDevice.Output(":MARKer:X1Position " + Ax.ToString(CultureInfo.InvariantCulture));
				ScopeDevice.Output(":MARKer:X2Position " + Bx.ToString(CultureInfo.InvariantCulture));
				ScopeDevice.Output(":MARKer:Y1Position " + y.ToString(CultureInfo.InvariantCulture));
				ScopeDevice.Output(":MARKer:Y2Position " + y.ToString(CultureInfo.InvariantCulture));
				DialogResult ret;
				ret = UserMsg.Ask("The oscilloscope has identified the potential measurement points.\nPlease manually adjust Ax and Bx if neccessary.\nWhen finish, click on the OK button to proceed.\n\nCurrently taking sample " + (k + 1) + " of total " + NumberOfCycles, "", MessageBoxButtons.OKCancel, MessageBoxDefaultButton.Button1);
				// Cancelling still records this sample and advances k. The outer loop then stops
				// because the test is cancelled.
				if (ret == DialogResult.Cancel) 
				{  
					Test.CancelTest(); 
				} 
				// The operator-adjusted marker spacing sets the stored frequency: a spacing of
				// 0.00003 gives about 33333. The frequency read during the search only decides
				// whether a sample was found. A zero spacing stores 0 instead of dividing.
				double Tx = Math.Abs(Convert.ToDouble(MyUtils.ReturnQuery(":MARKer:XDELta?",ScopeDevice), CultureInfo.InvariantCulture));
				if (Tx == 0) 
				{
					MeasArray[k] = 0;
				} 
				else 
				{ 
					MeasArray[k] = 1 / Tx;
				} 
				k = k + 1;

				PercentComplete = (double)k * 1.0 / NumberOfCycles;
			}
			Array.Resize(ref MeasArray, k);
		}

		/// <summary>
		/// Sums each array over the count of filled frequency slots and divides by that count. With
		/// no samples, each division is 0/0, which gives NaN.
		/// </summary>
		private void CalculateResults(ref double MeanFrequency, double[] SSCArray)
		{
			double freqTotal = 0;
			double minTotal = 0;
			double maxTotal = 0;

			//do some waveform analysis.
			for (int i = 0; i < SSCArray.Length; ++i) 
			{
				freqTotal = freqTotal + SSCArray[i];
				minTotal = minTotal + VminArray[i];
				maxTotal = maxTotal + VmaxArray[i];
			}
			// SSCArray holds only the filled slots, so it gives the count for all three means.
			MeanFrequency = freqTotal / SSCArray.Length;
			Vmin_mean = minTotal / SSCArray.Length;
			Vmax_mean = maxTotal / SSCArray.Length;
		}
	}
}
