using System;
using System.Windows.Forms;
using Agilent.AgilentATE;
using Agilent.AgilentATE.AgtLib;
using Agilent.AgilentATE.Framework;
using TestStepLib;
using TestStepLib.Steps;
using AgtAppUtilClass;

namespace Agilent.Velmevio.Apps.SATA2
{
    public class Cust_OOBGapVThreshDetectionManualTest : TestStep
    {
		/// <summary>
		/// Values are set only by the three-argument constructor; the default one leaves them
		/// empty.
		/// </summary>
		string device = "";
		string responseReject = "";
		string OOBStimulus = "";
		DialogResult YesNoCancel; 
		AgtAppUtilClass.Sicl ScopeIO;

		/// <summary>
		/// Starts at 1 (fail); only a Yes answer sets it to 0.
		/// </summary>
		public double OOBResponseRejectStatus = 1; 
		public double OOBAutoManual;
		
		

        //Constructor
        public Cust_OOBGapVThreshDetectionManualTest() { }
		
		public Cust_OOBGapVThreshDetectionManualTest(string device, string responseReject, string OOBStimulus)
		{
			this.device = device;
			this.responseReject = responseReject;
			this.OOBStimulus = OOBStimulus;
		}
		





        ///////////////////////////////////////////////////////////////
        // Description:  First, make Program inherit from TestStep
        //               Do NOT change the calling parameters
        //               Next, override ImplementPerformStep() 
        //               Do NOT change the return type (bool)
        // 
        //               ImplementPerformStep() runs the test.
        // Passed      : No parameters
        // Returns     : bool 
        // Throws      : Any exceptions that might occur
        //               Feel free to trap any exceptions and throw
        //               your own.
        ///////////////////////////////////////////////////////////////
        public override bool ImplementPerformStep()
        {
			ManualVerificationDialog();

			return true; // Tell the step engine we were succesfull otherwise we'll generate a fail
        }//End ImplementPerformStep()





		///////////////////////////////////////////////////////////////
		// Description: Manual Verification Dialog box for OOBResponseTest
		// Passed      : nothing
		// Returns     :  nothing
		// Throws      : Any exceptions that might occur
		//               Feel free to trap any exceptions and throw
		//               your own.
		///////////////////////////////////////////////////////////////
		public void ManualVerificationDialog()
		{
			try
			{
				ScopeIO = FW.IO.Scope;
				ScopeIO.Output(":DIG");

				// Any value other than "RESPONSE" or "REJECT" shows no dialog, and the previous
				// YesNoCancel result is used instead.
				if (responseReject.ToUpper() == "RESPONSE")
				{
					YesNoCancel = UserMsg.Ask( "Please manually verify that the\n" + 
						device + " responded consistently to In-Specification "+ OOBStimulus + "\nYes = Pass, No = Fail, Cancel = Automated Testing", "OOB Detection Manual Test",
						MessageBoxButtons.YesNoCancel, MessageBoxDefaultButton.Button1);
				}
				else if (responseReject.ToUpper() == "REJECT")
				{
					YesNoCancel = UserMsg.Ask( "Please manually verify that the\n" + 
						device + " does not respond(reject) consistently to Out-of-Specification "+ OOBStimulus + "\nYes = Pass, No = Fail, Cancel = Automated Testing", "OOB Detection Manual Test",
						MessageBoxButtons.YesNoCancel, MessageBoxDefaultButton.Button1);
				}

				if (YesNoCancel == DialogResult.Yes)
				{
					OOBResponseRejectStatus = 0;				
					OOBAutoManual = 0;				
				}
				else if (YesNoCancel == DialogResult.No)
				{
					OOBResponseRejectStatus = 1;				
					OOBAutoManual = 0;	
				}
				else if (YesNoCancel == DialogResult.Cancel)
				{
					// Cancel leaves the pass or fail status unchanged and marks the result for
					// automated testing.
					OOBAutoManual = 1;				
				}
			}	

			catch (Exception e)
			{
				UserMsg.Tell(e.Message + "\nError From: Cust_OOBGapDetectionManualTest", UserMsg.EMsgType.Error);
				CancelTest();
			}          
		}//End ManualVerificationDialog				
	}//End Cust_OOBGapVThreshDetectionManualTest
}//End Name Space
