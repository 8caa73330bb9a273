using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Agilent.Velmevio.Apps.SATA2;
using TestStepLib;
using TestStepLib.Steps;
using Xunit;
using static SATA2.Tests.TestHost;

namespace SATA2.Tests
{
	/// <summary>
	/// The OOB detection steps of jobs 59-65, run as their orchestrators run them (new X(Vpp, type), SetObjRefs,
	/// ImplementPerformStep) against a scope whose replies are those of a DUT with the given bursts and gaps.
	/// </summary>
	public class OOBDetectionHostTests
	{
		const double Burst = 106.67e-9, Cominit = 320e-9, Comwake = 106.67e-9, Vpp = 0.4, NoEdge = 9.99999E+37;
		static readonly string Vt = (0.27 * Vpp).ToString();

		// A DUT on the scope: FUNC4 envelope edges (rising at a burst's start, falling at its end) and the CHAN4
		// trigger's rising 0 V crossings, all in seconds from the trigger of the capture.
		class Dut
		{
			public readonly List<double> Rise = new List<double>(), Fall = new List<double>(), Trigs = new List<double>();
			public double FloorVpp = 0.002;

			// Six bursts from start with these five gaps between them.
			public Dut Seq(double start, double[] gaps)
			{
				for (int i = 0; i < 6; start += Burst + (i < 5 ? gaps[i] : 0), i++)
					Pulse(start, Burst);
				return this;
			}

			public Dut Pulse(double start, double width)
			{
				Rise.Add(start);
				Fall.Add(start + width);
				return this;
			}

			// What TVOLt answers on the screen [pos, pos + 10 div]: edge n (rising n > 0, falling n < 0) counted
			// from the screen's left, or the scope's no-edge value.
			public double Edge(double pos, double div, int n)
			{
				List<double> on = (n > 0 ? Rise : Fall).Where(t => t >= pos && t <= pos + 10 * div).OrderBy(t => t).ToList();
				return Math.Abs(n) <= on.Count ? on[Math.Abs(n) - 1] : NoEdge;
			}

			public double Trig(double pos, double div)
			{
				return Trigs.Where(t => t >= pos && t <= pos + 10 * div).DefaultIfEmpty(NoEdge).Min();
			}
		}

		static double[] Gaps(double gap)
		{
			return Enumerable.Repeat(gap, 5).ToArray();
		}

		// Trigger period k (edge at k·period - 5 ns) holds a sequence with gaps(k) from 2 µs after the trigger and,
		// when extra > 0, an envelope-high burst of that width 1 µs after the sequence (speed negotiation).
		static Dut Periodic(double period, Func<int, double[]> gaps, double extra = 0)
		{
			Dut dut = new Dut();
			for (int k = 0; k * period < 2.2e-3; k++)
			{
				dut.Trigs.Add(k * period - 5e-9);
				dut.Seq(k * period + 2e-6, gaps(k));
				if (extra > 0)
					dut.Pulse(k * period + 3e-6 + 6 * Burst + gaps(k).Sum(), extra);
			}
			return dut;
		}

		// Reply file: per query, its replies in the order asked.
		class Replies
		{
			readonly Dictionary<string, List<string>> mReplies = new Dictionary<string, List<string>>();

			public void Add(string query, double value)
			{
				if (!mReplies.ContainsKey(query))
					mReplies[query] = new List<string>();
				mReplies[query].Add(value.ToString("R", CultureInfo.InvariantCulture));
			}

			public void Edge(Dut dut, double pos, double div, int n)
			{
				Add(":MEASure:TVOLt? " + Vt + "," + n.ToString("+0;-0") + ",FUNC4", dut.Edge(pos, div, n));
			}

			public string Text
			{
				get { return string.Concat(mReplies.Select(e => e.Key + " => " + string.Join(" ; ", e.Value) + "\n")); }
			}
		}

		// Replies a trigger-walk step gets: per screen its queries in order ("T" the trigger edge, "+n"/"-n" FUNC4
		// edge n); the next screen starts 300 ns past the trigger edge found, until 2 ms.
		static string TriggerWalk(Dut dut, double div, double pos, string perScreen)
		{
			Replies r = new Replies();
			while (pos < 2e-3)
			{
				double trig = dut.Trig(pos, div);
				foreach (string q in perScreen.Split(' '))
					if (q == "T")
						r.Add(":MEASure:TVOLt? 0,+1,CHAN4", trig);
					else
						r.Edge(dut, pos, div, int.Parse(q));
				pos = trig + 300e-9;
			}
			return r.Text;
		}

		// Replies a window-scan step gets (5 µs/div from pos): a window without a FUNC4 edge is measured for Vpp and
		// the next starts 40 µs on; one with an edge is read as a sequence from 5 µs before it, the next window then
		// starting 5 µs after its 6th burst.
		static string WindowScan(Dut dut, double pos)
		{
			Replies r = new Replies();
			r.Add(":TIMEBASE:RANGE?", 50e-6);
			r.Edge(dut, pos, 5e-6, 1);
			r.Add(":MEASure:TVOLt? 0,+1,CHAN4", dut.Trig(pos, 5e-6));
			while (pos < 2e-3)
			{
				double first = dut.Edge(pos, 5e-6, 1);
				if (first == NoEdge)
				{
					r.Add(":Measure:Vpp? FUNC4", dut.FloorVpp);
					pos += 40e-6;
				}
				else
				{
					pos = first - 5e-6;
					for (int n = 1; n <= 6; n++)
					{
						r.Edge(dut, pos, 5e-6, n);
						r.Edge(dut, pos, 5e-6, -n);
					}
					pos = dut.Edge(pos, 5e-6, -6) + 5e-6;
				}
				r.Edge(dut, pos, 5e-6, 1);
			}
			return r.Text;
		}

		// Runs a detection step with the given scope replies and trigger-out divisor, tolerances 0 but the speed
		// negotiation's given one.
		static T Run<T>(T step, string replies, int divisor = 45000, int speedNegotiationTolUs = 0) where T : TestStep
		{
			Setup(replies);
			Config cfg = Config.GetInstance();
			foreach (string tol in new[] { "OOBResTestBurstTol", "OOBResTestGapTol" })
				cfg.SetVariable(tol, "0");
			cfg.SetVariable("OOBSpeedNegotiationGapTol", speedNegotiationTolUs.ToString());
			cfg.SetVariable("OOBGapVthreshErrorMesssage", "");
			Evaluator.Instance.SetVar("CurrentTriggerOutDivisor", divisor);
			step.SetObjRefs(Evaluator.Instance, Test.Current);
			step.ImplementPerformStep();
			return step;
		}

		static int Count(string prefix)
		{
			return Scope.Log.Count(c => c.StartsWith(prefix));
		}

		// Trigger pulses a trigger-walk step walks (one per screen) until its screen passes 2 ms.
		static int Walked(int periodUs)
		{
			return (int)Math.Ceiling(2000.0 / periodUs);
		}

		const string SixBursts = "+1 -1 +2 -2 +3 -3 +4 -4 +5 -5 +6 -6";

		// Job 59: up to AsyncCOMINITTol valid COMINITs pass; one more, or a COMINIT with a gap out of its window, fails.
		[Theory]
		[InlineData(2, 320, 0, "")]
		[InlineData(1, 320, 1, "COMINIT Detected: 2 COMINIT Threshold: 1")]
		[InlineData(2, 350, 1, "expecting COMINIT Gap2 at OOB index count 1")]
		public void Cust_OOBDriveHostASRCOMINITRejectionDetection_CountsCOMINITsAgainstTolerance(int tol, double secondGap2Ns, int status, string message)
		{
			Config.GetInstance().SetVariable("AsyncCOMINITTol", tol.ToString());
			double[] gaps = Gaps(Cominit);
			gaps[2] = secondGap2Ns * 1e-9;
			Dut dut = new Dut().Seq(500e-6, Gaps(Cominit)).Seq(1200e-6, gaps);
			var step = Run(new Cust_OOBDriveHostASRCOMINITRejectionDetection(Vpp, "COMINIT"), WindowScan(dut, 1e-6));
			Assert.Equal(status, step.OOBRejectStatus);
			Assert.Contains(message, Cfg("OOBGapVthreshErrorMesssage"));
			Assert.Contains(":TIMebase:POSition " + (1200e-6 - 5e-6), Scope.Log);
			if (status == 0)
				Assert.Contains(":TIMebase:POSition " + (dut.Fall[5] + 5e-6), Scope.Log);
		}

		// 160 COMINITs 12 µs apart within a tolerance of 200, more than the 150 the array starts with: all are read.
		[Fact]
		public void Cust_OOBDriveHostASRCOMINITRejectionDetection_CountsMoreThan150COMINITsWithinTolerance()
		{
			Config.GetInstance().SetVariable("AsyncCOMINITTol", "200");
			Dut dut = new Dut();
			for (int k = 0; k < 160; k++)
				dut.Seq(10e-6 + k * 12e-6, Gaps(Cominit));
			var step = Run(new Cust_OOBDriveHostASRCOMINITRejectionDetection(Vpp, "COMINIT"), WindowScan(dut, 1e-6));
			Assert.Equal(0, step.OOBRejectStatus);
			Assert.Contains(":TIMebase:POSition " + (dut.Fall[6 * 160 - 1] + 5e-6), Scope.Log);
		}

		// Job 60 (issue 13): the gap-window orchestrator checks a non-ASR host's COMINIT rejection: a flat FUNC4 passes
		// after 50 windows of 50 µs; 8 mV of swing or any edge fails.
		[Theory]
		[InlineData(0.002, false, 0, "")]
		[InlineData(0.02, false, 1, "Possible OOB Signal Presence Detected")]
		[InlineData(0.002, true, 1, "Possible OOB Signal Edge Detected")]
		public void Cust_OOBGapDetectionWindows_NonASRHostCOMINITRejectRejectsAnyOOBActivity(double floorVpp, bool cominit, int status, string message)
		{
			Dut dut = new Dut { FloorVpp = floorVpp };
			if (cominit)
				dut.Seq(900e-6, Gaps(Cominit));
			Setup(WindowScan(dut, 1.2e-6), "*IDN? => 81134A\n:OUTPUT0:DIV? => +45000\n");
			SetCfg("StartedNonOOBTest", "false", "DoneStartedNonOOBTestEqualsFalseResetDUTForOOB", "true", "StartedOOBResponseDetectionSetup", "true",
				"OOBGapVThreshDetectionMode", "auto", "HostASR", "No", "UserDebugMode", "False", "GenericScopeVppDiffSettings", "500",
				"ATFOOBResponseCMDFileArray", "false", "OOBGapVthreshErrorMesssage", "");
			Evaluator.Instance.SetVar("tVoltVoltagePoint", Vpp);
			Step<Cust_OOBGapDetectionWindows>("<Cust_OOBGapDetectionWindows attribDesiredGap=\"Ideal\" attribOOBStimulus=\"COMINIT\" " +
				"attribResponseReject=\"REJECT\" attribDevice=\"Host\" />").ImplementPerformStep();
			Assert.Equal(status, Var("OOBGapResponseRejectStatus"));
			Assert.Contains(message, Cfg("OOBGapVthreshErrorMesssage"));
			if (status == 0)
				Assert.Equal(50, Count(":Measure:Vpp? FUNC4"));
		}

		// Job 61 (and issue 9 item 18): types must alternate per trigger period; a trigger pulse of the wrong width
		// names the pulse's number. A trigger every 10 µs gives more trigger pulses than the 150 the arrays start with.
		[Theory]
		[InlineData(30, true, 0, 0, "")]
		[InlineData(30, false, 0, 1, "expecting COMWAKE Gap0 at OOB index count 1")]
		[InlineData(30, true, 2e-6, 1, "Inconsistency detected at trigger pulse number 2")]
		[InlineData(10, true, 0, 0, "")]
		public void Cust_OOBHostASRCOMINITResponseDetection_NeedsAlternatingTypesPerTriggerPulse(int periodUs, bool alternate, double trig3Late, int status, string message)
		{
			Dut dut = Periodic(periodUs * 1e-6, k => Gaps(alternate && k % 2 == 1 ? Comwake : Cominit));
			dut.Trigs[3] += trig3Late;
			var step = Run(new Cust_OOBHostASRCOMINITResponseDetection(Vpp, "ALTERNATE"), TriggerWalk(dut, 5e-6, 1e-6, "+1 -1 T " + SixBursts), periodUs * 1500);
			Assert.Equal(status, step.OOBResponseStatus);
			Assert.Contains(message, Cfg("OOBGapVthreshErrorMesssage"));
			if (status == 0)
				Assert.Equal(Walked(periodUs), Count(":MEASure:TVOLt? 0,+1,CHAN4"));
		}

		// Job 62: alternation from a first COMWAKE passes; a first sequence of mixed gap types fails.
		[Theory]
		[InlineData(106.67, 0, "")]
		[InlineData(320, 1, "Detected different Gap Types for first Host ASR OOB response\nGap 0 1 Gap 1 0 Gap 2 1")]
		public void Cust_OOBHostASRCOMWAKERejectionDetection_TakesFirstTypeFromItsGaps(double firstGap1Ns, int status, string message)
		{
			Dut dut = Periodic(30e-6, k => k == 0 ? new[] { Comwake, firstGap1Ns * 1e-9, Comwake, Comwake, Comwake } : Gaps(k % 2 == 0 ? Comwake : Cominit));
			var step = Run(new Cust_OOBHostASRCOMWAKERejectionDetection(Vpp, "ALTERNATE"), TriggerWalk(dut, 15e-6, 0, "+1 -1 T " + SixBursts));
			Assert.Equal(status, step.OOBRejectStatus);
			Assert.StartsWith(message, Cfg("OOBGapVthreshErrorMesssage"));
			Assert.Equal(status == 0 ? 67 : 1, Count(":MEASure:TVOLt? 0,+1,CHAN4"));
		}

		// Job 63: COMWAKE then speed negotiation of at least 54.6 µs per trigger period. A trigger every 10 µs (speed
		// negotiation 5 µs, within a 50 µs tolerance) gives more trigger pulses than the 150 the arrays start with.
		[Theory]
		[InlineData(90, 60e-6, 0, 0, "")]
		[InlineData(90, 50e-6, 0, 1, "Inconsistency detected at Speed Negotiation pulse number 0")]
		[InlineData(10, 5e-6, 50, 0, "")]
		public void Cust_OOBHostASRCOMWAKEResponseDetection_NeedsCOMWAKEThenSpeedNegotiation(int periodUs, double sn, int speedNegotiationTolUs, int status, string message)
		{
			Dut dut = Periodic(periodUs * 1e-6, k => Gaps(Comwake), sn);
			var step = Run(new Cust_OOBHostASRCOMWAKEResponseDetection(Vpp, "COMWAKE"), TriggerWalk(dut, 15e-6, 0, "+1 -1 T " + SixBursts + " +7 -7"),
				periodUs * 1500, speedNegotiationTolUs);
			Assert.Equal(status, step.OOBResponseStatus);
			Assert.StartsWith(message, Cfg("OOBGapVthreshErrorMesssage"));
			if (status == 0)
				Assert.Equal(Walked(periodUs), Count(":MEASure:TVOLt? 0,+1,CHAN4"));
		}

		// Job 64: passes on COMWAKE + speed negotiation; a gap outside the COMWAKE window (150 ns) fails. A trigger every
		// 10 µs (speed negotiation 5 µs, within a 50 µs tolerance) gives more trigger pulses than the 150 the arrays
		// start with.
		[Theory]
		[InlineData(90, 60e-6, 0, 106.67, 0, "")]
		[InlineData(90, 60e-6, 0, 150, 1, "Inconsistency detected while expecting COMWAKE Gap3 at OOB index count 2 with after Low Passed Filter detected gap width of 150.00e-09s")]
		[InlineData(10, 5e-6, 50, 106.67, 0, "")]
		public void Cust_OOBHostCOMWAKEResponseDetection_ChecksEachGapOfEachPeriod(int periodUs, double sn, int speedNegotiationTolUs, double period2Gap3Ns, int status, string message)
		{
			Dut dut = Periodic(periodUs * 1e-6, k => k == 2 ? new[] { Comwake, Comwake, Comwake, period2Gap3Ns * 1e-9, Comwake } : Gaps(Comwake), sn);
			var step = Run(new Cust_OOBHostCOMWAKEResponseDetection(Vpp, "COMWAKE"), TriggerWalk(dut, 15e-6, 1e-6, "+1 -1 T " + SixBursts + " +7 -7"),
				periodUs * 1500, speedNegotiationTolUs);
			Assert.Equal(status, step.OOBResponseStatus);
			Assert.Equal(message, Cfg("OOBGapVthreshErrorMesssage"));
			Assert.Equal(status == 0 ? Walked(periodUs) : 3, Count(":MEASure:TVOLt? 0,+1,CHAN4"));
		}

		// Job 65 (and issue 9 item 17): COMWAKE alone per period passes; an edge after it before the trigger pulse ends
		// fails with a text speaking of COMWAKE. A trigger every 10 µs gives more trigger pulses than the 150 the arrays
		// start with.
		[Theory]
		[InlineData(30, 0, 0, "")]
		[InlineData(30, 10e-6, 1, "No Rising or Falling Edge should be detected after COMWAKE verification. Possible occurence of COMWAKE or Speed Negotiation Sequence")]
		[InlineData(10, 0, 0, "")]
		public void Cust_OOBHostCOMWAKERejectionDetection_AllowsNoEdgeAfterCOMWAKE(int periodUs, double extra, int status, string message)
		{
			Dut dut = Periodic(periodUs * 1e-6, k => Gaps(Comwake), extra);
			var step = Run(new Cust_OOBHostCOMWAKERejectionDetection(Vpp, "COMWAKE"), TriggerWalk(dut, 15e-6, 1e-6, "+1 -1 T " + SixBursts + " +7 -7"), periodUs * 1500);
			Assert.Equal(status, step.OOBRejectStatus);
			Assert.Equal(message, Cfg("OOBGapVthreshErrorMesssage"));
			Assert.Equal(status == 0 ? Walked(periodUs) : 1, Count(":MEASure:TVOLt? 0,+1,CHAN4"));
		}

		// Issue 19 item 30: under a comma-decimal culture the step still writes and reads the scope's dot decimals.
		[Fact]
		public void Cust_OOBHostCOMWAKERejectionDetection_SendsAndReadsDotDecimalsUnderCommaCulture()
		{
			string replies = TriggerWalk(Periodic(30e-6, k => Gaps(Comwake)), 15e-6, 1e-6, "+1 -1 T " + SixBursts + " +7 -7");
			InCulture("de-DE", () => Assert.Equal(0, Run(new Cust_OOBHostCOMWAKERejectionDetection(Vpp, "COMWAKE"), replies).OOBRejectStatus));
			Assert.Contains(":MEASure:TVOLt? 0.108,+1,FUNC4", Scope.Log);
			Assert.Contains(":TIMebase:POSition " + (30e-6 - 5e-9 + 300e-9).ToString(CultureInfo.InvariantCulture), Scope.Log);
		}
	}
}
