/*
 * Finds the pulse generator amplitude at which the scope's FUNC4 peak-to-peak reading falls below
 * 0.35 V. A coarse loop lowers both generator outputs in 10 mV steps until the reading drops,
 * leaving a 20 mV bracket. A bisection loop then narrows that bracket to under 1 mV. Afterwards
 * the scope is set running and a fine-tune dialog opens with both connections, which are always
 * disconnected at the end. Setting DeviceName looks up the generator device immediately.
 */
using System;
using System.Globalization;
using TestStepLib;
using TestStepLib.Steps;
using System.Windows.Forms;
using System.Xml.Serialization;
using AutomatedTestEngine;
using AgtAppUtilClass;

using AgilentATE.Framework;

namespace Agilent.Velmevio.Apps.SATA2
    {
    public class FindSquelchStep : TestStep
    {
        private SiclDevice mDevice;

        [XmlAttribute("DeviceName")]
        public string DeviceName
        {
            get { return mDeviceName; }
            set 
            {
                mDeviceName = value; 
                mUpdateDevice();
            }
        }

        /// <summary>
        /// Resolves DeviceName through SiclDevices; ImplementPerformStep calls this again if the
        /// lookup has not succeeded yet.
        /// </summary>
        private void mUpdateDevice()
        {
            mDevice = SiclDevices.GetDevice(DeviceName);
        }

        private string mDeviceName = "scope";


        public FindSquelchStep()
        {
        }

        public override bool ImplementPerformStep()
        {
            float bracketHigh = 0;
            float bracketLow = 0;
            // The width starts at 100 so the bisection loop always runs at least once.
            float bracketWidth = 100;
            
            float measuredRange = 0;
            bool foundDifferent = false;

            if (mDevice == null)
                mUpdateDevice();

            if (mDevice == null)
                throw new Exception("device not found: " + DeviceName);

            Sicl scope = FW.IO.Scope;
            // The device is looked up again by name, and its DeviceName is used to get the
            // generator connection from FW.IO.
            SiclDevice device = SiclDevices.GetDevice(DeviceName);
            Sicl siclPulseGen = FW.IO.GetConnection(device.DeviceName);

            try
            {
                scope.Connect();
                siclPulseGen.Connect();

                string amplitude = siclPulseGen.Query(":SOUR:VOLT1:AMPL?");
                // NUL characters and then the trailing newline are removed before the reply is
                // parsed culture-independently.
                amplitude = amplitude.Trim(new char[] { '\0' }).Trim(new char[] { '\n' });
                float myAmplitude = Convert.ToSingle(amplitude, CultureInfo.InvariantCulture);
                // Until the coarse loop finds a drop, the bracket runs from 0 V up to the starting
                // amplitude.
                bracketHigh = myAmplitude;

                scope.Output(":MEAS:DEF TOPBASE, STANdard, FUNC4");
                scope.Output(":MEAS:VPP FUNC4");

                // The coarse search runs only while the amplitude stays between 0.01 and 0.3. A
                // starting amplitude outside that range skips it entirely.
                while ((myAmplitude <= 0.3) && (myAmplitude >= 0.01) && (foundDifferent == false))
                {
                    scope.Output(":DIG");

                    amplitude = scope.Query(":MEAS:VPP? FUNC4");
                    amplitude = amplitude.Trim(new char[] { '\0' }).Trim(new char[] { '\n' });
                    measuredRange = Convert.ToSingle(amplitude, CultureInfo.InvariantCulture);

                    // While the reading is at least 0.35 V, both outputs are lowered by 10 mV,
                    // with 200 ms to settle after each. For example, starting at 0.20 V with the
                    // drop seen at 0.18 V gives the bracket 0.18 to 0.20 V.
                    if (measuredRange >= 0.350)
                    {
                        myAmplitude -= 0.01F;
                        siclPulseGen.Output(":SOUR:VOLT1:AMPL " + myAmplitude.ToString(CultureInfo.InvariantCulture));
                        System.Threading.Thread.Sleep(200);
                        
                        siclPulseGen.Output(":SOUR:VOLT2:AMPL " + myAmplitude.ToString(CultureInfo.InvariantCulture));
                        System.Threading.Thread.Sleep(200);
                    }
                    else
                    {
                        bracketHigh = myAmplitude + 0.02F;
                        bracketLow = myAmplitude;
                        foundDifferent = true;
                    }
                }

                // If the coarse loop ended by leaving the amplitude range, the bracket is still 0 V
                // to the starting amplitude.
                foundDifferent = false;

                // Each pass drives both outputs and moves the upper edge down or the lower edge
                // up, depending on the reading. The next amplitude is the bracket's midpoint. In
                // the 0.18 to 0.20 V example the first pass tests the lower edge itself; the width
                // then halves from 0.02 through 0.01, 0.005, 0.0025 and 0.00125 to 0.000625 V,
                // where the loop stops.
                while (bracketWidth >= 0.001F)
                {
                    siclPulseGen.Output(":SOUR:VOLT1:AMPL " + myAmplitude.ToString(CultureInfo.InvariantCulture));
                    System.Threading.Thread.Sleep(200);
                    
                    siclPulseGen.Output(":SOUR:VOLT2:AMPL " + myAmplitude.ToString(CultureInfo.InvariantCulture));
                    System.Threading.Thread.Sleep(200);

                    scope.Output(":DIG");
                    
                    amplitude = scope.Query(":MEAS:VPP? FUNC4");
                    amplitude = amplitude.Trim(new char[] { '\0' }).Trim(new char[] { '\n' });
                    measuredRange = Convert.ToSingle(amplitude, CultureInfo.InvariantCulture);
                   
                    if (measuredRange >= 0.350F)
                    {
                        bracketHigh = myAmplitude;
                        bracketWidth = bracketHigh - bracketLow;
                        myAmplitude = bracketLow + ((bracketHigh - bracketLow) / 2);
                    }
                    else
                    {
                        bracketLow = myAmplitude;
                        bracketWidth = bracketHigh - bracketLow;
                        myAmplitude = bracketLow + ((bracketHigh - bracketLow) / 2);
                    }
                }

                // The generator is left at the last amplitude actually output, not at the final
                // computed midpoint.
                scope.Output(":RUN");

                frmFineTunePulseGenAmpl frmNewAmlitude = new frmFineTunePulseGenAmpl(ref scope, ref siclPulseGen);
                frmNewAmlitude.ShowDialog();
            }
            catch (Exception _exception)
            {
                // The error is logged and rethrown; the finally block still disconnects both
                // instruments.
                AppDebug.DoException(_exception, "Error Performing FindSquelchStep.");
                throw;
            }
            finally
            {
                siclPulseGen.Disconnect();
                scope.Disconnect();
            }
            return base.ImplementPerformStep();
        }
    }
}
