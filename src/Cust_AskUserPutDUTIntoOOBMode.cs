// ----------------------------------------------------------------------------------
//	Cust_AskUserPutDUTIntoOOBMode: use to know if it is the first time OOB test run, if yes then prompt user to
//               Set DUT Into OOB Mode
//             if it is Not the 1st time (when Running Run Selected Test Again) will not prompt user again            
// ----------------------------------------------------------------------------------
using System.Windows.Forms;
using System.Xml.Serialization;
using TestStepLib;
using TestStepLib.Steps;
using AutomatedTestEngine;
using AgtAppUtilClass;


namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// Summary description for Cust_AskUserPutDUTIntoOOBMode.
	/// </summary>
	public class Cust_AskUserPutDUTIntoOOBMode : TestStep
	{	
		Config cfgVar = Config.GetInstance();
		DialogResult PutDUTOOBModeResult;

		/// <summary>
		/// Cust_AskUserPutDUTIntoOOBMode
		/// </summary>
		public Cust_AskUserPutDUTIntoOOBMode()
		{
		}

		/// <summary>
		/// Cust_AskUserPutDUTIntoOOBMode
		/// </summary>
		/// <returns></returns>
		public override bool ImplementPerformStep()
		{	
			AskUserPutDUTIntoOOBMode();
			return true;
		}

		/// <summary>
		/// AskUserPutDUTIntoOOBMode
		/// </summary>
		public void AskUserPutDUTIntoOOBMode()
		{
			// Each branch prompts only once, using its own "Done" flag, until that flag is reset
			// to "false" elsewhere.
			if (cfgVar.GetVariable("StartedNonOOBTest") == "true")
			{//previous test is Non OOB test thus prompt Set DUT TO OOB Mode

				if (cfgVar.GetVariable("DoneStartedNonOOBTestResetDUTForOOB") == "false")
				{//if it is not 1st time (running again) 
					RESETDUTDialogBox();
					cfgVar.SetVariable("DoneStartedNonOOBTestResetDUTForOOB", "true");
				}

			}
			else if (cfgVar.GetVariable("StartedNonOOBTest") == "false")
			{//Previous test is OOB thus no prompt Set DUT to OOB Mode
				
				// Any value other than "true" or "false" in the flag skips the prompt as well.
				if (cfgVar.GetVariable("DoneStartedNonOOBTestEqualsFalseResetDUTForOOB") == "true")
					return;
                
				if (cfgVar.GetVariable("DoneStartedNonOOBTestEqualsFalseResetDUTForOOB") == "false")
				{//when it is not 1st time (running again)
					RESETDUTDialogBox();
					cfgVar.SetVariable("DoneStartedNonOOBTestEqualsFalseResetDUTForOOB", "true");
				}
			}
		}

		/// <summary>
		/// RESETDUTDialogBox
		/// </summary>
		public void RESETDUTDialogBox()
		{
			PutDUTOOBModeResult = UserMsg.Ask("Please ensure the DUT is not in either Built In Selftest mode or \n"+"Far End Retimed Mode before continue the test. \n"+"Select OK to continue or Cancel to quit the remaining test(s).", "Set DUT To OOB Mode", MessageBoxButtons.OKCancel,MessageBoxDefaultButton.Button1);
			// OK returns with no action; closing the dialog any other way also continues the test.
			if (PutDUTOOBModeResult == DialogResult.OK)
			{
				return;
			}
			
			if (PutDUTOOBModeResult == DialogResult.Cancel)
			{
				// Cancel stops the remaining tests, not just this step.
				CancelTest();
			}
		}

	}
}
