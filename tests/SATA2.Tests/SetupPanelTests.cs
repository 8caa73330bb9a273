/*
 * These tests check the SATA2 plug-in's start-up and setup panel against simulated instruments
 * whose replies are text passed to TestHost.Setup. They assert on scope commands, config
 * variables, registry values and the test ids that each panel choice publishes. Start and
 * ShowPanel give each test its starting state: fresh settings, the SATA registry key removed,
 * AppEvents started, then the panel shown in a window with its published filters collected into a
 * list. When a modal dialog holds the test thread, a User runs a script on a background thread
 * that finds each newly shown window, posts actions to it and answers message boxes. Disposing the
 * User joins that thread and rethrows the script's failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Agilent.Velmevio.Apps.SATA2;
using AgilentATE.Framework;
using AgtAppUtilClass;
using Microsoft.Win32;
using TestStepLib;
using TestStepLib.Objects;
using TestStepLib.ReportHeader;
using Xunit;
using static SATA2.Tests.TestHost;

namespace SATA2.Tests
{
	/// <summary>Start and setup: AppEvents, the setup panel, its filters, the Configure Devices dialog, the remote connection.</summary>
	public class SetupPanelTests
	{
		/// <summary>
		/// Registry key under HKCU that Start deletes, so each test begins with no saved SATA
		/// settings; RegValue reads from it by default.
		/// </summary>
		internal const string SataKey = @"SOFTWARE\Agilent\Velmevio Apps\SATA";
		/// <summary>
		/// Ids of the startup filter, and of the Drive or Host choice at the default speed, as the
		/// first two tests assert.
		/// </summary>
		internal static readonly int[] GenIi = { 10, 15, 28, 29, 40, 63, 66, 80, 91 };
		/// <summary>
		/// Thirteen ids (330 to 342) that the configured pulse generator adds for a Drive device,
		/// along with 355 and 356.
		/// </summary>
		internal static readonly int[] DrivePG = { 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342 };

		/// <summary>Host start: settings and replies, a clean registry, AppEvents.OnAppStartup (its GAC install is not in Mono).</summary>
		internal static AppEvents Start(string scopeReplies, string pulsegenReplies = "")
		{
			// Setup comes first: it loads the settings, resets the simulated instruments and makes
			// a new current test.
			Setup(scopeReplies, pulsegenReplies);
			// With false, a missing key is not an error.
			Registry.CurrentUser.DeleteSubKeyTree(SataKey, false);
			AppEvents app = new AppEvents();
			try
			{
				// Only NotImplementedException is swallowed; any other exception from start-up
				// fails the test.
				app.OnAppStartup();
			}
			catch (NotImplementedException)
			{
				// its last call, the GAC install of the MATLAB runtime, is not implemented by Mono (the example host goes on too)
			}
			return app;
		}

		/// <summary>The panel shown in a host window, with the filters it publishes.</summary>
		internal static SATADeviceDescription ShowPanel(List<TestFilter> filters = null)
		{
			// The handler is attached before the panel joins the window, so the filter the panel
			// publishes while loading is captured; the first test finds "Drive,Gen Ii" there right
			// after ShowPanel.
			Form window = new Form();
			SATADeviceDescription panel = new SATADeviceDescription();
			if (filters != null)
				panel.TestFilterChanged += (s, e) => filters.Add(e.Filter);
			window.Controls.Add(panel);
			window.ClientSize = panel.Size;
			window.Show();
			// Pumps the queued messages so the panel's load work has run before the caller
			// asserts.
			Application.DoEvents();
			return panel;
		}

		internal static T Get<T>(object o, string field)
		{
			// Looks the field up on the runtime type, public or not; an unknown name yields a null
			// FieldInfo and the call throws NullReferenceException; a wrong T throws
			// InvalidCastException.
			return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
		}

		/// <summary>Clicks the radio button of that choice, as the user does.</summary>
		internal static void Choose(object panel, string optionSet, string choice)
		{
			// Every child of the option set is cast to RadioButton. Setting Checked raises the
			// same events as a click. A choice with no exactly matching text changes nothing.
			foreach (RadioButton rb in Get<Control>(panel, optionSet).Controls)
				if (rb.Text == choice)
					rb.Checked = true;
		}

		internal static string RegValue(string name, string key = SataKey)
		{
			// Returns null when the key is missing; a missing value under an existing key gives
			// Convert.ToString(null), which is the empty string.
			using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
				return k == null ? null : Convert.ToString(k.GetValue(name));
		}

		private static int[] Ids(params int[][] parts)
		{
			// Keeps the order and duplicates of the parts, which matters because the asserts
			// compare id sequences element by element.
			return parts.SelectMany(p => p).ToArray();
		}

		[Fact]
		public void AppEvents_StartProbesScopeSetsDefaultsAndShowsPanelWithSavedCalibration()
		{
			// a 20 GSa/s scope with 4 Mpts at full rate clamps what the probe asks for
			Start(":ACQ:SRATE? <= 20E+9\n:ACQ:POINTS? <= 4.1E+6\n");
			// Written after Start cleared the key and before ShowPanel, so the panel reads this
			// calibration when it loads.
			using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SataKey + @"\PulsegenCal"))
			{
				k.SetValue("PulsegenCalStatus", "Success");
				using (RegistryKey t = k.CreateSubKey("Target"))
					t.SetValue("0.21", "1.05");
			}

			// The scope is preset and its sample rate and points are set before they are queried;
			// the query replies (20E+9, 4.1E+6) become the Globals limits below.
			Assert.Equal(new[] { ":SYSTEM:PRESET", "ACQ:SRATE 40E+9", "ACQ:POINTS 2.05E+9", "*CLS", ":ACQ:SRATE?", ":ACQ:POINTS?" }, Scope.Log);
			Assert.Equal(20E+9, Globals.MaxSRate);
			Assert.Equal(4.1E+6, Globals.MaxMemoryAtFullSampleRate);
			// With 4.1E+6 points the deep-memory tests stay shown; the third test's 500E+3 turns
			// them off.
			Assert.True(Globals.ShowDeepMemoryTests);
			Assert.Equal(new[] { "300", "1.55E+6", "0.707" }, new[] { Cfg("GenericScopeVppDiffSettings"), Cfg("JTF"), Cfg("DampingFactor") });
			Assert.Equal(0.21, Var("VthreshDebugResponsetoInconsistentStepsUpperBoundary"));
			Assert.Equal(0.04, Var("VthreshDebugResponsetoInconsistentStepsLowerBoundary"));

			List<TestFilter> filters = new List<TestFilter>();
			SATADeviceDescription panel = ShowPanel(filters);
			Assert.True(panel.Visible);
			Assert.Equal("Success", Cfg("PulsegenCalibrationStatus"));
			Assert.Equal("1.05", Cfg("0.21"));
			Assert.Equal(1.05, Globals.PulsegenCalValueStatic[0.21]);
			// The startup filter carries the same ids as the "Drive,Gen Ii" filter published on
			// load.
			TestFilter startup = panel.GetStartupFilter();
			Assert.Equal("SATADefaultFilter", startup.Name);
			Assert.Equal(GenIi, startup.TestIds);
			Assert.Equal("Drive,Gen Ii", filters.Last().Name);
			panel.FindForm().Close();
		}

		[Fact]
		public void SATADeviceDescription_EachChoicePublishesTheTestsOfItsKey()
		{
			Start(":ACQ:POINTS? <= 4.1E+6\n");
			List<TestFilter> filters = new List<TestFilter>();
			SATADeviceDescription panel = ShowPanel(filters);
			Assert.Equal(GenIi, filters.Last().TestIds);

			// Each Choose publishes one filter, so filters.Last() reflects every choice made so
			// far.
			Choose(panel, "optDeviceType", "Host");
			Assert.Equal("Host,Gen Ii", filters.Last().Name);
			Assert.Equal(GenIi, filters.Last().TestIds);
			Choose(panel, "optSpeed", "Gen II");
			Assert.Equal(new[] { 12, 16, 22, 23, 41, 65, 68, 69, 75, 76, 82, 80, 92 }, filters.Last().TestIds);
			// At Gen II the DC mode box is disabled.
			Assert.False(Get<Control>(panel, "ckBoxDCMode").Enabled);
			Choose(panel, "optInterface", "x");
			Assert.Equal("Host,Gen IIx", filters.Last().Name);
			Assert.Equal(new[] { 13, 18, 24, 25, 41, 65, 68, 75, 76, 81, 92 }, filters.Last().TestIds);
			Get<CheckBox>(panel, "ckBoxSSC").Checked = true;
			// Turning SSC on drops 92 from the previous list and adds 70, 71 and 72.
			Assert.Equal(new[] { 13, 18, 24, 25, 41, 65, 68, 70, 71, 72, 75, 76, 81 }, filters.Last().TestIds);
			Choose(panel, "optPulseGen", "Yes");
			// Pulse generator Yes appends the thirteen ids 299 to 311.
			Assert.Equal(Ids(new[] { 13, 18, 24, 25, 41, 65, 68, 70, 71, 72, 75, 76, 81 }, Enumerable.Range(299, 13).ToArray()), filters.Last().TestIds);
			Get<CheckBox>(panel, "ckBoxSSC").Checked = false;
			Choose(panel, "optSpeed", "Gen I");
			Choose(panel, "optInterface", "i");
			Get<CheckBox>(panel, "ckBoxDCMode").Checked = true;
			Assert.Equal(Ids(new[] { 10, 15, 28, 29, 40, 50, 63, 66, 80, 91 }, Enumerable.Range(299, 13).ToArray(), new[] { 350, 351 }), filters.Last().TestIds);
			// Each choice is kept as a config variable in its string form.
			Assert.Equal(new[] { "Host", "Gen I", "i", "Yes", "False", "True" },
				new[] { Cfg("DeviceType"), Cfg("Generation"), Cfg("Interface"), Cfg("PulseGenStatusVar"), Cfg("ckBoxSSC"), Cfg("ckBoxDCMode") });
			panel.FindForm().Close();
		}

		[Fact]
		public void SATADeviceDescription_LittleScopeMemoryDropsDeepMemoryTestsAndTheLinkNamesThem()
		{
			Start(":ACQ:POINTS? <= 500E+3\n");
			Assert.False(Globals.ShowDeepMemoryTests);
			List<TestFilter> filters = new List<TestFilter>();
			SATADeviceDescription panel = ShowPanel(filters);
			// Names registered here are the ones the memory warning can list.
			panel.Tests.Add(70, "SSC Modulation Frequency");
			panel.Tests.Add(335, "Drive COMINIT Response");
			panel.Tests.Add(336, "Drive COMINIT Response");
			panel.Tests.Add(10, "TX Rise/Fall Time");
			Choose(panel, "optPulseGen", "Yes");

			// Only 330 to 334 of DrivePG follow GenIi here.
			Assert.Equal(Ids(GenIi, new[] { 330, 331, 332, 333, 334 }), filters.Last().TestIds);
			LinkLabel link = Get<LinkLabel>(panel, "lnkMemoryWarning");
			Assert.True(link.Visible);
			Assert.False(Get<Control>(panel, "ckBoxSSC").Enabled);
			using (Answerer box = Answer("OK"))
			{
				// OnLinkClicked is protected, so reflection raises the click; the Answerer presses
				// OK on the message box it opens.
				link.GetType().GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
				// 335 and 336 share a name, which appears once. Test 10, which is kept, is not
				// named.
				Assert.Contains("SSC Modulation Frequency\nDrive COMINIT Response\n\nPlease consult", box.Shown[0]);
				Assert.DoesNotContain("TX Rise/Fall Time", box.Shown[0]);
			}
			panel.FindForm().Close();
		}

		[Fact]
		public void frmConfigureDevices_GetIDNSavesTheAddressAndYesTurnsOnThePulseGenerator()
		{
			// The pulse generator replies to *IDN? with the identity that the dialog reports.
			Start("", "*IDN? => Simulated 81134A,0,0,1.0\n");
			List<TestFilter> filters = new List<TestFilter>();
			SATADeviceDescription panel = ShowPanel(filters);
			Button configure = Get<Button>(panel, "btnConfigureDevices");
			Assert.False(configure.Enabled);
			Choose(panel, "optPulseGen", "Yes");
			Assert.True(configure.Enabled);
			Assert.False(Get<CheckBox>(panel, "ckBoxPulseGen").Checked);   // no address saved yet

			// PerformClick opens the dialog modally and blocks this thread, so the dialog is
			// worked from the User's thread.
			using (User user = new User(u =>
			{
				frmConfigureDevices dialog = u.Next<frmConfigureDevices>();
				u.Do(dialog, () => Get<TextBox>(dialog, "txtIPAddress").Text = "localhost");
				u.Click(dialog, "btnGetIDN");
				u.Press("OK");
				u.Click(dialog, "btnClose");
			}))
			{
				configure.PerformClick();
				// Waits for the script, and rethrows its failure, before Messages is read; the
				// second Dispose at the end of using finds the thread already finished.
				user.Dispose();
				Assert.Contains("IDN=Simulated 81134A,0,0,1.0", user.Messages[0]);
			}

			Assert.Equal(new[] { "*IDN?" }, Pulsegen.Log);
			// The IP address, its SICL form lan[localhost]:lan0 and the address mode are stored
			// under the SATA key.
			Assert.Equal(new[] { "localhost", "lan[localhost]:lan0", "IpAddress" },
				new[] { RegValue("IpAddress"), RegValue("SiclAddress"), RegValue("AddressMode") });
			Assert.Equal("lan[localhost]:lan0", frmConfigureDevices.Get81134Address());
			Assert.Equal("lan[localhost]:lan0", SiclDevices.GetDevice("pulsegen").FullAddress);
			Assert.Equal("True", Cfg("PulseGenStatus"));
			Assert.Equal("pulsegen", Cfg("optConnection"));
			Assert.Equal(Ids(GenIi, DrivePG, new[] { 355, 356 }), filters.Last().TestIds);

			// No disables the button, resets the two config variables and drops the generator's
			// ids from the filter.
			Choose(panel, "optPulseGen", "No");
			Assert.False(configure.Enabled);
			Assert.Equal(new[] { "False", "none" }, new[] { Cfg("PulseGenStatus"), Cfg("optConnection") });
			Assert.Equal(GenIi, filters.Last().TestIds);
			Choose(panel, "optPulseGen", "Yes");
			Assert.Equal("True", Cfg("PulseGenStatus"));    // the saved IP address counts
			panel.FindForm().Close();
		}

		[Fact]
		public void frmConfigureDevices_CloseUnconfirmedAsksRetryThenCancelWarns()
		{
			Start("");
			SATADeviceDescription panel = ShowPanel();
			Choose(panel, "optPulseGen", "Yes");
			bool openAfterRetry = false;
			using (User user = new User(u =>
			{
				frmConfigureDevices dialog = u.Next<frmConfigureDevices>();
				// Closing without a checked address asks for a valid IP address; Retry keeps the
				// dialog open.
				u.Do(dialog, dialog.Close);     // the window's close box, no address checked
				u.Press("Retry");
				// Gives the dialog time to settle after Retry before its visibility is read on the
				// UI thread.
				Thread.Sleep(200);
				u.Do(dialog, () => { openAfterRetry = dialog.Visible; dialog.Close(); });
				// A second close is cancelled, and the warning that the generator is not
				// configured is answered with OK.
				u.Press("Cancel");
				u.Press("OK");
			}))
			{
				Get<Button>(panel, "btnConfigureDevices").PerformClick();
				user.Dispose();
				Assert.Contains("valid IP address", user.Messages[0]);
				Assert.Contains("valid IP address", user.Messages[1]);
				Assert.Contains("has not been configured", user.Messages[2]);
			}

			Assert.True(openAfterRetry);
			// The box stays unchecked, yet the Yes choice stays in PulseGenStatusVar.
			Assert.False(Get<CheckBox>(panel, "ckBoxPulseGen").Checked);
			Assert.Equal("Yes", Cfg("PulseGenStatusVar"));
			panel.FindForm().Close();
		}

		[Fact]
		public void AppEvents_StartingTrialSetsCommentsAndAttenuatorConnection()
		{
			// No Start here; the config variables that OnStartingTrial reads are set by hand.
			Setup("");
			AppEvents app = new AppEvents();
			Config.GetInstance().SetVariable("UserDebugMode", "False");
			Config.GetInstance().SetVariable("StartedAttenuatorsConnections", "false");
			Config.GetInstance().SetVariable("StartedAttenuatorsConnectionsForVthreshOnly", "false");
			// With debug mode off, the comments are plain and the connection stays
			// DUT_Type_Connection, as in the settings file.
			app.OnStartingTrial();
			Assert.Equal("Comments", Cfg("VthreshMaxResponseComments"));
			Assert.Equal("DUT_Type_Connection", Settings.GetInstance().GetSetting("CurrentConnection"));

			Config.GetInstance().SetVariable("UserDebugMode", "True");
			Config.GetInstance().SetVariable("StartedAttenuatorsConnectionsForVthreshOnly", "true");
			// Debug mode on with Vthresh-only attenuator connections started selects the debug
			// comment and the attenuator connection.
			app.OnStartingTrial();
			Assert.Equal("Comments(last failed Vthresh debug waveform)", Cfg("VthreshMaxResponseComments"));
			Assert.Equal("DUT_FERT_Attenuator_Connection", Settings.GetInstance().GetSetting("CurrentConnection"));
		}

		[Fact]
		public void RestoreWindow_InstructionsWindowReopensWhereItWasClosed()
		{
			Setup("");
			string key = @"SOFTWARE\Agilent\Velmevio Apps\Locations\Agilent.Velmevio.Apps.SATA2\UserInstructions";
			// Cleared so the first window opens without a saved place.
			Registry.CurrentUser.DeleteSubKeyTree(key, false);
			string page = new Uri(Path.Combine(RepoDir, "config", "help", "PulsegenCalibration.html")).AbsoluteUri;
			UserInstructions first = new UserInstructions(page);
			first.Show();
			Application.DoEvents();
			first.Location = new Point(140, 90);
			first.Size = new Size(500, 420);
			first.Close();
			// Closing stores the position and size as strings under the window's own key.
			Assert.Equal(new[] { "140", "90", "500", "420" }, new[] { RegValue("LastX", key), RegValue("LastY", key), RegValue("LastW", key), RegValue("LastH", key) });

			UserInstructions second = new UserInstructions(page);
			second.Show();
			Application.DoEvents();
			Assert.Equal(new Rectangle(140, 90, 500, 420), second.Bounds);
			second.Close();
		}

		[Fact]
		public void Forms_EachWindowOpensFromThePluginsConstructorsWithItsResources()
		{
			Setup("", ":SOUR:VOLT1:AMPL? => 0.4\n");
			SATADeviceDescription panel = ShowPanel();
			Assert.Equal(3, Get<ImageList>(panel, "imageList1").Images.Count);
			Assert.False(string.IsNullOrEmpty(Get<PersistentCfgCombo>(panel, "cmbSicl").RemoteDescription));
			// Locals are needed because the fine-tune constructor takes both connections by ref.
			Sicl scope = FW.IO.Scope, pulsegen = FW.IO.GetConnection("pulsegen");
			Form[] dialogs = { new frmConfigureDevices(), new UserInstructions(new Uri(Path.Combine(RepoDir, "config", "help", "PulsegenCalibration.html")).AbsoluteUri),
				new frmFineTunePulseGenAmpl(ref scope, ref pulsegen) };
			foreach (Form dialog in dialogs)
			{
				dialog.Show();
				Application.DoEvents();
				Assert.True(dialog.Visible);
				Assert.NotNull(dialog.Icon);
			}
			// Answers up to two message boxes raised by the closes, the first with Cancel and the
			// second with OK; Dispose stops the Answerer if fewer appear.
			using (Answerer box = Answer("Cancel", "OK"))
				foreach (Form dialog in dialogs)
					dialog.Close();
			panel.FindForm().Close();
		}

		// Under a comma-decimal culture the fine-tune window reads the amplitude and steps it with dot decimals.
		[Fact]
		public void frmFineTunePulseGenAmpl_StepsTheAmplitudeWithDotDecimalsUnderACommaCulture()
		{
			// Amplitude queries return 0.4.
			Setup("", ":SOUR:VOLT1:AMPL? => 0.4\n");
			Sicl scope = FW.IO.Scope, pulsegen = FW.IO.GetConnection("pulsegen");
			InCulture("de-DE", () =>
			{
				using (frmFineTunePulseGenAmpl window = new frmFineTunePulseGenAmpl(ref scope, ref pulsegen))
				{
					window.Show();
					Get<Button>(window, "cmdIncrease").PerformClick();
					Get<Button>(window, "cmdDecrease").PerformClick();
				}
			});
			// Increase steps 0.4 to 0.401 and Decrease steps back to 0.4, each written to both
			// channels with dot decimals under de-DE.
			Assert.Equal(new[] { ":SOUR:VOLT1:AMPL?", ":SOUR:VOLT1:AMPL 0.401", ":SOUR:VOLT2:AMPL 0.401", ":SOUR:VOLT1:AMPL 0.4", ":SOUR:VOLT2:AMPL 0.4" },
				Pulsegen.Log);
		}
		}

	/// <summary>The user, on a helper thread: works the shown windows in turn while the test thread is held by a modal one.</summary>
	internal sealed class User : IDisposable
	{
		/// <summary>
		/// Forwards to the test class's reflection reader.
		/// </summary>
		private static T Get<T>(object o, string field) { return SetupPanelTests.Get<T>(o, field); }

		/// <summary>
		/// Texts of the message boxes answered by Press, in order; filled on the helper thread and
		/// read after Dispose.
		/// </summary>
		public readonly List<string> Messages = new List<string>();
		/// <summary>
		/// Windows already returned by Next, so a window that stays open is not handed out twice.
		/// </summary>
		private readonly HashSet<Form> mSeen = new HashSet<Form>();
		private readonly Thread mThread;
		/// <summary>
		/// Set on the helper thread and read in Dispose after Join.
		/// </summary>
		private Exception mError;

		public User(Action<User> script)
		{
			mThread = new Thread(() =>
			{
				// On failure the error is kept and the modal windows are dismissed, so the blocked
				// test thread returns and reaches Dispose.
				try { script(this); }
				catch (Exception e)
				{
					mError = e;
					CloseAll();
				}
			});
			// A background thread cannot keep the test process alive if the script hangs.
			mThread.IsBackground = true;
			mThread.Start();
		}

		/// <summary>The next shown window of type T not handled before.</summary>
		public T Next<T>(Func<T, bool> ready = null) where T : Form
		{
			// Up to 1200 polls of 50 ms, about 60 seconds.
			for (int i = 0; i < 1200; i++)
			{
				Thread.Sleep(50);
				Form[] open;
				// OpenForms may change during enumeration from this thread; the
				// InvalidOperationException skips to the next poll.
				try { open = Application.OpenForms.Cast<Form>().ToArray(); }
				catch (InvalidOperationException) { continue; }
				T form = open.OfType<T>().FirstOrDefault(f => f.Visible && !mSeen.Contains(f) && (ready == null || ready(f)));
				if (form != null)
				{
					mSeen.Add(form);
					return form;
				}
			}
			throw new TimeoutException("No " + typeof(T).Name + " was shown.");
		}

		/// <summary>Waits until the condition holds (what the user watches on screen).</summary>
		public void Until(Func<bool> condition, int seconds = 60)
		{
			// With the default 60 seconds that is 1200 polls of 50 ms; the condition is checked
			// once more after the loop, so the last state decides.
			for (int i = 0; i < seconds * 20 && !condition(); i++)
				Thread.Sleep(50);
			if (!condition())
				throw new TimeoutException("The awaited state was not reached.");
		}

		public void Do(Form form, Action action)
		{
			// BeginInvoke runs the action on the form's UI thread without waiting, so the script
			// goes on even when the action opens a modal box.
			form.BeginInvoke((MethodInvoker)(() => action()));
		}

		public void Click(Form form, string button)
		{
			Do(form, () => Get<Button>(form, button).PerformClick());
		}

		/// <summary>Answers the next message box with that button; returns its text.</summary>
		public string Press(string button)
		{
			// Waits for the next unanswered message box and records its text before pressing.
			UserMsgForm box = Next<UserMsgForm>();
			Messages.Add(box.MessageText);
			box.PressButton(button);
			return box.MessageText;
		}

		/// <summary>After a failed script: closes the windows still open (Cancel, else OK, on message boxes) so no test hangs.</summary>
		private static void CloseAll()
		{
			// Up to 100 rounds of 300 ms; it returns as soon as no visible modal window remains.
			for (int i = 0; i < 100; i++)
			{
				Thread.Sleep(300);
				Form[] open;
				try { open = Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToArray(); }
				catch (InvalidOperationException) { continue; }
				if (open.Length == 0)
					return;
				// Message boxes get Cancel, or OK when PressButton rejects Cancel with
				// ArgumentException; other windows are closed on their UI thread.
				foreach (Form form in open)
					if (form is UserMsgForm)
						try { ((UserMsgForm)form).PressButton("Cancel"); }
						catch (ArgumentException) { ((UserMsgForm)form).PressButton("OK"); }
					else
						form.BeginInvoke((MethodInvoker)form.Close);
			}
		}

		public void Dispose()
		{
			// Waits up to 180 seconds for the script.
			if (!mThread.Join(180000))
				throw new TimeoutException("The user script did not finish.");
			// Rethrows the script's failure on the test thread, with the original as the inner
			// exception.
			if (mError != null)
				throw new Exception("User script: " + mError.Message, mError);
		}
	}
}
