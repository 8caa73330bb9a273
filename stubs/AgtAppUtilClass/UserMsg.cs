// Stand-in for UserMsg of the host's utility library (AgtAppUtilClass): modal messages to the user, shown in a
// small own form (UserMsgForm) with real buttons, so that the answer is the button the user clicks.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AgtAppUtilClass
{
	public class UserMsg
	{
		/// <summary>Kinds of message; the callers spell them many ways. Tens digit: 0 error, 1 fatal, 2 warning,
		/// 3 information, 4 instrument.</summary>
		public enum EMsgType
		{
			Error = 0, ERROR, MsgError, msgError, emsgError, eError, MSG_ERROR, MSGTYPE_ERROR, emTELL_ERROR,
			CRIT = 10, MSG_FATAL, MSGTYPE_FAIL, mtDsp_DlgCritical, msgStop,
			Warning = 20, MsgWarning, emtWarning, eWarning, Exclaim, Exclamation,
			Info = 30, INFO, MsgInfo, MsgInformation, emtInfo, OkOnly,
			SICL = 40
		}

		private static readonly string[] sCaptions = { "Error", "Error", "Warning", "Information", "Instrument" };

		/// <summary>Host side: text and caption of the last message shown.</summary>
		public static string LastMessage { get; private set; }
		public static string LastCaption { get; private set; }

		public static void Tell(string message, EMsgType type)
		{
			Tell(message, sCaptions[(int)type / 10], type);
		}

		public static void Tell(string message, string caption, EMsgType type)
		{
			Show(message, caption, MessageBoxButtons.OK, MessageBoxDefaultButton.Button1);
		}

		public static DialogResult Ask(string message, string caption, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
		{
			return Show(message, caption, buttons, defaultButton);
		}

		internal static DialogResult Show(string message, string caption, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
		{
			LastMessage = message;
			LastCaption = caption;
			using (UserMsgForm form = new UserMsgForm(message, caption, buttons, defaultButton))
				return form.ShowDialog();
		}
	}

	/// <summary>
	/// The message form: a label with the text and one button per answer ("OK", "Cancel", "Retry", "Yes", "No",
	/// "Abort", "Ignore"), each closing the form with its DialogResult.
	/// </summary>
	public class UserMsgForm : Form
	{
		public UserMsgForm(string message, string caption, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
		{
			Text = caption;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MinimizeBox = MaximizeBox = ShowInTaskbar = false;

			Label label = new Label();
			label.Location = new Point(12, 12);
			label.Text = message;
			label.Size = TextRenderer.MeasureText(message, label.Font, new Size(560, 0), TextFormatFlags.WordBreak) + new Size(4, 4);
			Controls.Add(label);
			mRow = new FlowLayoutPanel();
			mRow.AutoSize = true;
			mRow.WrapContents = false;
			Controls.Add(mRow);

			DialogResult[] answers = Answers(buttons);
			for (int i = 0; i < answers.Length; i++)
			{
				Button button = new Button();
				button.Text = answers[i].ToString();
				button.DialogResult = answers[i];
				mRow.Controls.Add(button);
				if (i == (int)defaultButton / 256 || (i == 0 && (int)defaultButton / 256 >= answers.Length))
				{
					// The default button has the focus, so Return answers with it, as in a message box.
					AcceptButton = button;
					ActiveControl = button;
				}
				if (answers[i] == DialogResult.Cancel || answers.Length == 1)
					CancelButton = button;
			}
			// Sized to show the whole text and every button in one row beneath it.
			mRow.Size = mRow.PreferredSize;
			mRow.Location = new Point(12, label.Bottom + 12);
			ClientSize = new Size(Math.Max(label.Right, mRow.Right) + 12, mRow.Bottom + 12);
			MessageText = message;
		}

		private readonly FlowLayoutPanel mRow;

		/// <summary>The text shown.</summary>
		public string MessageText { get; private set; }

		/// <summary>Clicks the button with that text (from any thread), e.g. PressButton("Retry").</summary>
		public void PressButton(string text)
		{
			if (InvokeRequired)
			{
				Invoke(new MethodInvoker(delegate { PressButton(text); }));
				return;
			}
			foreach (Control c in mRow.Controls)
				if (c is Button && c.Text == text)
				{
					((Button)c).PerformClick();
					return;
				}
			throw new ArgumentException("No button \"" + text + "\" on the message form.");
		}

		private static DialogResult[] Answers(MessageBoxButtons buttons)
		{
			switch (buttons)
			{
				case MessageBoxButtons.OKCancel: return new DialogResult[] { DialogResult.OK, DialogResult.Cancel };
				case MessageBoxButtons.AbortRetryIgnore: return new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
				case MessageBoxButtons.YesNoCancel: return new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
				case MessageBoxButtons.YesNo: return new DialogResult[] { DialogResult.Yes, DialogResult.No };
				case MessageBoxButtons.RetryCancel: return new DialogResult[] { DialogResult.Retry, DialogResult.Cancel };
				default: return new DialogResult[] { DialogResult.OK };
			}
		}
	}
}
