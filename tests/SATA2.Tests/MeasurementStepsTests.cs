using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Agilent.Velmevio.Apps.SATA2;
using TestStepLib;
using Xunit;
using static SATA2.Tests.TestHost;

namespace SATA2.Tests
{
	/// <summary>Jobs 30-47: the measurement steps, run on reply files of the simulated scope.</summary>
	public class MeasurementStepsTests
	{
		private const string Invalid = "9.99999E+37";

		// Config and test variables the step reads, given as name=value pairs.
		private static void Plan(string config, string vars = "")
		{
			foreach (string pair in config.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
				Config.GetInstance().SetVariable(pair.Split('=')[0].Trim(), pair.Split('=')[1].Trim());
			foreach (string pair in vars.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
				Evaluator.Instance.SetVar(pair.Split('=')[0].Trim(), double.Parse(pair.Split('=')[1], CultureInfo.InvariantCulture));
		}

		// The number a command set on the scope, e.g. Num(":FUNC1:OFFSET").
		private static double Num(string header, int field = 0)
		{
			return double.Parse(Scope.GetSetting(header).Split(',')[field], CultureInfo.InvariantCulture);
		}

		private static int Count(string command)
		{
			return Scope.Log.Count(c => c.Equals(command, StringComparison.OrdinalIgnoreCase));
		}

		// Job 30: SWT is the last option of the *OPT? reply, so it arrives with the reply's "\n".
		[Fact]
		public void Cust_InfiniiscanOptSetup_OnSetsSerialTriggerAndRecoveryRestoresTheBackups()
		{
			Setup("*OPT? => 001,EZJ,SWT\n:ISCan:MODE? => OFF\n:MEASure:CLOCk:METHod? => FIXED,AUTO\n:ACQuire:POINts? => 1000000\n");
			Cust_InfiniiscanOptSetup step = Step<Cust_InfiniiscanOptSetup>("<Cust_InfiniiscanOptSetup attribTestPattern=\"HFTP\" " +
				"attribInfiniiscanSerialSwitch=\"ON\" attribTriggerSource=\"CHAN3\" attribGeneration=\"Gen II\" " +
				"attribMemoryDepth=\"2050000\" attribClockRecovery=\"CONST\" />");
			step.ImplementPerformStep();
			Assert.Equal("Serial", Scope.GetSetting(":ISCAN:MODE"));
			Assert.Equal("CHAN3", Scope.GetSetting(":ISCan:SERial:SOURce"));
			Assert.Equal("\"" + string.Concat(Enumerable.Repeat("01", 40)) + "\"", Scope.GetSetting(":ISCan:SERial:PATTern"));
			Assert.Equal("2050000", Scope.GetSetting(":ACQuire:POINts"));
			Assert.Equal(3e9, Num(":MEASure:CLOCk:METHod", 2));

			// Issue 13: RECOVERY is another step of the plan, so another instance.
			Step<Cust_InfiniiscanOptSetup>("<Cust_InfiniiscanOptSetup attribTestPattern=\"HFTP\" attribInfiniiscanSerialSwitch=\"RECOVERY\" " +
				"attribTriggerSource=\"CHAN3\" attribGeneration=\"Gen II\" attribMemoryDepth=\"2050000\" attribClockRecovery=\"CONST\" />").ImplementPerformStep();
			Assert.Equal("OFF", Scope.GetSetting(":ISCAN:MODE"));
			Assert.Equal("FIXED,AUTO", Scope.GetSetting(":MEASure:CLOCk:METHod"));
		}

		// Issue 19 item 38: the clock recovery numbers go to the scope with dot decimals under a comma culture.
		[Theory]
		[InlineData("SOPLL", "SOPLL,3000000000.0,6000000,0.707")]
		[InlineData("CONST", "fixed,semi,3000000000.0")]
		public void Cust_InfiniiscanOptSetup_SendsTheClockRecoveryWithDotDecimals(string method, string sent)
		{
			Setup("*OPT? => 001,EZJ,SWT\n:ISCan:MODE? => OFF\n:MEASure:CLOCk:METHod? => FIXED,AUTO\n:ACQuire:POINts? => 1000000\n");
			InCulture("de-DE", () => Step<Cust_InfiniiscanOptSetup>("<Cust_InfiniiscanOptSetup attribTestPattern=\"HFTP\" attribInfiniiscanSerialSwitch=\"ON\" " +
				"attribTriggerSource=\"CHAN1\" attribGeneration=\"Gen II\" attribMemoryDepth=\"2050000\" attribClockRecovery=\"" + method + "\" />").ImplementPerformStep());
			Assert.Equal(sent, Scope.GetSetting(":MEASure:CLOCk:METHod"));
		}

		[Fact]
		public void Cust_InfiniiscanOptSetup_WithoutTheSwtOptionSendsNothing()
		{
			Setup("*OPT? => 001,EZJ\n");
			Step<Cust_InfiniiscanOptSetup>("<Cust_InfiniiscanOptSetup attribTestPattern=\"HFTP\" attribInfiniiscanSerialSwitch=\"ON\" " +
				"attribTriggerSource=\"CHAN1\" attribGeneration=\"Gen II\" attribMemoryDepth=\"2050000\" attribClockRecovery=\"SOPLL\" />").ImplementPerformStep();
			Assert.Equal(new[] { "*OPT?" }, Scope.Log);
		}

		// Job 31, issue 9 item 4: DutTxDiffOffset carries the differential offset.
		[Fact]
		public void Cust_NonOOBScaling_PublishesLegAndDifferentialScaling()
		{
			Setup(":CHAN1:SCALe? => 0.1\n:CHAN3:SCALe? => 0.1\n:MEAS:VPP? CHAN1 => 0.4\n:MEAS:VMIN? CHAN1 => 0.1\n" +
				":MEAS:VMIN? CHAN3 => 0.1\n:MEAS:VPP? FUNC4 => 0.8\n:MEAS:VMIN? FUNC4 => -0.45\n:MEAS:VMAX? FUNC4 => 0.35\n");
			Plan("DutTxPos=CHAN1;DutTxNeg=CHAN3");
			Step<Cust_NonOOBScaling>("<Cust_NonOOBScaling />").ImplementPerformStep();
			Assert.Equal(0.0625, Var("DutTxPosScale"), 12);
			Assert.Equal(0.3, Var("DutTxPosOffset"), 12);
			Assert.Equal(0.4, Var("DutTriggerLevel"), 12);
			Assert.Equal(1.04, Var("DutTxDiffRange"), 12);
			Assert.Equal(0.13, Var("DutTxDiffScale"), 12);
			Assert.Equal(-0.05, Var("DutTxDiffOffset"), 12);
			Assert.Equal(-0.05, Num(":FUNC4:OFFSET"), 12);
			Assert.Equal(0.3, Num(":CHAN3:OFFSET"), 12);
		}

		// Job 32
		[Theory]
		[InlineData("0.15", "100E-3")]
		[InlineData("0.5", "200E-3")]
		[InlineData(Invalid, "300E-3")]
		public void Cust_PreTriggerScaling_ScalesBothLegsByThePreTriggerSwing(string vpp, string scale)
		{
			Setup(":MEASURE:VPP? CHAN1 => " + vpp + "\n");
			Plan("DutTxPos=CHAN1;DutTxNeg=CHAN3;Generation=Gen I");
			Step<Cust_PreTriggerScaling>("<Cust_PreTriggerScaling />").ImplementPerformStep();
			Assert.Equal("50E-9", Scope.GetSetting(":TIMebase:RANge"));
			Assert.Equal(scale, Scope.GetSetting(":CHAN1:SCALE"));
			Assert.Equal(scale, Scope.GetSetting(":CHAN3:SCALE"));
			Assert.False(Test.Current.IsCancelled());
		}

		// Job 33: 1000 UI at 14 points each do not fit 5000 points, so three records of 4667 points are taken.
		[Fact]
		public void Cust_RepeatSamplesAcquisition_SplitsTheRecordToFitTheMemory()
		{
			Setup(":MEAS:RES? => V max(1),0.4,0.4,0.4,0.4,0,1 ; V max(1),0.4,0.4,0.4,0.4,0,2 ; V max(1),0.4,0.4,0.4,0.4,0,3\n");
			Step<Cust_RepeatSamplesAcquisition>("<Cust_RepeatSamplesAcquisition attribRepCount=\"1000\" attribChangeTimeBase=\"true\" " +
				"attribSamplingRate=\"40E+9\" attribDataRate=\"3E+9\" attribMemoryDepth=\"5000\" attribTestPattern=\"HFTP\" " +
				"attribTimeout=\"20000\" />").ImplementPerformStep();
			Assert.Equal("4667", Scope.GetSetting(":ACQuire:POINts"));
			Assert.Equal(4667 * 25e-12 * 1.02, Num(":TIMebase:RANGe"), 15);
			Assert.Equal(3, Count(":DIG"));
			Assert.False(Test.Current.IsCancelled());
		}

		// Job 34: FUNC1..3 are rescaled from their V max/V min means; the result is the largest V p-p of FUNC3.
		[Fact]
		public void Cust_ACCommonMode_PublishesTheLargestFilteredCommonModeVpp()
		{
			Setup(":MEAS:RES? => V max(f1),0.5,0.5,0.5,0.5,0,20 ; V max(f1),0.5,0.5,0.5,0.5,0,20 ; V min(f1),0.1,0.1,0.1,0.1,0,20 ; " +
				"V max(f2),0.25,0.25,0.25,0.25,0,20 ; V min(f2),0.05,0.05,0.05,0.05,0,20 ; V max(f3),0.2,0.2,0.2,0.2,0,20 ; " +
				"V min(f3),0.1,0.1,0.1,0.1,0,20 ; V p-p(f3),0.03,0.02,0.042,0.03,0.004,20\n");
			Plan("DutTxPos=CHAN1;DutTxNeg=CHAN3;ACCommonModeVoltage_SampleSize=100;CurrentTestPattern=HFTP",
				"DutTxPosScale=0.05;DutTxPosOffset=0.2;ScopeMaxSamplingRate=40E+9;Nominal_DUT_DataRate=3E+9;ScopeMaxMemoryDepth=2050000");
			Step<Cust_ACCommonMode>("<Cust_ACCommonMode />").ImplementPerformStep();
			Assert.Equal(0.042, Var("MaxACCommonModeVoltage"), 12);
			Assert.Equal(0.3, Num(":FUNC1:OFFSET"), 12);
			Assert.Equal(0.54, Num(":FUNC1:RANGE"), 12);
			Assert.Equal(0.15, Num(":FUNC2:OFFSET"), 12);
			Assert.Equal(0.135, Num(":FUNC3:RANGE"), 12);
			Assert.Equal("1400", Scope.GetSetting(":ACQuire:POINts"));
			Assert.False(Test.Current.IsCancelled());
		}

		// Job 40 (issue 3): the statistics of the labelled entry, wherever it is in the :MEAS:RES? reply.
		[Fact]
		public void GetStatStep_PublishesTheStatisticsOfTheLabelledMeasurement()
		{
			Setup(":MEAS:RES? => V min(1),-0.2,-0.21,-0.19,-0.2,0.004,40,V max(1),0.41,0.40,0.43,0.415,0.005,42\n");
			Step<GetStatStep>("<GetStatStep BaseVariable=\"V max\" Channel=\"CHAN1\" />").ImplementPerformStep();
			Assert.Equal(new[] { 0.41, 0.40, 0.43, 0.415, 0.005, 42 },
				new[] { "cur", "min", "max", "mean", "std", "count" }.Select(s => Var("GetStatResult_" + s)));
		}

		// The branches of the validity rule: Frequency on mt digitizes again; Unit Int needs only min/max/mean;
		// any other measurement needs all six, else the step tells and cancels.
		[Theory]
		[InlineData("Frequency", "mt", "Frequency(mt),31000,30000,32000," + Invalid + ",900,3 ; Frequency(mt),31000,30000,32000,31500,900,4", 31500.0, 1)]
		[InlineData("Unit Int", "CHAN1-CHAN3", "Unit Int(1-3)," + Invalid + ",3.3E-10,3.4E-10,3.35E-10," + Invalid + ",9", 3.35e-10, 0)]
		[InlineData("V max", "FUNC2", "V max(f2),0.4,0.4,0.4,0.4," + Invalid + ",9", double.NaN, 0)]
		public void GetStatStep_ChecksValidityByMeasurement(string name, string channel, string replies, double mean, int redigitized)
		{
			Setup(":MEAS:RES? => " + replies + "\n");
			Evaluator.Instance.SetVar("GetStatResult_mean", double.NaN);
			using (Answerer user = Answer(double.IsNaN(mean) ? new[] { "OK" } : new string[0]))
			{
				Step<GetStatStep>("<GetStatStep BaseVariable=\"" + name + "\" Channel=\"" + channel + "\" />").ImplementPerformStep();
				Assert.Equal(double.IsNaN(mean), Test.Current.IsCancelled());
				Assert.Equal(double.IsNaN(mean) ? 1 : 0, user.Shown.Count);
			}
			Assert.Equal(mean, Var("GetStatResult_mean"));
			Assert.Equal(redigitized, Count(":DIG"));
		}

		// Issue 3: a waveform read as the skew step reads it, codes and sample numbers scaled to volts and seconds.
		[Fact]
		public void GetWaveform_ReadWaveform_ScalesTheWordBlockAndDrainsTheErrorQueue()
		{
			Setup(":WAV:YOR? => 0.1\n:WAV:YINC? => 0.002\n:WAV:YREF? => 10\n:WAV:XOR? => -1E-9\n:WAV:XINC? => 2.5E-11\n" +
				":WAV:XREF? => 0\n:WAV:POIN? => 3\n:SYST:ERR? => -410,\"Query INTERRUPTED\" ; 0\n:WAV:DATA? CHAN3 => 10, 110, -90\n");
			GetWaveform wave = new GetWaveform();
			wave.ReadWaveform(AgilentATE.Framework.FW.IO.Scope, "CHAN3");
			Assert.Equal(new[] { 0.1, 0.3, -0.1 }, wave.GetWaveformArray().Select(v => Math.Round(v, 12)));
			Assert.Equal(new[] { -1000.0, -975, -950 }, wave.GetTimeArray().Select(t => Math.Round(t * 1e12, 6)));
			Assert.Equal(2, Count("SYST:ERR?"));
		}

		// Jobs 35, 36: SSC set-up variables of the earlier scaling steps.
		private static void SscPlan(string method, int cycles)
		{
			Plan("DutTxPos=CHAN1;DutTxNeg=CHAN3;SSCSamplingCycle=" + cycles + ";DebugSSCMeasurementMethod=" + method,
				"ScopeMaxMemoryDepth=2050000;DutTxPosScale=0.06;DutTxPosOffset=0.3;DutTxDiffRange=1.04;DutTxDiffOffset=-0.05;" +
				"DutTriggerLevel=0.4;Nominal_DUT_DataRate=3E+9;TrendSmooth=11");
		}

		// :MEAS:RES? with the SSC frequency (added last, so first), the trend's V min and V max.
		private static string SscResults(double frequency, int count)
		{
			return string.Format(CultureInfo.InvariantCulture, "Frequency(m4),{0},29000,33000,{0},500,{1},V min(mt),3.32E-10,3.3E-10," +
				"3.34E-10,3.31E-10,1E-12,{1},V max(mt),3.35E-10,3.33E-10,3.36E-10,3.36E-10,1E-12,{1}", frequency, count);
		}

		// Issue 9 items 8 and 9: "Manual" measures; a sample that needs a retry keeps Vmin/Vmax in its own slot.
		[Fact]
		public void Cust_SSCFrequencyAndDeviationStep_ManualTakesTheMarkerDeltaAfterARetry()
		{
			Setup(":MEAS:RES? => " + SscResults(30000, 1) + "\n:MEASURE:VMIN? MTREnd => 3.31E-10\n:MEASURE:VMAX? MTREnd => 3.36E-10\n" +
				":MEASURE:FREQuency? MTREnd,RISing => " + Invalid + " ; 31000\n:MEASURE:FREQuency? MTREnd,FALLing => " + Invalid + "\n" +
				":MARKer:X1Position? => 1E-6\n:MARKer:X2Position? => 3.3E-5\n:MARKer:XDELta? => 3.2E-5\n");
			SscPlan("Manual", 1);
			using (Answerer user = Answer("OK"))
			{
				Step<Cust_SSCFrequencyAndDeviationStep>("<Cust_SSCFrequencyAndDeviationStep />").ImplementPerformStep();
				Assert.Contains("sample 1 of total 1", user.Shown[0]);
			}
			Assert.False(Test.Current.IsCancelled());
			Assert.Equal(31250, Var("SSCFrequencyMean"), 9);
			Assert.Equal(3.31e-10, Var("SSCVminMean"), 15);
			Assert.Equal(3.36e-10, Var("SSCVmaxMean"), 15);
			Assert.Equal(2, Count(":MEASURE:FREQuency? MTREnd,RISing"));
			Assert.Equal("3.3E-05", Scope.GetSetting(":MARKer:X2Position"));
		}

		// Job 36: an invalid rising-edge reading falls back to the falling edge.
		[Fact]
		public void SSCMeasurementStep_AutoAveragesRisingOrFallingTrendFrequency()
		{
			Setup(":MEASURE:FREQuency? MTREnd,RISing => 31000 ; " + Invalid + "\n:MEASURE:FREQuency? MTREnd,FALLing => 33000\n" +
				":MEASURE:Vmin? MTREND => 3.3E-10\n:MEASURE:Vmax? MTREND => 3.36E-10\n");
			Step<SSCMeasurementStep>("<SSCMeasurementStep method=\"auto\" numberofcycles=\"2\" />").ImplementPerformStep();
			Assert.Equal(32000, Var("SSC_Frequency"), 9);
			Assert.Equal(3.3e-10, Var("SSC_MinTrendUnitInterval_mean"), 15);
			Assert.Equal(3.36e-10, Var("SSC_MaxTrendUnitInterval_mean"), 15);
			Assert.Equal(2, Count(":DIG"));
		}

		// Job 37
		[Fact]
		public void Cust_TXAmplitudeImbalance_ComparesTheLegAmplitudesFromHistogramModes()
		{
			Setup(":MEAS:HIST:MODE? => 0.22 ; -0.2 ; 0.2 ; -0.18\n");
			Plan("DutTxPos=CHAN1;DutTxNeg=CHAN3;CurrentTestPattern=MFTP;AmplitudeImbalanceSampleSizeMFTP=1000;Generation=Gen II;" +
				"JTF=1.55E+6;DampingFactor=0.707", "DutTxPosScale=0.06;DutTxPosOffset=0;ScopeMaxSamplingRate=40E+9;Nominal_DUT_DataRate=3E+9");
			Step<Cust_TXAmplitudeImbalance>("<Cust_TXAmplitudeImbalance />").ImplementPerformStep();
			Assert.Equal(0.42, Var("TxPosAmplitude"), 12);
			Assert.Equal(0.38, Var("TxNegAmplitude"), 12);
			Assert.Equal(0.4, Var("TxAmplitudeImbalanceAverage"), 12);
			Assert.Equal(10, Var("TxAmplitudeImbalance"), 9);
			Assert.Equal(-0.18, Var("TxNegModeLow"), 12);
			Assert.Equal("144000", Scope.GetSetting(":ACQuire:POINts"));
			Assert.Equal("DEEMphasis", Scope.GetSetting(":MTESt:FOLDing:BITS"));
			Assert.Equal("CHAN3", Scope.GetSetting(":HISTOGRAM:WINDOW:SOURCE"));
		}

		// Job 38, issues 3, 6 and 12: both legs read as waveforms, 32 samples a Gen I HFTP period; Tx- falls 1 sample
		// after each Tx+ rise and rises 2 samples after each Tx+ fall. The requested record, 279.9993 points, is kept
		// as 280.
		[Fact]
		public void Cust_TxDifferentialSkewTest_ComputesTheSkewFromBothLegWaveforms()
		{
			const double xinc = 1.33333E-09 / 32;
			string pos = string.Join(",", Enumerable.Range(0, 96).Select(k => k % 32 >= 16 ? 200 : -200));
			string neg = string.Join(",", Enumerable.Range(0, 96).Select(k => k % 32 >= 2 && k % 32 <= 16 ? 200 : -200));
			Setup(":TER? => +1\n:MEASure:VTOP? CHAN1 => 0.2\n:MEASure:VBASe? CHAN1 => -0.2\n:MEASure:VTOP? CHAN3 => 0.2\n" +
				":MEASure:VBASe? CHAN3 => -0.2\n:MEAS:PERiod? CHAN1 => 1.33333E-09\n:WAV:YOR? => 0\n:WAV:YINC? => 0.001\n:WAV:YREF? => 0\n" +
				":WAV:XOR? => 0\n:WAV:XINC? => " + xinc.ToString("R") + "\n:WAV:XREF? => 0\n:WAV:POIN? => 96\n:SYST:ERR? => 0\n" +
				":WAV:DATA? CHAN1 => " + pos + "\n:WAV:DATA? CHAN3 => " + neg + "\n");
			Plan("DutTxPos=CHAN1;DutTxNeg=CHAN3;CurrentTestPattern=HFTP;Generation=Gen I;DifferentialSkew_SampleSize=10",
				"DutTxPosScale=0.05;DutTxPosOffset=0");
			Step<Cust_TxDifferentialSkewTest>("<Cust_TxDifferentialSkewTest />").ImplementPerformStep();
			Assert.False(Test.Current.IsCancelled());
			Assert.Equal(xinc * 1e12, Var("deltaPosRise1MidNegFall1MidMean") * 1e12, 6);
			Assert.Equal(2 * xinc * 1e12, Var("deltaPosFall2MidNegRise2MidMean") * 1e12, 6);
			Assert.Equal(1.5 * xinc * 1e12, Var("TxSkewMean") * 1e12, 6);
			Assert.Equal("CHAN1,0", Scope.GetSetting(":TRIGGER:LEVEL"));
			Assert.Equal(2, Count(":DIG"));
		}

		// Job 39: 1000 UI of 14 points need two records of the 7000-point memory.
		[Fact]
		public void Force16to1CountStep_AcquiresUntilTheCountReachesTheRecords()
		{
			Setup(":MEAS:RES? => V max(1),0.4,0.4,0.4,0.4,0,1 ; V max(1),0.4,0.4,0.4,0.4,0,2\n");
			Step<Force16to1CountStep>("<Force16to1CountStep RepCount=\"1000\" MemoryDepth=\"7000\" />").ImplementPerformStep();
			Assert.Equal(7000 * 25e-12 * 1.02, Num(":FUNC4:HORizontal:RANGe"), 15);
			Assert.Equal("7000", Scope.GetSetting(":ACQuire:POINts"));
			Assert.Equal(2, Count(":DIG"));
		}

		// Issue 19 item 36: eleven missed readings in a row fail the step (takes 11 s).
		[Fact]
		public void Force16to1CountStep_FailsAfterElevenMissedReadings()
		{
			Setup(":MEAS:RES? => V max(1),0.4,0.4,0.4,0.4,0," + Invalid + "\n");
			Assert.Throws<Exception>(() => Step<Force16to1CountStep>("<Force16to1CountStep RepCount=\"1000\" MemoryDepth=\"7000\" />").ImplementPerformStep());
			Assert.Equal(11, Count(":DIG"));
		}

		// Job 41
		[Fact]
		public void MaskRunSampleSizeStep_RunsTheMaskTestUntilTheSampleSize()
		{
			Setup(":MTESt:COUNt:WAVeforms? => 0 ; 4 ; 8 ; 10\n");
			Step<MaskRunSampleSizeStep>("<MaskRunSampleSizeStep samplesize=\"10\" />").ImplementPerformStep();
			Assert.Equal("Waveforms,10", Scope.GetSetting(":MTEST:RUMode"));
			Assert.Equal(1, Count(":MTEST:STARt"));
			Assert.Equal(5, Count(":MTESt:COUNt:WAVeforms?"));
			Assert.False(Test.Current.IsCancelled());
		}

		// Issue 9 item 7: without progress the user may retry; the fifth Retry cancels, and the message counts
		// the four reloads the loop made (takes 5 x 13 s of polling).
		[Fact]
		public void MaskRunSampleSizeStep_RetryLimitMessageMatchesTheReloads()
		{
			Directory.CreateDirectory(Path.Combine(Setup(":MTESt:COUNt:WAVeforms? => 0\n"), "report"));
			using (Answerer user = Answer("Retry", "Retry", "Retry", "Retry", "Retry", "OK"))
			{
				Step<MaskRunSampleSizeStep>("<MaskRunSampleSizeStep samplesize=\"10\" />").ImplementPerformStep();
				Assert.Contains("Maximum of 4 retries", user.Shown[5]);
			}
			Assert.Equal(4, Scope.Log.Count(c => c.StartsWith(":DISK:LOAD")));
			Assert.True(Test.Current.IsCancelled());
		}

		// Issue 18 item 17: Cust_Statics' wrapper passes the step's error on to its caller.
		[Fact]
		public void Cust_Statics_MaskRunSampleSizeStepStaticPassesTheStepsErrorOn()
		{
			Setup(":MTESt:COUNt:WAVeforms? => none\n");
			Assert.ThrowsAny<Exception>(() => Cust_Statics.MaskRunSampleSizeStepStatic(Evaluator.Instance, Test.Current, "10", "CHAN1", () => { }));
		}

		// Job 42; the reply's dot decimals are read as such under a comma culture too.
		[Theory]
		[InlineData("en-US")]
		[InlineData("de-DE")]
		public void MeasTJRJDJStep_PublishesTotalAndDeterministicJitter(string culture)
		{
			Setup("*OPC? => 1\n:MEASure:RJDJ:ALL? => TJ(1E-12),2.51E-11,0,RJ(rms),1.2E-12,0,DJ(d-d),8.3E-12,0,PJ(rms),5E-13,0\n");
			InCulture(culture, () => Assert.True(Step<MeasTJRJDJStep>("<MeasTJRJDJStep StepDescriptor=\"TJ = :MEASure:RJDJ:ALL?\" timeout=\"20000\" />").ImplementPerformStep()));
			Assert.Equal(25.1, Var("Jitter_TJ") * 1e12, 9);
			Assert.Equal(8.3, Var("JItter_DJ") * 1e12, 9);
		}

		[Fact]
		public void MeasTJRJDJStep_FailsOnAReplyWithoutTotalJitter()
		{
			Setup("*OPC? => 1\n:MEASure:RJDJ:ALL? => " + Invalid + "\n");
			using (Answer("OK"))
				Assert.False(Step<MeasTJRJDJStep>("<MeasTJRJDJStep StepDescriptor=\"TJ = :MEASure:RJDJ:ALL?\" timeout=\"20000\" />").ImplementPerformStep());
		}

		// Job 43, issue 19 item 40: the reply's dot decimal is read as such under a comma culture too.
		[Theory]
		[InlineData("en-US")]
		[InlineData("de-DE")]
		public void ReadMeasurementWithTrialsStep_RetriesUntilTheValueIsValid(string culture)
		{
			Setup(":MEASure:VPP? CHAN1 => " + Invalid + " ; 0.45\n");
			InCulture(culture, () => Step<ReadMeasurementWithTrialsStep>("<ReadMeasurementWithTrialsStep querystring=\":MEASure:VPP? CHAN1\" basevariable=\"VppTx\" />").ImplementPerformStep());
			Assert.Equal(0.45, Var("VppTx"));
			Assert.Equal(2, Count(":MEASure:VPP? CHAN1"));
		}

		[Fact]
		public void ReadMeasurementWithTrialsStep_CancelsAfterTheTrials()
		{
			Setup(":MEASure:VPP? CHAN1 => " + Invalid + "\n");
			using (Answerer user = Answer("OK"))
			{
				Step<ReadMeasurementWithTrialsStep>("<ReadMeasurementWithTrialsStep querystring=\":MEASure:VPP? CHAN1\" trials=\"1\" basevariable=\"VppTx\" />").ImplementPerformStep();
				Assert.Contains("could not obtain a valid measurement", user.Shown[0]);
			}
			Assert.True(Test.Current.IsCancelled());
			Assert.Equal(2, Count(":MEASure:VPP? CHAN1"));
		}

		// Job 44: with ChangeSetting the 14000 points of 1000 UI need two 7000-point records; the count comes from
		// the histogram hits, or from the measurement count when the histogram is off.
		[Theory]
		[InlineData("WAVeforms", ":MEAS:HIST:HITS? => 1 ; 2")]
		[InlineData("OFF", ":MEAS:RES? => V max(1),0.4,0.4,0.4,0.4,0,1 ; V max(1),0.4,0.4,0.4,0.4,0,2")]
		public void RepeatCount_AcquiresUntilTheHitsReachTheRecords(string histogram, string counts)
		{
			Setup(":HISTogram:MODE? => " + histogram + "\n" + counts + "\n");
			Step<RepeatCount>("<RepeatCount RepCount=\"1000\" ChangeSetting=\"true\" MemoryDepth=\"7000\" />").ImplementPerformStep();
			Assert.Equal(7000 * 25e-12 * 1.02, Num(":TIMebase:RANGe"), 15);
			Assert.Equal("7000", Scope.GetSetting(":ACQuire:POINts"));
			Assert.Equal(2, Count(":DIG"));
		}

		// Issue 18 item 10: eleven missing counts in a row fail the step (takes 6 s).
		[Fact]
		public void RepeatCount_FailsAfterElevenMissingCounts()
		{
			Setup(":HISTogram:MODE? => WAVeforms\n:MEAS:HIST:HITS? => " + Invalid + "\n");
			Assert.Throws<Exception>(() => Step<RepeatCount>("<RepeatCount RepCount=\"1000\" />").ImplementPerformStep());
			Assert.Equal(11, Count(":DIG"));
		}

		// Issue 19 item 24: under a comma culture the plan's data rate, the time range sent and the no-result
		// count read keep dot decimals: 500 UI at 1.5 Gb/s need two 7000-point records, after a missing count.
		[Fact]
		public void RepeatCount_KeepsDotDecimalsUnderACommaCulture()
		{
			Setup(":HISTogram:MODE? => WAVeforms\n:MEAS:HIST:HITS? => " + Invalid + " ; 1 ; 2\n");
			InCulture("de-DE", () => Step<RepeatCount>("<RepeatCount RepCount=\"500\" ChangeSetting=\"true\" DataRate=\"1.5E+9\" MemoryDepth=\"7000\" />").ImplementPerformStep());
			Assert.Equal(7000 * 25e-12 * 1.02, Num(":TIMebase:RANGe"), 15);
			Assert.Equal(3, Count(":DIG"));
		}

		// Job 45, issue 9 item 1: the data-rate measurement is set up with the nominal rate.
		[Fact]
		public void ValidatesInputStep_AcceptsSignalsAtTheNominalRate()
		{
			Setup(":MEAS:VPP? CHAN1 => 0.5\n:MEAS:VPP? CHAN3 => 0.5\n:MEASURE:DATarate? CHAN1 => 3.0E9\n:MEASURE:DATarate? CHAN3 => 2.9E9\n");
			Plan("", "Nominal_DUT_DataRate=3E+9");
			Assert.True(Step<ValidatesInputStep>("<ValidatesInputStep Mode=\"\" TestPattern=\"HFTP\" Speed=\"Gen II\" />").ImplementPerformStep());
			Assert.Equal(1, Count(":MEASURE:DATarate,semi,3000000000 CHAN1"));
			Assert.Equal(1, Count(":MEASURE:DATarate,semi,3000000000 CHAN3"));
		}

		// Issue 9 item 2: the Retry/Cancel box lists the failed channels; Retry goes on, Cancel cancels.
		[Theory]
		[InlineData("Retry", true)]
		[InlineData("Cancel", false)]
		public void ValidatesInputStep_AsksWithTheFailedChannels(string button, bool passed)
		{
			Setup(":MEAS:VPP? CHAN1 => 0.5\n:MEAS:VPP? CHAN3 => 0.05\n:MEASURE:DATarate? CHAN1 => 1.5E9\n");
			Plan("", "Nominal_DUT_DataRate=3E+9");
			using (Answerer user = Answer(button))
			{
				Assert.Equal(passed, Step<ValidatesInputStep>("<ValidatesInputStep TestPattern=\"HFTP\" Speed=\"Gen II\" />").ImplementPerformStep());
				Assert.Contains("Gen I speed signal detected at Channel 1", user.Shown[0]);
				Assert.Contains("No valid signal found at Channel 3", user.Shown[0]);
				Assert.Contains("Press Cancel to abort", user.Shown[0]);
			}
			Assert.Equal(!passed, Test.Current.IsCancelled());
		}

		private const string TriggerState = ":ACQuire:POINts? => 2050000\n:TRIGger:SWEep? => AUTO\n:ACQuire:POINts:AUTO? => 1\n";

		// Job 46
		[Fact]
		public void VerifyTriggerStep_RecordsTheTriggerAndRestoresTheSweep()
		{
			Setup(TriggerState + ":TER? => +1\n");
			Assert.True(Step<VerifyTriggerStep>("<VerifyTriggerStep BaseVariable=\"TrigOK\" />").ImplementPerformStep());
			Assert.Equal("true", Cfg("TrigOK"));
			Assert.Equal("AUTO", Scope.GetSetting(":TRIGger:SWEep"));
			Assert.Equal(1, Count(":TER?"));
		}

		// Issue 9 item 3: after four failed rounds the user retries, and the trigger is polled again (takes 19 s).
		[Fact]
		public void VerifyTriggerStep_RetryPollsTheTriggerAgain()
		{
			Directory.CreateDirectory(Path.Combine(Setup(TriggerState + ":TER? => " + string.Join(";", Enumerable.Repeat("+0", 12)) + ";+1\n"), "report"));
			using (Answerer user = Answer("Retry", "Cancel"))
			{
				Assert.True(Step<VerifyTriggerStep>("<VerifyTriggerStep BaseVariable=\"TrigOK\" Type=\"Basic\" />").ImplementPerformStep());
				Assert.Equal(1, user.Shown.Count);
				Assert.Contains("5 more time(s)", user.Shown[0]);
			}
			Assert.Equal("true", Cfg("TrigOK"));
			Assert.Equal(13, Count(":TER?"));
			Assert.Equal(1, Scope.Log.Count(c => c.StartsWith(":DISK:LOAD")));
		}

		private const string ScaleState = "SYST:ERR? => 0\n:TRIGger:SWEep? => TRIGgered\nCHAN1:SCAL? => 0.1\n";
		private const string ScaleResults = "V middle(1),0.3,0.3,0.3,0.3,0,15,V min(1),0.1,0.1,0.1,0.1,0,15," +
			"V max(1),0.5,0.5,0.5,0.5,0,15,V p-p(1),0.40,0.39,0.42,0.405,0.01,15";

		// Job 47, issue 18 item 12: the channel scale is set so the Vpp maximum spans the fraction of 8 divisions.
		[Fact]
		public void VerticalScaleStep_ScalesTheChannelFromTheVppMaximum()
		{
			Setup(ScaleState + ":MEAS:RES? => V p-p(1),0.40,0.39,0.42,0.405,0.01,15 ; " + ScaleResults + "\n");
			Assert.True(Step<VerticalScaleStep>("<VerticalScaleStep ActiveChannel=\"CHAN1\" VerticalScale=\"0.8\" />").ImplementPerformStep());
			Assert.Equal(0.065625, Num("CHAN1:SCAL"), 6);
			Assert.Equal("TRIGgered", Scope.GetSetting(":TRIGger:SWEep"));
			Assert.Equal(19, Count(":DIG"));
		}

		// Without a Vpp maximum the scale and offset come from the four measurements (issue 19 item 25: the Vpp spans
		// the fraction); a signal reaching below -0.1 V is centred on 0.
		[Theory]
		[InlineData("0.5", "0.1", 0.3)]
		[InlineData("0.1", "-0.3", 0)]
		public void VerticalScaleStep_ScalesManuallyWithoutAVppMaximum(string vmax, string vmin, double offset)
		{
			Setup(ScaleState + ":MEAS:RES? => V p-p(1),0.40,0.39," + Invalid + ",0.405,0.01,15 ; " + ScaleResults + "\n" +
				":MEAS:VPP? CHAN1 => 0.4\n:MEAS:VMAX? CHAN1 => " + vmax + "\n:MEAS:VMIN? CHAN1 => " + vmin + "\n:MEAS:VMIDDLE? CHAN1 => 0.3\n");
			Assert.True(Step<VerticalScaleStep>("<VerticalScaleStep ActiveChannel=\"CHAN1\" VerticalScale=\"0.8\" />").ImplementPerformStep());
			Assert.Equal(0.0625, Num("CHAN1:SCAL"), 6);
			Assert.Equal(offset, Num("CHAN1:OFFSET"), 6);
			Assert.Equal(4, Count(":MEAS:VPP? CHAN1"));
		}
	}
}
