/*
 * Dialog for adjusting a pulse generator's amplitude by hand. The constructor reads the current
 * channel 1 amplitude once and caches it. Each Increase or Decrease click changes that cached
 * value by 0.001 and writes the same value to channels 1 and 2. OK only closes the form, leaving
 * the instrument at whatever amplitude was last written.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Globalization;
using AgtAppUtilClass;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// Summary description for frmFineTunePulseGenAmpl.
	/// </summary>
	public class frmFineTunePulseGenAmpl : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button cmdIncrease;
		private System.Windows.Forms.Button cmdDecrease;
		private System.Windows.Forms.Button cmdOK;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		AgtAppUtilClass.Sicl m_ScopeDevice;
		AgtAppUtilClass.Sicl m_PulseDev;
		/// <summary>
		/// Cached copy of the channel 1 amplitude. The click handlers change and write this copy
		/// and never read the instrument again.
		/// </summary>
		float PulseGeneratorAmplitudes;

		public frmFineTunePulseGenAmpl(ref AgtAppUtilClass.Sicl ScopeDev, ref AgtAppUtilClass.Sicl PulseDev)
		{
			try 
			{
				//
				// Required for Windows Form Designer support
				//
				InitializeComponent();
				m_ScopeDevice = ScopeDev;
				m_PulseDev = PulseDev;
				string sResult = m_PulseDev.Query(":SOUR:VOLT1:AMPL?");
				// NULs are trimmed before newlines so that a newline sitting in front of trailing
				// NUL padding is exposed and removed too, leaving a bare number for the
				// invariant-culture parse.
				sResult = sResult.Trim(new char[] {(char)0});
	
				// trim flag characters
				sResult =sResult.Trim('\n');
				PulseGeneratorAmplitudes = Convert.ToSingle(sResult, CultureInfo.InvariantCulture);
			}
			catch (System.Exception)
			{
				UserMsg.Tell( "There is an unhandled error while performing current test.", UserMsg.EMsgType.Error);
				// Rethrown after the message, so construction fails and the caller gets no form.
				throw;
			}
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmFineTunePulseGenAmpl));
			this.label1 = new System.Windows.Forms.Label();
			this.cmdIncrease = new System.Windows.Forms.Button();
			this.cmdDecrease = new System.Windows.Forms.Button();
			this.cmdOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 1);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(144, 183);
			this.label1.TabIndex = 0;
			this.label1.Text = "The scope has identified the possible minimum Lab source setting that will get a" +
				" response from the DUT (Green Signal).  Use the Increase or Decrease button to fi" +
				"ne tune the output (Pink Signal) while allowing a few seconds to look at the res" +
				"ponse from the DUT.  Click OK after you have identified the lowest voltage that " +
				"the DUT responds to.";
			// 
			// cmdIncrease
			// 
			this.cmdIncrease.Location = new System.Drawing.Point(44, 184);
			this.cmdIncrease.Name = "cmdIncrease";
			this.cmdIncrease.Size = new System.Drawing.Size(64, 23);
			this.cmdIncrease.TabIndex = 1;
			this.cmdIncrease.Text = "Increase";
			this.cmdIncrease.Click += new System.EventHandler(this.cmdIncrease_Click);
			// 
			// cmdDecrease
			// 
			this.cmdDecrease.Location = new System.Drawing.Point(44, 212);
			this.cmdDecrease.Name = "cmdDecrease";
			this.cmdDecrease.Size = new System.Drawing.Size(64, 23);
			this.cmdDecrease.TabIndex = 2;
			this.cmdDecrease.Text = "Decrease";
			this.cmdDecrease.Click += new System.EventHandler(this.cmdDecrease_Click);
			// 
			// cmdOK
			// 
			this.cmdOK.Location = new System.Drawing.Point(44, 240);
			this.cmdOK.Name = "cmdOK";
			this.cmdOK.Size = new System.Drawing.Size(64, 23);
			this.cmdOK.TabIndex = 3;
			this.cmdOK.Text = "OK";
			this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
			// 
			// frmFineTunePulseGenAmpl
			// 
			this.AcceptButton = this.cmdOK;
			this.AutoScale = false;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(152, 273);
			this.Controls.Add(this.cmdOK);
			this.Controls.Add(this.cmdDecrease);
			this.Controls.Add(this.cmdIncrease);
			this.Controls.Add(this.label1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "frmFineTunePulseGenAmpl";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Fine Tuning Pulse Genenerator Amplitude";
			this.ResumeLayout(false);

		}
		#endregion

		private void cmdIncrease_Click(object sender, System.EventArgs e)
		{
			try 
			{
				cmdIncrease.Enabled = false;
				Cursor.Current = Cursors.WaitCursor;
				// The step is 0.001 in the instrument's amplitude units, so for example 0.250
				// becomes about 0.251.
				PulseGeneratorAmplitudes = PulseGeneratorAmplitudes + 0.001f;
				m_PulseDev.Output(":SOUR:VOLT1:AMPL " + PulseGeneratorAmplitudes.ToString(CultureInfo.InvariantCulture));
				// Channel 2 gets the same value 250 ms after channel 1. The further 500 ms wait
				// keeps the UI thread blocked for about 0.75 s per click.
				System.Threading.Thread.Sleep (250);
				m_PulseDev.Output(":SOUR:VOLT2:AMPL " + PulseGeneratorAmplitudes.ToString(CultureInfo.InvariantCulture));
				System.Threading.Thread.Sleep (500);
				Cursor.Current = Cursors.Default;
				cmdIncrease.Enabled = true; 
			}
			catch (System.Exception)
			{
				UserMsg.Tell("There is an unhandled error while performing current test.", UserMsg.EMsgType.Error);
				throw;
			}

		}

		private void cmdDecrease_Click(object sender, System.EventArgs e)
		{
			try
			{
				cmdDecrease.Enabled = false;
				Cursor.Current = Cursors.WaitCursor;
				PulseGeneratorAmplitudes = PulseGeneratorAmplitudes - 0.001f;
				m_PulseDev.Output(":SOUR:VOLT1:AMPL " + PulseGeneratorAmplitudes.ToString(CultureInfo.InvariantCulture));
				System.Threading.Thread.Sleep (250);
				m_PulseDev.Output(":SOUR:VOLT2:AMPL " + PulseGeneratorAmplitudes.ToString(CultureInfo.InvariantCulture));
				System.Threading.Thread.Sleep (500);
				Cursor.Current = Cursors.Default;
				cmdDecrease.Enabled = true; 
			}
			catch (System.Exception)
			{
				UserMsg.Tell("There is an unhandled error while performing current test.", UserMsg.EMsgType.Error);
				throw;
			}
		}

		private void cmdOK_Click(object sender, System.EventArgs e)
		{
			// Nothing is written here; the amplitude stays at the last value sent by a click.
			Close();
		}
	}
}
