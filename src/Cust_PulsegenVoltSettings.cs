/*
 * Test step that looks up the pulse generator calibration value for the target scope amplitude
 * held in the GenericScopeVppDiffSettings config variable. When enabled, it writes that value in
 * millivolts to both generator outputs. ImplementPerformStep resets the shared static results,
 * optionally parses the XML attributes, then calls LoadPulsegenCalSettings, which uses the static
 * PulsegenCalValuesExtraction. The extracted value and its status are kept in static fields, so
 * every instance and caller sees the latest result. A calibration failure is reported to the user
 * and makes the step return false; other errors are rethrown as a generic exception.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using System.Collections.Generic;

using TestStepLib;
using TestStepLib.Steps;

using AgtAppUtilClass;

using AgilentATE.Framework;

namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// Summary description for PulsegenVoltSettings.
    /// </summary>
    public class Cust_PulsegenVoltSettings : TestStep
    {

        [XmlAttribute]
        public string attribFrXMLLoadPG = "";
        [XmlAttribute]
        public string attribUseAttenuator = "";

        /// <summary>
        /// Only the exact string "true" makes LoadPulsegenCalSettings write to the generator; the
        /// value can come from the constructor or from attribFrXMLLoadPG.
        /// </summary>
        public string loadToPulsegen = "";
        /// <summary>
        /// Static results of the last extraction, shared across instances; each failure path in
        /// PulsegenCalValuesExtraction sets them to "Failed" and -1.
        /// </summary>
        public static string pulsegenCalExtractStatus = "Failed";
        public static double pulsegenCalExtractValue = 0;
        static Config cfgVar = Config.GetInstance();
        public static bool useAttenuator = false;

        private static double pulsegenGenericCal =0;

        #region Constructors
        public Cust_PulsegenVoltSettings()
		{
		}

        public Cust_PulsegenVoltSettings(string loadToPulsegen)
        {
            this.loadToPulsegen = loadToPulsegen;
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Returns the last loaded value in millivolts, rounded to an integer by Convert.ToInt32;
        /// for example, 249.6 gives 250.
        /// </summary>
        public int PulsegenGenericCalValue
        {
            get
            {
                return Convert.ToInt32(pulsegenGenericCal);
            }
        }
        #endregion

        #region OVERRIDE: TestStep implementation

        public override bool ImplementPerformStep()
        {
            InitializeVars();

            // With an empty attribute the parse is skipped, so loadToPulsegen keeps its
            // constructor value and useAttenuator stays false.
            if (attribFrXMLLoadPG != "")
            {
                ParseUserConfigVars();
            }

            return LoadPulsegenCalSettings();
        }
     
        public void InitializeVars()
        {
            pulsegenCalExtractValue = 0;
            useAttenuator = false;
        }
 
        public void ParseUserConfigVars()
        {
            // The expanded attribute must be exactly "true" or "false"; anything else throws.
            if (Eval.SubstituteVars(attribFrXMLLoadPG) == "true" || Eval.SubstituteVars(attribFrXMLLoadPG) == "false")
            {
                loadToPulsegen = Eval.SubstituteVars(attribFrXMLLoadPG);
            }
            else
                throw (new Exception("\nFrom Cust_PulsegenVoltSettings->Cust_PulsegenVoltSettings: Unrecognized XML Attribute: \"attribFrXMLLoadPG\""));
 
            // An empty expansion leaves useAttenuator false. Otherwise Convert.ToBoolean accepts
            // true or false in any letter case and throws on other text.
            if (Eval.SubstituteVars(attribUseAttenuator) != "")
                useAttenuator = Convert.ToBoolean(Eval.SubstituteVars(attribUseAttenuator));
           
        }
        #endregion

        /// <summary>
        /// This function loads the pulse generator calibration value and optionally applies it to the pulse generator
        /// </summary>
        public bool LoadPulsegenCalSettings()
        {
            try
            {
                
                Sicl IODevice = FW.IO.GetConnection("pulsegen");// PULSEGEN

                // The extracted value in volts is scaled to millivolts. A failed calibration
                // status throws, so nothing is written to the generator.
                pulsegenGenericCal = PulsegenCalValuesExtraction(cfgVar.GetVariable("GenericScopeVppDiffSettings")) * 1000;


                if (loadToPulsegen == "true")
                {
                    // Example: a stored calibration value of 0.25 becomes 250, so the commands
                    // sent are ":VOLT1 250mV" and ":VOLT2 250mV". The invariant culture keeps a
                    // dot as the decimal separator.
                    IODevice.Output(":VOLT1 " + pulsegenGenericCal.ToString(CultureInfo.InvariantCulture) + "mV");
                    IODevice.Output(":VOLT2 " + pulsegenGenericCal.ToString(CultureInfo.InvariantCulture) + "mV");
                }
                // The one-second pause runs whether or not the generator was written.
                System.Threading.Thread.Sleep(1000);   
                return true;
            }
            catch (CalibrationFailureException e)
            {
                UserMsg.Tell("\nFrom Cust_PulsegenVoltSettings->PulsegenCalValuesExtraction. \n" + e.Message, UserMsg.EMsgType.MsgError);
                return false;
            }

            catch (Exception)
            {
                // Any other exception, including one from the connection or from writing to the
                // generator, loses its original message and is replaced by a generic one.
                throw (new Exception("\nFrom Cust_PulsegenVoltSettings->PulsegenCalValuesExtraction.\nError in Loading Pulsegen Calibration Values"));
            }
        }

        public static double PulsegenCalValuesExtraction(string targetScopeVamp)
        {
            // The lookup needs the status variable to exist and all three keys 0.04, 0.06 and 0.21
            // to be present; otherwise it fails with a request to rerun calibration.
            if (cfgVar.VariableExists("PulsegenCalibrationStatus") && Globals.PulsegenCalValueStatic.ContainsKey(0.04) && Globals.PulsegenCalValueStatic.ContainsKey(0.06) && Globals.PulsegenCalValueStatic.ContainsKey(0.21))
            {
                // A status other than "Success" or "Failed" neither throws nor updates anything.
                // The method then returns whatever pulsegenCalExtractValue already holds, which is
                // 0 right after InitializeVars.
                if (cfgVar.GetVariable("PulsegenCalibrationStatus") == "Success")
                {
                    // Keys are matched by value, so "0.210" finds the key 0.21.
                    double target = Convert.ToDouble(targetScopeVamp);
                    foreach (KeyValuePair<double, double> entry in Globals.PulsegenCalValueStatic)
                    {
                        if (entry.Key == target)
                        {
                            pulsegenCalExtractValue = Globals.PulsegenCalValueStatic[entry.Key];
                        }
                    }
                    // A target with no calibrated value fails rather than returning the value
                    // left from the previous call.
                    if (!Globals.PulsegenCalValueStatic.ContainsKey(target))
                    {
                        pulsegenCalExtractStatus = "Failed";
                        pulsegenCalExtractValue = -1;
                        throw (new CalibrationFailureException("No pulse generator calibration value for " + targetScopeVamp + ". Please run the automated pulse generator calibration process again."));
                    }
                    // Status is set to "Success" only after a matching key has been found.
                    pulsegenCalExtractStatus = "Success";
                }
                else if (cfgVar.GetVariable("PulsegenCalibrationStatus") == "Failed")
                {
                    pulsegenCalExtractValue = -1;
                    pulsegenCalExtractStatus = "Failed";
                    throw (new CalibrationFailureException("The saved pulse generator calibration failed. Please run the automated pulse generator calibration process again."));
                }
            }
            else
            {
                pulsegenCalExtractStatus = "Failed";
                pulsegenCalExtractValue = -1;

                throw (new CalibrationFailureException("Error retrieving calibration data. Please run the automated pulse generator calibration process again."));
            }

            return pulsegenCalExtractValue;

        }
    }
}
