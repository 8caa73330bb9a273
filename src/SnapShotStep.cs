using System.Windows.Forms;
using System.Xml.Serialization;		// for code serialization, required for step lib

using Agilent.TMFramework.Common;	// Standard tmfx v3.0 test lib
using Agilent.TMFramework.DataStore;
using Agilent.TMFramework.ProgramEval;
using Agilent.TMFramework.Steps;
using Agilent.TMFramework.TestInterface;

namespace Agilent.Velmevio.Apps.SATA2
{
	// This test function was developed for the following SATA 2.0 Inf Tx/Rx tests:
	//     - reserved for future use
	public class SnapShotStep : TestStepLib.Steps.TestStep
	{
		[XmlAttribute("ImageDescription")]
		public string ImageDescription = "default";

		public SnapShotStep()
		{

		}

		public override bool ImplementPerformStep()
		{
			// The step exists only to name the capture; the image file itself is filled in by the
			// image-report handler.
			TestStepLib.Steps.ComplianceStep tmpStep = new TestStepLib.Steps.ComplianceStep();
			// The trial number is appended so repeated trials of one test store separate images,
			// e.g. "Eye_1", "Eye_2".
			tmpStep.ActualDescriptor = Eval.SubstituteVars(ImageDescription) + "_" + mTest.CurrentTrialNum;
			FireNewScopeImage(this, new TestStepLib.Steps.TestStep.ReportImageArgs(mTest, tmpStep, tmpStep.GetHashCode(), false));
			// Publishes the image path under the descriptor name so later steps can refer to the
			// capture by that name.
			TestStepLib.Config.GetInstance().SetVariable(tmpStep.ActualDescriptor, tmpStep.Imagefile);
			return base.ImplementPerformStep();
		}	

	}
}
