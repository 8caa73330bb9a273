using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Agilent.Velmevio.Apps.SATA2;
using Microsoft.Win32;
using TestStepLib;
using Xunit;
using static SATA2.Tests.SetupPanelTests;
using static SATA2.Tests.TestHost;

namespace SATA2.Tests
{
	/// <summary>Pulse generator calibration: the Configure Devices dialog's Calibrate/Abort, the calibration thread, the debug interpolation.</summary>
	public class CalibrationTests
	{
		private const string CalKey = SataKey + @"\PulsegenCal";

		/// <summary>
		/// The scope of a calibration set-up whose differential amplitude on Func4 is 0.2 times the generator's Vpp: per target
		/// the Vamp (field 4 of :MEAS:RES?) at the first guess (target*5.5), then at the corrected level (target) three times.
		/// </summary>
		private static string CalibrationScope()
		{
			string res = string.Join(" ; ", new[] { 0.21, 0.06, 0.04 }.SelectMany(t => new[] { t * 1.1, t, t, t })
				.Select(v => "V amptd(f4),0,0,0," + Math.Round(v, 4).ToString(CultureInfo.InvariantCulture) + ",0,6"));
			return "*OPC? => +1\n:CHAN1:SCALE? => 0.05\n:CHAN3:SCALE? => 0.05\n:MEAS:VPP? CHAN1 => 0.4\n:MEAS:VMIN? CHAN1 => -0.2\n" +
				":MEAS:VMIN? CHAN3 => -0.2\n:MEAS:VPP? FUNC4 => 0.2\n:MEAS:VMIN? FUNC4 => -0.1\n:MEAS:VMAX? FUNC4 => 0.1\n:MEAS:RES? => " + res + "\n";
		}

		/// <summary>In the Configure Devices dialog: the generator at localhost, Calibrate, and the options accepted.</summary>
		private static frmConfigureDevices StartCalibration(User u)
		{
			frmConfigureDevices dialog = u.Next<frmConfigureDevices>();
			u.Do(dialog, () => Get<TextBox>(dialog, "txtIPAddress").Text = "localhost");
			u.Click(dialog, "btnCalibratePulsegen");
			u.Click(u.Next<CalibrationOptionsDialog>(), "CalOptionsOK");
			return dialog;
		}

		/// <summary>
		/// The example host's panel window opened with a plan that names the legs (issue 14 item 2), the pulse generator
		/// chosen, Configure Devices opened by its button while the user works it.
		/// </summary>
		private static void CalibrateThroughPanel(Action<User, frmConfigureDevices> afterStart)
		{
			SATADeviceDescription panel = ExampleHostTests.StartExample("<TestPlan><Config Name=\"DutTxPos\" Value=\"CHAN1\" />" +
				"<Config Name=\"DutTxNeg\" Value=\"CHAN3\" /></TestPlan>", CalibrationScope(), "*IDN? => Simulated 81134A,0,0,1.0\n*OPC? => +1\n");
			ExampleHost.Program.ShowPanel(panel);
			Choose(panel, "optPulseGen", "Yes");
			using (User user = new User(u =>
			{
				frmConfigureDevices dialog = StartCalibration(u);
				u.Until(() => Get<Button>(dialog, "btnCalibratePulsegen").Text == "Abort");
				afterStart(u, dialog);
				u.Click(dialog, "btnClose");
			}))
			{
				Get<Button>(panel, "btnConfigureDevices").PerformClick();
				user.Dispose();
			}
			panel.FindForm().Close();
		}

		/// <summary>Stores a successful calibration of three targets, each reached at five times its level.</summary>
		private static void SaveSuccessfulCalibration()
		{
			using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CalKey))
			{
				k.SetValue("PulsegenCalStatus", "Success");
				using (RegistryKey t = k.CreateSubKey("Target"))
					foreach (double x in new[] { 0.21, 0.06, 0.04 })
						t.SetValue(x.ToString(), (x * 5).ToString());
			}
		}

		private static string Label(frmConfigureDevices dialog)
		{
			return Get<Label>(dialog, "lblPulsegenCalibration").Text;
		}

		// Job 4 and issue 14 item 2.
		[Fact]
		public void Cust_CalibratePulsegen_CalibrateFindsTheGeneratorLevelOfEachTargetAndStoresTheTable()
		{
			string done = null, saved = null;
			CalibrateThroughPanel((u, dialog) =>
			{
				u.Until(() => Label(dialog) != "Calibrating...", 120);
				done = Label(dialog);
				u.Until(() => Get<Button>(dialog, "btnClose").Enabled);
			});
			saved = Cfg("PulsegenCalibrationStatus");

			Assert.Equal("Calibration Done!", done);
			Assert.Equal("Success", saved);
			Assert.Equal("Success", RegValue("PulsegenCalStatus", CalKey));
			Assert.Equal(new[] { "1.05", "0.3", "0.2" }, new[] { "0.21", "0.06", "0.04" }.Select(t => RegValue(t, CalKey + @"\Target")));
			Assert.Equal("0.3", Cfg("0.06"));
			Assert.Equal(new[] { 0.04, 0.06, 0.21 }, Globals.PulsegenCalValueStatic.Keys.OrderBy(k => k));
			Assert.Equal(1.05, Globals.PulsegenCalValueStatic[0.21], 9);
			Assert.Equal(new[] { "*IDN?", "*IDN?" }, Pulsegen.Log.Take(2));
			Assert.Contains(":VOLT1 1.155", Pulsegen.Log);
			Assert.Contains(":VOLT2 0.2", Pulsegen.Log);
			Assert.Contains(":FUNC4:SUBT CHAN1,CHAN3", Scope.Log);
		}

		// Issue 18 item 15, issue 19 item 39: run as the dialog's thread runs it. Under a comma-decimal culture the generator
		// and the scope still get and give dot decimals; a Vamp that does not parse at the second target fails the whole run.
		[Theory]
		[InlineData("de-DE", "0.066", "Success")]
		[InlineData("en-US", "none", "Failed")]
		public void Cust_CalibratePulsegen_SendsDotDecimalsAndFailsOnAnyTargetsError(string culture, string secondVamp, string status)
		{
			Start(CalibrationScope().Replace("0,0,0,0.066,", "0,0,0," + secondVamp + ","), "*IDN? => Simulated 81134A,0,0,1.0\n*OPC? => +1\n");
			SetCfg("DutTxPos", "CHAN1", "DutTxNeg", "CHAN3");
			InCulture(culture, () =>
			{
				using (Answer("OK"))
					new Cust_CalibratePulsegen(false).StartCalibrationProc();
			});
			Assert.Equal(status, RegValue("PulsegenCalStatus", CalKey));
			Assert.Contains(":VOLT1 1.155", Pulsegen.Log);
			Assert.Contains(":VOLT1 1.05", Pulsegen.Log);
			Assert.Contains(":FUNC4:VERTICAL:RANGE 0.8", Scope.Log);
		}

		[Fact]
		public void frmConfigureDevices_AbortStopsTheCalibrationAndGivesTheAddressGroupBack()
		{
			string label = null, message = null;
			bool addressGroup = false, close = false;
			CalibrateThroughPanel((u, dialog) =>
			{
				u.Click(dialog, "btnCalibratePulsegen");
				message = u.Press("OK");
				Get<Thread>(dialog, "calibrationThread").Join(10000);
				dialog.Invoke((MethodInvoker)(() =>
				{
					label = Label(dialog);
					addressGroup = Get<Panel>(dialog, "panel3").Enabled;
					close = Get<Button>(dialog, "btnClose").Enabled;
				}));
			});

			Assert.Contains("Calibration Process Aborted", message);
			Assert.Equal("Calibration Aborted!", label);
			Assert.True(addressGroup);
			Assert.True(close);
			Assert.Equal("Failed", RegValue("PulsegenCalStatus", CalKey));
			Assert.Null(Registry.CurrentUser.OpenSubKey(CalKey + @"\Target"));
		}

		// Calibrate's check of the generator counts as the dialog's check: failed, Close asks for a valid address.
		[Fact]
		public void frmConfigureDevices_CalibrateWithAnUnreachableGeneratorLeavesItUnconfigured()
		{
			Start("");
			SATADeviceDescription panel = ShowPanel();
			Choose(panel, "optPulseGen", "Yes");
			using (User user = new User(u =>
			{
				frmConfigureDevices dialog = StartCalibration(u);
				Form error = u.Next<Form>(f => f.GetType().Name == "MessageBoxForm");
				u.Do(error, error.Close);
				u.Until(() => Label(dialog) == "Pulsegen Verification Failed, Calibration Aborted");
				u.Click(dialog, "btnClose");
				u.Press("Cancel");
				u.Press("OK");
			}))
			{
				Get<Button>(panel, "btnConfigureDevices").PerformClick();
				user.Dispose();
				Assert.Contains("valid IP address", user.Messages[0]);
			}
			Assert.False(Get<CheckBox>(panel, "ckBoxPulseGen").Checked);
			panel.FindForm().Close();
		}

		[Fact]
		public void Cust_CalInterpolation_DebugInterpolationFillsTheTableBetweenTheBoundaries()
		{
			Start("");
			SaveSuccessfulCalibration();
			Config.GetInstance().SetVariable("VthreshDebugResponsetoInconsistentSteps", "0.005");  // "5" mV in the options dialog
			CalibrationCompleteEventArgs result = null;
			Cust_CalInterpolation interpolation = new Cust_CalInterpolation();
			interpolation.InterpolateEventCompletion += (s, e) => result = e;
			interpolation.PerformInterpolation(0.005m);

			Assert.Equal("Success", result.InterpolationStatus);
			Assert.Equal(new[] { "Success", "0.005" }, new[] { RegValue("DebugCalibrationAndInterpolationStatus", CalKey + @"\DebugInterpolation"), RegValue("DebugCalSteps", CalKey + @"\DebugInterpolation") });
			using (RegistryKey values = Registry.CurrentUser.OpenSubKey(CalKey + @"\DebugInterpolation\InterpolatedValues"))
			{
				Assert.Equal(35, values.ValueCount);
				foreach (string name in values.GetValueNames())
					Assert.Equal(double.Parse(name) * 5, double.Parse(values.GetValue(name).ToString()), 9);
			}
			Assert.Equal(35, Globals.PulsegenCalValueStatic.Count);
			Assert.Equal(0.625, Globals.PulsegenCalValueStatic[0.125], 9);

			// what the next start reads back: the panel's table and the dialog's saved status
			ShowPanel().FindForm().Close();
			Assert.Equal(new[] { "Success", "0.005" }, new[] { Cfg("DebugCalibrationAndInterpolationStatus"), Cfg("VthreshDebugResponsetoInconsistentSteps") });
			Assert.Equal(35, Globals.PulsegenCalValueStatic.Count);
			Assert.Equal("Saved Calibration Status(includes Vthresh Debug): Success @ 5mV!", Label(new frmConfigureDevices()));
		}

		// Issue 18 items 1 and 19, issue 19 items 28 and 33: the same instance runs again, on a fourth point with a smaller
		// step, while the debug key holds the values of the first run; then again after the calibration failed.
		[Fact]
		public void Cust_CalInterpolation_RunsAgainOnFreshPointsAndFailsAfterAFailedCalibration()
		{
			Start("");
			SaveSuccessfulCalibration();
			CalibrationCompleteEventArgs result = null;
			Cust_CalInterpolation interpolation = new Cust_CalInterpolation();
			interpolation.InterpolateEventCompletion += (s, e) => result = e;
			Config.GetInstance().SetVariable("VthreshDebugResponsetoInconsistentSteps", "0.01");
			interpolation.PerformInterpolation(0.01m);
			Assert.Equal(18, Globals.PulsegenCalValueStatic.Count);

			using (RegistryKey t = Registry.CurrentUser.CreateSubKey(CalKey + @"\Target"))
				t.SetValue(0.1.ToString(), 0.5.ToString());
			Config.GetInstance().SetVariable("VthreshDebugResponsetoInconsistentSteps", "0.005");
			result = null;
			interpolation.PerformInterpolation(0.005m);
			Assert.Equal("Success", result.InterpolationStatus);
			Assert.Equal(35, Globals.PulsegenCalValueStatic.Count);
			Assert.Equal(0.625, Globals.PulsegenCalValueStatic[0.125], 9);
			using (RegistryKey values = Registry.CurrentUser.OpenSubKey(CalKey + @"\DebugInterpolation\InterpolatedValues"))
				Assert.Equal(35, values.ValueCount);

			using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CalKey))
				k.SetValue("PulsegenCalStatus", "Failed");
			using (Answerer box = Answer("OK"))
			{
				interpolation.PerformInterpolation(0.005m);
				Assert.Contains("Calibration values not found", box.Shown[0]);
			}
			Assert.Equal("Failed", result.InterpolationStatus);
		}

		[Fact]
		public void Cust_CalInterpolation_FailureStoresNullStepsAndThePanelAndConfigureDevicesStillOpen()
		{
			Start("");
			CalibrationCompleteEventArgs result = null;
			Cust_CalInterpolation interpolation = new Cust_CalInterpolation();
			interpolation.InterpolateEventCompletion += (s, e) => result = e;
			using (Answerer box = Answer("OK"))
			{
				interpolation.PerformInterpolation(0.005m);
				Assert.Contains("Calibration values not found", box.Shown[0]);
			}
			Assert.Equal("Failed", result.InterpolationStatus);
			Assert.Equal("null", RegValue("DebugCalSteps", CalKey + @"\DebugInterpolation"));
			Assert.True(Test.Current.IsCancelled());

			SATADeviceDescription panel = ShowPanel();
			Assert.True(panel.Visible);
			Assert.Equal(new[] { "Failed", "Failed" }, new[] { Cfg("PulsegenCalibrationStatus"), Cfg("DebugCalibrationAndInterpolationStatus") });
			frmConfigureDevices dialog = new frmConfigureDevices();
			dialog.Show();
			Application.DoEvents();
			Assert.Equal("Saved Calibration Status(includes Vthresh Debug): Failed", Label(dialog));
			using (Answer("Cancel", "OK"))
				dialog.Close();
			panel.FindForm().Close();
		}
	}
}
