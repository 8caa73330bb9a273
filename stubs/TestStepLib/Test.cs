// Stand-in for the running-test types of the host's test-step library (TestStepLib): Test with its header,
// trial number and cancellation, and the exception that stops a step on a user cancel.
using System;
using System.Collections.Generic;
using TestStepLib.Steps;

namespace TestStepLib
{
	public class TestHeader
	{
		public TestHeader(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	public class Test
	{
		private bool mCancelled;

		public Test(string name)
		{
			Header = new TestHeader(name);
			CurrentTrialNum = 1;
			Results = new List<ComplianceStep>();
		}

		/// <summary>Host side: the test being run; steps the host creates bind to it (see TestStep).</summary>
		public static Test Current { get; set; } = new Test(null);

		public TestHeader Header { get; private set; }

		/// <summary>Set by the host at the start of each trial (first trial 1).</summary>
		public int CurrentTrialNum { get; set; }

		/// <summary>Host side: the report entries the steps published through FireNewResult.</summary>
		public List<ComplianceStep> Results { get; private set; }

		/// <summary>Host side: true when the cancel asked to stop the whole run, not only this test.</summary>
		public bool RunCancelled { get; private set; }

		public void CancelTest()
		{
			CancelTest(true);
		}

		public void CancelTest(bool singleTestOnly)
		{
			mCancelled = true;
			if (!singleTestOnly)
				RunCancelled = true;
		}

		public bool IsCancelled()
		{
			return mCancelled;
		}
	}

	public class UserCancelledTestException : Exception
	{
		public UserCancelledTestException(string message) : base(message) { }
	}
}
