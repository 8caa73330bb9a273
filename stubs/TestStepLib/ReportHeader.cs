// Stand-in for the report-header types of the host's test-step library (TestStepLib.ReportHeader): the groups of
// "label: value" items the set-up panel contributes to the report header.
using System.Collections;

namespace TestStepLib.ReportHeader
{
	public class ReportHeaderGroup
	{
		public string GroupName;
		public ArrayList ReportHeaderItems;
	}

	/// <summary>A control that contributes one item to the report header.</summary>
	public interface IProvideReportHeaderItem
	{
		object GetHeaderItem();
	}
}
