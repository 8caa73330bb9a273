/*
 * Runs the general test steps one at a time, outside any engine. Each test first calls Setup with
 * the scope's scripted replies and builds a step from its XML with Step<T>. It then runs
 * ImplementPerformStep and reads the outcome back from shared static state: Config variables
 * through Cfg, Evaluator variables through Var, Test.Current's cancel flags and Results, and the
 * scope's command log. Message boxes are answered by an Answerer from Answer or AnswerForm, which
 * records each shown text in Shown.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Agilent.Velmevio.Apps.SATA2;
using AgtAppUtilClass;
using TestStepLib;
using Xunit;
using static SATA2.Tests.TestHost;

namespace SATA2.Tests
{
	public class GeneralStepsTests
	{
		[Fact]
		public void TextFormating_WritesValueWithPrefixAndUnit()
		{
			Setup("");
			// 1.12E-11 s is scaled to the pico prefix: 11.2, written with two decimals as
			// "11.20ps".
			Step<TextFormating>("<TextFormating BaseVariable=\"Rise\" ActualValue=\"1.12E-11\" Unit=\"s\" />").ImplementPerformStep();
			Assert.Equal("11.20ps", Cfg("Rise"));
		}

		[Theory]
		[InlineData("CHAN3", "V max(3)")]
		[InlineData("FUNC4", "V max(f4)")]
		[InlineData("MATH1", "")]
		public void GetSearchString_AddsChannelSuffix(string channel, string expected)
		{
			Setup("");
			// The stale value proves that the MATH1 row writes an empty string rather than leaving
			// the variable as it was.
			Config.GetInstance().SetVariable("SearchString", "stale");
			Config.GetInstance().SetVariable("Chan", channel);
			Step<GetSearchString>("<GetSearchString Channel=\"%CFG:Chan%\" SearchString=\"V max\" />").ImplementPerformStep();
			Assert.Equal(expected, Cfg("SearchString"));
		}

		// 1537*(sd/mean)^2 <= n passes; upper-limit names take mean - 1.96 sd/sqrt(n), lower-limit names mean + 1.96 sd/sqrt(n).
		[Theory]
		[InlineData("0.01", "100", "UH", 0.49804, "Passed")]
		[InlineData("0.01", "100", "LM", 0.50196, "Passed")]
		[InlineData("0.1", "16", "VdiffTx_A", 0, "Failed")]
		public void CalculateStep_ConfidenceBoundWhenSamplesSuffice(string sd, string n, string location, double expected, string status)
		{
			Setup("");
			Evaluator.Instance.SetVar("Sd", sd);
			// Worked rows, with mean 0.5. For sd 0.01 and n 100, 1537*(0.02)^2 = 0.6148, which is
			// at most 100, so the check passes. The bound is 1.96*0.01/10 = 0.00196, giving
			// 0.49804 for UH and 0.50196 for LM. For sd 0.1 and n 16, 1537*(0.2)^2 = 61.48, which
			// exceeds 16, so the check fails and the location holds 0.
			Step<CalculateStep>("<CalculateStep StandardDeviation=\"%EV:Sd%\" Mean=\"0.5\" SampleSize=\"" + n + "\" ResultLocation=\"" + location + "\" />").ImplementPerformStep();
			Assert.Equal(expected, Var(location), 10);
			Assert.Equal(status, Cfg("CalulationStepStatus"));
		}

		[Theory]
		[InlineData("true", false)]
		[InlineData("false", true)]
		public void CancelTestStep_CancelsTestOrRun(string singleTest, bool runCancelled)
		{
			Setup("");
			// With singletest true only the test is cancelled, and RunCancelled stays false; with
			// false the whole run is cancelled too.
			Step<CancelTestStep>("<CancelTestStep singletest=\"" + singleTest + "\" />").ImplementPerformStep();
			Assert.True(Test.Current.IsCancelled());
			Assert.Equal(runCancelled, Test.Current.RunCancelled);
		}

		[Fact]
		public void SleepingStep_SleepsTheSubstitutedMilliseconds()
		{
			Setup("");
			Evaluator.Instance.SetVar("Wait", 300.0);
			Stopwatch watch = Stopwatch.StartNew();
			Step<SleepingStep>("<SleepingStep SleepCount=\"%EV:Wait%\" />").ImplementPerformStep();
			// The lower limit allows 5 ms of timer granularity below the 300 ms substituted from
			// %EV:Wait%, and the upper limit allows for a slow machine.
			Assert.InRange(watch.ElapsedMilliseconds, 295, 2000);
		}

		[Fact]
		public void SetSpecStep_ScopeModel_PublishesGrantedRateAndDepth()
		{
			Setup("");
			Step<SetSpecStep>("<SetSpecStep Type=\"ScopeModel\" />").ImplementPerformStep();
			Assert.Equal(40e9, Var("ScopeMaxSamplingRate"));
			// The minimum sampling time is the inverse of the rate: 1/40e9 = 2.5e-11 s.
			Assert.Equal(2.5e-11, Var("ScopeMinSamplingTime"));
			Assert.Equal(10050000, Var("ScopeMaxMemoryDepth"));
			Assert.Equal("AUTO", Scope.GetSetting(":ACQuire:POINts"));
		}

		[Theory]
		[InlineData("Gen I", "longname", "LFTP", 1.5e9, "Low Frequency Test Pattern")]
		[InlineData("Gen2i", "LongName", "XYZ", 3e9, "High Frequency Test Pattern")]
		[InlineData("Gen I", "GenOnly", "LBP", 1.5e9, "unchanged")]
		public void SetSpecStep_RateAndPatternName(string dut, string type, string pattern, double rate, string longName)
		{
			Setup("");
			Config.GetInstance().SetVariable("TestPatternLongName", "unchanged");
			Step<SetSpecStep>("<SetSpecStep DUT=\"" + dut + "\" Type=\"" + type + "\" TestPattern=\"" + pattern + "\" />").ImplementPerformStep();
			Assert.Equal(rate, Var("Nominal_DUT_DataRate"));
			// The unit interval is derived from the rate, for example 1/1.5e9 for Gen I. The
			// GenOnly row shows that the long pattern name is left untouched.
			Assert.Equal(1 / rate, Var("Nominal_DUT_UI"));
			Assert.Equal(longName, Cfg("TestPatternLongName"));
		}

		// Calibration must hold 0.04/0.06/0.21 (debug: every step from the upper to the lower boundary) and not have failed.
		[Theory]
		[InlineData("Disable", "Success", 0.0, false)]
		[InlineData("Disable", "Failed", 0.0, true)]
		[InlineData("Enable", "Success", 0.01, false)]
		[InlineData("Enable", "Success", 0.0, true)]
		public void Cust_XMLMessageBoxStep_CancelsWithoutCalibration(string debug, string status, double tableStep, bool cancelled)
		{
			Setup("");
			Config cfg = Config.GetInstance();
			cfg.SetVariable("VthreshDebugResponsetoInconsistent", debug);
			cfg.SetVariable("PulsegenCalibrationStatus", status);
			cfg.SetVariable("DebugCalibrationAndInterpolationStatus", "Success");
			cfg.SetVariable("VthreshDebugResponsetoInconsistentSteps", "0.01");
			Evaluator.Instance.SetVar("VthreshDebugResponsetoInconsistentStepsUpperBoundary", 0.21);
			Evaluator.Instance.SetVar("VthreshDebugResponsetoInconsistentStepsLowerBoundary", 0.04);
			Globals.PulsegenCalValueStatic = new Dictionary<double, double> { { 0.04, 0.1 }, { 0.06, 0.15 }, { 0.21, 0.5 } };
			// Fills the table at every 0.01 V from 0.05 to 0.20 with i/40 volts; 0.06 is rewritten
			// with the same 0.15. Together with 0.04 and 0.21 the table then holds 18 points, one
			// for each step between the boundaries. With tableStep 0 only the three points remain,
			// so the Enable row cancels.
			for (int i = 5; tableStep > 0 && i < 21; i++)
				Globals.PulsegenCalValueStatic[i / 100.0] = i / 40.0;
			using (Answerer answers = Answer("OK"))
			{
				Assert.True(Step<Cust_XMLMessageBoxStep>("<Cust_XMLMessageBoxStep attribUsage=\"VerifyPulsegenCalibrated_Response\" />").ImplementPerformStep());
				Assert.Equal(cancelled, Test.Current.IsCancelled());
				// A cancel must come with exactly one box, the calibration-data error; a run that
				// is not cancelled shows none.
				Assert.Equal(cancelled, answers.Shown.Count == 1 && answers.Shown[0].Contains("Error retrieving calibration data"));
			}
		}

		// Issue 9 item 14: the evaluated Title is the caption. Issue 12: Return answers with the default button.
		[Theory]
		[InlineData("OKCancel", Answerer.Return, true)]
		[InlineData("YesNoCancel", "No", false)]
		[InlineData("OK", "OK", false)]
		public void SATAMessageBoxStep_ShowsTitledBoxAndCancelsOnCancel(string type, string button, bool cancelled)
		{
			Setup("");
			Config.GetInstance().SetVariable("Lane", "Tx+");
			using (Answerer answers = Answer(button))
			{
				// DefaultButton Button2 is Cancel in an OKCancel box, so answering with Return
				// cancels the test. No in a YesNoCancel box does not cancel it.
				Assert.True(Step<SATAMessageBoxStep>("<SATAMessageBoxStep><Type>" + type + "</Type><Title>Probe %CFG:Lane%</Title>" +
					"<Message>Connect %CFG:Lane% to CHAN1</Message><DefaultButton>Button2</DefaultButton></SATAMessageBoxStep>").ImplementPerformStep());
				Assert.Equal("Connect Tx+ to CHAN1", answers.Shown[0]);
			}
			Assert.Equal("Probe Tx+", UserMsg.LastCaption);
			Assert.Equal(cancelled, Test.Current.IsCancelled());
		}

		[Fact]
		public void ShowDialog_ShowsInstructionWindowUntilOK()
		{
			Setup("");
			// A fresh Test gives the instruction window's title the test name "Squelch".
			Test.Current = new Test("Squelch");
			Config.GetInstance().SetVariable("Page", "help\\Drive_FERT_Attenuator.html");
			using (Answerer answers = AnswerForm<UserInstructions>("OK"))
			{
				Assert.True(Step<ShowDialog>("<ShowDialog><HtmlInstructions>%CFG:Page%</HtmlInstructions></ShowDialog>").ImplementPerformStep());
				Assert.Equal("Test Instructions for Squelch", answers.Shown[0]);
			}
		}

		[Fact]
		public void ShowDialog_RemoteTellsShowText()
		{
			Setup("");
			Config.GetInstance().SetVariable("Lane", "Tx+");
			// IsRemote is static and shared; the finally block resets it so that later tests are
			// not run as remote.
			RemoteAppUtils.IsRemote = true;
			try
			{
				using (Answerer answers = Answer("OK"))
				{
					Step<ShowDialog>("<ShowDialog><HtmlInstructions>help\\none.html</HtmlInstructions><ShowText>Connect %CFG:Lane%</ShowText></ShowDialog>").ImplementPerformStep();
					Assert.Equal("Connect Tx+", answers.Shown[0]);
				}
			}
			finally
			{
				RemoteAppUtils.IsRemote = false;
			}
		}

		[Fact]
		public void MyReportImageStep_ReportsTheTrialsImage()
		{
			Setup("");
			Test.Current.CurrentTrialNum = 2;
			Config.GetInstance().SetVariable("Eye_2", "Eye_2.png");
			Config.GetInstance().SetVariable("Vmax", "0.41 V");
			// With CurrentTrialNum 2, ImageFile "Eye" is resolved through the config variable
			// Eye_2, so the entry names "Eye_2.png".
			Assert.True(Step<MyReportImageStep>("<MyReportImageStep><ImageFile>Eye</ImageFile><ActualText>%CFG:Vmax%</ActualText>" +
				"<ActualDescriptor>Vmax</ActualDescriptor><ImageDescription>Eye diagram</ImageDescription><ImageCaption>Trial 2</ImageCaption></MyReportImageStep>").ImplementPerformStep());
			TestStepLib.Steps.ComplianceStep entry = Assert.Single(Test.Current.Results);
			Assert.Equal("Eye_2.png", entry.Imagefile);
			Assert.Equal("0.41 V", entry.ActualText);
			Assert.Equal("Trial 2", entry.ImageCaption);
			Assert.Equal("Eye diagram", entry.ReportImageDescription);
			Assert.True(entry.NeedImage);
		}

		[Fact]
		public void SnapShotStep_SavesScopeImageUnderTrialName()
		{
			// The reply is an IEEE block: "#", one length digit, the length 5, then five data
			// bytes. TestStep.ReadScopeImage parses it and saves "ABCDE" as Eye_1.png, named for
			// the default trial 1.
			string dir = Setup(":DISPlay:DATA? PNG => #15ABCDE");
			Step<SnapShotStep>("<SnapShotStep ImageDescription=\"Eye\" />").ImplementPerformStep();
			Assert.Equal("Eye_1.png", Cfg("Eye_1"));
			Assert.Equal("ABCDE", File.ReadAllText(Path.Combine(dir, "report", "Eye_1.png")));
		}

		[Theory]
		[InlineData("DIFFerential", true)]
		[InlineData("SINGle", false)]
		public void CheckProbeType_FailsOnWrongProbe(string chan3Type, bool ok)
		{
			Setup(":CHAN1:PROBe:STYPe? => SINGle\n:CHAN3:PROBe:STYPe? => " + chan3Type);
			Config.GetInstance().SetVariable("DutTxNeg", "CHAN3");
			using (Answerer answers = Answer("OK"))
			{
				// The probe with an empty Channel is skipped, since the log holds only two
				// queries. A probe with no Type is expected to be DIFF, so a SINGle reply on CHAN3
				// produces the mismatch line "expected DIFF, got SING".
				Assert.Equal(ok, Step<CheckProbeType>("<CheckProbeType><Probes><Probe Channel=\"CHAN1\" Description=\"Tx+\" Type=\"SING\" />" +
					"<Probe Channel=\"%CFG:DutTxNeg%\" Description=\"Tx-\" /><Probe Channel=\"\" /></Probes><Message>Use a differential probe.</Message></CheckProbeType>").ImplementPerformStep());
				Assert.Equal(ok ? 0 : 1, answers.Shown.Count);
				if (!ok)
					Assert.EndsWith("CHAN3\tDIFF\tSING\tTx-\nPlease change probe type accordingly before proceed.\nUse a differential probe.", answers.Shown[0]);
			}
			Assert.Equal(new[] { ":CHAN1:PROBE:STYPE?", ":CHAN3:PROBE:STYPE?" }, Scope.Log);
		}

		// Issue 18 item 16: a channel query that fails before any mismatch fails the check.
		[Fact]
		public void CheckProbeType_FailsWhenAChannelQueryFails()
		{
			// No reply is scripted for CHAN3, so its query fails after CHAN1 has matched; the
			// check must still return false and report an error.
			Setup(":CHAN1:PROBe:STYPe? => SINGle\n");
			using (Answerer answers = Answer("OK", "OK"))
			{
				Assert.False(Step<CheckProbeType>("<CheckProbeType><Probes><Probe Channel=\"CHAN1\" Type=\"SING\" />" +
					"<Probe Channel=\"CHAN3\" /></Probes></CheckProbeType>").ImplementPerformStep());
				Assert.StartsWith("Error Performing CheckProbeType.", answers.Shown[0]);
			}
		}
	}
}
