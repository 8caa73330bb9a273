using System;
using System.Windows.Forms;
using System.Xml.Serialization;		// for code serialization, required for step lib
using System.Threading;

using Agilent.TMFramework.Common;	// Standard tmfx v3.0 test lib
using Agilent.TMFramework.ProgramEval;
using Agilent.TMFramework.Steps;
using Agilent.TMFramework.TestInterface;
using Agilent.TMFramework.DataStore;


namespace Agilent.Velmevio.Apps.SATA2
{
	public class ShowDialog : TestStepLib.Steps.TestStep
	{
		public string HtmlInstructions = "";
		public string ShowText = "";
		public ShowDialog()
		{

		}

		/// <summary>
		/// The attribute has no effect on a method; the thread apartment is set in
		/// ImplementPerformStep.
		/// </summary>
		[STAThread]
		public void ThreadProc()
		{
			TestStepLib.Settings setting = TestStepLib.Settings.GetInstance();
			
			String evaluateHtmlInstructions = Eval.SubstituteVars(HtmlInstructions);
			String fileName = AgtAppUtilClass.Utils.GetFile(setting.GetTestConfigDir(),evaluateHtmlInstructions);
			UserInstructions userfrm = new UserInstructions(fileName);
			//must be set in this step to overcome the limitation
			userfrm.SetTitle = "Test Instructions for " + mTest.Header.Name;
			userfrm.ShowDialog();
			userfrm.Close();	
		}
		public override bool ImplementPerformStep()
		{
			string evaluatedShowText = Eval.SubstituteVars(this.ShowText);
			if(AgtAppUtilClass.RemoteAppUtils.IsRemote == false)
			{
				// calling Form.ShowDialog() is not thread safe, so we'll call it on our own thread
				Thread t = new Thread( new ThreadStart(this.ThreadProc) );
				// Windows Forms dialogs need a single-threaded apartment; Join blocks the step
				// until the dialog closes.
				t.SetApartmentState(System.Threading.ApartmentState.STA);
				t.Start();
				t.Join();
			}
			else
			{
				//for show text show
				if(evaluatedShowText != "")
					AgtAppUtilClass.UserMsg.Tell(evaluatedShowText, AgtAppUtilClass.UserMsg.EMsgType.INFO);
			}
			return true;
		}
	}
}
