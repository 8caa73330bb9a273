// Stand-in for the step base classes of the host's test-step library (TestStepLib.Steps): TestStep, which the
// engine runs through ImplementPerformStep, and ComplianceStep, an entry of the compliance report. The host's
// report services the steps call (scope screenshot, result entry) are done here plainly.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml.Serialization;
using AgtAppUtilClass;

namespace TestStepLib.Steps
{
	public class TestStep
	{
		private TestStepLib.Evaluator mEval;
		protected TestStepLib.Test mTest;

		/// <summary>A new step uses Evaluator.Instance and Test.Current until SetObjRefs binds it otherwise.</summary>
		public TestStep()
		{
			mEval = TestStepLib.Evaluator.Instance;
			mTest = TestStepLib.Test.Current;
		}

		protected TestStepLib.Evaluator Eval
		{
			get { return mEval; }
		}

		protected TestStepLib.Evaluator Evaluator
		{
			get { return mEval; }
		}

		[XmlIgnore]
		public TestStepLib.Test Test
		{
			get { return mTest; }
			set { mTest = value; }
		}

		/// <summary>The step's descriptor text from the test plan.</summary>
		[XmlAttribute]
		public string StepDescriptor { get; set; }

		/// <summary>Progress as a fraction, 0 to 1.</summary>
		protected double PercentComplete { get; set; }

		public void SetObjRefs(TestStepLib.Evaluator eval, TestStepLib.Test test)
		{
			mEval = eval;
			mTest = test;
		}

		/// <summary>The step body; the base does nothing and succeeds.</summary>
		public virtual bool ImplementPerformStep()
		{
			return true;
		}

		protected void CancelTest()
		{
			mTest.CancelTest();
		}

		protected void CheckForCancel()
		{
			if (mTest != null && mTest.IsCancelled())
				throw new UserCancelledTestException("The test was cancelled.");
		}

		protected void TranslateParam(string expression, ref string result)
		{
			result = mEval.SubstituteVars(expression);
		}

		/// <summary>
		/// Saves a screenshot of the scope (":DISPlay:DATA? PNG" block) as "&lt;ActualDescriptor&gt;.png" under
		/// ReportDir and names it in e.Step.Imagefile; without a reply a plain placeholder image is saved.
		/// </summary>
		protected void FireNewScopeImage(object sender, ReportImageArgs e)
		{
			string dir = Settings.GetInstance().ReportDir;
			if (string.IsNullOrEmpty(dir))
				throw new InvalidOperationException("The ReportDir setting is not set.");
			Directory.CreateDirectory(dir);
			string name = e.Step.ActualDescriptor ?? "ScopeImage";
			foreach (char c in Path.GetInvalidFileNameChars())
				name = name.Replace(c, '_');
			name += ".png";
			byte[] png = ReadScopeImage();
			if (png != null)
				File.WriteAllBytes(Path.Combine(dir, name), png);
			else
				using (Bitmap image = new Bitmap(320, 240))
				{
					using (Graphics g = Graphics.FromImage(image))
					{
						g.Clear(Color.Black);
						g.DrawString("No scope image: " + e.Step.ActualDescriptor, SystemFonts.DefaultFont, Brushes.White, 8, 8);
					}
					image.Save(Path.Combine(dir, name), ImageFormat.Png);
				}
			e.Step.Imagefile = name;
		}

		private static byte[] ReadScopeImage()
		{
			try
			{
				Sicl scope = AgilentATE.Framework.FW.IO.Scope;
				scope.Output(":DISPlay:DATA? PNG");
				if (scope.ReadByte() != '#')
					return null;
				int digits = scope.ReadByte() - '0';
				if (digits < 1 || digits > 9)
					return null;
				int length = int.Parse(scope.ReadString(digits)), actual = 0;
				byte[] data = scope.ReadBinary(length, ref actual);
				if (actual <= 0)
					return null;
				Array.Resize(ref data, actual);
				return data;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>Records the entry in the test's Results list.</summary>
		protected void FireNewResult(object sender, ReportResultArgs e)
		{
			(e.Test ?? mTest).Results.Add(e.Step);
		}

		public class ReportImageArgs : EventArgs
		{
			public ReportImageArgs(TestStepLib.Test test, ComplianceStep step, int key, bool flag)
			{
				Test = test;
				Step = step;
				Key = key;
			}

			public TestStepLib.Test Test { get; private set; }
			public ComplianceStep Step { get; private set; }
			public int Key { get; private set; }
		}

		public class ReportResultArgs : EventArgs
		{
			public ReportResultArgs(TestStepLib.Test test, ComplianceStep step, bool flag)
			{
				Test = test;
				Step = step;
			}

			public TestStepLib.Test Test { get; private set; }
			public ComplianceStep Step { get; private set; }
		}
	}

	/// <summary>An entry of the compliance report (texts and an optional image).</summary>
	public class ComplianceStep : TestStep
	{
		public string ActualDescriptor { get; set; }
		public string ActualText { get; set; }
		public string Imagefile { get; set; }
		public string ImageCaption { get; set; }
		public string ReportImageDescription { get; set; }
		public bool NeedImage { get; set; }
		public bool SummaryReference { get; set; }
		public bool code { get; set; }
	}
}
