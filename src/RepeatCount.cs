/*
 * Repeats scope acquisitions until the measured hit count reaches a target, failing if the
 * readings stop rising. Attribute strings are resolved through Eval. When ChangeSetting is "true",
 * the timebase range and memory depth are sized to the samples the target needs, and the target is
 * recomputed. Each pass digitizes, waits 500 ms and reads either the histogram hit count or the
 * seventh field of :MEAS:RES?, depending on histogram mode. The scope is disconnected on every
 * exit.
 */
using System;
using System.Xml.Serialization;
using System.Threading;
using System.Globalization;
using TestStepLib;
using AgtAppUtilClass;
using AgilentATE.Framework;
using Agilent.Velmevio;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// TestStepPlugin.
	/// </summary>
	public class RepeatCount : TestStepLib.Steps.TestStep
	{  
		[XmlAttribute("RepCount")]
		public string RepCount = "0";

		[XmlAttribute("ChangeSetting")]
		public string ChangeSetting = "false";
	
		[XmlAttribute("SamplingRate")]
		public string SamplingRate = "40E+9";

		[XmlAttribute("DataRate")]
		public string DataRate = "3E+9";

		[XmlAttribute("MemoryDepth")]
		public string MemoryDepth = "2050000";

		[XmlAttribute("timeout")]
		public string timeout = "10000";

	
		/// <summary>
		/// Constructor
		/// </summary>
		public RepeatCount()
		{
	
		}


		/// <summary>
		/// Implements ImplementPerformStep from TestStep.
		/// </summary>
		public override bool ImplementPerformStep()
		{
			// Converted with Eval.StringToInt, without the SubstituteVars pass that the other
			// attributes get.
			int rawRepCount = Eval.StringToInt(RepCount);//number of histogram hit set in scope
			int hist_timeOut =  int.Parse(Eval.SubstituteVars(timeout));

			double samplePeriod = (1.0/Convert.ToDouble(Eval.SubstituteVars(SamplingRate), CultureInfo.InvariantCulture));
			double unitInterval = (1.0/Convert.ToDouble(Eval.SubstituteVars(DataRate), CultureInfo.InvariantCulture));
			double mem_dep = Convert.ToDouble( Eval.SubstituteVars(MemoryDepth), CultureInfo.InvariantCulture);

			string changeSetting = Eval.SubstituteVars(ChangeSetting);
			
			int def_mem_dep = 2050000;
			double def_timerange = 0;
			// Example: 40E+9 sampling and a 3E+9 data rate give 25 ps and 333.3 ps; 13.33 rounds
			// to 13, plus 1 makes 14 samples per UI.
			int samplesPerUI =  Convert.ToInt32(System.Math.Round(unitInterval/samplePeriod)) + 1;
			// With RepCount 1000 and 14 samples per UI this is 14000.
			int totalSamples = (samplesPerUI*rawRepCount);//compute total Data 

			// Exact, case-sensitive match; any other text keeps the scope settings and the
			// original count.
			if ( changeSetting == "true")
			{
				if ( (totalSamples) >= mem_dep )//Test if the Require data is more than scope
				{
					//reset setting to greater than repeat
					def_timerange = Convert.ToInt32(mem_dep) * samplePeriod * 1.02;
					def_mem_dep = Convert.ToInt32(mem_dep);

					// Integer division; for example, 2,800,000 samples against 2,050,000 points
					// gives 1.
					rawRepCount = (totalSamples)/Convert.ToInt32(mem_dep);
				}
				else
				{			
					//reset setting to greater than repeat
					def_timerange = (totalSamples) * samplePeriod * 1.02 ;
					// Example: 14000 samples × 25 ps × 1.02 gives a 357 ns range, 14000 points and
					// a target of 1.
					def_mem_dep = (totalSamples);
					rawRepCount = 1;
				} // End If 
			} // End If
	
			float repCount = Convert.ToSingle(rawRepCount);

			Sicl ScopeIO = AgilentATE.Framework.FW.IO.Scope;
            try
            {
                string ret = "";
                int histhit = 0;
                int invalidReadings = 0;
                double temphisthit = 0;
                double oldtemphisthit = 0;
                bool histon = false;
                bool scopeError = false;
                ScopeIO.Connect(hist_timeOut);

                if (changeSetting == "true")
                {
                    ScopeIO.Output(":TIMebase:RANGe " + def_timerange.ToString(CultureInfo.InvariantCulture));
                    ScopeIO.Output(":ACQuire:POINts " + def_mem_dep);

                } // End If

                //check histogram mode is on or off
                ret = MyUtils.ReturnQuery(":HISTogram:MODE?", ScopeIO);
                // Any reply other than exactly "OFF" is treated as histogram on.
                if (ret == "OFF")
                {
                    histon = false;
                } // End If
                else
                {
                    histon = true;
                } // End Else

                // scopeError is set only just before a throw, so the loop ends by reaching
                // repCount or by an exception.
                while ((temphisthit < repCount) && (!scopeError))
                {
                    ScopeIO.Output(":DIG");

                    System.Threading.Thread.Sleep(500);

                    if (histon)
                    { oldtemphisthit = temphisthit;
                          temphisthit = Convert.ToDouble(MyUtils.ReturnQuery(":MEAS:HIST:HITS?", ScopeIO), CultureInfo.InvariantCulture);
                      }
                      else
                    {
                           ret = MyUtils.ReturnQuery(":MEAS:RES?",ScopeIO);
                        string[] subString = ret.Split(',');
                        oldtemphisthit = temphisthit;
                        // The seventh comma-separated field; a shorter reply throws
                        // IndexOutOfRangeException, which propagates after finally disconnects the
                        // scope.
                        temphisthit = Convert.ToDouble(subString[6], CultureInfo.InvariantCulture);

                    } // End If

                    // The scope reports this value when no result is ready; more than ten in a row
                    // fail the step.
                    if (temphisthit == 9.99999e37)
                    {
                        temphisthit = 0;
                        invalidReadings++;
                        if (invalidReadings > 10)
                        {
                            scopeError = true;
                            throw new Exception("Scope failed to acquire required waveform !");
                        } // End If
                    } // End If
                    else
                    {
                        // An increase holds histhit steady before the increment below (0 becomes
                        // 1, otherwise it drops by one), while a sentinel or unchanged reading
                        // lets it grow. Example: the first increase leaves it at 2, and 48 passes
                        // without an increase then bring it to 50 and fail the step.
                        if (oldtemphisthit < temphisthit)
                            {
                                invalidReadings = 0;
                                if (histhit == 0)
                                {
                                    histhit = 1;
                                } // End If
                                else
                                {
                                    histhit--;
                                }
                            } // End If
                      } // End Else
                    histhit++;

                    // Ratio of hits to target; it can exceed 1 when the last reading overshoots.
                    PercentComplete = (temphisthit) / (repCount) * 1;

                    if (histhit >= 50)
                    {
                        scopeError = true;
                        throw new Exception("Scope failed to acquire required waveform !");
                    } // End If

                } // End While
             } // End Try
            catch (Exception e)
            {
                throw e;
            } // End Catch
            finally
            {
                // Runs after normal completion and after any exception.
                ScopeIO.Disconnect();
            }  // End Finally

			return base.ImplementPerformStep();
		} // End ImplementPerformStep()

	} // End Public Class
} // End Namespace
