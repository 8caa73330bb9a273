/*
 * Tests the pulse-generator steps against simulated instruments. Every test first calls Setup,
 * which returns a working directory and takes scripted replies: the first string for the scope and
 * the second for the pulse generator. Each command sits on its own line, and successive replies
 * are separated by " ; ". A test then sets config, evaluator or global values, queues dialog
 * buttons with Answer, builds a step from an XML element with Step<T> and runs
 * ImplementPerformStep. Finally it checks the commands in Pulsegen.Log and Scope.Log, the settings
 * the instruments were left with, the messages in Shown, and Test.Current's cancellation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Agilent.Velmevio.Apps.SATA2;
using TestStepLib;
using Xunit;
using static SATA2.Tests.TestHost;

namespace SATA2.Tests
{
	/// <summary>
	/// Each test relies on process-wide singletons (Config, Evaluator, Globals, Settings,
	/// Test.Current), so Setup has to run before any of them are touched.
	/// </summary>
	public class PulsegenStepsTests
	{
		/// <summary>
		/// Builds the expected pattern data by joining count copies of text; a count of 0 gives an
		/// empty string.
		/// </summary>
		private static string Repeat(string text, int count)
		{
			return string.Concat(Enumerable.Repeat(text, count));
		}

		/// <summary>
		/// With PGok "1.0" no dialog appears, so Shown is empty and the combined condition is
		/// false. With "0.0" exactly one "not properly configured" message is shown and the run is
		/// cancelled.
		/// </summary>
		[Theory]
		[InlineData("1.0", false)]
		[InlineData("0.0", true)]
		public void VerifyPulseGenStep_CancelsRunUnlessConfigured(string ok, bool cancelled)
		{
			Setup("");
			Config.GetInstance().SetVariable("PGok", ok);
			using (Answerer answers = Answer("OK"))
			{
				// The %CFG:PGok% attribute is expanded from the config variable set just above, so
				// the two data rows only differ in that variable.
				Step<VerifyPulseGenStep>("<VerifyPulseGenStep pulsegenok=\"%CFG:PGok%\" />").ImplementPerformStep();
				// Checking both Count == 1 and the text makes a stray second message fail the
				// cancelled case.
				Assert.Equal(cancelled, answers.Shown.Count == 1 && answers.Shown[0].Contains("not properly configured"));
			}
			Assert.Equal(cancelled, Test.Current.IsCancelled());
			Assert.Equal(cancelled, Test.Current.RunCancelled);
		}

		// Scope Vpp is twice the amplitude: the coarse sweep stops at 0.20 V (Vpp below 90 %), bisection ends within 1 mV.
		// Under a comma culture the instruments still get and give dot decimals (the plan's level is in the culture).
		[Theory]
		[InlineData("en-US", "0.4")]
		[InlineData("de-DE", "0,4")]
		public void CalibratePulseLevelStep_FindsAmplitudeForTargetVpp(string culture, string level)
		{
			// Nine VPP replies are scripted, and the count check below proves that each one is
			// consumed exactly once.
			Setup(":MEAS:VPP? CHAN1 => 0.45 ; 0.41 ; 0.30 ; 0.38 ; 0.41 ; 0.395 ; 0.4025 ; 0.39875 ; 0.400625",
				":SOUR:VOLT1:AMPL? => 0.22");
			// The plan's level string is written in the current culture's decimal form, so "0,4"
			// under de-DE has to be read as 0.4.
			InCulture(culture, () => Step<CalibratePulseLevelStep>("<CalibratePulseLevelStep VoltageLevel=\"" + level + "\" ActiveChannel=\"CHAN1\" DeviceName=\"pulsegen\" />").ImplementPerformStep());
			// The amplitude is parsed with the invariant culture because the instrument setting
			// uses a dot decimal regardless of culture. The comparison is to 6 decimal places,
			// which is finer than the 1 mV bisection end.
			Assert.Equal(0.2003125, double.Parse(Pulsegen.GetSetting(":SOUR:VOLT1:AMPL"), CultureInfo.InvariantCulture), 6);
			// Both outputs must receive the identical amplitude string, not only the first one.
			Assert.Equal(Pulsegen.GetSetting(":SOUR:VOLT1:AMPL"), Pulsegen.GetSetting(":SOUR:VOLT2:AMPL"));
			Assert.Equal(9, Scope.Log.Count(c => c == ":MEAS:VPP? CHAN1"));
			// Only the prefix is compared, so the trailing digits of the formatted scale value
			// don't matter.
			Assert.StartsWith("0.0431", Scope.GetSetting(":CHAN1:SCAL"));
		}

		// Issue 18 item 18: at 0.22 V the scope shows 105 % of the target, short of the 110 % that gives the sweep an amplitude
		// above the target, so there is none to bisect down from: the step fails instead of passing on 0.20 V.
		[Fact]
		public void CalibratePulseLevelStep_FailsWithoutAnAmplitudeAboveTarget()
		{
			// Only two VPP replies are scripted, 0.42 then 0.30, which gives the step no reading
			// high enough to start a bisection from.
			Setup(":MEAS:VPP? CHAN1 => 0.42 ; 0.30", ":SOUR:VOLT1:AMPL? => 0.22");
			using (Answerer box = Answer("OK"))
			{
				Assert.ThrowsAny<Exception>(() => Step<CalibratePulseLevelStep>("<CalibratePulseLevelStep VoltageLevel=\"0.4\" " +
					"ActiveChannel=\"CHAN1\" DeviceName=\"pulsegen\" />").ImplementPerformStep());
				// The failure message has to name the requested target level.
				Assert.Contains("0.4", box.Shown[0]);
			}
		}

		/// <summary>
		/// In the first row the second :TER? returns +1, so a single Retry finds the trigger. In
		/// the second row the trigger never comes; after Retry the user picks Cancel, and a final
		/// message is answered OK.
		/// </summary>
		[Theory]
		[InlineData("+0 ; +1", new[] { "OK", "Retry" }, false)]
		[InlineData("+0", new[] { "OK", "Retry", "Cancel", "OK" }, true)]
		public void Cust_HostAskUserResetDUT_WaitsForTriggerWithRetry(string ter, string[] buttons, bool cancelled)
		{
			Setup("*OPC? => +1\n:TER? => " + ter);
			Config.GetInstance().SetVariable("UserDebugMode", "True");
			Config.GetInstance().SetVariable("81134OOBVpp", "250");
			using (Answerer answers = Answer(buttons))
			{
				// The step returns true even when the run ends cancelled; cancellation is checked
				// separately below.
				Assert.True(Step<Cust_HostAskUserResetDUT>("<Cust_HostAskUserResetDUT />").ImplementPerformStep());
				// Every queued button must be used, so the number of shown messages equals the
				// number of buttons.
				Assert.Equal(buttons.Length, answers.Shown.Count);
				Assert.StartsWith("Trigger not found", answers.Shown[1]);
			}
			Assert.Equal(cancelled, Test.Current.IsCancelled());
			// The 81134OOBVpp value of "250" is sent to both outputs in millivolts, and no other
			// pulse generator command is sent in either row.
			Assert.Equal(new[] { ":VOLT1 250mV", ":VOLT2 250mV" }, Pulsegen.Log);
			// In both rows the trigger is polled twice: once before Retry and once after.
			Assert.Equal(2, Scope.Log.Count(c => c == ":TER?"));
		}

		[Fact]
		public void Cust_PulsegenOnOffWithSleep_GatesPulseGenerator()
		{
			Setup("");
			Config.GetInstance().SetVariable("OnTime", "20");
			// The between-start-and-stop sleep comes from %CFG:OnTime%, so config expansion inside
			// sleep attributes is covered too.
			Step<Cust_PulsegenOnOffWithSleep>("<Cust_PulsegenOnOffWithSleep attribSleepTimeBeforeStart=\"10\" attribSleepTimeBetweenStartStop=\"%CFG:OnTime%\" attribSleepTimeAfterStop=\"10\" />").ImplementPerformStep();
			// The generator is stopped first, started for the on-time, then stopped again, in that
			// order.
			Assert.Equal(new[] { ":ARM:Stop", ":ARM:Start", ":ARM:Stop" }, Pulsegen.Log);
			Assert.False(Test.Current.IsCancelled());
		}

		[Fact]
		public void Cust_PulsegenOnOffWithSleep_BadTimeIsReportedAndNothingSent()
		{
			Setup("");
			using (Answerer answers = Answer("OK"))
			{
				// "soon" is not a number, so the step reports the error instead of sleeping.
				Step<Cust_PulsegenOnOffWithSleep>("<Cust_PulsegenOnOffWithSleep attribSleepTimeBeforeStart=\"soon\" />").ImplementPerformStep();
				// The message has to name the step it came from.
				Assert.Contains("from Cust_PulsegenOnOffWithSleep", answers.Shown[0]);
			}
			// No ARM command is sent when a time fails to parse, and the run is not cancelled.
			Assert.Empty(Pulsegen.Log);
			Assert.False(Test.Current.IsCancelled());
		}

		// Issue 9 item 5: a variable expanding to "true" programs both outputs with the calibrated level; the
		// attenuator attribute may be left empty.
		[Theory]
		[InlineData("true", "false", true)]
		[InlineData("false", "false", false)]
		[InlineData("true", "", true)]
		public void Cust_PulsegenVoltSettings_ProgramsCalibratedLevel(string load, string attenuator, bool programs)
		{
			Setup("");
			Evaluator.Instance.SetVar("LoadPG", load);
			Config.GetInstance().SetVariable("GenericScopeVppDiffSettings", "0.21");
			Config.GetInstance().SetVariable("PulsegenCalibrationStatus", "Success");
			// GenericScopeVppDiffSettings 0.21 is looked up in this table and gives 0.5. That
			// value is sent as "500mV" to both outputs.
			Globals.PulsegenCalValueStatic = new Dictionary<double, double> { { 0.04, 0.1 }, { 0.06, 0.15 }, { 0.21, 0.5 } };
			// The load flag arrives through %EV:LoadPG%, an evaluator variable, rather than a
			// literal.
			Assert.True(Step<Cust_PulsegenVoltSettings>("<Cust_PulsegenVoltSettings attribFrXMLLoadPG=\"%EV:LoadPG%\" attribUseAttenuator=\"" + attenuator + "\" />").ImplementPerformStep());
			Assert.Equal(programs ? new[] { ":VOLT1 500mV", ":VOLT2 500mV" } : new string[0], Pulsegen.Log);
		}

		// A target missing from the table, or a saved calibration that failed, programs nothing.
		[Theory]
		[InlineData("Success", "Error retrieving calibration data")]
		[InlineData("Failed", "calibration failed")]
		public void Cust_PulsegenVoltSettings_MissingCalibrationFails(string status, string message)
		{
			Setup("");
			Config.GetInstance().SetVariable("PulsegenCalibrationStatus", status);
			// With status Success the only key missing is 0.06, so the lookup error comes from
			// that gap. With status Failed the 0.06 entry is added, so only the saved status can
			// cause the message.
			Globals.PulsegenCalValueStatic = new Dictionary<double, double> { { 0.04, 0.1 }, { 0.21, 0.5 } };
			if (status == "Failed")
				Globals.PulsegenCalValueStatic.Add(0.06, 0.15);
			using (Answerer answers = Answer("OK"))
			{
				// The step returns false on either failure and sends nothing to the generator.
				Assert.False(Step<Cust_PulsegenVoltSettings>("<Cust_PulsegenVoltSettings attribFrXMLLoadPG=\"true\" attribUseAttenuator=\"false\" />").ImplementPerformStep());
				Assert.Contains(message, answers.Shown[0]);
			}
			Assert.Empty(Pulsegen.Log);
		}

		// MFTP Long with 2 ALIGNs per 10240 bits: 8 x (2560 hex 'c' + two ALIGN dwords) = 20640 hex digits, no doubling.
		[Fact]
		public void Cust_DynamicPatternGenerator_LoadsPatternWithAligns()
		{
			// The returned directory holds the pattern command file that the step writes.
			string dir = Setup("", "*IDN? => SIM,81134A,0,1");
			Config.GetInstance().SetVariable("UserDebugMode", "False");
			Config.GetInstance().SetVariable("GenericScopeVppDiffSettings", "300");
			Step<Cust_DynamicPatternGenerator>("<Cust_DynamicPatternGenerator attribNumberOfAlignInAlignSequence=\"2\" attribGeneration=\"Gen II\" " +
				"attribPulsegenStimulusFreqGen1=\"1.5\" attribPulsegenStimulusFreqGen2=\"3.0\" attribTestPatternLength=\"Long\" attribCurrentTestPattern=\"MFTP\" " +
				"attribPreviousTestPattern=\"HFTP\" attribPatternOutputPath=\"" + Path.Combine(dir, "pattern.cmd") + "\" />").ImplementPerformStep();
			Assert.False(Test.Current.IsCancelled());
			// Gen II selects the Gen2 stimulus frequency, so 3.0 becomes "3.0Ghz".
			Assert.Equal("3.0Ghz", Pulsegen.GetSetting(":FREQ"));
			// GenericScopeVppDiffSettings "300" is sent to VOLT2 as "300mV".
			Assert.Equal("300mV", Pulsegen.GetSetting(":VOLT2"));
			// The data is a definite-length block: "#5" announces five length digits, and 20640 =
			// 8 × (2560 + 20) hex digits follow.
			Assert.Equal("#520640" + Repeat(new string('c', 2560) + "c155555763c155555763", 8), Pulsegen.GetSetting(":DIG1:PATT:LDAT"));
			// Each DIG2 hex digit is the bitwise complement of the matching DIG1 digit; c becomes
			// 3, for example.
			Assert.Equal("#520640" + Repeat(new string('3', 2560) + "3eaaaaa89c3eaaaaa89c", 8), Pulsegen.GetSetting(":DIG2:PATT:LDAT"));
			// Arming is the last action before the closing identity query.
			Assert.Equal(":ARM:START", Pulsegen.Log[Pulsegen.Log.Count - 2]);
			Assert.Equal("*IDN?", Pulsegen.Log.Last());
		}

		// Short patterns set the length and use :DIG<n>:PATT; an unchanged pattern sends nothing.
		[Theory]
		[InlineData("LBP", true)]
		[InlineData("HFTP", false)]
		public void Cust_DynamicPatternGenerator_ShortPatternOrNoChange(string previous, bool loads)
		{
			string dir = Setup("", "*IDN? => SIM,81134A,0,1");
			Config.GetInstance().SetVariable("UserDebugMode", "False");
			Config.GetInstance().SetVariable("GenericScopeVppDiffSettings", "300");
			Step<Cust_DynamicPatternGenerator>("<Cust_DynamicPatternGenerator attribNumberOfAlignInAlignSequence=\"2\" attribGeneration=\"Gen I\" " +
				"attribPulsegenStimulusFreqGen1=\"1.5\" attribPulsegenStimulusFreqGen2=\"3.0\" attribTestPatternLength=\"Short\" attribCurrentTestPattern=\"HFTP\" " +
				"attribPreviousTestPattern=\"" + previous + "\" attribPatternOutputPath=\"" + Path.Combine(dir, "pattern.cmd") + "\" />").ImplementPerformStep();
			// With an unchanged pattern (HFTP to HFTP) no frequency, length or pattern is sent, so
			// the settings stay null.
			Assert.Equal(loads ? "1.5Ghz" : null, Pulsegen.GetSetting(":FREQ"));
			// The length is 1280 hex digits × 4 bits = 5120 bits.
			Assert.Equal(loads ? "5120" : null, Pulsegen.GetSetting(":DIG:PATT:LENG"));
			// "#4" announces four length digits, then 1280 digits of pattern data.
			Assert.Equal(loads ? "#41280" + new string('a', 1280) : null, Pulsegen.GetSetting(":DIG1:PATT"));
			// The command file is written only when the pattern is loaded.
			Assert.Equal(loads, File.Exists(Path.Combine(dir, "pattern.cmd")));
		}

		[Fact]
		public void Cust_AttemptTriggerSearch_FERT_PollsUntilTriggered()
		{
			// The first poll returns +0 and the second +1, so the search ends on the second poll.
			Setup(":TER? => +0 ; +1");
			Config.GetInstance().SetVariable("TriggerRegistered", "");
			Step<Cust_AttemptTriggerSearch>("<Cust_AttemptTriggerSearch attribGeneration=\"Gen I\" attribPulsegenStimulusFreqGen1=\"1.5\" attribPulsegenStimulusFreqGen2=\"3.0\" " +
				"attribPulsegenFreqRangeTrigAttemptPPM=\"5000\" attribPulsegenFreqTrigAttemptStepResolutionPPM=\"100\" attribPulsegenRefirePerTrigger=\"0\" " +
				"attribTestPatternToValidate=\"HFTP\" attribTestMode=\"FERT\" />").ImplementPerformStep();
			// TriggerRegistered starts empty and becomes "true" once the trigger is seen.
			Assert.Equal("true", Cfg("TriggerRegistered"));
			Assert.False(Test.Current.IsCancelled());
			// Only one stop and start of the generator is logged before the trigger is found.
			Assert.Equal(new[] { ":ARM:Stop", ":ARM:Start" }, Pulsegen.Log);
			Assert.Equal(2, Scope.Log.Count(c => c == ":TER?"));
		}

		[Fact]
		public void Cust_AttemptTriggerSearch_BIST_RetryThenCancel()
		{
			// The trigger never arrives, because :TER? is only ever scripted to answer +0.
			Setup(":TER? => +0\n*OPC? => +1");
			Config.GetInstance().SetVariable("TriggerRegistered", "");
			// No attribTestPatternToValidate is given in BIST mode, so the pattern named in the
			// message comes from this config variable.
			Config.GetInstance().SetVariable("CurrentTestPattern", "LFTP");
			using (Answerer answers = Answer("Retry", "Cancel"))
			{
				Step<Cust_AttemptTriggerSearch>("<Cust_AttemptTriggerSearch attribGeneration=\"Gen I\" attribPulsegenStimulusFreqGen1=\"1.5\" attribPulsegenStimulusFreqGen2=\"3.0\" " +
					"attribPulsegenFreqRangeTrigAttemptPPM=\"5000\" attribPulsegenFreqTrigAttemptStepResolutionPPM=\"100\" attribPulsegenRefirePerTrigger=\"0\" " +
					"attribTestMode=\"BIST\" />").ImplementPerformStep();
				// The second message, shown after Retry, names the pattern that is missing.
				Assert.Contains("required signal LFTP", answers.Shown[1]);
			}
			Assert.True(Test.Current.IsCancelled());
			// After Cancel, TriggerRegistered keeps its empty value.
			Assert.Equal("", Cfg("TriggerRegistered"));
			// The trigger is polled once before Retry and once after it.
			Assert.Equal(2, Scope.Log.Count(c => c == ":TER?"));
		}

		// Issue 3 and 7: the shipped command files run on the pulse generator: 1.5 Gb/s, ALIGN bursts (4 dwords) with
		// COMINIT gaps of 320 ns (120 hex digits) and, in the second file, COMWAKE gaps of 106.67 ns (40 digits).
		[Theory]
		[InlineData("DRIVEHOSTCOMINIT320nsIDEAL.CMD", 120)]
		[InlineData("DRIVEHOSTCOMINIT320nsCOMWAKE106_67nsIDEAL.CMD", 40)]
		public void Cust_LoadPulsegen_RunsCommandFileOnPulseGenerator(string file, int gapDigits)
		{
			Setup("", "*IDN? => SIM,81134A,0,1");
			// LoadToPulsegen is called directly with a caller name and a path relative to the
			// configuration directory.
			Cust_LoadPulsegen.LoadToPulsegen("test", "\\app\\81134\\OOB\\" + file);
			// One ALIGN burst is four 10-digit dwords, 40 hex digits in all.
			string burst = Repeat("c155555763", 4);
			Assert.Equal("1.5Ghz", Pulsegen.GetSetting(":FREQ"));
			Assert.StartsWith("#47680", Pulsegen.GetSetting(":DIG1:PATT:LDAT"));
			// Subtracting the 6 header characters of "#47680" leaves exactly the announced 7680
			// digits.
			Assert.Equal(7680, Pulsegen.GetSetting(":DIG1:PATT:LDAT").Length - 6);
			// A run of zeros of the gap length has to sit between two complete bursts.
			Assert.Contains(burst + new string('0', gapDigits) + burst, Pulsegen.GetSetting(":DIG1:PATT:LDAT"));
			Assert.Equal("ON", Pulsegen.GetSetting(":OUTPut1:STATe"));
			List<string> log = Pulsegen.Log;
			// The sequence must start with identification and reset, and end with arming followed
			// by a final identity query.
			Assert.Equal(new[] { "*IDN?", "*RST", ":ARM:START", "*IDN?" }, new[] { log[0], log[1], log[log.Count - 2], log[log.Count - 1] });
		}

		[Fact]
		public void Cust_LoadPulsegen_MissingFileIsToldNamingCaller()
		{
			Setup("", "*IDN? => SIM,81134A,0,1");
			using (Answerer answers = Answer("OK"))
			{
				// The file named here is absent.
				Cust_LoadPulsegen.LoadToPulsegen("Cust_OOBGapDetectionWindows", "\\app\\81134\\OOB\\DRIVEHOST999nsREJECT.CMD");
				// The message ends with the caller name passed as the first argument.
				Assert.Equal("Error in Pulsegen Command File Creation in Cust_OOBGapDetectionWindows", answers.Shown[0]);
			}
			// Only the two identity queries are sent; without the file there is no reset, pattern
			// or arming.
			Assert.Equal(new[] { "*IDN?", "*IDN?" }, Pulsegen.Log);
		}

		// Issue 7: the eleven custom files from the templates, with the filler for 1 us (1496 bits): Drive (1496+768)/4 = 566,
		// padded so filler + pattern size is a multiple of 32; the last (ComInit334, 5056) sets the published times.
		[Fact]
		public void CustomPatternStep_WritesCustomFilesThatRunOnPulseGenerator()
		{
			string dir = Setup("", "*IDN? => SIM,81134A,0,1");
			string config = Path.Combine(dir, "config");
			// Copying the config tree into the test directory lets the step write its custom files
			// there instead of into the repository.
			foreach (string file in Directory.GetFiles(Path.Combine(RepoDir, "config"), "*", SearchOption.AllDirectories))
			{
				// The path relative to the source config folder is appended to the copy root, so
				// the folder layout is kept.
				string copy = config + file.Substring(Path.Combine(RepoDir, "config").Length);
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			// The step's AppPath uses %STG:TestConfigDir%, which is expanded from this setting.
			Settings.GetInstance().SetSetting("TestConfigDir", config);
			Step<CustomPatternStep>("<CustomPatternStep DelayTime=\"1E-6\" DUT=\"Drive\" AppPath=\"%STG:TestConfigDir%\" />").ImplementPerformStep();

			string oob = Path.Combine(config, "app", "81134", "OOB");
			Assert.Equal(11, Directory.GetFiles(oob, "*_Custom.cmd").Length);
			string template = File.ReadAllText(Path.Combine(oob, "PulseGenComInit173_Template.cmd"));
			// The Drive filler of 566 is rounded up to 576 zeros, the next multiple of 32, and
			// NumberOfByte becomes the block length.
			Assert.Equal(template.Replace("NumberOfByte", "45344").Replace("%Custom%", new string('0', 576)), File.ReadAllText(Path.Combine(oob, "PulseGenComInit173_Custom.cmd")));
			template = File.ReadAllText(Path.Combine(oob, "PulseGenComWake_Template.cmd"));
			Assert.Equal(template.Replace("NumberOfByte", "544384").Replace("OneEightNineSix", new string('0', 584)), File.ReadAllText(Path.Combine(oob, "PulseGenComWake_Custom.cmd")));
			// 576 digits × 4 bits = 2304 bits, which takes 1.536 µs at 1.5 Gb/s; adding 2.24 µs
			// gives 3.776 µs.
			Assert.Equal(576 * 4 / 1.5e9 + 2.24e-6, Var("PulseGenComWakeStartTime"), 12);
			// (576 + 10100) × 4 = 42704 bits, about 28.469 µs at 1.5 Gb/s; adding 1 µs gives about
			// 29.469 µs.
			Assert.Equal((576 + 10100) * 4 / 1.5e9 + 1e-6, Var("HoldOffTime"), 12);

			// The written custom file must also load through the same loader as the shipped files.
			Cust_LoadPulsegen.LoadToPulsegen("test", "\\app\\81134\\OOB\\PulseGenComInit173_Custom.cmd");
			Assert.StartsWith("#45344", Pulsegen.GetSetting(":DIG1:PATT:LDAT"));
			Assert.Contains("3eaaaaa89c" + new string('0', 576) + "3eaaaaa89c", Pulsegen.GetSetting(":DIG2:PATT:LDAT"));
		}

		[Fact]
		public void CustomPatternStep_HostFillerAndNoResponseCancel()
		{
			string dir = Setup("");
			string oob = Path.Combine(dir, "app", "81134", "OOB");
			Directory.CreateDirectory(oob);
			foreach (string file in Directory.GetFiles(Path.Combine(RepoDir, "config", "app", "81134", "OOB"), "*_Template.cmd"))
				File.WriteAllText(Path.Combine(oob, Path.GetFileName(file)), "#NumberOfByte%Custom%OneEightNineSix\n");
			// Host: (1496 - 1248)/4 = 62 filler, ComInit334 pads to 64.
			Step<CustomPatternStep>("<CustomPatternStep DelayTime=\"1E-6\" DUT=\"Host\" AppPath=\"" + dir + "\" />").ImplementPerformStep();
			// In the ComInit334 file only NumberOfByte and %Custom% are replaced; OneEightNineSix
			// stays literal.
			Assert.Equal("#45120" + new string('0', 64) + "OneEightNineSix\n", File.ReadAllText(Path.Combine(oob, "PulseGenComInit334_Custom.cmd")));
			// 64 filler digits × 4 = 256 bits, which adds 256/1.5e9 s to the 2.24 µs base.
			Assert.Equal(64 * 4 / 1.5e9 + 2.24e-6, Var("PulseGenComWakeStartTime"), 12);
			// A delay over 12 means the DUT never answered: told, cancelled, no new files.
			File.Delete(Path.Combine(oob, "PulseGenComInit334_Custom.cmd"));
			using (Answerer answers = Answer("OK"))
			{
				Step<CustomPatternStep>("<CustomPatternStep DelayTime=\"13\" DUT=\"Host\" AppPath=\"" + dir + "\" />").ImplementPerformStep();
				Assert.StartsWith("No responses from DUT", answers.Shown[0]);
			}
			Assert.True(Test.Current.IsCancelled());
			Assert.False(File.Exists(Path.Combine(oob, "PulseGenComInit334_Custom.cmd")));
		}
	}
}
