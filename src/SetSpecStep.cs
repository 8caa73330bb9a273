/*
 * Sets up test-wide values. With Type "ScopeModel" it requests 40 GSa/s and 10,050,000 points,
 * reads back what the scope reports and stores the maximum sampling rate, minimum sample time and
 * maximum memory depth as Eval variables, then returns memory depth to AUTO. Any other Type stores
 * the nominal UI and data rate for the DUT generation. "longname" also maps the test pattern code
 * to a full name in the TestPatternLongName setting. Any exception becomes one generic message,
 * and the scope is disconnected in all cases.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using TestStepLib;
using AgtAppUtilClass;
using AgilentATE.Framework;
using Agilent.Velmevio;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// TestStepPlugin.
	/// </summary>
	public class SetSpecStep : TestStepLib.Steps.TestStep
	{  
		[XmlAttribute("DUT")]
		public string DUT = "Gen2i";

		[XmlAttribute("Type")]
		public string Type = "GenOnly";

		[XmlAttribute("TestPattern")]
		public string TestPattern = "HFTP";

		/// <summary>
		/// Constructor
		/// </summary>
		public SetSpecStep()
		{
		}
	
		/// <summary>
		/// Implements ImplementPerformStep from TestStep.
		/// </summary>
		public override bool ImplementPerformStep()
		{	
			string ApplyToTest = Eval.SubstituteVars(Type);
			Sicl ScopeIO = AgilentATE.Framework.FW.IO.Scope;
            try
            {
                if (ApplyToTest == "ScopeModel")
                {
                    // These starting values are replaced by the read-back results below.
                    double Sample_Rate = 40E+9;
                    double Min_Time = 0.02E-9;

                    double Mem_Dep = 2.05E+6;
                    // Only this branch opens the connection; the disconnect in finally runs for
                    // both branches.
                    ScopeIO.Connect(20000);

                    // Set Acquire to MAX Sample Rate
                    ScopeIO.Output(":ACQuire:SRATe 40G");
                    ScopeIO.Output(":ACQuire:POINts 10050000");

                    // The stored values are what the scope reports, not the requested 40G and
                    // 10050000.
                    Sample_Rate = Convert.ToDouble(MyUtils.ReturnQuery(":ACQuire:SRATE?", ScopeIO), CultureInfo.InvariantCulture);
                    Mem_Dep = Convert.ToDouble(MyUtils.ReturnQuery("ACQuire:POINts?", ScopeIO), CultureInfo.InvariantCulture);

                    //Set Min Time
                    Min_Time = 1.0 / Sample_Rate;

                    // Set Memory Back to AUTO Mode
                    ScopeIO.Output(":ACQuire:POINts AUTO");

                    //Log Sample Rate, Min Sample Time and Mem_dep to Variables
                    Eval.SetVar("ScopeMaxSamplingRate", Sample_Rate);
                    // Min_Time is 1 / Sample_Rate, so 40E+9 Sa/s gives 25 ps.
                    Eval.SetVar("ScopeMinSamplingTime", Min_Time);
                    Eval.SetVar("ScopeMaxMemoryDepth", Mem_Dep);
                }
                else
                {
                    string dutGeneration = Eval.SubstituteVars(DUT);
                    string pattern = Eval.SubstituteVars(TestPattern);

                    string longtestpattern = "";

                    Double UI = 0.3333333333333333E-9;
                    double rate = 3E+9;

                    // Exact match only; the default "Gen2i" and any other text select 3E+9.
                    if (dutGeneration == "Gen I")
                    {
                        UI = 1.0 / 1.5E+9;
                        rate = 1.5E+9;
                    }
                    else
                    {
                        UI = 1.0 / 3.0E+9;
                        rate = 3E+9;
                    }


                    // Set for every Type other than "ScopeModel", including "longname".
                    Eval.SetVar("Nominal_DUT_UI", UI);
                    Eval.SetVar("Nominal_DUT_DataRate", rate);

                    // Case-insensitive, so "LongName" also matches; the default "GenOnly" skips
                    // the mapping.
                    if (ApplyToTest.ToLower() == "longname")
                    {
                        // Codes are matched case-sensitively, and an unknown code gets the HFTP
                        // long name.
                        switch (pattern)
                        {
                            case "LBP":
                                longtestpattern = "Lone Bit Pattern";
                                break;
                            case "LFTP":
                                longtestpattern = "Low Frequency Test Pattern";
                                break;
                            case "MFTP":
                                longtestpattern = "Mid Frequency Test Pattern";
                                break;
                            case "HFTP":
                                longtestpattern = "High Frequency Test Pattern";
                                break;
                            case "LTDP":
                                longtestpattern = "Low Transition Density Pattern";
                                break;
                            case "HTDP":
                                longtestpattern = "High Transition Density Pattern";
                                break;
                            case "LFSCP":
                                longtestpattern = "Low Frequency Spectral Content Pattern";
                                break;
                            case "SSOP":
                                longtestpattern = "Simultaneous Switching Outputs Pattern";
                                break;
                            case "COMP":
                                longtestpattern = "Composite Pattern";
                                break;
                            case "80bitsLFTP":
                                longtestpattern = "Low Frequency Test Pattern (80 bits pattern)";
                                break;
                            case "80bitsMFTP":
                                longtestpattern = "Mid Frequency Test Pattern (80 bits pattern)";
                                break;
                            case "80bitsHFTP":
                                longtestpattern = "High Frequency Test Pattern (80 bits pattern)";
                                break;
                            case "80bitsLBP":
                                longtestpattern = "LoanBit Pattern (80 bits pattern)";
                                break;
                            case "80bitsSXJT":
                                longtestpattern = "SXJT Test Pattern (80 bits pattern)";
                                break;
                            default:
                                longtestpattern = "High Frequency Test Pattern";
                                break;

                        }
                        // Stored in Config rather than through Eval.SetVar like the rate values.
                        Config.GetInstance().SetVariable("TestPatternLongName", longtestpattern);
                    }

                }

            } // End Try
            catch (Exception)
            {
                // The original exception and its message are not kept.
                throw new Exception("There was an unhandled error while performing the current test.");
            } // End Catch
            finally
            {

                ScopeIO.Disconnect();
            }

			// Reached only when no exception was thrown.
			return base.ImplementPerformStep();
		} // End ImplementPerformStep()

	} // End Public Class
} // End Namespace
