/*
 * Computes a bound from a configured mean, standard deviation and sample size. The result is
 * written to a variable, and a pass/fail status is written to config. The check passes only when
 * 1537 × (StandardDeviation / Mean)² ≤ SampleSize; otherwise Result is 0 and Status is Failed.
 */
using System;
using TestStepLib.Steps;
using TestStepLib;
using AutomatedTestEngine;
using AgtAppUtilClass;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// Summary description for CalculateStep.
	/// </summary>
	public class CalculateStep:TestStep
	{

		[XmlAttribute("StandardDeviation")]
		public string StandardDeviation = "0";
		
		[XmlAttribute("Mean")]
		public string Mean = "0";
		
		[XmlAttribute("SampleSize")]
		public string SampleSize = "0";
		
		[XmlAttribute("ResultLocation")]
		public string ResultLocation="";
		
		public CalculateStep()
		{
		}

		public override bool ImplementPerformStep()
		{
			// The three inputs are parsed outside the try, so a non-numeric value throws its own
			// format error rather than the VDiffTx message.
			double StandardDeviation = System.Convert.ToDouble(Eval.SubstituteVars(this.StandardDeviation));
			double Mean = System.Convert.ToDouble(Eval.SubstituteVars(this.Mean));
			int SampleSize = int.Parse(Eval.SubstituteVars(this.SampleSize));
			string ResultLocation = Eval.SubstituteVars(this.ResultLocation);
			string Status = "";
			double Result = 0;
			try
			{
				// If Mean is 0, the ratio becomes infinite or NaN, the comparison is false, and
				// the step reports Failed. Example: 0.1/1 squared is 0.01, times 1537 gives 15.37,
				// which is ≤ 20, so it passes.
				if((1537*System.Math.Pow(StandardDeviation/Mean,2))<=System.Convert.ToDouble(SampleSize))
				{
					if((ResultLocation=="UH")||(ResultLocation=="UM") || (ResultLocation=="VdiffTx_A"))
					{
						// Example: mean 1, deviation 0.1, size 20 gives 1 − 1.96×0.1/√20 ≈ 1 −
						// 0.0438 = 0.956. A ResultLocation outside the six names leaves Result at
						// 0 with Status Passed.
						Result= Mean-1.96*StandardDeviation/(System.Math.Sqrt(System.Convert.ToDouble(SampleSize)));
					}
					else if((ResultLocation=="LH")||(ResultLocation=="LM")||(ResultLocation=="VdiffTx_B"))
					{
						Result= Mean+1.96*StandardDeviation/(System.Math.Sqrt(System.Convert.ToDouble(SampleSize)));
					}
					Status = "Passed";
				}
				else
				{
					Result = 0;
					Status = "Failed";
				}

			}
			catch(Exception)
			{
				throw new Exception("There was an error when obtaining appropriate values and samples for VDiffTx calculation.");
			}

			finally
			{
				// This runs even when the catch rethrows, in which case Status is still empty.
				Eval.SetVar(ResultLocation,Result);
				Config.GetInstance().SetVariable("CalulationStepStatus",Status);
				
			}
			return base.ImplementPerformStep();
		}
	}
}
