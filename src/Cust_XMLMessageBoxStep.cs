/*
 * Step that checks that pulse generator calibration data is present and, when it isn't, shows an
 * error and cancels the test; the usage attribute selects which check runs. The Reject usage, and
 * the Response usage with debug mode Disable, run the plain check. The Response usage with debug
 * mode Enable also requires the debug calibration status. Any other usage or debug-mode value does
 * nothing, and the step returns true in every case.
 */
using System.Xml.Serialization;

using Agilent.TMFramework.Common;
using Agilent.TMFramework.Steps;

namespace Agilent.Velmevio.Apps.SATA2
{
	public class Cust_XMLMessageBoxStep : TestStepLib.Steps.TestStep
	{
		[XmlAttribute]
		public string attribUsage = "";


		TestStepLib.Config cfgVar = TestStepLib.Config.GetInstance();

		string usage = "";

		public Cust_XMLMessageBoxStep()
		{
		}

		/// <summary>
		/// Returns true even when a check has called CancelTest.
		/// </summary>
		public override bool ImplementPerformStep()
		{
			ParseUserConfigVars();
			LoadMessageBox(usage);

			return true;
		}

		public void ParseUserConfigVars()
		{
			usage = this.attribUsage;
		}

		public void LoadMessageBox(string usage)
		{
			switch(usage)
			{
				case "VerifyPulsegenCalibrated_Response":

					// Values are compared exactly, so any other spelling or case of the setting
					// falls through both branches.
					if(cfgVar.GetVariable("VthreshDebugResponsetoInconsistent") == "Disable")
					{
						VerifyPulsegenCalibrated_DisabledProc();
					}
					else if (cfgVar.GetVariable("VthreshDebugResponsetoInconsistent") == "Enable")
					{
						// either PulsegenCalibrationStatus or DebugCalibrationAndInterpolationStatus exist
						bool pulsegenStatusExists = cfgVar.VariableExists("PulsegenCalibrationStatus");
						bool debugStatusExists = cfgVar.VariableExists("DebugCalibrationAndInterpolationStatus");

						if(pulsegenStatusExists == true)	// if PulsegenCalibrationStatus exists
						{
							if(debugStatusExists == true)	// if DebugCalibrationAndInterpolationStatus exists
							{
								// variable null exist if user cancelled the calibration process
								if(cfgVar.GetVariable("PulsegenCalibrationStatus") == "null")
								{
									VerifyPulsegenCalibrated_DisabledProc();
								}
								else if( (cfgVar.GetVariable("PulsegenCalibrationStatus") == "Failed") ||
									(cfgVar.GetVariable("DebugCalibrationAndInterpolationStatus") == "Failed") ||
									(cfgVar.GetVariable("DebugCalibrationAndInterpolationStatus") == "null") ||
									(Cust_Statics.VerifyVthreshAllTargetValueExistStatic(Evaluator, Test, "Enable") == false))
								{

									AgtAppUtilClass.UserMsg.Tell("Vthresh Debug mode: Error retrieving calibration data(includes interpolated values).\nPlease select \"Yes\" in the [Includes Vthresh Debug Calibration] Calibration Option DialogBox\nand run the automated pulse generator calibration process again.\n", AgtAppUtilClass.UserMsg.EMsgType.ERROR);
									base.CancelTest();
								}
							}
							else
							{
								AgtAppUtilClass.UserMsg.Tell("Vthresh Debug mode: Error retrieving calibration data(includes interpolated values).\nPlease select \"Yes\" in the [Includes Vthresh Debug Calibration] Calibration Option DialogBox\nand run the automated pulse generator calibration process again.\n", AgtAppUtilClass.UserMsg.EMsgType.ERROR);
								base.CancelTest();
							}


						}
						else	// PulsegenCalibrationStatus doesn't exist
						{
							AgtAppUtilClass.UserMsg.Tell("Vthresh Debug mode: Error retrieving calibration data(includes interpolated values).\nPlease select \"Yes\" in the [Includes Vthresh Debug Calibration] Calibration Option DialogBox\nand run the automated pulse generator calibration process again.\n", AgtAppUtilClass.UserMsg.EMsgType.ERROR);
							base.CancelTest();
						}
					}

					break;

				case "VerifyPulsegenCalibrated_Reject":

					VerifyPulsegenCalibrated_DisabledProc();

					break;

			}

		}


		/// <summary>
		/// Passes only if PulsegenCalibrationStatus exists, is not Failed, and the static check in
		/// Disable mode returns true. When the status is Failed, the || stops there and the static
		/// check is skipped.
		/// </summary>
		private void VerifyPulsegenCalibrated_DisabledProc()
		{
			if(cfgVar.VariableExists("PulsegenCalibrationStatus") == true)
			{
				if((cfgVar.GetVariable("PulsegenCalibrationStatus") == "Failed") ||
					(Cust_Statics.VerifyVthreshAllTargetValueExistStatic(Evaluator, Test, "Disable") == false))
				{
					AgtAppUtilClass.UserMsg.Tell("Error retrieving calibration data.\nPlease run the automated pulse generator calibration process again.", AgtAppUtilClass.UserMsg.EMsgType.ERROR);
					base.CancelTest();
				}
			}
			else
			{
				AgtAppUtilClass.UserMsg.Tell("Error retrieving calibration data.\nPlease run the automated pulse generator calibration process again.", AgtAppUtilClass.UserMsg.EMsgType.ERROR);
				base.CancelTest();
			}
		}


	}
}
