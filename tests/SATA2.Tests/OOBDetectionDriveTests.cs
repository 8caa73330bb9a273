using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Agilent.Velmevio.Apps.SATA2;
using TestStepLib;
using Xunit;
using static SATA2.Tests.TestHost;

namespace SATA2.Tests
{
	public class OOBDetectionDriveTests
	{
		const double Vpp = 0.4;
		const string None = "9.99999E+37";
		// The FUNC4 edge threshold as the steps write it into their queries: 27% of Vpp.
		static readonly string Vt = (0.27 * Vpp).ToString();
		const double Burst = 0.10667, ComInitGap = 0.32, ComWakeGap = 0.10667;

		// ---- The DUT and the scope screen walk (times in us) ----

		// Trigger edges every periodUs from t = 0 past the 2 ms record; edge `shifted` comes shiftUs late.
		static double[] Triggers(double periodUs, int shifted = -1, double shiftUs = 0)
		{
			return Enumerable.Range(0, (int)(2200 / periodUs) + 2).Select(k => (k * periodUs + (k == shifted ? shiftUs : 0)) * 1e-6).ToArray();
		}

		// One OOB sequence: 6 bursts with the given gap between them (high and low times in turn).
		static double[] Seq(double gapUs)
		{
			return Enumerable.Range(0, 11).Select(i => i % 2 == 0 ? Burst : gapUs).ToArray();
		}

		static double[] Cat(params double[][] parts)
		{
			return parts.SelectMany(p => p).ToArray();
		}

		// Signed FUNC4 edge numbers asked (rising +n, falling -n) for edges from..to.
		static int[] Edges(int from, int to)
		{
			return Enumerable.Range(from, to - from + 1).SelectMany(n => new[] { n, -n }).ToArray();
		}

		/// <summary>
		/// The scope's replies to a detection step that walks the record one trigger pulse at a time. Screen 0 starts at
		/// 1 us, every later one 300 ns after the trigger edge found on the screen before; a screen spans 10 divisions of
		/// scaleUs. The FUNC4 envelope after trigger edge k is dut(k): a delay, then high and low times in turn. Per
		/// screen the step asks the first CHAN4 edge and the FUNC4 edges in `asks` (repeats included), on screen 0 also
		/// those in `firstAsks`; an edge not on the screen answers 9.99999E+37.
		/// </summary>
		static string Replies(double[] trig, Func<int, double[]> dut, double scaleUs, int[] asks, params int[] firstAsks)
		{
			List<double> rise = new List<double>(), fall = new List<double>();
			for (int k = 0; k < trig.Length; k++)
			{
				double t = trig[k];
				double[] d = dut(k);
				for (int i = 0; i < d.Length; i++)
					(i % 2 == 0 ? rise : fall).Add(t += d[i] * 1e-6);
			}
			Dictionary<string, List<string>> replies = new Dictionary<string, List<string>>();
			Action<string, double> add = (key, value) =>
			{
				if (!replies.ContainsKey(key))
					replies[key] = new List<string>();
				replies[key].Add(value > 1 ? None : value.ToString("R", CultureInfo.InvariantCulture));
			};
			double pos = 1e-6;
			for (bool first = true; pos < 2e-3; first = false)
			{
				double end = pos + 10 * scaleUs * 1e-6, start = pos;
				double cur = trig.Where(t => t > start && t <= end).DefaultIfEmpty(1e38).First();
				add("0,+1,CHAN4", cur);
				foreach (int n in (first ? firstAsks.Concat(asks) : asks))
					add(Vt + "," + (n > 0 ? "+" : "") + n + ",FUNC4",
						(n > 0 ? rise : fall).Where(t => t >= start && t <= end).Skip(Math.Abs(n) - 1).DefaultIfEmpty(1e38).First());
				pos = cur + 300e-9;
			}
			return string.Join("\n", replies.Select(r => ":MEAS:TVOL? " + r.Key + " => " + string.Join(" ; ", r.Value)));
		}

		// Host side of a detection run: tolerances, the trigger divisor the orchestrators publish, a cleared error text.
		static void Prepare(string scopeReplies, int divisor, int speedNegotiationTolUs = 0)
		{
			Setup(scopeReplies);
			foreach (string tol in new[] { "OOBResTestBurstTol", "OOBResTestGapTol" })
				Config.GetInstance().SetVariable(tol, "0");
			Config.GetInstance().SetVariable("OOBSpeedNegotiationGapTol", speedNegotiationTolUs.ToString());
			Config.GetInstance().SetVariable("OOBGapVthreshErrorMesssage", "");
			Evaluator.Instance.SetVar("CurrentTriggerOutDivisor", divisor);
		}

		static T Joined<T>(T step) where T : TestStepLib.Steps.TestStep
		{
			step.SetObjRefs(Evaluator.Instance, Test.Current);
			step.ImplementPerformStep();
			return step;
		}

		static int Asked(string query)
		{
			return Scope.Log.Count(c => c.StartsWith(query));
		}

		// Trigger pulses a step walks (one per screen) until its screen passes 2 ms.
		static int Walked(int periodUs)
		{
			return (int)Math.Ceiling(2000.0 / periodUs);
		}

		// ---- Job 53: Cust_AskUserPutDUTIntoOOBMode ----

		[Theory]
		[InlineData("true", "DoneStartedNonOOBTestResetDUTForOOB", "DoneStartedNonOOBTestEqualsFalseResetDUTForOOB")]
		[InlineData("false", "DoneStartedNonOOBTestEqualsFalseResetDUTForOOB", "DoneStartedNonOOBTestResetDUTForOOB")]
		public void Cust_AskUserPutDUTIntoOOBMode_AsksOncePerRunThenSetsItsFlag(string startedNonOOB, string flag, string otherFlag)
		{
			Setup("");
			Config cfg = Config.GetInstance();
			cfg.SetVariable("StartedNonOOBTest", startedNonOOB);
			cfg.SetVariable(flag, "false");
			cfg.SetVariable(otherFlag, "false");
			TestHost.Answerer answers;
			using (answers = Answer("OK", "OK"))
			{
				Cust_Statics.Cust_AskUserPutDUTIntoOOBModeStatic(Evaluator.Instance, Test.Current);
				Cust_Statics.Cust_AskUserPutDUTIntoOOBModeStatic(Evaluator.Instance, Test.Current);
			}
			Assert.Equal(1, answers.Shown.Count);
			Assert.Contains("Far End Retimed Mode", answers.Shown[0]);
			Assert.Equal("true", Cfg(flag));
			Assert.Equal("false", Cfg(otherFlag));
			Assert.False(Test.Current.IsCancelled());
		}

		[Fact]
		public void Cust_AskUserPutDUTIntoOOBMode_CancelCancelsTheTest()
		{
			Setup("");
			Config.GetInstance().SetVariable("StartedNonOOBTest", "false");
			Config.GetInstance().SetVariable("DoneStartedNonOOBTestEqualsFalseResetDUTForOOB", "false");
			using (Answer("Cancel"))
				Cust_Statics.Cust_AskUserPutDUTIntoOOBModeStatic(Evaluator.Instance, Test.Current);
			Assert.True(Test.Current.IsCancelled());
		}

		// ---- Job 54: Cust_OOBGapVThreshDetectionManualTest ----

		[Theory]
		[InlineData("RESPONSE", "Yes", 0, 0, "Drive responded consistently to In-Specification COMINIT")]
		[InlineData("REJECT", "No", 1, 0, "Drive does not respond(reject) consistently to Out-of-Specification COMINIT")]
		[InlineData("RESPONSE", "Cancel", 1, 1, "Cancel = Automated Testing")]
		public void Cust_OOBGapVThreshDetectionManualTest_UsersVerdictGivesStatus(string responseReject, string button, double status, double autoManual, string text)
		{
			Setup("");
			Cust_OOBGapVThreshDetectionManualTest step;
			TestHost.Answerer answers;
			using (answers = Answer(button))
				step = Joined(new Cust_OOBGapVThreshDetectionManualTest("Drive", responseReject, "COMINIT"));
			Assert.Contains(text, answers.Shown[0]);
			Assert.Equal(status, step.OOBResponseRejectStatus);
			Assert.Equal(autoManual, step.OOBAutoManual);
			Assert.Equal(new[] { ":DIG" }, Scope.Log);
		}

		// ---- Job 55: Cust_OOBResponseDetectionSetup ----

		const string SetupReplies = ":CHAN1:SCAL? => 0.05\n:CHAN3:SCAL? => 0.05\n:MEAS:VPP? CHAN1 => 0.4\n" +
			":MEAS:VMIN? CHAN1 => 0.1\n:MEAS:VMIN? CHAN3 => 0.1\n:MEAS:VPP? CHAN4 => 1\n:MEAS:VMIN? CHAN4 => 0\n:MEAS:VMAX? CHAN4 => 1\n" +
			":MEAS:VPP? FUNC1 => 0.8\n:MEAS:VMIN? FUNC1 => -0.4\n:MEAS:VMAX? FUNC1 => 0.4\n:MEAS:VPP? FUNC2 => 0.64\n:MEAS:VMIN? FUNC2 => 0\n" +
			":MEAS:VMAX? FUNC2 => 0.64\n:MEAS:VPP? FUNC3 => 0.5\n:MEAS:VMIN? FUNC3 => 0\n:MEAS:VMAX? FUNC3 => 0.5\n:MEAS:VPP? FUNC4 => 0.4\n" +
			":MEAS:VMIN? FUNC4 => 0\n:MEAS:VMAX? FUNC4 => 0.4\n";

		static Cust_OOBResponseDetectionSetup RunSetup(string ter)
		{
			Setup(SetupReplies + ":TER? => " + ter);
			Config.GetInstance().SetVariable("DutTxPos", "CHAN1");
			Config.GetInstance().SetVariable("DutTxNeg", "CHAN3");
			Config.GetInstance().SetVariable("StartedOOBResponseDetectionSetup", "false");
			return Joined(new Cust_OOBResponseDetectionSetup());
		}

		[Fact]
		public void Cust_OOBResponseDetectionSetup_ScalesFromRepliesAndMeasuresFunc4Vpp()
		{
			Cust_OOBResponseDetectionSetup step = RunSetup("+1");
			Assert.Equal(0.4, step.DutTxDiffSquareLPF2VppPub);
			List<string> log = Scope.Log;
			// Pos Vpp 0.4 V, Vbase 0.1 V: 0.06 V/div, offset 0.3 V; first diff range 2 x 50 mV x 8; FUNC4 range 2.67 x Vpp.
			foreach (string command in new[] { ":CHAN1:SCAL 0.06", ":CHAN3:OFFSET 0.3", ":FUNC1:VERTICAL:RANGE 0.8", ":FUNC1:RANGE 1.04", ":FUNC4:RANGE 1.068", ":FUNCtion4:LOWPass FUNCTION3,350E+6" })
				Assert.Contains(command, log);
			Assert.True(log.LastIndexOf(":TRIGger:EDGE:SOURCE Channel4") > log.IndexOf(":TER?"));
			Assert.Equal("true", Cfg("StartedOOBResponseDetectionSetup"));
			Assert.False(Test.Current.IsCancelled());
		}

		[Fact]
		public void Cust_OOBResponseDetectionSetup_NoTriggerTellsAndCancels()
		{
			Cust_OOBResponseDetectionSetup step;
			TestHost.Answerer answers;
			using (answers = Answer("OK"))
				step = RunSetup("+0");
			Assert.Contains("OOB Signal Trigger not found", answers.Shown[0]);
			Assert.True(Test.Current.IsCancelled());
			Assert.Equal(0, step.DutTxDiffSquareLPF2VppPub);
			Assert.Equal("true", Cfg("StartedOOBResponseDetectionSetup"));
		}

		// ---- Job 56: Cust_OOBDriveHostCOMINITResponseDetection (5 us/div, trigger every 45 us = divisor 67500) ----

		static readonly int[] ComInitAsks = Edges(1, 1).Concat(Edges(1, 6)).ToArray();

		// The drive answers COMINIT with COMINIT; a host without ASR answers with COMWAKE (the orchestrators' two uses);
		// a trigger every 10 us gives more trigger pulses than the 150 the arrays start with.
		[Theory]
		[InlineData("COMINIT", ComInitGap, 45)]
		[InlineData("COMWAKE", ComWakeGap, 45)]
		[InlineData("COMINIT", ComInitGap, 10)]
		public void Cust_OOBDriveHostCOMINITResponseDetection_OneSequencePerTriggerPulsePasses(string type, double gapUs, int periodUs)
		{
			Prepare(Replies(Triggers(periodUs), k => Cat(new[] { 2.0 }, Seq(gapUs)), 5, ComInitAsks), periodUs * 1500);
			Cust_OOBDriveHostCOMINITResponseDetection step = Joined(new Cust_OOBDriveHostCOMINITResponseDetection(Vpp, type));
			Assert.Equal(0, step.OOBResponseStatus);
			Assert.Equal("", Cfg("OOBGapVthreshErrorMesssage"));
			// Every trigger pulse walked until the screen passed 2 ms, then the wide view restored.
			Assert.Equal(Walked(periodUs), Asked(":MEASure:TVOLt? 0,+1,CHAN4"));
			Assert.Equal(Walked(periodUs), Asked(":MEASure:TVOLt? " + Vt + ",-6,FUNC4"));
			Assert.Equal(new[] { ":TIMebase:POSition 0", ":TIMebase:scale 200E-6" }, Scope.Log.Skip(Scope.Log.Count - 2));
		}

		[Theory]
		[InlineData(3, 0.34, -1, "Inconsistency detected while expecting COMINIT Gap0 at OOB index count 3 with after Low Passed Filter detected gap width of 340.00e-09s")]
		[InlineData(3, 0.30, -1, "COMINIT Gap0 at OOB index count 3 with after Low Passed Filter detected gap width of 300.00e-09s")]
		// Issue 9 item 18: the pulse number is the trigger pulse counted (4), not the edge index last used (6).
		[InlineData(-1, 0, 5, "Inconsistency detected at trigger pulse number 4")]
		public void Cust_OOBDriveHostCOMINITResponseDetection_FailsNamingTheBadGapOrTriggerPulse(int badPeriod, double gapUs, int lateTrigger, string error)
		{
			Prepare(Replies(Triggers(45, lateTrigger, 3), k => Cat(new[] { 2.0 }, Seq(k == badPeriod ? gapUs : ComInitGap)), 5, ComInitAsks), 67500);
			Cust_OOBDriveHostCOMINITResponseDetection step = Joined(new Cust_OOBDriveHostCOMINITResponseDetection(Vpp, "COMINIT"));
			Assert.Equal(1, step.OOBResponseStatus);
			Assert.EndsWith(error, Cfg("OOBGapVthreshErrorMesssage"));
			Assert.Equal(Math.Max(badPeriod, lateTrigger - 1) + 1, Asked(":MEASure:TVOLt? 0,+1,CHAN4"));
		}

		// ---- Job 57: Cust_OOBDriveCOMWAKEResponseDetection (14 us/div, trigger every 80 us = divisor 120000) ----

		static Func<int, double[]> ComInitComWakeSn(double snUs, bool wakeFirst = false)
		{
			double[] first = Seq(wakeFirst ? ComWakeGap : ComInitGap), second = Seq(wakeFirst ? ComInitGap : ComWakeGap);
			return k => Cat(new[] { 2.0 }, first, new[] { 1.0 }, second, new[] { 1.0, snUs });
		}

		static Cust_OOBDriveCOMWAKEResponseDetection RunComWakeResponse(Func<int, double[]> dut, int periodUs = 80, int speedNegotiationTolUs = 0)
		{
			Prepare(Replies(Triggers(periodUs), dut, 14, Edges(1, 1).Concat(Edges(1, 13)).ToArray()), periodUs * 1500, speedNegotiationTolUs);
			return Joined(new Cust_OOBDriveCOMWAKEResponseDetection(Vpp, ""));
		}

		// A trigger every 13 us (speed negotiation 5 us, within a 50 us tolerance) gives more trigger pulses than the
		// 150 the arrays start with.
		[Theory]
		[InlineData(80, 60, 0)]
		[InlineData(13, 5, 50)]
		public void Cust_OOBDriveCOMWAKEResponseDetection_CominitComwakeAndSpeedNegotiationPass(int periodUs, double snUs, int speedNegotiationTolUs)
		{
			Cust_OOBDriveCOMWAKEResponseDetection step = RunComWakeResponse(ComInitComWakeSn(snUs), periodUs, speedNegotiationTolUs);
			Assert.Equal(0, step.OOBResponseStatus);
			Assert.Equal(Walked(periodUs), Asked(":MEASure:TVOLt? 0,+1,CHAN4"));
			Assert.Equal(Walked(periodUs), Asked(":MEASure:TVOLt? " + Vt + ",-13,FUNC4"));
		}

		[Theory]
		[InlineData(50, false, "Speed Negotiation pulse number 0. Detected Speed Negotiation Boundary Width is")]
		[InlineData(60, true, "expecting COMINIT Gap0 at OOB index count 0")]
		public void Cust_OOBDriveCOMWAKEResponseDetection_ShortSpeedNegotiationOrWrongOrderFails(double snUs, bool wakeFirst, string error)
		{
			Cust_OOBDriveCOMWAKEResponseDetection step = RunComWakeResponse(ComInitComWakeSn(snUs, wakeFirst));
			Assert.Equal(1, step.OOBResponseStatus);
			Assert.Contains(error, Cfg("OOBGapVthreshErrorMesssage"));
			Assert.Equal(1, Asked(":MEASure:TVOLt? 0,+1,CHAN4"));
		}

		// ---- Job 58: Cust_OOBDriveCOMWAKERejectionDetection (15 us/div, trigger every 80 us) ----

		// A trigger every 10 us gives more trigger pulses than the 150 the arrays start with.
		[Theory]
		[InlineData(80, false, 0, "")]
		[InlineData(80, true, 1, "No Rising or Falling Edge should be detected after COMINIT verification. Possible occurence of COMWAKE or Speed Negotiation Sequence")]
		[InlineData(10, false, 0, "")]
		public void Cust_OOBDriveCOMWAKERejectionDetection_PassesOnlyWhenNothingFollowsCominit(int periodUs, bool wakesInPeriod2, double status, string error)
		{
			Prepare(Replies(Triggers(periodUs), k => Cat(new[] { 2.0 }, Seq(ComInitGap), wakesInPeriod2 && k == 2 ? Cat(new[] { 1.0 }, Seq(ComWakeGap)) : new double[0]),
				15, Edges(1, 1).Concat(Edges(1, 7)).ToArray(), 1), periodUs * 1500);
			Cust_OOBDriveCOMWAKERejectionDetection step = Joined(new Cust_OOBDriveCOMWAKERejectionDetection(Vpp, ""));
			Assert.Equal(status, step.OOBRejectStatus);
			Assert.Equal(error, Cfg("OOBGapVthreshErrorMesssage"));
			Assert.Equal(wakesInPeriod2 ? 3 : Walked(periodUs), Asked(":MEASure:TVOLt? 0,+1,CHAN4"));
		}
	}
}
