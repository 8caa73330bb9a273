/*
 * Autoscales one scope channel, then rescales it so the peak-to-peak signal fills the
 * VerticalScale fraction of the 8 vertical divisions. It falls back to ManualScalling when the
 * peak-to-peak result reads above 1E+37. It then checks the peak-to-peak, minimum, maximum and
 * middle readings, and returns true only if all four pass. Failures inside the scaling block
 * cancel the test and restore the trigger sweep mode. Sicl I/O errors outside that block show a
 * message box, and the scope is always disconnected.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using System.Windows.Forms;
using TestStepLib;
using TestStepLib.Steps;
using AgtAppUtilClass;
using AutomatedTestEngine;
using AgilentATE.Framework;


namespace Agilent.Velmevio.Apps.SATA2
		{
    public class VerticalScaleStep : TestStep
    {
        /// <summary>
        /// Used both as a command prefix and through its fifth character, which is matched inside
        /// result labels such as "V p-p(" + character + ")".
        /// </summary>
        [XmlAttribute("ActiveChannel")]
        public string ActiveChannel;

        [XmlAttribute("VerticalScale")]
        public string VerticalScale;
        
        private String TempVPP = "";

        public VerticalScaleStep()
        {
        }

        public override bool ImplementPerformStep()

        {
            // Stays false unless every check in the validation loop passes.
            bool bPerformStepInit = false;
            Sicl siclScope = FW.IO.Scope;
            try {
				siclScope.Connect();
				string TempErr = "errr";

				// Empties the error queue by querying until a reply starts with the scope's
				// no-error string. The "errr" start value forces at least one query.
				while (TempErr.Substring(0, SiclDevices.ScopeDevice.NoErrString.Length) != SiclDevices.ScopeDevice.NoErrString)
					TempErr = siclScope.Query("SYST:ERR?");

				string nActiveChannel = base.Eval.SubstituteVars(ActiveChannel);
				// VerticalScale is a fraction of full screen; for example 0.8 with a 0.4 V swing
				// gives 0.4 / 0.8 / 8 = 0.0625 V per division.
				double adjustedVerticalScale = Convert.ToSingle(base.Eval.SubstituteVars(VerticalScale));

				// The current sweep mode is saved so it can be restored after forcing auto sweep,
				// both on success and in the inner catch.
				string oTriggerSweep = siclScope.Query(":TRIGger:sweep?");
				siclScope.Output(":Trigger:Sweep auto");

				//autoscale
				siclScope.Output(":AUT:VERTICAL " + nActiveChannel);

				//run device
				siclScope.Output(":RUN");

				//overscale
				double tempScale = Convert.ToDouble(siclScope.Query(nActiveChannel + ":SCAL?"), CultureInfo.InvariantCulture);
				// The autoscaled scale is enlarged by 1.5 (for example 0.1 to 0.15 V/div), leaving
				// headroom before the peak-to-peak reading is taken.
				siclScope.Output(nActiveChannel + ":SCAL " + (tempScale * 1.5).ToString(CultureInfo.InvariantCulture));

				//trigger new scalling measurement
				siclScope.Output(":MEAS:VPP " + nActiveChannel);
				try {
				siclScope.Output(":CDISPLAY");

				// Fifteen acquisitions are made after clearing the display, before the results
				// list is read.
				for (int i = 0; i < 15; i++)
					siclScope.Output(":DIG");

				TempVPP = siclScope.Query(":MEAS:RES?");
				string[] TempResults = TempVPP.Split(new Char[] { ',' });

				// Field 3 of the results list is taken as the peak-to-peak value; a value above
				// 1E+37 sends the channel to manual scaling instead.
				if (Convert.ToSingle(TempResults[3], CultureInfo.InvariantCulture) > 1E+37F) {
					ManualScalling(siclScope, nActiveChannel, adjustedVerticalScale);

				} else
					siclScope.Output(nActiveChannel + ":SCAL " + ((Convert.ToDouble(TempResults[3], CultureInfo.InvariantCulture) / 8) / adjustedVerticalScale).ToString(CultureInfo.InvariantCulture));

				//checking the validity of the measurement
				siclScope.Output(":MEAS:VPP " + nActiveChannel);
				siclScope.Output(":MEAS:VMAX " + nActiveChannel);
				siclScope.Output(":MEAS:VMIN " + nActiveChannel);
				siclScope.Output(":MEASure:VMIDdle " + nActiveChannel);
				siclScope.Output(":CDISPLAY");

				// Each label gets a fresh acquisition. The step passes only if every label's value
				// stays below the limit; the first failing value throws to the inner catch, which
				// cancels the test.
				foreach (string measLabel in new string[] { "V p-p(", "V min(", "V max(", "V middle(" }) {
					siclScope.Output(":DIG");
					TempVPP = siclScope.Query(":MEAS:RES?");
					TempVPP = TempVPP.Trim(new char[] { '\0' });
					int strPtr;
					// The results text is cut to start at this channel's label, so field 2 of the
					// cut text is that measurement's value.
					strPtr = TempVPP.IndexOf(measLabel + nActiveChannel.Substring(4, 1) + ")");
					TempVPP = TempVPP.Substring(strPtr);

					string[] TempFields = TempVPP.Split(new Char[] { ',' });
					if (Convert.ToDouble(TempFields[2], CultureInfo.InvariantCulture) < 99999999999.9999F)
						bPerformStepInit = true;

					else {
						bPerformStepInit = false;
						throw new Exception("Scope could not adjust an appropriate scale for " + nActiveChannel + "display.");
					}
				}

				siclScope.Output(":MEAS:CLEAR");
				//allow  trigger to be described by another step
				siclScope.Output(":Trigger:Sweep " + oTriggerSweep);
				} catch (Exception _exception) { bPerformStepInit = false; UserMsg.Tell("Errors occurred when performing Vertical Scale for " + nActiveChannel + "\n" + _exception.Message, UserMsg.EMsgType.msgStop); Test.CancelTest(); siclScope.Output(":Trigger:Sweep " + oTriggerSweep); }
            } catch (Sicl.SiclIOException _exception) {
		    // Only Sicl I/O errors are caught here. Other exceptions raised before the inner try,
		    // such as parse errors at the start, propagate after the finally block disconnects.
		    MessageBox.Show("Error Sending Commands to device.\nError: " + _exception.Message, "Error");
		   }
		   finally
		   {
			siclScope.Disconnect();
		   }
		   
            return bPerformStepInit;
        }

        /// <summary>
        /// Resets the channel to 0.5 V/div with zero offset and standard top/base and 80/50/20 %
        /// thresholds. It then makes four measure-and-rescale passes, each capture using the scale
        /// set by the previous pass. Any failure is rethrown as one generic message.
        /// </summary>
        private void ManualScalling(Sicl Scope, string nActiveChannel, double nVerticalScale)
        {
            float TempVpeakToPeak = 0.0F;
            float TempVmax  = 0.0F;
            float TempVmin = 0.0F;
            string TempVPP = "";
		try {
				Scope.Output(":MEASURE:DEFINE TOPBASE,STANDARD," + nActiveChannel);
				Scope.Output(":MEASURE:DEFINE THresholds,PERCent,80,50,20," + nActiveChannel);

				//returning scope to a manual scalling
				Scope.Output(nActiveChannel + ":SCAL 0.5");
				Scope.Output(nActiveChannel + ":OFFSET 0");
				Scope.Output(":MEAS:VMAX " + nActiveChannel);
				Scope.Output(":MEAS:VMIN " + nActiveChannel);
				Scope.Output(":MEAS:VPP " + nActiveChannel);
				Scope.Output(":MEASure:VMIDdle " + nActiveChannel);

				for (int j = 0; j <= 3; j++) {
					Scope.Output(":CDISPLAY");
					Scope.Output(":DIG");
					TempVPP = Scope.Query(":MEAS:VPP? " + nActiveChannel);
					TempVPP = TempVPP.Trim(new char[] { '\0' });
					TempVpeakToPeak = Convert.ToSingle(TempVPP.Trim(), CultureInfo.InvariantCulture);
					TempVPP = Scope.Query(":MEAS:VMAX? " + nActiveChannel);
					TempVPP = TempVPP.Trim(new char[] { '\0' });
					TempVmax = Convert.ToSingle(TempVPP.Trim(), CultureInfo.InvariantCulture);
					TempVPP = Scope.Query(":MEAS:VMIN? " + nActiveChannel);
					TempVPP = TempVPP.Trim(new char[] { '\0' });
					TempVmin = Convert.ToSingle(TempVPP.Trim(), CultureInfo.InvariantCulture);
					TempVPP = Scope.Query(":MEAS:VMIDDLE? " + nActiveChannel);
					TempVPP = TempVPP.Trim(new char[] { '\0' });
					Convert.ToSingle(TempVPP.Trim(), CultureInfo.InvariantCulture);

					// When the minimum is at least -0.1 V, scale = peak-to-peak / fraction / 8 and
					// the offset reduces to (max + |min|) / 2. For example, 0.4 V peak-to-peak, a
					// fraction of 0.8, a 0.4 V max and a 0 V min give 0.0625 V/div and a 0.2 V
					// offset. Otherwise the offset stays 0.
					if (TempVmin >= -0.1) {
						Scope.Output(nActiveChannel + ":SCAL " + ((TempVpeakToPeak / nVerticalScale) / 8).ToString(CultureInfo.InvariantCulture));
						Scope.Output(nActiveChannel + ":OFFSET " + ((TempVpeakToPeak * nVerticalScale) / 2 - (((TempVpeakToPeak * nVerticalScale - (TempVmax + Math.Abs(TempVmin))) / 2))).ToString(CultureInfo.InvariantCulture));
					} else {
						Scope.Output(nActiveChannel + ":SCAL " + ((TempVpeakToPeak / nVerticalScale) / 8).ToString(CultureInfo.InvariantCulture));
						Scope.Output(nActiveChannel + ":OFFSET 0");
					}

				}
			} catch  { throw new Exception("There was an error while performing VerticalScaleStep."); }
           
        }
    }
}
