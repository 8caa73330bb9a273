/*
 * Shows instructions in a browser docked between a top bar with View Scope and a bottom bar with
 * View Instruction and OK. Only the URL constructor navigates and creates mSavePos. View Scope
 * calls Utils.RaiseScope and shrinks the topmost form, View Instruction enlarges it again, and OK
 * closes it with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using AgtAppUtilClass;
using AgilentATE.FW;
using TestStepLib;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// Window that shows user instructions in an embedded browser.
	/// </summary>
	public class UserInstructions : System.Windows.Forms.Form
	{
		/// <summary>
		/// Stays null when the parameterless constructor is used.
		/// </summary>
		RestoreWindow mSavePos;

		private System.Windows.Forms.Button button1;
		private System.ComponentModel.Container components;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.Button ViewInstruction;
		private System.Windows.Forms.WebBrowser mWebConnect;
		private System.Windows.Forms.Button ViewScope;

		public UserInstructions()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		public UserInstructions(string URL)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			mSavePos = new RestoreWindow (this,System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
			// Must follow InitializeComponent, which creates mWebConnect.
			mWebConnect.Navigate(URL);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UserInstructions));
			this.button1 = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.ViewInstruction = new System.Windows.Forms.Button();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.ViewScope = new System.Windows.Forms.Button();
			this.mWebConnect = new System.Windows.Forms.WebBrowser();
			this.groupBox1.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(248, 24);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 0;
			this.button1.Text = "OK";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.ViewInstruction);
			this.groupBox1.Controls.Add(this.button1);
			this.groupBox1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.groupBox1.Location = new System.Drawing.Point(0, 317);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(552, 56);
			this.groupBox1.TabIndex = 3;
			this.groupBox1.TabStop = false;
			// 
			// ViewInstruction
			// 
			this.ViewInstruction.Location = new System.Drawing.Point(8, 8);
			this.ViewInstruction.Name = "ViewInstruction";
			this.ViewInstruction.Size = new System.Drawing.Size(75, 40);
			this.ViewInstruction.TabIndex = 3;
			this.ViewInstruction.Text = "View Instruction";
			this.ViewInstruction.Click += new System.EventHandler(this.ViewInstruction_Click);
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.ViewScope);
			this.groupBox3.Dock = System.Windows.Forms.DockStyle.Top;
			this.groupBox3.Location = new System.Drawing.Point(0, 0);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(552, 40);
			this.groupBox3.TabIndex = 5;
			this.groupBox3.TabStop = false;
			// 
			// ViewScope
			// 
			this.ViewScope.Location = new System.Drawing.Point(8, 8);
			this.ViewScope.Name = "ViewScope";
			this.ViewScope.Size = new System.Drawing.Size(75, 23);
			this.ViewScope.TabIndex = 0;
			this.ViewScope.Text = "View Scope";
			this.ViewScope.Click += new System.EventHandler(this.ViewScope_Click);
			// 
			// mWebConnect
			// 
			this.mWebConnect.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mWebConnect.Location = new System.Drawing.Point(0, 40);
			this.mWebConnect.MinimumSize = new System.Drawing.Size(20, 20);
			this.mWebConnect.Name = "mWebConnect";
			this.mWebConnect.Size = new System.Drawing.Size(552, 277);
			this.mWebConnect.TabIndex = 6;
			// 
			// UserInstructions
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(552, 373);
			this.Controls.Add(this.mWebConnect);
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.groupBox1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "UserInstructions";
			this.Text = "SATATest";
			this.TopMost = true;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.UserInstructions_Closing);
			this.Load += new System.EventHandler(this.UserInstructions_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region set_string
		/// <summary>
		/// Write-only; replaces the "SATATest" caption.
		/// </summary>
		public string SetTitle
		{
			set
			{
				this.Text=value;
			}
		}
		#endregion
		
		private void button1_Click(object sender, System.EventArgs e)
		{
			// Set before Close so a ShowDialog caller receives OK.
			DialogResult = DialogResult.OK;
			Close();		
		
		}

		private void ViewScope_Click(object sender, System.EventArgs e)
		{
			Utils.RaiseScope();
			// A 150x150 window leaves the raised scope mostly uncovered; View Instruction resizes
			// to 560x400.
			Size = new System.Drawing.Size (150,150);
		}

		private void ViewInstruction_Click(object sender, System.EventArgs e)
		{
			Size = new System.Drawing.Size (560,400);
		}

		private void UserInstructions_Load(object sender, System.EventArgs e)
		{
		}

		private void UserInstructions_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
		}



	}
}
