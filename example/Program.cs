// The example host: it does the host framework's part and no more. It reads the host settings, starts the
// plug-in (AppEvents), creates its setup panel and either shows it or runs a test plan through the plug-in's steps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using AgilentATE.Framework;
using Agilent.Velmevio.Apps.SATA2;
using TestStepLib;
using TestStepLib.Steps;

namespace ExampleHost
{
	/// <summary>A test plan: config variables, then tests (ID, name, step elements named by their class).</summary>
	public class TestPlan
	{
		public readonly Dictionary<string, string> ConfigVars = new Dictionary<string, string>();
		public readonly List<XmlElement> Tests = new List<XmlElement>();

		public static TestPlan Load(string path)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(path);
			TestPlan plan = new TestPlan();
			foreach (XmlElement cfg in doc.DocumentElement.SelectNodes("Config"))
				plan.ConfigVars[cfg.GetAttribute("Name")] = cfg.GetAttribute("Value");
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
				Console.Error.WriteLine("usage: ExampleHost <settings file> [test plan]");
				return 2;
			}
			TestPlan plan = args.Length > 1 ? TestPlan.Load(args[1]) : null;
			SATADeviceDescription panel = Start(args[0], plan, Console.Out);
			if (plan != null)
				return RunPlan(plan, panel, Console.Out);

			Form window = new Form();
			window.Text = "SATA2 setup";
			window.AutoSize = true;
			panel.Dock = DockStyle.Fill;
			window.Controls.Add(panel);
			window.ClientSize = panel.Size;
			Application.Run(window);
			return 0;
		}

		/// <summary>Reads the settings, starts the plug-in and creates its setup panel, as the host does.</summary>
		public static SATADeviceDescription Start(string settingsFile, TestPlan plan, TextWriter output)
		{
			Settings.Load(settingsFile);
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
			Version version = typeof(AppEvents).Assembly.GetName().Version;
			output.WriteLine("OnLoadProject(" + version + "): " + app.OnLoadProject(version));

			if (plan != null)
				foreach (KeyValuePair<string, string> cfg in plan.ConfigVars)
					Config.GetInstance().SetVariable(cfg.Key, cfg.Value);

			SATADeviceDescription panel = new SATADeviceDescription();
			if (plan != null)
				foreach (XmlElement test in plan.Tests)
					panel.Tests.Add(int.Parse(test.GetAttribute("ID")), test.GetAttribute("Name"));
			panel.TestFilterChanged += delegate(object sender, TestFilterEventArgs e)
			{
				output.WriteLine("Filter " + e.Filter.Name + ": " + string.Join(",", e.Filter.TestIds));
			};
			sStartupFilter = panel.GetStartupFilter();
			output.WriteLine("Startup filter " + sStartupFilter.Name + ": " + string.Join(",", sStartupFilter.TestIds));
			return panel;
		}

		private static AppEvents sApp;
		private static TestFilter sStartupFilter;

		/// <summary>Runs the plan's tests that the panel's current filter holds; returns 1 if a step failed.</summary>
		public static int RunPlan(TestPlan plan, SATADeviceDescription panel, TextWriter output)
		{
			panel.CreateControl();
			panel.RefreshControlsFromSettings();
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
