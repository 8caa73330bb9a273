/*
 * Runs a scope mask test for a set number of waveforms and polls the count every 250 ms until it
 * is reached. After about 52 polls with no progress, it saves the scope setup and offers Retry or
 * Cancel. Retry reloads the setup, for at most 4 retries. Any failure is rethrown with a generic
 * message, and the scope is always disconnected.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using TestStepLib;
using TestStepLib.Steps;
using AutomatedTestEngine;
using AgtAppUtilClass;
using AgilentATE.Framework;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// Summary description for SampleSizeStep.
	/// </summary>
	public class MaskRunSampleSizeStep : TestStep
	{	
		[XmlAttribute("samplesize")]
		public string samplesize="10";
		
		[XmlAttribute("timeout")]
		public string timeout="10000";
		
		public MaskRunSampleSizeStep()
		{
		}

		public override bool ImplementPerformStep()
		{
			// Parsed before the try, so bad values throw unwrapped and no connection is made.
			int timeoutValue=int.Parse(Eval.SubstituteVars(this.timeout));
			double sampleValue=Convert.ToDouble(Eval.SubstituteVars(this.samplesize));
			double lastWF=0;
			double curWF = 0;
			string WorkingDir="";

			WorkingDir = Settings.GetInstance().ReportDir;


			Sicl MyIO = FW.IO.Scope;
			try
			{
				MyIO.Connect(timeoutValue);
				int attempt=0;
				int retry=0;
				bool cancelTest=false;

				// Math.Round rounds halves to even: 10.6 becomes 11, but 10.5 becomes 10.
				sampleValue=System.Math.Round(sampleValue,0);
				MyIO.Output(":MTEST:RUMode Waveforms,"+sampleValue.ToString(CultureInfo.InvariantCulture));

				MyIO.Output(":MTEST:STARt");



				while ((Convert.ToDouble(MyUtils.ReturnQuery(":MTESt:COUNt:WAVeforms?",MyIO), CultureInfo.InvariantCulture)<sampleValue) && !cancelTest)
				{
					CheckForCancel();
					System.Threading.Thread.Sleep(250);
					// The prompt appears when attempt was already 51, that is, on the 52nd poll
					// without progress.
					if (attempt++>50)
					{
						// The setup is saved before asking so that Retry can restore it; every
						// dialog outcome deletes the file.
						MyIO.Output(":DISK:STORE SETUP,\""+WorkingDir+"\\satatemp.set\"");
						DialogResult actionResult = UserMsg.Ask("There was a timeout during the acquisition cycle for the selected sample " +
							"size / trigger pattern. Please verify required test pattern is available before retry.",
							"", MessageBoxButtons.RetryCancel, MessageBoxDefaultButton.Button1);
						if (actionResult == DialogResult.Cancel)
						{
							System.IO.File.Delete(WorkingDir+"\\satatemp.set");
							cancelTest=true;
							Test.CancelTest();
						}
						else if(actionResult == DialogResult.Retry)
						{
							// Retries 1 to 4 reload the setup; the fifth Retry cancels the test
							// instead.
							if ((++retry) < 5)
							{
								MyIO.Output(":DISK:LOAD \""+WorkingDir+"\\satatemp.set\"");
								System.IO.File.Delete(WorkingDir+"\\satatemp.set");
								attempt = 0;
							}
								//To cancel the current test and proceed to the next one to be run after currect test.
							else
							{
								UserMsg.Tell("Maximum of 4 retries has been met, current test will be cancelled. " +
									"Please verify the setup and the required test pattern is available before retry.", 
									UserMsg.EMsgType.Exclamation);
								cancelTest=true;
								System.IO.File.Delete(WorkingDir+"\\satatemp.set");
								Test.CancelTest();
							}
						}
					}
					curWF = Convert.ToDouble(MyUtils.ReturnQuery(":MTESt:COUNt:WAVeforms?",MyIO), CultureInfo.InvariantCulture);
					// The stall counter resets only when the count has risen and is still within
					// the target.
					if ((curWF>lastWF)&&(curWF<=sampleValue))
					{
						attempt=0;
					}
					lastWF = curWF;
				}	
			}
			catch(Exception)
			{
				throw new Exception("There was an error while acquiring samples in MaskRunSampleSizeStep.");
			}
			finally
			{
				MyIO.Disconnect();
			}

			return base.ImplementPerformStep ();
		}
	}
}
