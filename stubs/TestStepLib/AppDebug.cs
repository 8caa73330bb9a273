// Stand-in for AppDebug of the host's test-step library (TestStepLib): shows an exception to the user in the same
// modal message form as UserMsg, and returns when it is acknowledged.
using System;
using System.Windows.Forms;
using AgtAppUtilClass;

namespace TestStepLib
{
	public class AppDebug
	{
		public static void ShowException(Exception e, string message, string caption)
		{
			UserMsg.Show(message + "\n\n" + e.GetType().Name + ": " + e.Message, caption, MessageBoxButtons.OK, MessageBoxDefaultButton.Button1);
		}

		public static void DoException(Exception e, string message)
		{
			ShowException(e, message, "Exception");
		}
	}
}
