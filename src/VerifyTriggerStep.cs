using System;
using System.Windows.Forms;
using System.Threading;
using System.Xml.Serialization;
using System.IO;
using TestStepLib.Steps;
using TestStepLib;
using AgilentATE.FW;
using AgtAppUtilClass;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	///  This utility class check for Oscilloscope Stop/Run condition. It waits for a specified 
	///  timeout period. On exiting the settings before this test, scope will be changed back 
	///  to the settings that were assigned before this test was ran.
	/// </summary>
	public class VerifyTriggerStep : TestStep
	{
		#region local variables
		//Scope Connect timeout attribute
		[XmlAttribute("timeout")]
		public string timeout="15000";
		[XmlAttribute("BaseVariable")]
		public string BaseVariable = "TriggerRegistered";
		[XmlAttribute("CurrentTestPattern")]
		public string CurrentTestPattern="HFTP";
		[XmlAttribute("Generation")]
		public string Generation="Gen I";
		[XmlAttribute("Type")]
		public string Type="Advance";


		#endregion

		#region Constructor
		public VerifyTriggerStep()
		{
		}
		#endregion

	
		#region Perform and Helper Method

		/// <summary>
		/// Checks whether the oscilloscope triggers, asks the user to retry when it does not,
		/// stores the result in the base variable and restores the scope settings afterwards.
		/// </summary>
		public override bool ImplementPerformStep()   
		{
            int Timeout			= int.Parse(base.Eval.SubstituteVars(timeout));
			string BaseVar		= base.Eval.SubstituteVars(BaseVariable);
			string CurTestPat	= base.Eval.SubstituteVars(CurrentTestPattern);
			string Gen			= base.Eval.SubstituteVars(Generation);
			string TestType		= base.Eval.SubstituteVars(Type);

			Sicl Scope			=AgilentATE.Framework.FW.IO.Scope;
			string OldSweep="";
			string OldAutoPoints="";
			int Counter=0;
			int promptCount=0;
			bool Loop=true;
			bool setupSaved=false;
			string triggered="false";
			ComplianceStep Compliance	=new ComplianceStep();
			string _report_dir="";
			bool passed = false;
			
			try
			{
				//connect to oscope via host name.
				Scope.Connect(Timeout);

				_report_dir=Settings.GetInstance().ReportDir;

				MyUtils.ReturnQuery(":ACQUire:POINts?",Scope);
				OldSweep=MyUtils.ReturnQuery(":TRIGger:SWEep?",Scope);
				OldAutoPoints=MyUtils.ReturnQuery(":ACQUire:POINts:AUTO?",Scope);  //store the state
				Scope.Output(":STOP");
				Scope.Output(":TRIGger:SWEep TRIGGered");
				Scope.Output("*CLS");
				Scope.Output(":RUN");

				//begin the while-loop
				while(Loop)
				{ 
					// The first phase gives at most 4 rounds of polling. Each round reads the
					// trigger event register up to three times, waiting 200 ms, 1.5 s and then 3
					// s, so a full round takes about 4.7 s before Counter advances.
					if(Counter<4 && triggered=="false")
					{
						
						//wait for 200 ms for the scope to update the regs
						System.Threading.Thread.Sleep(200);

						string val = MyUtils.ReturnQuery(":TER?",Scope);
						if(val=="+1")
						{
							Loop=false;
							triggered="true";
							passed = true;
						}
						else
						{
							Scope.Output(":TER?");
							System.Threading.Thread.Sleep(1500);
							val=Scope.ReadInput();
							val=val.Trim('\0');
							val=val.Trim('\n');
							if(val=="+1")
							{
								Loop=false;
								triggered="true";
								passed = true;
							}
							else
							{
								Scope.Output(":TER?");
								System.Threading.Thread.Sleep(3000);
								val=Scope.ReadInput();
								val=val.Trim('\0');
								val=val.Trim('\n');
								if(val=="+1")
								{
									Loop=false;
									triggered="true";
									passed = true;
								}
								else
								{
								
									Counter=Counter+1;
								}
							}
						}
					}
						//begin the second part
						//if:the scope was not triggered, tell the user to verify the setup
					else if(Loop==true && triggered=="false")
					{
						if(setupSaved==false)
						{
							// The scope setup is saved to the report directory once, before the
							// first switch to AUTO sweep, so that the finally block can reload the
							// state from before the retries.
							Scope.Output(":DISK:STORE SETUP,\""+_report_dir+"\\satatemp.set\"");
							
							setupSaved=true;
						}
						// AUTO sweep keeps the display updating while the operator checks the
						// connections, even when there is no trigger.
						Scope.Output(":TRIGger:SWEep AUTO");
						Scope.Output("*CLS");
						Scope.Output(":RUN");
						// promptCount climbs from 1 to 5 across prompts. The text reports 6-promptCount
						// tries left, so the first prompt says 5 and the last says 1.
						promptCount=promptCount+1;
						if(promptCount<=5 && !Test.IsCancelled())
						{
							DialogResult answer;
							if(TestType=="Basic")
							{
								
								answer=UserMsg.Ask("The oscilloscope could not be triggered. Please verify the setups or connections.\n\nYou have "+System.Convert.ToString(6-promptCount)+" more time(s) left to try.","",MessageBoxButtons.RetryCancel,MessageBoxDefaultButton.Button1);
							}
							else
							{
								
								answer=UserMsg.Ask("The oscilloscope could not be triggered. Please verify that "+CurTestPat+" at "+Gen+" speed is available.\n\nYou have "+System.Convert.ToString(6-promptCount)+" more time(s) left to try.","",MessageBoxButtons.RetryCancel,MessageBoxDefaultButton.Button1);
							}
							if(answer==DialogResult.Cancel)
							{
								Loop=false;
								triggered="false";
								passed = false;
								Test.CancelTest();
								
								break;
							}
							else if (answer==DialogResult.Retry)
							{
								// Retry resets Counter to 0 and returns to TRIGGered sweep, so the
								// trigger is polled again; promptCount keeps counting the prompts.
								Counter=0;

								Scope.Output(":TRIGger:SWEep TRIGGered");
								Scope.Output("*CLS");
								Scope.Output(":RUN");
							}
						}
						else
						{
							Loop=false;
							triggered="false";
							passed = false;
							if(!Test.IsCancelled())
							{
								UserMsg.Tell("Maximum retries to locate a valid trigger source have been reached. The test will be cancel.",UserMsg.EMsgType.emTELL_ERROR);
							}
						}
					}
				}

				// The base variable stores "true" only when :TER? returned "+1". Cancel and
				// exhausted retries both store "false".
				Config.GetInstance().SetVariable(BaseVar,triggered,true);
			}
			catch(Exception)
			{

				// This replaces any failure in connecting, querying or prompting with one generic
				// message, and the original exception is not kept.
				throw new Exception ("There was an error while performing the VefifyTriggerStep.");
			}

			finally
			{
				//Restore the settings before leaving.
				try
				{
					// The setup file is reloaded and deleted only if it was saved. The sweep and
					// auto-points values read before the test are then reapplied on top of it.
					if(setupSaved)
					{
						
						Scope.Output(":DISK:LOAD \""+_report_dir+"\\satatemp.set\"");
						string loadfile=_report_dir+"\\satatemp.set";
						File.Delete(loadfile);
						setupSaved=false;
					}
					Scope.Output(":STOP");
					Scope.Output(":ACQUire:POINts:Auto "+OldAutoPoints);
					Scope.Output(":TRIGger:SWeep "+OldSweep);
				
				}
				catch(Exception)
				{
                    // An error thrown here replaces any exception already leaving the try block.
                    throw new Exception ("There was an error while reloading setup file in VerifyTriggerStep.");
				}
				finally
				{
					//disconnect the oscilloscope 
					Scope.Disconnect();	
				}
			}
        	return passed ;
		}	
		#endregion
	}
}
