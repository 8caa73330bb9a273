using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Agilent.Velmevio.Apps.SATA2;
using TestStepLib;
using Xunit;
using static SATA2.Tests.TestHost;

namespace SATA2.Tests
{
	/// <summary>Jobs 48-52: squelch search, inter-burst gaps, the amplitude and gap stress steps, worst case.</summary>
	public class OOBStressTests
	{
		// Trigger period of the shipped OOB command files (:OUTP0:DIV +30720, 1.5 Gb/s).
		private const double T = 30720 * 6.666666666666666E-10;
		private const double Burst = 106.67e-9;

		private static string F(double v)
		{
			return v.ToString("R", CultureInfo.InvariantCulture);
		}

		private static string Replies(Dictionary<string, List<string>> replies)
		{
			StringBuilder text = new StringBuilder();
			foreach (KeyValuePair<string, List<string>> pair in replies)
				text.Append(pair.Key).Append(" => ").Append(string.Join(" ; ", pair.Value)).Append('\n');
			return text.ToString();
		}

		private static void Add(Dictionary<string, List<string>> replies, string query, double value)
		{
			if (!replies.ContainsKey(query))
				replies[query] = new List<string>();
			replies[query].Add(F(value));
		}

		// Scalar answers the detection setup reads: Tx legs 0.5 Vpp, trigger found, FUNC4 (the squared, filtered
		// difference) 0.4 Vpp, so the detection threshold is 0.27 * 0.4 V.
		private const string SetupReplies =
			":CHAN1:SCAL? => 0.05\n:CHAN3:SCAL? => 0.05\n:MEAS:VPP? CHAN1 => 0.5\n:MEAS:VMIN? CHAN1 => -0.25\n" +
			":MEAS:VMIN? CHAN3 => -0.25\n:TER? => +1\n:MEAS:VPP? CHAN4 => 1\n:MEAS:VMIN? CHAN4 => 0\n:MEAS:VMAX? CHAN4 => 1\n" +
			":MEAS:VPP? FUNC1 => 1\n:MEAS:VMIN? FUNC1 => -0.5\n:MEAS:VMAX? FUNC1 => 0.5\n:MEAS:VPP? FUNC2 => 0.25\n" +
			":MEAS:VMIN? FUNC2 => 0\n:MEAS:VMAX? FUNC2 => 0.25\n:MEAS:VPP? FUNC3 => 0.4\n:MEAS:VMIN? FUNC3 => 0\n" +
			":MEAS:VMAX? FUNC3 => 0.4\n:MEAS:VPP? FUNC4 => 0.4\n:MEAS:VMIN? FUNC4 => 0\n:MEAS:VMAX? FUNC4 => 0.4\n";

		/// <summary>
		/// The screen-by-screen answers a drive gives to Cust_OOBDriveHostCOMINITResponseDetection (5 us/div, first
		/// screen at 1 us, each next screen 300 ns after the last trigger edge): trigger edges every T from t = 0,
		/// and 2 us after each one a COMINIT of six 106.67 ns bursts and 320 ns gaps; gap `badGap` of answer
		/// `badAnswer` is `badWidth` long instead.
		/// </summary>
		private static string DriveCominitAnswers(double vpp, int badAnswer, int badGap, double badWidth)
		{
			string vt = (0.27 * vpp).ToString(CultureInfo.InvariantCulture);
			Dictionary<string, List<string>> replies = new Dictionary<string, List<string>>();
			double position = 1e-6;
			for (int k = 0; position < 2e-3; k++)
			{
				double start = k * T + 2e-6;
				for (int b = 0; b < 6; b++)
				{
					if (b == 0)
					{
						Add(replies, ":MEASure:TVOLt? " + vt + ",+1,FUNC4", start);
						Add(replies, ":MEASure:TVOLt? " + vt + ",-1,FUNC4", start + Burst);
						Add(replies, ":MEASure:TVOLt? 0,+1,CHAN4", (k + 1) * T);
					}
					Add(replies, ":MEASure:TVOLt? " + vt + ",+" + (b + 1) + ",FUNC4", start);
					Add(replies, ":MEASure:TVOLt? " + vt + ",-" + (b + 1) + ",FUNC4", start + Burst);
					start += Burst + (k == badAnswer && b == badGap ? badWidth : 320e-9);
				}
				position = (k + 1) * T + 300e-9;
			}
			return Replies(replies);
		}

		private static void Near(double expected, double actual)
		{
			Assert.InRange(actual, expected - 1e-12, expected + 1e-12);
		}

		private static List<string> Values(IEnumerable<string> log, string header)
		{
			return log.Where(c => c.StartsWith(header + " ")).Select(c => c.Substring(header.Length + 1)).ToList();
		}

		// Job 48. Vpp of FUNC4 as a DUT with its squelch at 0.1734 V gives it (Vpp = 11.64 V^-1 * ampl^2), in the
		// order the step probes: 0.2, 0.19, 0.18, 0.17 (coarse), then 0.17, 0.18, 0.175, 0.1725, 0.17375, 0.173125.
		[Fact]
		public void FindSquelchStep_WalksDownThenBisectsToSquelchAndUserRaisesItOneMillivolt()
		{
			Setup(":MEAS:VPP? FUNC4 => 0.4656 ; 0.4202 ; 0.3771 ; 0.3364 ; 0.3364 ; 0.3771 ; 0.3565 ; 0.3464 ; 0.3514 ; 0.3489",
				":SOUR:VOLT1:AMPL? => 0.2");
			using (new User(user =>
			{
				frmFineTunePulseGenAmpl window = user.Next<frmFineTunePulseGenAmpl>();
				user.Click(window, "cmdIncrease");
				user.Click(window, "cmdOK");
			}))
				Step<FindSquelchStep>("<FindSquelchStep DeviceName=\"pulsegen\" />").ImplementPerformStep();

			float[] expected = { 0.19f, 0.18f, 0.17f, 0.17f, 0.18f, 0.175f, 0.1725f, 0.17375f, 0.173125f, 0.174125f };
			List<string> volt1 = Values(Pulsegen.Log, ":SOUR:VOLT1:AMPL");
			List<string> volt2 = Values(Pulsegen.Log, ":SOUR:VOLT2:AMPL");
			Assert.Equal(expected.Length, volt1.Count);
			for (int i = 0; i < expected.Length; i++)
			{
				Assert.Equal(expected[i], float.Parse(volt1[i]), 4);
				Assert.Equal(volt1[i], volt2[i]);
			}
			Assert.Equal(10, Scope.Log.Count(c => c == ":MEAS:VPP? FUNC4"));
			Assert.Equal(":RUN", Scope.Log.Last());
		}

		// Issue 19 item 23: the walk down from 30 mV passes at 30 and 20 mV and leaves its range at 10 mV without a failing
		// reading; the bisection brackets from the start down: 0.01 fails, then 0.02, 0.015, 0.0175, 0.01625, 0.015625.
		[Fact]
		public void FindSquelchStep_BisectsBelowTheStartWhenTheWalkFindsNoFailure()
		{
			Setup(":MEAS:VPP? FUNC4 => 0.4 ; 0.4 ; 0.3 ; 0.4 ; 0.3 ; 0.4 ; 0.4 ; 0.3", ":SOUR:VOLT1:AMPL? => 0.03");
			using (new User(user => user.Click(user.Next<frmFineTunePulseGenAmpl>(), "cmdOK")))
				Step<FindSquelchStep>("<FindSquelchStep DeviceName=\"pulsegen\" />").ImplementPerformStep();
			Assert.Equal(8, Scope.Log.Count(c => c == ":MEAS:VPP? FUNC4"));
			Assert.Equal(0.015625, double.Parse(Values(Pulsegen.Log, ":SOUR:VOLT1:AMPL").Last(), CultureInfo.InvariantCulture), 6);
		}

		// Job 49 with issue 9 items 11 and 12: a COMINIT on CHAN1, six bursts of 40 edges a polarity (rising every
		// 2.667 ns, falling half a period later), gap 0 400 ns and the others 320 ns, then silence. With FirstEdgeOnly
		// left at its default "" the results are published, and the markers mark gap 0, the largest.
		[Fact]
		public void FindInterBurstGap_PublishesBurstsGapsAndMarksLargestGapZero()
		{
			const double P = 2.6667e-9;
			double[] start = new double[6];
			start[0] = 1e-6;
			for (int i = 1; i < 6; i++)
				start[i] = start[i - 1] + 40 * P + (i == 1 ? 400e-9 : 320e-9);
			StringBuilder replies = new StringBuilder(":MEASURE:TEDGE? => 9.99999E+37\n");
			for (int n = 0; n < 240; n++)
			{
				double t = start[n / 40] + (n % 40) * P;
				replies.Append(":MEASURE:TEDGE? MIDDLE,+" + (n + 1) + ",CHAN1 => " + F(t) + "\n");
				replies.Append(":MEASURE:TEDGE? MIDDLE,-" + (n + 1) + ",CHAN1 => " + F(t + P / 2) + "\n");
			}
			string dir = Setup(replies.ToString());
			for (int i = 0; i < 6; i++)
				Evaluator.Instance.SetVar("COMInitOOBBurst" + i, "unset");

			Step<FindInterBurstGap>("<FindInterBurstGap Channel=\"CHAN1\" OOB=\"COMInit\" VTop=\"0.15\" VBase=\"-0.15\" DUT=\"Drive\" />").ImplementPerformStep();

			Func<int, float> last = i => (float)(start[i] + 39.5 * P);
			Near(1e-6, Var("FirstEdgeTime"));
			for (int i = 0; i < 6; i++)
				Near(last(i) - (float)start[i], Var("COMInitOOBBurst" + i));
			for (int i = 0; i < 5; i++)
				Near((float)start[i + 1] - last(i), Var("COMInitOOBGap" + i));
			Near(last(5) - (float)start[0], Var("COMInitMaskScalingFactor"));
			Near(last(0), float.Parse(Values(Scope.Log, ":MARKER:X1POSITION").Last()));
			Near((float)start[1], float.Parse(Values(Scope.Log, ":MARKER:X2POSITION").Last()));
			// Issue 18 item 9, issue 19 item 22: rising edges (+n) are timed on the positive levels, falling ones on the
			// negative.
			string levels = "";
			foreach (string command in Scope.Log)
				if (command.StartsWith(":MEASURE:DEFINE TOPBASE"))
					levels = command;
				else if (command.StartsWith(":MEASURE:TEDGE?"))
					Assert.Equal(command.Contains(", +"), !levels.Contains("TOPBASE,-"));
			Assert.True(File.Exists(Path.Combine(dir, "report", "COMINITImage.png")));
			Assert.EndsWith("COMINITImage.png", Cfg("COMINITImage"));
		}

		[Fact]
		public void FindInterBurstGap_FirstEdgeOnlyStopsAfterTheFirstEdge()
		{
			string dir = Setup(":MEASURE:TEDGE? MIDDLE,+1,CHAN2 => 2.5E-06\n:MEASURE:TEDGE? MIDDLE,-1,CHAN2 => 2.1E-06\n");
			Evaluator.Instance.SetVar("COMWakeOOBGap0", "unset");
			Step<FindInterBurstGap>("<FindInterBurstGap Channel=\"CHAN2\" OOB=\"COMWake\" FirstEdgeOnly=\"true\" VTop=\"0.15\" VBase=\"-0.15\" />").ImplementPerformStep();
			Near(2.1e-6, Var("FirstEdgeTime"));
			Assert.Equal(2, Scope.Log.Count(c => c.StartsWith(":MEASURE:TEDGE?")));
			Assert.Equal("unset", Evaluator.Instance.Snapshot()["COMWakeOOBGap0"]);
			Assert.True(File.Exists(Path.Combine(dir, "report", "COMWAKEImage.png")));
		}

		[Fact]
		public void FindInterBurstGap_NoEdgeOnChannelTellsUserAndCancelsTest()
		{
			Setup(":MEASURE:TEDGE? => 9.99999E+37\n");
			using (Answerer user = Answer("OK"))
			{
				Step<FindInterBurstGap>("<FindInterBurstGap Channel=\"CHAN1\" OOB=\"COMInit\" VTop=\"0.15\" VBase=\"-0.15\" />").ImplementPerformStep();
				Assert.Contains("Could not find valid OOB signals", user.Shown[0]);
			}
			Assert.True(Test.Current.IsCancelled());
		}

		// Job 50: amplitude stress of a drive at 0.25 V: DUT prompt (OK), setup with the ideal COMINIT stimulus at the
		// generic 500 mV, manual test (the user picks Cancel = automated), then the COMINIT response detection over
		// 2 ms of trigger periods, each answered with a good COMINIT. Under a comma-decimal culture the instruments
		// still get and give dot decimals, and the plan's amplitude comes from a test variable.
		[Theory]
		[InlineData("en-US")]
		[InlineData("de-DE")]
		public void Cust_OOBSignalDetectionThreshold_RunsSetupManualAndDetectionToPass(string cultureName)
		{
			Setup(SetupReplies + DriveCominitAnswers(0.4, -1, 0, 0), "*IDN? => 81134A\n");
			SetCfg("StartedNonOOBTest", "false", "DoneStartedNonOOBTestEqualsFalseResetDUTForOOB", "false",
				"StartedOOBResponseDetectionSetup", "false", "OOBGapVThreshDetectionMode", "manual", "UserDebugMode", "False",
				"GenericScopeVppDiffSettings", "500", "DutTxPos", "CHAN1", "DutTxNeg", "CHAN3", "OOBResTestBurstTol", "0",
				"OOBResTestGapTol", "0", "VthreshDebugResponsetoInconsistent", "Disable", "OOBGapVthreshErrorMesssage", "old");
			Evaluator.Instance.SetVar("StressVampt", 0.25);
			InCulture(cultureName, () =>
			{
				using (Answerer user = Answer("OK", "Cancel"))
				{
					Step<Cust_OOBSignalDetectionThreshold>("<Cust_OOBSignalDetectionThreshold attribDesiredScopeVampt=\"%StressVampt%\" " +
						"attribOOBStimulus=\"COMINIT\" attribResponseReject=\"RESPONSE\" attribDevice=\"DRIVE\" attribUseAttenuator=\"false\" />")
						.ImplementPerformStep();
					Assert.Contains("Built In Selftest", user.Shown[0]);
					Assert.Contains("DRIVE responded consistently to In-Specification COMINIT", user.Shown[1]);
				}
			});
			Assert.Equal(0, Var("OOBVThreshResponseRejectStatus"));
			Assert.Equal(0.4, Var("tVoltVoltagePoint"));
			Assert.Equal(30720, Var("CurrentTriggerOutDivisor"));
			Assert.Equal("", Cfg("OOBGapVthreshErrorMesssage"));
			Assert.Equal("true", Cfg("StartedOOBResponseDetectionSetup"));
			// the command file's own 500 mV, then the setup amplitude; again the file's, then the stress amplitude
			Assert.Equal(new[] { "500mV", "500mV", "500mV", "250mV" }, Values(Pulsegen.Log, ":VOLT1"));
			Assert.Equal(":ARM:STOP", Pulsegen.Log.Last());
			Assert.Equal(98, Scope.Log.Count(c => c == ":MEASure:TVOLt? 0,+1,CHAN4"));
			Assert.Contains(":MEASure:TVOLt? 0.108,+6,FUNC4", Scope.Log);
		}

		// Job 51: gap stress with the ideal stimulus file, for a drive whose fourth COMINIT answer has a 400 ns
		// gap 2: setup, manual test (Cancel = automated), detection; the stress step reports the fail and its reason.
		[Fact]
		public void Cust_OOBGapDetectionWindows_RunsSetupManualAndDetectionToFailOnBadGap()
		{
			Setup(SetupReplies + DriveCominitAnswers(0.4, 3, 2, 400e-9), "*IDN? => 81134A\n");
			SetCfg("StartedNonOOBTest", "true", "DoneStartedNonOOBTestResetDUTForOOB", "false",
				"StartedOOBResponseDetectionSetup", "false", "OOBGapVThreshDetectionMode", "manual", "UserDebugMode", "True",
				"81134OOBVpp", "450", "DutTxPos", "CHAN1", "DutTxNeg", "CHAN3", "OOBResTestBurstTol", "0", "OOBResTestGapTol", "0",
				"ATFOOBResponseCMDFileArray", "false");
			using (Answerer user = Answer("OK", "Cancel"))
				Step<Cust_OOBGapDetectionWindows>("<Cust_OOBGapDetectionWindows attribDesiredGap=\"Ideal\" " +
					"attribOOBStimulus=\"COMINIT\" attribResponseReject=\"RESPONSE\" attribDevice=\"Drive\" />").ImplementPerformStep();

			Assert.Equal(1, Var("OOBGapResponseRejectStatus"));
			Assert.Contains("COMINIT Gap2 at OOB index count 3", Cfg("OOBGapVthreshErrorMesssage"));
			Assert.Equal(4, Scope.Log.Count(c => c == ":MEASure:TVOLt? 0,+1,CHAN4"));
			Assert.Equal(0.4, Var("tVoltVoltagePoint"));
			Assert.Equal("true", Cfg("DoneStartedNonOOBTestResetDUTForOOB"));
			Assert.Equal(new[] { "500mV", "450mV", "500mV", "450mV" }, Values(Pulsegen.Log, ":VOLT1"));
			Assert.Equal(2, Pulsegen.Log.Count(c => c.StartsWith(":DIG1:PATT:LDAT #47680c1555557")));
			Assert.Equal(":ARM:STOP", Pulsegen.Log.Last());
		}

		// The gap stress loads the stimulus named by the plan's gap (an ASR host's COMWAKE response has its own file);
		// in manual mode the user's verdict is the result and no detection runs.
		[Theory]
		[InlineData("HOST", "COMWAKE", "RESPONSE", "480", "HOST480nsRESPONSEOneCOMINITTail.CMD", "Yes", 0)]
		[InlineData("DRIVE", "COMWAKE", "REJECT", "175", "DRIVEHOST175nsREJECT.CMD", "No", 1)]
		public void Cust_OOBGapDetectionWindows_LoadsStimulusNamedByGapAndTakesManualVerdict(string device, string stimulus,
			string responseReject, string gap, string file, string verdict, int status)
		{
			string dir = Setup("", "*IDN? => 81134A\n");
			Directory.CreateDirectory(Path.Combine(dir, "config", "app", "81134", "OOB"));
			File.WriteAllText(Path.Combine(dir, "config", "app", "81134", "OOB", file), "*RST\n:DIG1:PATT:LDAT #14" + gap + "\n:OUTP0:DIV +30720\n");
			Settings.GetInstance().SetSetting("TestConfigDir", Path.Combine(dir, "config"));
			Evaluator.Instance.SetVar("tVoltVoltagePoint", 0.4);
			SetCfg("StartedNonOOBTest", "false", "DoneStartedNonOOBTestEqualsFalseResetDUTForOOB", "true",
				"StartedOOBResponseDetectionSetup", "true", "OOBGapVThreshDetectionMode", "manual", "HostASR", "Yes",
				"UserDebugMode", "False", "GenericScopeVppDiffSettings", "500", "ATFOOBResponseCMDFileArray", "false");
			using (Answerer user = Answer(verdict))
			{
				Step<Cust_OOBGapDetectionWindows>("<Cust_OOBGapDetectionWindows attribDesiredGap=\"" + gap + "\" attribOOBStimulus=\"" +
					stimulus + "\" attribResponseReject=\"" + responseReject + "\" attribDevice=\"" + device + "\" />").ImplementPerformStep();
				Assert.Contains(device + (status == 0 ? " responded" : " does not respond"), user.Shown[0]);
			}
			Assert.Equal(status, Var("OOBGapResponseRejectStatus"));
			Assert.Contains(":DIG1:PATT:LDAT #14" + gap, Pulsegen.Log);
			Assert.Equal(30720, Var("CurrentTriggerOutDivisor"));
			Assert.Equal(new[] { ":DIG" }, Scope.Log);
		}

		// Issue 9 item 10: with the ATF flag set, the step waits for ATFReady, polling every 2 s; set 2.5 s into the
		// wait, it is seen at the second poll (about 4 s), and consumed.
		[Fact]
		public void Cust_OOBGapDetectionWindows_AtfWaitPollsEveryTwoSecondsAndConsumesReady()
		{
			Setup("", ":OUTPUT0:DIV? => +45000\n");
			SetCfg("StartedNonOOBTest", "false", "DoneStartedNonOOBTestEqualsFalseResetDUTForOOB", "true",
				"StartedOOBResponseDetectionSetup", "true", "OOBGapVThreshDetectionMode", "none", "UserDebugMode", "False",
				"GenericScopeVppDiffSettings", "500", "ATFOOBResponseCMDFileArray", "true", "ATFReady", "false");
			Evaluator.Instance.SetVar("tVoltVoltagePoint", 0.4);
			Stopwatch waited = new Stopwatch();
			using (Answerer user = Answer("OK"))
			{
				Thread atf = new Thread(() =>
				{
					while (user.Shown.Count < 1)
						Thread.Sleep(10);
					waited.Start();
					Thread.Sleep(2500);
					SetCfg("ATFReady", "true");
				});
				atf.IsBackground = true;
				atf.Start();
				Step<Cust_OOBGapDetectionWindows>("<Cust_OOBGapDetectionWindows attribDesiredGap=\"480\" attribOOBStimulus=\"COMINIT\" " +
					"attribResponseReject=\"REJECT\" attribDevice=\"HOST\" />").ImplementPerformStep();
				waited.Stop();
				Assert.Contains("ATFOOBResponseCMDFileArray", user.Shown[0]);
			}
			Assert.InRange(waited.ElapsedMilliseconds, 2500, 5000);
			Assert.Equal("false", Cfg("ATFReady"));
			Assert.Equal(45000, Var("CurrentTriggerOutDivisor"));
			Assert.DoesNotContain("*IDN?", Pulsegen.Log);
		}

		// Job 52: gaps of a COMINIT against its 310.4-329.6 ns window (middle 320 ns): 313 and 327 ns lie equally far
		// out, and the earlier one stays the worst.
		[Fact]
		public void Cust_OOBWorstCaseCalculation_PublishesValueFurthestFromMiddleKeepingEarlierOnTie()
		{
			Setup("");
			Evaluator.Instance.SetVar("COMInitOOBGap1", "3.13E-07");
			Evaluator.Instance.SetVar("COMInitOOBGap2", "3.27E-07");
			Step<Cust_OOBWorstCaseCalculation>("<Cust_OOBWorstCaseCalculation attribOOBType=\"COMInit\" attribBurstGapOpt=\"Gap\" " +
				"attribUpperBound=\"329.6E-9\" attribLowerBound=\"310.4E-9\"><ParameterList><Params>3.2E-07</Params>" +
				"<Params>%COMInitOOBGap1%</Params><Params>%COMInitOOBGap2%</Params></ParameterList></Cust_OOBWorstCaseCalculation>")
				.ImplementPerformStep();
			Assert.Equal(3.13e-7, Var("COMInitWorstOOBGap"), 15);
		}

		[Fact]
		public void Cust_OOBWorstCaseCalculation_MoreThanTenValuesTellsErrorAndPublishesNothing()
		{
			Setup("");
			Evaluator.Instance.SetVar("COMWakeWorstOOBBurst", "unset");
			string items = string.Concat(Enumerable.Repeat("<Params>1.0E-07</Params>", 11));
			using (Answerer user = Answer("OK"))
			{
				Step<Cust_OOBWorstCaseCalculation>("<Cust_OOBWorstCaseCalculation attribOOBType=\"COMWake\" attribBurstGapOpt=\"Burst\" " +
					"attribUpperBound=\"109.9E-9\" attribLowerBound=\"103.5E-9\"><ParameterList>" + items + "</ParameterList></Cust_OOBWorstCaseCalculation>")
					.ImplementPerformStep();
				Assert.Contains("from Cust_OOBWorstCaseCalculation", user.Shown[0]);
			}
			Assert.Equal("unset", Evaluator.Instance.Snapshot()["COMWakeWorstOOBBurst"]);
		}
	}
}
