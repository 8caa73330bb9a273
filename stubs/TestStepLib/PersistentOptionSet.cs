// Stand-in for PersistentOptionSet of the host's test-step library (TestStepLib): a set-up control offering one of
// several choices, as a row of radio buttons or as a drop-down list. The choice is kept in Config under ConfigVar.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TestStepLib.Objects;
using TestStepLib.ReportHeader;

namespace TestStepLib
{
	public class PersistentOptionSet : UserControl, IPersistableControl, IProvideReportHeaderItem
	{
		public enum eControlType { Combo, RadioButtons }
		public enum OrientationType { Horizontal }

		private string[] mChoices = new string[0];
		private eControlType mControlType = eControlType.RadioButtons;
		private string mConfigVar;
		private int mIndex = -1;
		private bool mQuiet;
		private ComboBox mCombo;

		/// <summary>Raised when the choice changes; a handler setting Cancel puts the previous choice back.</summary>
		public event CancelEventHandler ChoiceChanged;

		public string[] Choices
		{
			get { return mChoices; }
			set { mChoices = value ?? new string[0]; Rebuild(); }
		}

		public eControlType ControlType
		{
			get { return mControlType; }
			set { mControlType = value; Rebuild(); }
		}

		/// <summary>Config variable holding the choice; the control's Name unless set.</summary>
		public string ConfigVar
		{
			get { return string.IsNullOrEmpty(mConfigVar) ? Name : mConfigVar; }
			set { mConfigVar = value; }
		}

		/// <summary>The choice shown before any is made or persisted.</summary>
		public int DefaultChoiceIndex
		{
			get { return mDefaultChoiceIndex; }
			set { mDefaultChoiceIndex = value; Display(value); }
		}
		private int mDefaultChoiceIndex;

		public bool DebugOnly { get; set; }
		public object EnumChoiceMap { get; set; }
		public OrientationType Orientation { get; set; }
		public string RemoteDescription { get; set; }
		public string RemoteLabel { get; set; }
		public string ReportFieldName { get; set; }
		public bool ResetConnectionOnChange { get; set; }

		public string GetValueString()
		{
			return mIndex >= 0 && mIndex < mChoices.Length ? mChoices[mIndex] : "";
		}

		public void SelectValue(string value)
		{
			SelectValue(value, false);
		}

		/// <summary>Selects the choice with that text; with raiseChoiceChanged, a change raises ChoiceChanged.</summary>
		public void SelectValue(string value, bool raiseChoiceChanged)
		{
			int index = Array.IndexOf(mChoices, value);
			if (index < 0)
				throw new ArgumentException("\"" + value + "\" is not a choice of " + Name + ".");
			Choose(index, raiseChoiceChanged);
		}

		public void SyncWithPersistedValue()
		{
			SyncWithPersistedValue(true);
		}

		/// <summary>Takes the choice back from Config (no event); stores the current one if Config has none.</summary>
		public void SyncWithPersistedValue(bool refresh)
		{
			int index = Array.IndexOf(mChoices, Config.GetInstance().GetVariable(ConfigVar));
			if (index >= 0)
				Display(index);
			else
				Persist();
		}

		public object GetHeaderItem()
		{
			return (string.IsNullOrEmpty(ReportFieldName) ? Name : ReportFieldName) + ": " + GetValueString();
		}

		private void Choose(int index, bool raise)
		{
			int previous = mIndex;
			Display(index);
			Persist();
			if (!raise || index == previous || ChoiceChanged == null)
				return;
			CancelEventArgs e = new CancelEventArgs();
			ChoiceChanged(this, e);
			if (e.Cancel)
			{
				Display(previous);
				Persist();
			}
		}

		private void Persist()
		{
			if (mIndex >= 0)
				Config.GetInstance().SetVariable(ConfigVar, GetValueString());
		}

		/// <summary>Shows choice index (-1: none) without storing it or raising the event.</summary>
		private void Display(int index)
		{
			mIndex = index >= 0 && index < mChoices.Length ? index : -1;
			mQuiet = true;
			if (mCombo != null)
				mCombo.SelectedIndex = mIndex;
			else
				for (int i = 0; i < Controls.Count; i++)
					((RadioButton)Controls[i]).Checked = i == mIndex;
			mQuiet = false;
		}

		private void Rebuild()
		{
			Controls.Clear();
			mCombo = null;
			if (mControlType == eControlType.Combo)
			{
				mCombo = new ComboBox();
				mCombo.DropDownStyle = ComboBoxStyle.DropDownList;
				mCombo.Dock = DockStyle.Fill;
				mCombo.Items.AddRange(mChoices);
				mCombo.SelectedIndexChanged += delegate { if (!mQuiet) Choose(mCombo.SelectedIndex, true); };
				Controls.Add(mCombo);
			}
			else
			{
				for (int i = 0; i < mChoices.Length; i++)
				{
					RadioButton rb = new RadioButton();
					rb.Text = mChoices[i];
					int index = i;
					rb.CheckedChanged += delegate { if (!mQuiet && rb.Checked) Choose(index, true); };
					Controls.Add(rb);
				}
				PerformLayout();
			}
			Display(mIndex >= 0 ? mIndex : mDefaultChoiceIndex);
		}

		/// <summary>The radio buttons share the control's width side by side.</summary>
		protected override void OnLayout(LayoutEventArgs e)
		{
			if (mControlType == eControlType.RadioButtons)
				for (int i = 0; i < Controls.Count; i++)
					Controls[i].SetBounds(i * Width / Controls.Count, 0, Width / Controls.Count, Height);
			base.OnLayout(e);
		}
	}
}
