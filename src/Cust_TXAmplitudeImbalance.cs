/*
 * Measures the amplitude imbalance between the positive and negative legs of a device transmitter
 * on the oscilloscope. Channels, acquisition, trigger and timebase are configured from config
 * values, and one acquisition is taken. Two histogram windows are then read per leg, and their
 * modes are stored as high and low levels. ImplementPerformStep calls the four methods in order,
 * since each one relies on scope state or fields set by the one before. The last method computes
 * both amplitudes and the percentage imbalance and publishes them as Eval variables.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Resources;
using System.Windows.Forms;
using System.Drawing.Design;
using System.Xml.Serialization;
using AgtAppUtilClass;
using AgilentATE.Framework;
using TestStepLib;
using TestStepLib.Steps;
using SATA;
using MathWorks.MATLAB.NET.Arrays;
using MathWorks.MATLAB.NET.Utility;


namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// Fields persist between runs, so InitializeVars clears the measured values at the start of
    /// each run.
    /// </summary>
    public class Cust_TXAmplitudeImbalance : TestStepLib.Steps.TestStep
    {
        Config cfgVar = Config.GetInstance();

        private Sicl ScopeIO;
        private double TxPosModeHigh;
        private double TxPosModeLow;
        private double TxPosAmplitude;
        private double TxNegModeHigh;
        private double TxNegModeLow;
        private double TxNegAmplitude;
        private double TxAmplitudeImbalanceAverage;
        private double TxAmplitudeImbalance;
        /// <summary>
        /// Set only for the HFTP and MFTP patterns. Any other pattern keeps the previous value,
        /// which is 0 on the first run.
        /// </summary>
        private int sampleSize;

        public Cust_TXAmplitudeImbalance()
        {
        }

        /// <summary>
        /// Every exception is reported and cancels the test, yet the method still returns true. The
        /// calculation is skipped if an earlier stage throws.
        /// </summary>
        public override bool ImplementPerformStep()
        {
            try
            {
                CheckForCancel();

                InitializeVars();
                TXAmplitudeImbalanceSetup();
                TXAmplitudeImbalanceSetupMeasurement();
                TXAmplitudeImbalanceCalcAndReportVariables();
            }
            catch (Exception e)
            {
                UserMsg.Tell("Error thrown: \n" + e.Message + "\nfrom Cust_TxAmplitudeImbalance", UserMsg.EMsgType.Error);
                CancelTest();
            }
            return true;
        }
        public void InitializeVars()
        {
            // sampleSize is not reset here.
            TxPosModeHigh = 0;
            TxPosModeLow = 0;
            TxPosAmplitude = 0;
            TxNegModeHigh = 0;
            TxNegModeLow = 0;
            TxNegAmplitude = 0;
            TxAmplitudeImbalanceAverage = 0;
            TxAmplitudeImbalance = 0;
        }
        public void TXAmplitudeImbalanceSetup()
        {
            ScopeIO = FW.IO.Scope;

            // Both legs are hidden while their vertical scale and offset are set.
            ScopeIO.Output(":Meas:clear");
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY OFF");
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY OFF");

            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":SCALe " + Eval.GetVar("DutTxPosScale").ToString(CultureInfo.InvariantCulture));
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":OFFSet " + Eval.GetVar("DutTxPosOffset").ToString(CultureInfo.InvariantCulture));
            // The negative leg is given the positive leg's scale and offset, so both histogram
            // modes are read under identical vertical settings.
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":SCALe " + Eval.GetVar("DutTxPosScale").ToString(CultureInfo.InvariantCulture));
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":OFFSet " + Eval.GetVar("DutTxPosOffset").ToString(CultureInfo.InvariantCulture));

            ScopeIO.Output(":ACQuire:SRATe 40G");
             if (cfgVar.GetVariable("CurrentTestPattern") == "HFTP")
            {
                sampleSize = Convert.ToInt32(cfgVar.GetVariable("AmplitudeImbalanceSampleSizeHFTP"));
            }
            else if (cfgVar.GetVariable("CurrentTestPattern") == "MFTP")
            {
                sampleSize = Convert.ToInt32(cfgVar.GetVariable("AmplitudeImbalanceSampleSizeMFTP"));
            }
            // The helper sizes the record from the pattern, sample size, scope maximum rate and
            // nominal data rate. Its result is written with invariant formatting, so the decimal
            // separator does not depend on the culture.
            double numberOfPoints = Cust_Statics.RealTimeEyeNumberOfPointsRequirements(cfgVar.GetVariable("CurrentTestPattern"), sampleSize, Eval.GetVar("ScopeMaxSamplingRate"), Eval.GetVar("Nominal_DUT_DataRate"));
            ScopeIO.Output(":ACQuire:POINts " + numberOfPoints.ToString(CultureInfo.InvariantCulture));

            ScopeIO.Output(":TRIGger:EDGE:SOURce " + cfgVar.GetVariable("DutTxPos"));
            ScopeIO.Output(":TRIGger:EDGE:SLOPe POS");
            // These trigger levels name Channel1 and Channel3 directly, whatever channels DutTxPos
            // and DutTxNeg name.
            ScopeIO.Output(":TRIGger:level Channel1,0");
            ScopeIO.Output(":TRIGger:level Channel3,0");

            // The timebase is set only for "Gen II"; other generations keep the scope's existing
            // timebase.
            if (cfgVar.GetVariable("CurrentTestPattern") == "HFTP")
            {
                if (cfgVar.GetVariable("Generation") == "Gen II")
                {
                    ScopeIO.Output(":TIMEBASE:SCAL 42E-12");
                    ScopeIO.Output(":TIMebase:POSition 0");
                }
            }
            else if (cfgVar.GetVariable("CurrentTestPattern") == "MFTP")
            {
                if (cfgVar.GetVariable("Generation") == "Gen II")
                {
                    ScopeIO.Output(":TIMEBASE:SCAL 83E-12");
                    ScopeIO.Output(":TIMebase:POSition -167E-12");
                }
            }
        }

        public void TXAmplitudeImbalanceSetupMeasurement()
        {
            ScopeIO = FW.IO.Scope;

            // Sends the clock recovery method as "SOPLL, rate,JTF,DampingFactor", with the rate
            // formatted using the invariant culture.
            ScopeIO.Output(":MEASure:CLOCK:METHOD SOPLL, " + Eval.GetVar("Nominal_DUT_DataRate").ToString(CultureInfo.InvariantCulture) + "," + cfgVar.GetVariable("JTF") + "," + cfgVar.GetVariable("DampingFactor"));
            ScopeIO.Output(":DISPLAY:CGRADE ON");

            // The folding bit selection depends on the pattern; other patterns leave it as it was.
            if (cfgVar.GetVariable("CurrentTestPattern") == "HFTP")
            {
                ScopeIO.Output(":MTESt:FOLDing:BITS TRANsition");
            }
            else if (cfgVar.GetVariable("CurrentTestPattern") == "MFTP")
            {
                ScopeIO.Output(":MTESt:FOLDing:BITS DEEMphasis");
            }
            ScopeIO.Output(":MTESt:FOLDing ON");

            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY ON");
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY ON");
            // One acquisition is taken with both legs shown, and then only the positive leg stays
            // displayed for its histograms.
            ScopeIO.Output(":DIG");
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY ON");
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY OFF");
            
            Cust_Statics.HistogramSetup("WAVEFORMS", "VERTICAL", 3, cfgVar.GetVariable("DutTxPos"), 1, 0, 0, 0);
            // Each mode is read right after its histogram setup and parsed with the invariant
            // culture.
            TxPosModeHigh = Convert.ToDouble(ScopeIO.Query(":MEAS:HIST:MODE?"), CultureInfo.InvariantCulture);
            Cust_Statics.HistogramSetup("WAVEFORMS", "VERTICAL", 3, cfgVar.GetVariable("DutTxPos"), 0, -1, 0, 0);
            TxPosModeLow = Convert.ToDouble(ScopeIO.Query(":MEAS:HIST:MODE?"), CultureInfo.InvariantCulture);

            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY OFF");
            // The displays are swapped so that the next histograms are taken on the negative leg.
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY ON");

            Cust_Statics.HistogramSetup("WAVEFORMS", "VERTICAL", 3, cfgVar.GetVariable("DutTxNeg"), 1, 0, 0, 0);
            TxNegModeHigh = Convert.ToDouble(ScopeIO.Query(":MEAS:HIST:MODE?"), CultureInfo.InvariantCulture);
            Cust_Statics.HistogramSetup("WAVEFORMS", "VERTICAL", 3, cfgVar.GetVariable("DutTxNeg"), 0, -1, 0, 0);
            TxNegModeLow = Convert.ToDouble(ScopeIO.Query(":MEAS:HIST:MODE?"), CultureInfo.InvariantCulture);

            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY ON");
            ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY ON");
            ScopeIO.Output(":HISTOGRAM:MODE OFF");
            // This timeout is set after all the queries above, so it affects only later traffic on
            // this connection.
            ScopeIO.Timeout = 40000;

        }
        public void TXAmplitudeImbalanceCalcAndReportVariables()
        {

            // Example: positive 0.30 and -0.30 give 0.60, and negative 0.28 and -0.30 give 0.58.
            // The average is 0.59, so the imbalance is |0.02/0.59|×100 ≈ 3.39. If the average is
            // 0, the double division gives NaN or Infinity and throws nothing.
            TxPosAmplitude = TxPosModeHigh - TxPosModeLow;
            TxNegAmplitude = TxNegModeHigh - TxNegModeLow;
            TxAmplitudeImbalanceAverage = (TxPosAmplitude + TxNegAmplitude) / 2.0;
            TxAmplitudeImbalance = (Math.Abs((TxPosAmplitude - TxNegAmplitude) / TxAmplitudeImbalanceAverage)) * 100.0;
            // The intermediate modes and amplitudes are published as well as the final result.
            Eval.SetVar("TxPosModeHigh", TxPosModeHigh);
            Eval.SetVar("TxPosModeLow", TxPosModeLow);
            Eval.SetVar("TxPosAmplitude", TxPosAmplitude);
            Eval.SetVar("TxNegModeHigh", TxNegModeHigh);
            Eval.SetVar("TxNegModeLow", TxNegModeLow);
            Eval.SetVar("TxNegAmplitude", TxNegAmplitude);
            Eval.SetVar("TxAmplitudeImbalanceAverage", TxAmplitudeImbalanceAverage);
            Eval.SetVar("TxAmplitudeImbalance", TxAmplitudeImbalance);

        }
    }
}
