using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using AgtAppUtilClass;
using HostStubs.Instruments;
using TestStepLib;
using TestStepLib.Steps;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SATA2.Tests
{
	/// <summary>Runs the plug-in's code as the host does: settings, instrument reply files, steps read from plan XML.</summary>
	public static class TestHost
	{
		public static readonly string RepoDir = FindRepo();

		private static string FindRepo()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "config")))
				dir = Path.GetDirectoryName(dir);
			return dir;
		}

		/// <summary>Points the host at a fresh folder: settings, the two reply files (given as text) and the shipped config.</summary>
		public static string Setup(string scopeReplies, string pulsegenReplies = "")
		{
			string dir = Path.Combine(Path.GetTempPath(), "sata2-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "scope.txt"), scopeReplies);
			File.WriteAllText(Path.Combine(dir, "pulsegen.txt"), pulsegenReplies);
			File.WriteAllText(Path.Combine(dir, "settings.txt"),
				"TestConfigDir=" + Path.Combine(RepoDir, "config") + "\nScopeAddress=TCPIP0::localhost::inst0::INSTR\n" +
				"ReportDir=report\nReportFilesDir=report\nCurrentConnection=DUT_Type_Connection\n" +
				"ScopeReplyFile=scope.txt\nPulsegenReplyFile=pulsegen.txt\n");
			Settings.Load(Path.Combine(dir, "settings.txt"));
			SimulatedInstrument.Reset();
			Test.Current = new Test("test");
			return dir;
		}

		/// <summary>A step read from its plan XML element, as the host reads it, bound to the current test.</summary>
		public static T Step<T>(string xml) where T : TestStep
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			T step = (T)new XmlSerializer(typeof(T)).Deserialize(new XmlNodeReader(doc.DocumentElement));
			step.SetObjRefs(Evaluator.Instance, Test.Current);
			return step;
		}

		public static string Cfg(string name)
		{
			return Config.GetInstance().GetVariable(name);
		}

		/// <summary>Sets config variables given as name, value, name, value, ...</summary>
		public static void SetCfg(params string[] nameValues)
		{
			for (int i = 0; i < nameValues.Length; i += 2)
				Config.GetInstance().SetVariable(nameValues[i], nameValues[i + 1]);
		}

		/// <summary>Runs the action with the named culture as the test thread's current culture, then restores it.</summary>
		public static void InCulture(string name, Action action)
		{
			CultureInfo old = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo(name);
			try
			{
				action();
			}
			finally
			{
				CultureInfo.CurrentCulture = old;
			}
		}

		public static double Var(string name)
		{
			return Evaluator.Instance.GetVar(name);
		}

		public static SimulatedInstrument Scope
		{
			get { return SimulatedInstrument.Get("scope"); }
		}

		public static SimulatedInstrument Pulsegen
		{
			get { return SimulatedInstrument.Get("pulsegen"); }
		}

		/// <summary>
		/// Answers the next windows as a user would: for each answer in turn, waits for an open form of type TForm
		/// (a message box by default) and clicks its button with that text. Returns the texts of the forms answered.
		/// </summary>
		public static Answerer Answer(params string[] buttons)
		{
			return new Answerer(form => form is UserMsgForm, buttons);
		}

		public static Answerer AnswerForm<TForm>(params string[] buttons) where TForm : Form
		{
			return new Answerer(form => form is TForm, buttons);
		}

		public class Answerer : IDisposable
		{
			public readonly System.Collections.Generic.List<string> Shown = new System.Collections.Generic.List<string>();
			private readonly System.Collections.Generic.List<Form> mAnswered = new System.Collections.Generic.List<Form>();
			private readonly Thread mThread;
			private volatile bool mStop;

			public Answerer(Func<Form, bool> match, string[] buttons)
			{
				mThread = new Thread(() =>
				{
					foreach (string button in buttons)
					{
						Form form = null;
						while (form == null && !mStop)
						{
							Thread.Sleep(50);
							foreach (Form open in Application.OpenForms)
								if (match(open) && open.Visible && !mAnswered.Contains(open))
									form = open;
						}
						if (form == null)
							return;
						mAnswered.Add(form);
						Shown.Add(form is UserMsgForm ? ((UserMsgForm)form).MessageText : form.Text);
						MethodInvoker answer = delegate
						{
							if (button == Return)
								PressReturn(form);
							else
								Click(form, button);
						};
						form.Invoke(answer);
						// A click that lands before the dialog's modal loop has started can be lost: every answer
						// closes its window, so one still open a second later is answered again.
						for (int wait = 1; form.Visible && !mStop; wait++)
						{
							Thread.Sleep(50);
							if (wait % 20 == 0 && form.Visible)
								try { form.Invoke(answer); } catch (InvalidOperationException) { }
						}
					}
				});
				mThread.IsBackground = true;
				mThread.Start();
			}

			/// <summary>The answer that presses Return on the window: the focused control takes it, as from the keyboard.</summary>
			public const string Return = "{Return}";

			private static void PressReturn(Form form)
			{
				Control focused = form.ActiveControl ?? form;
				Message keyDown = Message.Create(focused.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)Keys.Return, IntPtr.Zero);
				focused.PreProcessMessage(ref keyDown);
			}

			private static void Click(Control parent, string text)
			{
				foreach (Control c in parent.Controls)
				{
					if (c is ButtonBase && c.Text.Replace("&", "") == text && c.Enabled)
					{
						if (c is Button)
							((Button)c).PerformClick();
						else
							((ButtonBase)c).GetType().GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
						return;
					}
					Click(c, text);
				}
			}

			public void Dispose()
			{
				mStop = true;
				mThread.Join(2000);
			}
		}
	}
}
