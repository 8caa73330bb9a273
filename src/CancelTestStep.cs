using TestStepLib.Steps;
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using AgilentATE.Framework.Automator;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// This testStep as a cancelTest.
	/// </summary>
	public class CancelTestStep : TestStepLib.Steps.TestStep
	{
		[XmlAttribute("singletest")]
		public string singletest		= "false";
		
		
		public CancelTestStep()
		{}

		// override the actual implementation
		public override bool ImplementPerformStep()
		{
			// substitute vars
			string sSingleTestOnly			= Eval.SubstituteVars(singletest);
			// The string must parse as a boolean, or Convert throws. The default is "false".
			Test.CancelTest(Convert.ToBoolean(sSingleTestOnly));

			return base.ImplementPerformStep();
		}
	}
}
