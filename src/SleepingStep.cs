/*
 * Step that pauses for SleepCount milliseconds after expanding variables in it.
 */
using System.Windows.Forms;
using System.Xml.Serialization;		// for code serialization, required for step lib


using Agilent.TMFramework.Common;	// Standard tmfx v3.0 test lib
using Agilent.TMFramework.DataStore;
using Agilent.TMFramework.ProgramEval;
using Agilent.TMFramework.Steps;
using Agilent.TMFramework.TestInterface;

using TestStepLib.Instruments.Data;

using AgtAppUtilClass;

namespace Agilent.Velmevio.Apps.SATA2
{
	public class SleepingStep : TestStepLib.Steps.TestStep
	{
		[XmlAttribute]
		public string SleepCount = "0";

		public SleepingStep()
		{

		}

		public override bool ImplementPerformStep()
		{
			int SleepTimes = 0;

			// Non-numeric text makes int.Parse throw. The default of 0 returns at once, and -1
			// would wait indefinitely.
			SleepTimes = int.Parse(Eval.SubstituteVars(this.SleepCount));

			System.Threading.Thread.Sleep(SleepTimes);

			return base.ImplementPerformStep();
		}	

	}
}
