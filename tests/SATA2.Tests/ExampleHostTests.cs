using System.IO;
using ExampleHost;
using HostStubs.Instruments;
using Xunit;

namespace SATA2.Tests
{
	public class ExampleHostTests
	{
		[Fact]
		public void ExamplePlan_RunsTheFilteredTestsToPrintedResults()
		{
			string example = Path.Combine(TestHost.RepoDir, "example");
			SimulatedInstrument.Reset();
			StringWriter output = new StringWriter();
			TestPlan plan = TestPlan.Load(Path.Combine(example, "plan.xml"));

			int status = Program.RunPlan(plan, Program.Start(Path.Combine(example, "settings.txt"), plan, output), output);

			string text = output.ToString();
			Assert.Equal(0, status);
			Assert.Contains("Startup filter SATADefaultFilter: 10,15,28,29,40,63,66,80,91", text);
			Assert.Contains("Eval GetStatResult_mean = 0.4121", text);
			Assert.Contains("Config VmaxText = 412.10mV", text);
			Assert.Contains("Config RiseTimeText = 11.20ps", text);
			Assert.Contains("Test 330 Not offered without a pulse generator: not in filter", text);
		}
	}
}
