/*
 * Measures the AC common-mode voltage of the device's transmit pair on the scope. It first sets
 * the vertical scale and offset of both transmit channels. It then builds a chain of scope math
 * functions: FUNC1 adds the two channels, FUNC2 halves FUNC1, and FUNC3 low-pass filters FUNC2.
 * After each stage it reads the mean max and min through the shared statistics helper and rescales
 * that function to fit its waveform. The largest peak-to-peak value of FUNC3 is stored in the
 * evaluator variable MaxACCommonModeVoltage.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using AgilentATE.Framework;
using MathWorksLib10;
using System.Windows.Forms;

namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// Step to instantiate an additional function FUNC1, set it to add DUT_TXD_P and DUT_TXD_N, FUNC2 to divide FUNC1 by 2, and FUNC3 to low pass filter FUNC2
    /// </summary>
	public class Cust_ACCommonMode : TestStepLib.Steps.TestStep
	{
        /// <summary>
        /// Taken from the framework scope connection at the start of each method, so the
        /// measurement does not depend on setup having run first.
        /// </summary>
        AgtAppUtilClass.Sicl ScopeIO;
        /// <summary>
        /// Configuration store that supplies the channel names behind DutTxPos and DutTxNeg, the
        /// sample size and the current pattern name.
        /// </summary>
        TestStepLib.Config cfgVar = TestStepLib.Config.GetInstance();
        public Cust_ACCommonMode()
		{
		}

        /// <summary>
        /// Always returns true; a failure inside the measurement is handled there by cancelling the
        /// test, not through this result.
        /// </summary>
        public override bool ImplementPerformStep()
        {
            ACCommonModeMeasurementSetup();
            ACCommonModeMeasurement();

            return true;
        }


        public void ACCommonModeMeasurementSetup()
        {
            ScopeIO = AgilentATE.Framework.FW.IO.Scope;
            // Set vertical scale and offset of both transmitter channels
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":SCALe " + Eval.GetVar("DutTxPosScale").ToString(CultureInfo.InvariantCulture));
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":OFFSet " + Eval.GetVar("DutTxPosOffset").ToString(CultureInfo.InvariantCulture));
            // The negative channel gets the values stored under the positive channel's scale and
            // offset names, so both channels share one vertical setting.
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":SCALe " + Eval.GetVar("DutTxPosScale").ToString(CultureInfo.InvariantCulture));
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":OFFSet " + Eval.GetVar("DutTxPosOffset").ToString(CultureInfo.InvariantCulture));
        }

        public void ACCommonModeMeasurement()
        {
            try
            {
                ScopeIO = AgilentATE.Framework.FW.IO.Scope;
                ScopeIO.Output("FUNC1:ADD " + cfgVar.GetVariable("DutTxPos") + "," + cfgVar.GetVariable("DutTxNeg"));
                ScopeIO.Output(":FUNC1:VERTICAL AUTO");
                ScopeIO.Output(":FUNC1:DISPLAY ON");
                ScopeIO.Output(":MEASURE:VMAX FUNC1");
                ScopeIO.Output(":MEASURE:VMIN FUNC1");

                // Samples are acquired only here; the FUNC2 and FUNC3 statistics below are read
                // without another acquisition call in this method.
                Cust_Statics.Cust_RepeatSamplesAcquisitionStatic(Evaluator, Test, cfgVar.GetVariable("ACCommonModeVoltage_SampleSize"), "true", Eval.GetVar("ScopeMaxSamplingRate").ToString(), Eval.GetVar("Nominal_DUT_DataRate").ToString(), Eval.GetVar("ScopeMaxMemoryDepth").ToString(), cfgVar.GetVariable("CurrentTestPattern").ToString(), "20000", "false");
                ScopeIO.Output(":MEASure:JITTer:STATistics ON");
                Cust_Statics.GetStatStepStatic(Evaluator, Test, "V max", "FUNC1");
                // Each statistics call leaves its result in GetStatResult_mean, so the value must
                // be read before the next call replaces it.
                double VMax = Eval.GetVar("GetStatResult_mean");
                Cust_Statics.GetStatStepStatic(Evaluator, Test, "V min", "FUNC1");
                double VMin = Eval.GetVar("GetStatResult_mean");
                // Range is 1.35 times the span and offset is the midpoint: with VMax 0.4 and VMin
                // -0.2 the span is 0.6, giving range 0.81 and offset 0.1.
                double RangeVar = (VMax - VMin) * 1.35;
                double OffsetVar = ((VMax - VMin) / 2) + VMin;
                ScopeIO.Output(":FUNC1:OFFSET " + OffsetVar.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":FUNC1:RANGE " + RangeVar.ToString(CultureInfo.InvariantCulture));

                // divide FUNC1 by two
                ScopeIO.Output(":FUNC2:DIVide FUNC1,2.0");
                ScopeIO.Output(":FUNC2:VERTICAL AUTO");
                ScopeIO.Output(":FUNC2:DISPLAY ON");
                ScopeIO.Output(":FUNC1:DISPLAY OFF");

                // Clears the FUNC1 measurements before adding the FUNC2 ones, so the measurement
                // list holds only FUNC2's max and min.
                ScopeIO.Output(":MEAS:CLEAR");
                ScopeIO.Output(":MEASURE:VMAX FUNC2");
                ScopeIO.Output(":MEASURE:VMIN FUNC2");

                Cust_Statics.GetStatStepStatic(Evaluator, Test, "V max", "FUNC2");
                VMax = Eval.GetVar("GetStatResult_mean");
                Cust_Statics.GetStatStepStatic(Evaluator, Test, "V min", "FUNC2");
                VMin = Eval.GetVar("GetStatResult_mean");
                double RangeVar1 = (VMax - VMin) * 1.35;
                double OffsetVar1 = ((VMax - VMin) / 2) + VMin;
                ScopeIO.Output(":FUNC2:OFFSET " + OffsetVar1.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":FUNC2:RANGE " + RangeVar1.ToString(CultureInfo.InvariantCulture));

                // low pass filter at 1.5 GHz to remove high frequency content
                ScopeIO.Output(":FUNC3:LOWpass FUNC2,1.5E+9");
                ScopeIO.Output(":FUNC3:VERTICAL AUTO");
                ScopeIO.Output(":FUNC3:DISPLAY ON");
                ScopeIO.Output(":FUNC2:DISPLAY OFF");

                ScopeIO.Output(":MEAS:CLEAR");
                ScopeIO.Output(":MEASURE:VMAX FUNC3");
                ScopeIO.Output(":MEASURE:VMIN FUNC3");

                Cust_Statics.GetStatStepStatic(Evaluator, Test, "V max", "FUNC3");
                VMax = Eval.GetVar("GetStatResult_mean");
                Cust_Statics.GetStatStepStatic(Evaluator, Test, "V min", "FUNC3");
                VMin = Eval.GetVar("GetStatResult_mean");
                double RangeVar2 = (VMax - VMin) * 1.35;
                double OffsetVar2 = ((VMax - VMin) / 2) + VMin;
                ScopeIO.Output(":FUNC3:OFFSET " + OffsetVar2.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":FUNC3:RANGE " + RangeVar2.ToString(CultureInfo.InvariantCulture));

                ScopeIO.Output(":MEAS:CLEAR");
                ScopeIO.Output(":MEASure:VPP FUNC3");
                Cust_Statics.GetStatStepStatic(Evaluator, Test, "V p-p", "FUNC3");
                // The reported common-mode voltage is the largest peak-to-peak value seen, not the
                // mean.
                double PeaktoPeak = Eval.GetVar("GetStatResult_max");
                Eval.SetVar("MaxACCommonModeVoltage", PeaktoPeak);

            }

            catch (Exception eee)
            {
                // Any exception ends the measurement here: the user is told, the test is
                // cancelled, and MaxACCommonModeVoltage is not written by this run.
                AgtAppUtilClass.UserMsg.Tell("Error thrown: \n" + eee.Message + "\nfrom Cust_ACCommonMode->ACCommonModeMeasurement", AgtAppUtilClass.UserMsg.EMsgType.emsgError);
                CancelTest();
            }
        }
    }
}
