// Stand-in for the persistent set-up controls of the host's test-step library (TestStepLib.Objects): a check box,
// an editable combo box and a text box, each keeping its value in Config under its ConfigVar (default: the
// control's Name) and taking it back when the panel refreshes.
using System.ComponentModel;
using System.Windows.Forms;
using TestStepLib.ReportHeader;

namespace TestStepLib.Objects
{
	/// <summary>A control whose value is kept in Config.</summary>
	public interface IPersistableControl
	{
		void SyncWithPersistedValue(bool refresh);
	}

	public class PersistentCheckBox : CheckBox, IPersistableControl, IProvideReportHeaderItem
	{
		private string mConfigVar;
		private bool mQuiet;

		/// <summary>Raised when Checked changes; a handler setting Cancel puts the previous state back.</summary>
		public event CancelEventHandler ChoiceChanged;

		public string ConfigVar
		{
			get { return string.IsNullOrEmpty(mConfigVar) ? Name : mConfigVar; }
			set { mConfigVar = value; }
		}

		public bool DebugOnly { get; set; }
		public string RemoteDescription { get; set; }
		public string RemoteLabel { get; set; }
		public string ReportFieldName { get; set; }
		public bool ResetConnectionOnChange { get; set; }
		public bool ShowInReport { get; set; }
		public string TestPlanConfigVar { get; set; }

		/// <summary>Takes Checked back from Config ("True"/"False", no event); stores it if Config has none.</summary>
		public void SyncWithPersistedValue(bool refresh)
		{
			string value = Config.GetInstance().GetVariable(ConfigVar);
			if (value == null)
				Persist();
			else
				SetQuietly(string.Equals(value, "True", System.StringComparison.OrdinalIgnoreCase));
		}

		public object GetHeaderItem()
		{
			return (string.IsNullOrEmpty(ReportFieldName) ? Name : ReportFieldName) + ": " + Checked;
		}

		protected override void OnCheckedChanged(System.EventArgs e)
		{
			base.OnCheckedChanged(e);
			if (mQuiet)
				return;
			Persist();
			CancelEventArgs ce = new CancelEventArgs();
			if (ChoiceChanged != null)
				ChoiceChanged(this, ce);
			if (ce.Cancel)
			{
				SetQuietly(!Checked);
				Persist();
			}
		}

		private void SetQuietly(bool value)
		{
			mQuiet = true;
			Checked = value;
			mQuiet = false;
		}

		private void Persist()
		{
			Config.GetInstance().SetVariable(ConfigVar, Checked.ToString());
		}
	}

	/// <summary>Editable combo box; what the user picks or types is stored (once the control is on screen).</summary>
	public class PersistentCfgCombo : ComboBox, IPersistableControl, IProvideReportHeaderItem
	{
		private string mConfigVar;
		private string[] mChoices = new string[0];
		private bool mQuiet;

		public string[] Choices
		{
			get { return mChoices; }
			set
			{
				mChoices = value ?? new string[0];
				Items.Clear();
				Items.AddRange(mChoices);
			}
		}

		public string ConfigVar
		{
			get { return string.IsNullOrEmpty(mConfigVar) ? Name : mConfigVar; }
			set { mConfigVar = value; }
		}

		public int DefaultChoiceIndex
		{
			get { return mDefaultChoiceIndex; }
			set
			{
				mDefaultChoiceIndex = value;
				if (value >= 0 && value < Items.Count)
					SelectedIndex = value;
			}
		}
		private int mDefaultChoiceIndex = -1;

		public bool DebugOnly { get; set; }
		public string RemoteDescription { get; set; }
		public string RemoteLabel { get; set; }
		public string ReportFieldName { get; set; }
		public bool ResetConnectionOnChange { get; set; }

		/// <summary>Takes the text back from Config; stores the current text if Config has none.</summary>
		public void SyncWithPersistedValue(bool refresh)
		{
			string value = Config.GetInstance().GetVariable(ConfigVar);
			if (value == null)
			{
				Config.GetInstance().SetVariable(ConfigVar, Text);
				return;
			}
			mQuiet = true;
			int index = Items.IndexOf(value);
			if (index >= 0)
				SelectedIndex = index;
			else
				Text = value;
			mQuiet = false;
		}

		public object GetHeaderItem()
		{
			return (string.IsNullOrEmpty(ReportFieldName) ? Name : ReportFieldName) + ": " + Text;
		}

		protected override void OnTextChanged(System.EventArgs e)
		{
			base.OnTextChanged(e);
			// Before the handle exists the text comes from the designer code, not from the user.
			if (!mQuiet && IsHandleCreated)
				Config.GetInstance().SetVariable(ConfigVar, Text);
		}
	}

	/// <summary>Text box kept in Config under its Name (once the control is on screen).</summary>
	public class PersistentTextbox : TextBox, IPersistableControl, IProvideReportHeaderItem
	{
		private bool mQuiet;

		public bool DebugOnly { get; set; }
		public string RemoteDescription { get; set; }
		public string RemoteLabel { get; set; }
		public string ReportHeaderName { get; set; }

		public void SyncWithPersistedValue(bool refresh)
		{
			string value = Config.GetInstance().GetVariable(Name);
			if (value == null)
			{
				Config.GetInstance().SetVariable(Name, Text);
				return;
			}
			mQuiet = true;
			Text = value;
			mQuiet = false;
		}

		public object GetHeaderItem()
		{
			return (string.IsNullOrEmpty(ReportHeaderName) ? Name : ReportHeaderName) + ": " + Text;
		}

		protected override void OnTextChanged(System.EventArgs e)
		{
			base.OnTextChanged(e);
			if (!mQuiet && IsHandleCreated)
				Config.GetInstance().SetVariable(Name, Text);
		}
	}
}
