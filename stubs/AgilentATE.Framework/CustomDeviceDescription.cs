// Stand-in for the set-up panel base of the host framework (AgilentATE.Framework): CustomDeviceDescription, a
// UserControl that publishes the test filter (which tests are offered) to the host, and the host's test list.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using TestStepLib;
using TestStepLib.ReportHeader;

namespace AgilentATE.Framework
{
	/// <summary>The tests offered, by ID, under a name.</summary>
	public class TestFilter
	{
		public TestFilter(int[] testIds, string name)
		{
			TestIds = testIds;
			Name = name;
		}

		public int[] TestIds { get; private set; }
		public string Name { get; private set; }
	}

	/// <summary>The application's tests by ID, filled by the host.</summary>
	public class TestList
	{
		private readonly Dictionary<int, Test> mTests = new Dictionary<int, Test>();

		/// <summary>Host side.</summary>
		public void Add(int id, string name)
		{
			mTests[id] = new Test(name);
		}

		/// <summary>The test of that ID; an unknown ID gives a test whose Header.Name is null.</summary>
		public Test GetTest(int id)
		{
			Test test;
			return mTests.TryGetValue(id, out test) ? test : new Test(null);
		}
	}

	/// <summary>A filter being published; a handler may set Cancel to refuse it.</summary>
	public class TestFilterEventArgs : CancelEventArgs
	{
		public TestFilterEventArgs(TestFilter filter)
		{
			Filter = filter;
		}

		public TestFilter Filter { get; private set; }
	}

	public class CustomDeviceDescription : UserControl
	{
		protected TestList mTestList = new TestList();

		/// <summary>Host side: raised for each filter the panel publishes.</summary>
		public event System.EventHandler<TestFilterEventArgs> TestFilterChanged;

		/// <summary>Host side: the filter last published and not refused (null before the first).</summary>
		public TestFilter CurrentFilter { get; private set; }

		/// <summary>Host side: the test list the panel looks tests up in.</summary>
		public TestList Tests
		{
			get { return mTestList; }
		}

		/// <summary>Host side: the filter to start with.</summary>
		public TestFilter GetStartupFilter()
		{
			return mOnNeedStartupFilter();
		}

		/// <summary>The controls take their values back from Config; the base has none of its own.</summary>
		public virtual void RefreshControlsFromSettings()
		{
		}

		public virtual ReportHeaderGroup[] GetReportHeaderGroups()
		{
			return new ReportHeaderGroup[0];
		}

		/// <summary>The base offers every test (null filter).</summary>
		protected virtual TestFilter mOnNeedStartupFilter()
		{
			return null;
		}

		/// <summary>Publishes filter to the host; returns true when the host refused it.</summary>
		protected bool RaiseTestFilterChanged(TestFilter filter, bool a, bool b)
		{
			TestFilterEventArgs e = new TestFilterEventArgs(filter);
			if (TestFilterChanged != null)
				TestFilterChanged(this, e);
			if (!e.Cancel)
				CurrentFilter = filter;
			return e.Cancel;
		}
	}
}
