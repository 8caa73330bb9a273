// The example host: it does the host framework's part and no more. It reads the host settings, starts the
// plug-in (AppEvents), loads the project's settings into its setup panel and either shows it or runs a test plan
// through the plug-in's steps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using AgilentATE.Framework;
using Agilent.Velmevio.Apps.SATA2;
using AgtAppUtilClass;
using TestStepLib;
using TestStepLib.ReportHeader;
using TestStepLib.Steps;

namespace ExampleHost
{
	/// <summary>
	/// A test plan: the version of the project it stands for, config and test variables, then tests (ID, name, step
	/// elements named by their class).
	/// </summary>
	public class TestPlan
	{
		public Version Version;
		public readonly Dictionary<string, string> ConfigVars = new Dictionary<string, string>();
		public readonly Dictionary<string, string> TestVars = new Dictionary<string, string>();
		public readonly List<XmlElement> Tests = new List<XmlElement>();

		public static TestPlan Load(string path)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(path);
			TestPlan plan = new TestPlan();
			if (doc.DocumentElement.HasAttribute("Version"))
				plan.Version = new Version(doc.DocumentElement.GetAttribute("Version"));
			foreach (XmlElement cfg in doc.DocumentElement.SelectNodes("Config"))
				plan.ConfigVars[cfg.GetAttribute("Name")] = cfg.GetAttribute("Value");
			foreach (XmlElement var in doc.DocumentElement.SelectNodes("Var"))
				plan.TestVars[var.GetAttribute("Name")] = var.GetAttribute("Value");
			foreach (XmlElement test in doc.DocumentElement.SelectNodes("Test"))
				plan.Tests.Add(test);
			return plan;
		}
	}

	public static class Program
	{
		[STAThread]
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: ExampleHost <settings file> [test plan [panel]]");
				return 2;
			}
			TestPlan plan = args.Length > 1 ? TestPlan.Load(args[1]) : null;
			SATADeviceDescription panel = Start(args[0], plan, Console.Out);
			if (panel == null)
				return 1;
			if (plan != null && (args.Length < 3 || args[2] != "panel"))
				return RunPlan(plan, panel, Console.Out);

			Application.Run(ShowPanel(panel));
			return 0;
		}

		/// <summary>The panel in the host's window, shown.</summary>
		public static Form ShowPanel(SATADeviceDescription panel)
		{
			Form window = new Form();
			window.Text = "SATA2 setup";
			window.AutoSize = true;
			panel.Dock = DockStyle.Fill;
			window.Controls.Add(panel);
			window.ClientSize = panel.Size;
			window.Show();
			return window;
		}

		/// <summary>
		/// Reads the settings, starts the plug-in, loads the project (the plan) and creates the setup panel, as the host
		/// does; null when the plug-in refuses the project's version.
		/// </summary>
		public static SATADeviceDescription Start(string settingsFile, TestPlan plan, TextWriter output)
		{
			Settings.Load(settingsFile);
			RemoteAppUtils.IsRemote = Settings.GetInstance().GetSetting("Remote") == "true";
			AppEvents app = new AppEvents();
			sApp = app;
			try
			{
				app.OnAppStartup();
			}
			catch (NotImplementedException e)
			{
				// Its last call, the GAC install of the MATLAB runtime, is not implemented by Mono.
				output.WriteLine("OnAppStartup: " + e.Message);
			}
			Version version = plan != null && plan.Version != null ? plan.Version : typeof(AppEvents).Assembly.GetName().Version;
			bool loads = app.OnLoadProject(version);
			output.WriteLine("OnLoadProject(" + version + "): " + loads);
			if (!loads)
			{
				output.WriteLine("The plug-in does not load a project of version " + version + "; nothing runs.");
				return null;
			}

			SATADeviceDescription panel = new SATADeviceDescription();
			panel.TestFilterChanged += delegate(object sender, TestFilterEventArgs e)
			{
				output.WriteLine("Filter " + e.Filter.Name + ": " + string.Join(",", e.Filter.TestIds));
			};
			sStartupFilter = panel.GetStartupFilter();
			output.WriteLine("Startup filter " + sStartupFilter.Name + ": " + string.Join(",", sStartupFilter.TestIds));
			// The panel loads first; then the project's settings and tests are loaded into it.
			panel.CreateControl();
			if (plan != null)
				LoadProject(plan, panel);
			return panel;
		}

		private static void LoadProject(TestPlan plan, SATADeviceDescription panel)
		{
			foreach (XmlElement test in plan.Tests)
				panel.Tests.Add(int.Parse(test.GetAttribute("ID")), test.GetAttribute("Name"));
			foreach (KeyValuePair<string, string> var in plan.TestVars)
				Evaluator.Instance.SetVar(var.Key, var.Value);
			// A remote client sets the panel's remote choices one by one, so each change runs the choice's event.
			List<PersistentOptionSet> remoteChoices = new List<PersistentOptionSet>();
			if (RemoteAppUtils.IsRemote)
				FindRemoteChoices(panel.Controls, remoteChoices);
			foreach (KeyValuePair<string, string> cfg in plan.ConfigVars)
				if (!remoteChoices.Exists(c => c.ConfigVar == cfg.Key))
					Config.GetInstance().SetVariable(cfg.Key, cfg.Value);
			panel.RefreshControlsFromSettings();
			foreach (PersistentOptionSet choice in remoteChoices)
				if (plan.ConfigVars.ContainsKey(choice.ConfigVar))
					choice.SelectValue(plan.ConfigVars[choice.ConfigVar], true);
		}

		private static void FindRemoteChoices(Control.ControlCollection controls, List<PersistentOptionSet> found)
		{
			foreach (Control c in controls)
				if (c is PersistentOptionSet && !string.IsNullOrEmpty(((PersistentOptionSet)c).RemoteLabel))
					found.Add((PersistentOptionSet)c);
				else
					FindRemoteChoices(c.Controls, found);
		}

		private static AppEvents sApp;
		private static TestFilter sStartupFilter;

		/// <summary>Runs the plan's tests that the panel's current filter holds; returns 1 if a step failed.</summary>
		public static int RunPlan(TestPlan plan, SATADeviceDescription panel, TextWriter output)
		{
			TestFilter filter = panel.CurrentFilter ?? sStartupFilter;
			int failures = 0;
			sApp.OnStartingRun();
			foreach (XmlElement testElement in plan.Tests)
			{
				int id = int.Parse(testElement.GetAttribute("ID"));
				string name = testElement.GetAttribute("Name");
				if (!filter.TestIds.Contains(id))
				{
					output.WriteLine("Test " + id + " " + name + ": not in filter " + filter.Name);
					continue;
				}
				output.WriteLine("Test " + id + " " + name);
				Test test = new Test(name);
				Test.Current = test;
				sApp.OnStartingTrial();
				foreach (XmlElement stepElement in testElement.ChildNodes.OfType<XmlElement>())
				{
					if (!RunStep(stepElement, test, output))
						failures++;
					if (test.IsCancelled())
					{
						output.WriteLine("  cancelled");
						break;
					}
				}
				if (test.RunCancelled)
					break;
			}
			// What the host puts in the report's header.
			foreach (ReportHeaderGroup group in panel.GetReportHeaderGroups())
			{
				output.WriteLine("Report header " + group.GroupName);
				foreach (object item in group.ReportHeaderItems)
					output.WriteLine("  " + item);
			}
			return failures == 0 ? 0 : 1;
		}

		/// <summary>Reads one step with XmlSerializer, runs it and prints the variables it set.</summary>
		public static bool RunStep(XmlElement stepElement, Test test, TextWriter output)
		{
			Type type = typeof(AppEvents).Assembly.GetType("Agilent.Velmevio.Apps.SATA2." + stepElement.Name, true);
			TestStep step = (TestStep)new XmlSerializer(type).Deserialize(new XmlNodeReader(stepElement));
			step.SetObjRefs(Evaluator.Instance, test);
			Dictionary<string, string> configBefore = Config.GetInstance().Snapshot();
			Dictionary<string, string> evalBefore = Evaluator.Instance.Snapshot();
			output.WriteLine("  " + stepElement.Name);
			bool passed;
			try
			{
				passed = step.ImplementPerformStep();
				if (!passed)
					output.WriteLine("    failed");
			}
			catch (Exception e)
			{
				output.WriteLine("    failed: " + e.Message);
				passed = false;
			}
			PrintChanges("Config", configBefore, Config.GetInstance().Snapshot(), output);
			PrintChanges("Eval", evalBefore, Evaluator.Instance.Snapshot(), output);
			return passed;
		}

		private static void PrintChanges(string store, Dictionary<string, string> before, Dictionary<string, string> after, TextWriter output)
		{
			foreach (KeyValuePair<string, string> pair in after)
			{
				string old;
				if (!before.TryGetValue(pair.Key, out old) || old != pair.Value)
					output.WriteLine("    " + store + " " + pair.Key + " = " + pair.Value);
			}
		}
	}
}
