/*
 * Test step that checks the scope inputs before a test. On the DUT type connection it confirms a
 * signal is present on channels 1 and 3, measures each channel's data rate and compares it with
 * the window for the expected speed and test pattern. Problems are collected as messages and shown
 * in a Retry/Cancel dialog. Cancel cancels the test and makes the step return false, while Retry
 * continues with success. The scope stays connected for the whole check and is disconnected at the
 * end, and any exception is replaced by a generic error.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using System.Collections.Specialized;
using System.Windows.Forms;


using TestStepLib;
using TestStepLib.Steps;
using AgtAppUtilClass;

using AgilentATE.Framework;

namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// Summary description for ValidatesInputStep.
    /// </summary>
    public class ValidatesInputStep : TestStep
    {
        
        [XmlAttribute("Mode")]
        public string m_Mode;
        [XmlAttribute("TestPattern")]
        public string m_TestPattern;
        [XmlAttribute("Speed")]
        public string m_Speed;
        [XmlAttribute("CheckFrequency")]
        public string m_CheckFrequency = "false";
        

        public ValidatesInputStep() {}

        #region OVERRIDE: TestStep implementation
        public override bool ImplementPerformStep()
        {
            string realMode				= Eval.SubstituteVars(m_Mode);
            string realTestPattern		= Eval.SubstituteVars(m_TestPattern);
            string realSpeed			= Eval.SubstituteVars(m_Speed);
            string realCheckFrequency	= Eval.SubstituteVars(m_CheckFrequency);
            // Only the connection name "DUT_Type_Connection" triggers the checks. For
            // "DUT_OOB_Connection" or any other name nothing is measured and the step returns
            // true.
            string currentConnName		= Settings.GetInstance().CurrentConnnection;

            double measuredDataRate = 0.0;

            bool bSuccess = true;
            StringCollection errorMessageCollection = new StringCollection();

            int timeOutFrom = 5000;
            Sicl IODevice = FW.IO.Scope; // Give access to GPIB through SICL

            try
            {
                IODevice.Connect(timeOutFrom);

                if (currentConnName == "DUT_Type_Connection")
                {
                    // A peak-to-peak reading of 0.1 or less counts as no signal, and the data-rate
                    // check for that channel is skipped.
                    if (Convert.ToDouble(MyUtils.ReturnQuery(":MEAS:VPP? CHAN1", IODevice), CultureInfo.InvariantCulture) <= 0.1)
                        errorMessageCollection.Add("No valid signal found at Channel 1 with Tx+.");
                    else
                    {
                        measuredDataRate = CheckDataRate("CHAN1", ref IODevice);
                        ValidatesDatarate(measuredDataRate, ref errorMessageCollection, realSpeed, realTestPattern, "Channel 1");
                    }

                    if (Convert.ToDouble(MyUtils.ReturnQuery(":MEAS:VPP? CHAN3", IODevice), CultureInfo.InvariantCulture) <= 0.1)
                        errorMessageCollection.Add("No valid signal found at Channel 3 with Tx-.");
                    else
                    {
                        measuredDataRate = CheckDataRate("CHAN3", ref IODevice);
                        ValidatesDatarate(measuredDataRate, ref errorMessageCollection, realSpeed, realTestPattern, "Channel 3");
                    }
                }
                else if (currentConnName == "DUT_OOB_Connection")
                {
                }

                // All channel problems are reported together in one dialog rather than one dialog
                // per channel.
                if (errorMessageCollection.Count > 0)
                {
                    string errorMessageFormattedString = "Following channel(s) have been found without a valid signal.\n\n";

                    foreach (string s in errorMessageCollection)
                        errorMessageFormattedString += "-  " + s + "\n";

                    errorMessageFormattedString += "\nPlease verify the setups / connections are correct and rerun the test.\n\n";
                    errorMessageFormattedString += "Press Cancel to abort the remaining test(s), or Retry to ignore this message to continue the test.\n";


                    // Retry would return DialogResult.Retry, Cancel would retun DialogResult.Cancel
                    DialogResult pressedButton = UserMsg.Ask(errorMessageFormattedString, "Signals validation failed", MessageBoxButtons.RetryCancel, MessageBoxDefaultButton.Button1);
                    // Only Cancel fails the step; Retry does not repeat the measurement, it just
                    // continues.
                    if (pressedButton == DialogResult.Cancel)
                    {
                        bSuccess = false;
                        Test.CancelTest();
                    }
                    else
                    {
                        bSuccess = true;
                    }
                }
            }
            catch (Exception)
            {
                // The original exception is dropped, so the caller sees only this message; the
                // finally block still disconnects.
                throw (new Exception("There was an error while performing ValidatesInputStep."));
            }
            finally
            {
                IODevice.Disconnect();
            }

            return bSuccess; 

        }
        /// <summary>
        /// Sets the clock method, the 80/50/20 percent thresholds and min/max top-base on the given
        /// channel. It then sets up the data-rate measurement with the nominal rate taken from the
        /// Nominal_DUT_DataRate evaluator variable and queries it. Trailing newline and NUL
        /// characters are trimmed before parsing, and the measurement list is cleared afterwards.
        /// </summary>
        private double CheckDataRate(string Channel, ref Sicl IODevice)
        {
            string queryResult = "";

            IODevice.Output(":MEASure:CLOCK:METHod FIXed,AUTO");
            IODevice.Output(":MEAS:DEF THR,PERC,80,50,20,"+Channel);
            IODevice.Output(":MEAS:DEF TOPBASE, MINMax," + Channel);
            IODevice.Output(Eval.SubstituteVars(":MEASURE:DATarate,semi,%EV:Nominal_DUT_DataRate% "+Channel));
            
            queryResult = IODevice.Query(":MEASURE:DATarate? " + Channel);
            queryResult = queryResult.Trim('\n');
            queryResult = queryResult.Trim('\0');
            IODevice.Output(":MEASure:CLEAR");
            return Convert.ToDouble(queryResult, CultureInfo.InvariantCulture);
        }
        private void ValidatesDatarate(double MeasDataRate, ref StringCollection errorStringCol, string realSpeed, string realTestPattern, string Channel)
        {
            // The expected rate is divided by 3 for the LFTP patterns and by 2 for the MFTP
            // patterns; any other pattern keeps a divisor of 1.
            double patternDivisor = 1;  // For MTP for Gen 1 and Gen 2 and for HFTP for Gen 2!!
            
            if (realTestPattern == "LFTP" || realTestPattern == "80bitsLFTP")
                patternDivisor = 3;     // For LFTP for Gen 1 and Gen 2!!
            else if (realTestPattern == "MFTP" || realTestPattern == "80bitsMFTP")
                patternDivisor = 2;     // For MTP for Gen 1 and Gen 2

            double l_minRateGen1 = 1.5e9 / patternDivisor * 0.6;
            double l_maxRateGen1 = 1.5e9 / patternDivisor * 1.4;
            double l_minRateGen2 = 3.0e9 / patternDivisor * 0.6;
            double l_maxRateGen2 = 3.0e9 / patternDivisor * 1.4;
            
            // Any speed other than exactly "Gen I" is checked against the Gen II window.
            if (realSpeed == "Gen I")
            {
                if (realTestPattern == "LFTP" || realTestPattern == "MFTP" || realTestPattern == "80bitsLFTP" || realTestPattern == "80bitsMFTP")
                {
                    if (MeasDataRate > l_maxRateGen1)
                    {
                        errorStringCol.Add("Invalid test pattern or a Gen II speed signal detected at "+Channel+" while expecting for "+realTestPattern+" at Gen I speed.");
                    }
                    else if (MeasDataRate < l_minRateGen1)
                    {
                        errorStringCol.Add("Invalid test pattern or signals detected at " + Channel + " while expecting for " + realTestPattern + " at Gen I speed.");
                    }
                }
                else
                {
                    if (MeasDataRate > l_maxRateGen1)
                    {
                        errorStringCol.Add("Gen II speed signal detected at " + Channel + " while expecting for " + realTestPattern + " at Gen I speed.");
                    }
                    else if (MeasDataRate < l_minRateGen1)
                    {
                        errorStringCol.Add("Invalid test pattern or signals detected at " + Channel + " while expecting for " + realTestPattern + " at Gen I speed.");
                    }
                }
            }
            else  if (realTestPattern == "LFTP" || realTestPattern == "MFTP" || realTestPattern == "80bitsLFTP" || realTestPattern == "80bitsMFTP")
            {
                if (MeasDataRate > l_maxRateGen2)
                {
                    errorStringCol.Add("Invalid test pattern detected at " + Channel + " while expecting for " + realTestPattern + " at Gen II speed.");
                }
                else if (MeasDataRate < l_minRateGen2)
                {
                    errorStringCol.Add("Invalid test pattern or a Gen I speed signal detected at " + Channel + " while expecting for " + realTestPattern + " at Gen II speed.");
                }
            }
            else
            {
                // At most one message is added per channel, whichever side of the window the
                // measured rate falls on.
                if (MeasDataRate < l_minRateGen2)
                {
                    errorStringCol.Add("Invalid test pattern or a Gen I speed signal detected at " + Channel + " while expecting for " + realTestPattern + " at Gen II speed.");
                }
                else if (MeasDataRate > l_maxRateGen2)
                {
                    errorStringCol.Add("Invalid test pattern or signals detected at " + Channel + " while expecting for " + realTestPattern + " at Gen II speed.");
                }
            }

        }

        #endregion


    }

    

}
