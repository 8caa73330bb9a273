using System;
using System.Windows.Forms;
using System.Xml.Serialization;

using AgtAppUtilClass;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// MessageBoxStep is a read-only class for displaying simple message boxes.
    /// </summary>
    public class SATAMessageBoxStep : TestStep
    {
        
        /// <summary>
        /// Type: can be always set with a expression using C variables as
        /// %C:MessageBoxType% 
        /// Anyway the evaluated type must be one between those below:
        /// OK
        /// OKCancel 
        /// YesNoCancel 
        /// RetryCancel 
        /// AbortRetryIgnore
        /// </summary>
        public string Type;

        public string Title;

        /// <summary>
        /// Message: can be always set with a expression using C variables as
        /// %C:Message% 
        /// </summary>
        public string Message;

        /// <summary>
        /// Default button only affects when the msg box is of type:
        /// OKCancel 
        /// YesNoCancel 
        /// RetryCancel 
        /// AbortRetryIgnore
        /// </summary>
        public string DefaultButton;
		private bool SuccessFlag;


        public SATAMessageBoxStep() { }
		
        private string realType="";
		private string realTitle="";
		private string realMessage="";
		private string realDefaultButton="";
		
		/// <summary>
		/// Returns the enum value for the default button of the msg box
		///  DefaultButton values:
		///  Button1
		///  Button2
		///  Button3
		/// </summary>
		public MessageBoxDefaultButton MsgBoxDefaultButton
		{
			get
			{
				MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1;
				switch (realDefaultButton)
				{
					case "Button1": 
						defaultButton = MessageBoxDefaultButton.Button1;
						break;

					case "Button2":
						defaultButton = MessageBoxDefaultButton.Button2;
						break;

					case "Button3":
						defaultButton = MessageBoxDefaultButton.Button3;
						break;
				}
				return defaultButton;
			}
		}

		/// <summary>
		/// Returns the enum type value that's appropriate for the type of the msg box
		///  ContinueType values:
		///  OK	
		///	 OKCancel 
		///	 YesNoCancel 
		///	 RetryCancel 
		///	 AbortRetryIgnore
		/// </summary>
		public MessageBoxButtons MsgBoxButton
		{
			get
			{
                MessageBoxButtons msgBoxButtons = MessageBoxButtons.OK;
				switch (realType)
				{
					case "AbortRetryIgnore":
						msgBoxButtons = MessageBoxButtons.AbortRetryIgnore;
						break;

					case "OK":
						msgBoxButtons = MessageBoxButtons.OK;
						break;

					case "OKCancel":
						msgBoxButtons = MessageBoxButtons.OKCancel;
						break;

					case "RetryCancel":
						msgBoxButtons = MessageBoxButtons.RetryCancel;
						break;

					case "YesNoCancel":
						msgBoxButtons = MessageBoxButtons.YesNoCancel;
						break;
				}
				return msgBoxButtons;
			}
		}


        public void evaluateDialogResult(DialogResult r)
        {
			//DialogResult.OK, DialogResult.Cancel, DialogResult.Ignore
			//			 OK	           OK
			//	 OKCancel          OK       Cancel
			//	 YesNoCancel       Yes      Cancel    No
			//	 RetryCancel       Retry    Cancel
			//	 AbortRetryIgnore           Cancel    Abort   Retry   Ignore

           if (r == DialogResult.OK)
			{
				SuccessFlag = true;
			} 
			else if (r == DialogResult.Cancel)
			{
				// Cancel stops the test but still counts as success for this step.
				Test.CancelTest();
				SuccessFlag = true;
			}
			else if (r == DialogResult.Ignore)
			{
				SuccessFlag = true;
			}
			else if (r == DialogResult.Yes)
			{
				SuccessFlag = true;
			}
			else if (r == DialogResult.No)
			{
				SuccessFlag = true;
			}		
			else if (r == DialogResult.Abort)
			{
				SuccessFlag = true;
			}	
			else if (r == DialogResult.Retry)
			{
				SuccessFlag = true;
			}				
        }


        #region OVERRIDE: TestStep implemenatation
        public override bool ImplementPerformStep()
        {
			realType = Eval.SubstituteVars(Type);
			realTitle = Eval.SubstituteVars(Title);
			realMessage = Eval.SubstituteVars(Message);
			realDefaultButton = Eval.SubstituteVars(DefaultButton);
            SuccessFlag = false;

			// OK-only types are shown as an information message with no question; every other type
			// asks the user for a choice.
			if (MsgBoxButton != MessageBoxButtons.OK)
			{
                DialogResult result = UserMsg.Ask(realMessage, realTitle, MsgBoxButton, MsgBoxDefaultButton);
				evaluateDialogResult(result);

                // Success is set again after the answer is handled, so this step never returns
                // false for any button pressed.
                SuccessFlag = true;
			} 
			else if (MsgBoxButton == MessageBoxButtons.OK)
			{
                UserMsg.Tell(realMessage, realTitle, UserMsg.EMsgType.MsgInformation);
				SuccessFlag = true;
			}

            return SuccessFlag; 
        }
        #endregion

       
    }
}
