using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Agilent.Velmevio.Apps.SATA2;
using AgtAppUtilClass;
using ExampleHost;
using HostStubs.Instruments;
using Microsoft.Win32;
using TestStepLib;
using Xunit;
using static SATA2.Tests.SetupPanelTests;
using static SATA2.Tests.TestHost;

namespace SATA2.Tests
{
	/// <summary>The example host's start (README): the project's settings, tests, variables and version reach the plug-in.</summary>
	public class ExampleHostTests
	{
		/// <summary>Starts the example host on a plan given as XML, with these replies and extra host settings, and a clean registry.</summary>
		internal static SATADeviceDescription StartExample(string planXml, string scopeReplies, string pulsegenReplies = "", string settings = "", TextWriter output = null)
		{
			string dir = Setup(scopeReplies, pulsegenReplies);
			File.AppendAllText(Path.Combine(dir, "settings.txt"), settings);
			File.WriteAllText(Path.Combine(dir, "plan.xml"), planXml);
			Registry.CurrentUser.DeleteSubKeyTree(SataKey, false);
			return Program.Start(Path.Combine(dir, "settings.txt"), TestPlan.Load(Path.Combine(dir, "plan.xml")), output ?? new StringWriter());
		}

		// Jobs 7, 35 and issue 14 (items 4, 6, 7): the example plan's tests in the filter run with the plan's test
		// variables, and the report header holds the panel's items; under a comma culture the instrument's dot-decimal
		// replies give the same results (only the display texts follow the culture).
		[Theory]
		[InlineData("en-US")]
		[InlineData("de-DE")]
		public void ExamplePlan_RunsTheFilteredTestsToPrintedResults(string culture)
		{
			string example = Path.Combine(RepoDir, "example");
			SimulatedInstrument.Reset();
			StringWriter output = new StringWriter();
			TestPlan plan = TestPlan.Load(Path.Combine(example, "plan.xml"));
			int status = -1;
			InCulture(culture, () => status = Program.RunPlan(plan, Program.Start(Path.Combine(example, "settings.txt"), plan, output), output));

			string text = output.ToString();
			Assert.Equal(0, status);
			Assert.Contains("Startup filter SATADefaultFilter: 10,15,28,29,40,63,66,80,91", text);
			Assert.Contains("Eval GetStatResult_mean = 0.4121", text);
			if (culture == "en-US")
			{
				Assert.Contains("Config VmaxText = 412.10mV", text);
				Assert.Contains("Config RiseTimeText = 11.20ps", text);
			}
			Assert.Equal(31500, Var("SSCFrequencyMean"));
			Assert.Equal(3.29E-10, Var("SSCVminMean"));
			Assert.Contains("Test 330 Not offered without a pulse generator: not in filter", text);
			Assert.Contains("Report header Device Description\n  optPulseGen: No".Replace("\n", System.Environment.NewLine), text);
			Assert.Contains("  Device ID: SN-0042", text);
			Assert.Contains("  User Description: 2.5in drive", text);
			Assert.Contains("  Comments: after firmware update", text);
			Assert.Equal(3, Scope.Log.Count(c => c == ":DIG"));
		}

		// Job 2, issue 9 item 13 and issue 14 item 1: the plan's settings are loaded after the panel's own load, so a
		// drive of interface m with the pulse generator is offered the drive tests of interface i, without test 350.
		[Fact]
		public void Start_PlanSettingsWinOverThePanelsLoad()
		{
			SATADeviceDescription panel = StartExample("<TestPlan><Config Name=\"DeviceType\" Value=\"Drive\" /><Config Name=\"Generation\" Value=\"Gen I\" />" +
				"<Config Name=\"Interface\" Value=\"m\" /><Config Name=\"PulseGenStatusVar\" Value=\"Yes\" /><Config Name=\"ckBoxDCMode\" Value=\"False\" />" +
				"<Config Name=\"ckBoxSSC\" Value=\"False\" /></TestPlan>", "");
			Assert.Equal(GenIi.Concat(DrivePG).Concat(new[] { 355, 356 }), panel.CurrentFilter.TestIds);
		}

		// Job 6, issue 9 item 6 and issue 14 item 3: under remote operation the plan's connection choice queries the
		// pulse generator at the plan's SICL address; "none" resets it.
		[Fact]
		public void Start_RemoteConnectionChoiceQueriesTheSiclAddressAndNoneResets()
		{
			Form window = null;
			try
			{
				SATADeviceDescription panel;
				using (Answerer box = Answer("OK"))
				{
					panel = StartExample("<TestPlan><Config Name=\"cmbSicl\" Value=\"lan[127.0.0.1]:inst0\" />" +
						"<Config Name=\"optConnection\" Value=\"pulsegenSicl\" /></TestPlan>", "", "*IDN? => Simulated 81134A,0,0,1.0\n", "Remote=true\n");
					Assert.Contains("IDN=Simulated 81134A", box.Shown[0]);
				}
				window = Program.ShowPanel(panel);
				Assert.Equal("lan[127.0.0.1]:inst0", SiclDevices.GetDevice("pulsegen").FullAddress);
				Assert.Equal(new[] { "lan[127.0.0.1]:inst0", "SiclAddress" }, new[] { RegValue("SiclAddress"), RegValue("AddressMode") });
				Assert.Equal(new[] { "TRUE", "Yes" }, new[] { Cfg("UsePG"), Cfg("PulseGenStatusVar") });
				Assert.False(Get<Control>(panel, "optPulseGen").Enabled);
				Assert.True(Get<Control>(panel, "btnRemoteDisplay").Visible);

				Get<PersistentOptionSet>(panel, "OptConnection").SelectValue("none", true);
				Assert.Equal(new[] { "*IDN?", "*RST", "*RST" }, Pulsegen.Log);
				Assert.Equal("No", Cfg("PulseGenStatusVar"));
			}
			finally
			{
				RemoteAppUtils.IsRemote = false;
				if (window != null)
					window.Close();
			}
		}

		// Job 8 and issue 14 item 5: the plan's project version goes to OnLoadProject; 2.0 and 2.1 projects are refused.
		[Theory]
		[InlineData("2.1", false)]
		[InlineData("2.2", true)]
		[InlineData("1.9", true)]
		public void Start_LoadsProjectsExceptVersions20And21(string version, bool loads)
		{
			StringWriter output = new StringWriter();
			SATADeviceDescription panel = StartExample("<TestPlan Version=\"" + version + "\" />", "", output: output);
			Assert.Equal(loads, panel != null);
			Assert.Contains("OnLoadProject(" + version + "): " + loads, output.ToString());
		}
	}
}
