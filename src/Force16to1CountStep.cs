using System;
using System.Globalization;
using System.Windows.Forms;
using System.Xml.Serialization;		// for code serialization, required for step lib

using Agilent.TMFramework.Common;	// Standard tmfx v3.0 test lib
using Agilent.TMFramework.ProgramEval;
using Agilent.TMFramework.Steps;	

using TestStepLib.Instruments.Data;

using AgilentATE.Framework;
using AgtAppUtilClass;

namespace Agilent.Velmevio.Apps.SATA2
{
	// This test function was developed for the following SATA 2.0 Inf Tx/Rx tests:
	//     - reserved for future use
	public class Force16to1CountStep : TestStepLib.Steps.TestStep
	{
		[XmlAttribute("RepCount")]
		public string RepCount = "0";

		[XmlAttribute("SamplingRate")]
		public string SamplingRate = "40E+9";

		[XmlAttribute("DataRate")]
		public string DataRate = "3E+9";

		[XmlAttribute("MemoryDepth")]
		public string MemoryDepth = "2050000";

		[XmlAttribute("timeout")]
		public string timeout = "10000";

		public Force16to1CountStep()
		{

		}

		public override bool ImplementPerformStep()
		{
			int RepeatCount = int.Parse(Eval.SubstituteVars(RepCount)); // The number of patterns
			int mytimeout = int.Parse(Eval.SubstituteVars(timeout));    // scope timeout

			double SampleTime = 1 / Convert.ToDouble(Eval.SubstituteVars(SamplingRate)); // 25ps or 40GHz
			double DataTime = 1 / Convert.ToDouble(Eval.SubstituteVars(DataRate));       // 333ps or 3GHz
			double MemoryDepth_Value = Convert.ToDouble(Eval.SubstituteVars(MemoryDepth));   // MemoryDepth = 2050000

			int AcquirePoints = 2050000;

			double Scaler_Range = 0;

			// Samples per unit interval plus one guard sample, e.g. 40 GS/s and 3 Gb/s give
			// round(333ps/25ps) + 1 = 14.
			int PatternWidth = System.Convert.ToInt32(Math.Round(DataTime/SampleTime)) + 1;

			// total pattern length after Repeat Count
			int Pattern_Length = PatternWidth * RepeatCount;
			
			// When the patterns need more points than the memory allows, the record is capped at
			// full memory and the count becomes the number of full records required.
			if(Pattern_Length >= MemoryDepth_Value)
			{
				// Horizontal range gets 2% headroom over the record length, e.g. 2,050,000 x 25ps
				// x 1.02 is about 52.3us.
				Scaler_Range = System.Convert.ToInt32(MemoryDepth_Value) * SampleTime * 1.02;
				AcquirePoints = System.Convert.ToInt32(MemoryDepth_Value);
				// Integer division, so a partly filled last record is not counted.
				RepeatCount = Pattern_Length/System.Convert.ToInt32(MemoryDepth_Value);
			}
			else
			{
				// A single record holds every pattern, with 1% headroom.
				Scaler_Range = Pattern_Length * SampleTime * 1.01;
				AcquirePoints = Pattern_Length;
				RepeatCount = 1;
			}


			Sicl theIO = FW.IO.Scope;
		
			try
			{
				try
				{
					string response = "";
					int count = 0;
					int lp = 0;
					double runningCount = 0;
					double lastRunningCount = 0;
					bool done = false;

					theIO.Connect(mytimeout);

					// set memory depth
					theIO.Output(":FUNC4:HORizontal:MANual");
					theIO.Output(":FUNC4:HORizontal:RANGe " + Scaler_Range.ToString(CultureInfo.InvariantCulture));
			
					theIO.Output(":ACQuire:POINts " + AcquirePoints);
			
					// Acquires repeatedly until the seventh measurement result reaches the
					// required count, or until the retry limits are hit.
					while(runningCount <RepeatCount && !done)
					{
						theIO.Output(":DIG");
						// Gives the acquisition and measurement a second to settle before the
						// results are read.
						System.Threading.Thread.Sleep(1000); 

						response = MyUtils.ReturnQuery(":MEAS:RES?", theIO);
					
						string[] fields = response.Split(',');

						lastRunningCount = runningCount;
						// Field index 6 of the comma-separated result list is used as the running
						// count; a shorter reply throws here.
						runningCount = Convert.ToDouble(fields[6], CultureInfo.InvariantCulture);

						// Missed strobe, need to recapture
						if(runningCount == 9.99999E+37)
						{
							runningCount = 0;
							count ++;
							// More than ten consecutive missing readings fail the step.
							if(count >10)
							{
								done = true;
								throw new Exception("Scope failed to acquire required waveform !");
							}
						}
						else if(lastRunningCount <runningCount)
						{
							count = 0;
							// A rising count resets the failure counter and holds lp near one, so
							// only stalled passes move it toward the limit.
							if(lp == 0)
								lp = 1;
							else
								lp --;				
						}

						lp ++;
						// Fifty passes without progress end the step with an error.
						if(lp >= 50)
						{
							// failed to aquire enough data
							done =true;
							throw new Exception("Scope failed to acquire required waveform !");
						}
					}
				}
				catch(Exception)
				{
					// Every failure, including the one thrown above, is replaced by this generic
					// message, so the original text is lost.
					throw new Exception("There was an error while performing Force16to1CountStep.");
				}
	
			}
			finally
			{
				// no matter it's success or failure, at last we need this sentence to release the IO system
				theIO.Disconnect();
			}

			return base.ImplementPerformStep();
		}

	}
}
