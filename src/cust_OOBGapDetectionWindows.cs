using System;
using TestStepLib;
using TestStepLib.Steps;
using AgtAppUtilClass;
using AgilentATE.Framework;
using TestStepLib.Connections;
using TestStepLib.Measurements;
using TestStepLib.Limits;
using System.Xml.Serialization;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// Summary description for Cust_OOBGapDetectionWindows.
	/// </summary>
	public class Cust_OOBGapDetectionWindows: TestStep
	{
		#region User Defined Variables

		[XmlAttribute]
		public string attribDesiredGap = "";
		private string desiredGap = "";

		[XmlAttribute]
		public string attribOOBStimulus = "";
		private string targetOOBResponse = "";
		private string responseReject = "";
		private string device = "";
		private string OOBStimulus = "";

		[XmlAttribute]
		public string attribResponseReject = "";
	
		[XmlAttribute]
		public string attribDevice = "";
		#endregion

		#region General OOB Variables

		Config cfgVar = Config.GetInstance();				// Configuration 
		Sicl ScopeIO;										// Oscilloscope SICL object
		Sicl PulseIO;										// Pulse Generator SICL Object

		int genericPulsegenVpp=0;                           // User set Vpp Values
		double DutTxDiffSquareLPF2VppSetup;					// Output of the From Cust_OOBRespondDetectionSetup-Setup
		double OOBResponseRejectStatus = 1;					// Output to determine if the designated test has passed; 1 (fail) until a detection runs
		#endregion
		#region OOB Test Step Objects

		private Cust_OOBResponseDetectionSetup cust_OOBResponseDetectionSetup = null;
		private Cust_OOBDriveHostCOMINITResponseDetection cust_OOBDriveHostCOMINITResponseDetection = null;
		private Cust_OOBDriveCOMWAKEResponseDetection cust_OOBCOMWAKEResponseDetection = null;
		private Cust_OOBHostCOMWAKEResponseDetection cust_OOBHostCOMWAKEResponseDetection = null;
		private Cust_OOBHostASRCOMWAKEResponseDetection cust_OOBHostASRCOMWAKEResponseDetection = null;
		private Cust_OOBDriveHostASRCOMINITRejectionDetection cust_OOBDriveHostASRCOMINITRejectionDetection = null;
		private Cust_OOBHostCOMWAKERejectionDetection cust_OOBHostCOMWAKERejectionDetection = null;
		private Cust_OOBDriveCOMWAKERejectionDetection cust_OOBDriveCOMWAKERejectionDetection = null;
		private Cust_OOBHostASRCOMINITResponseDetection cust_OOBHostASRCOMINITResponseDetection = null;
		private Cust_OOBHostASRCOMWAKERejectionDetection cust_OOBHostASRCOMWAKERejectionDetection = null;
		private Cust_OOBGapVThreshDetectionManualTest cust_OOBGapVThreshDetectionManualTest = null;
		#endregion

		public Cust_OOBGapDetectionWindows():base()
		{
		}

		public override bool ImplementPerformStep()
		{
			this.CheckForCancel(); //Check each time step is called
			//1.  ATFomatic Host PC Prepares DUT for OOB Testing
			Cust_Statics.Cust_AskUserPutDUTIntoOOBModeStatic(this.Evaluator, this.Test);

			// Parse the user defined XML Variables
			this.ParseUserConfigVars();
			
			//2.  ATF Host PC Clear Any Host PC Past OOB Messages (Initialization) 
			cfgVar.SetVariable("OOBGapVthreshErrorMesssage",""); 

			//3.  ATF Host PC Determine Windows Voltage Threshold
			this.VerifyOOBGapVThreshSetup();

			//4.	ATF Host PC loads CMD file
			this.LoadPulsegenStimulusVppOrGap(this.desiredGap,true);

			//5.	ATF Host PC determines if Auto or Manual Verification of the OOB Stimulus Gap and Vth.
			this.AutoOrManualMode();

			//6.	ATF Host PC Turns OFF the Pulse Generator Output Channel
			this.TurnOffPulsegenOutput();

			//7.	ATF Host PC Reports the Pass/Fail of the OOB Gap Threshold Detection
			this.OOBGapDetectionReportPassFail();

			return true;
		}
		
		public void ParseUserConfigVars()
		{
			this.OOBStimulus = Eval.SubstituteVars(this.attribOOBStimulus);
			this.responseReject = Eval.SubstituteVars(this.attribResponseReject);
			this.desiredGap = Eval.SubstituteVars(this.attribDesiredGap);
			this.device = Eval.SubstituteVars(this.attribDevice);

		}
		/// <summary>
		/// 3. ATF Host PC Determines Windows Voltage Threshold
		///    If the OOB Response Detection Setup has not been started, run it with the ideal stimulus
		///    and store the resulting Vpp; otherwise read the stored Vpp.
		/// </summary>
		public void VerifyOOBGapVThreshSetup()
		{
			
			// The setup only runs when the flag reads exactly "false". Any other value, including
			// a missing variable, falls through to the stored tVoltVoltagePoint.
			if(cfgVar.GetVariable("StartedOOBResponseDetectionSetup") == "false")
			{
				// The setup measures Vpp from the ideal stimulus, so the ideal file must be loaded
				// and the output turned on first.
				LoadPulsegenStimulusVppOrGap("Ideal",true);
				this.cust_OOBResponseDetectionSetup = new Cust_OOBResponseDetectionSetup();
				this.cust_OOBResponseDetectionSetup.SetObjRefs(base.Evaluator, Test);
				this.cust_OOBResponseDetectionSetup.ImplementPerformStep();
				// Updated synchronized Vpp voltage threshold from Setup.
				this.Eval.SetVar("tVoltVoltagePoint",this.cust_OOBResponseDetectionSetup.DutTxDiffSquareLPF2VppPub);
				this.DutTxDiffSquareLPF2VppSetup = this.cust_OOBResponseDetectionSetup.DutTxDiffSquareLPF2VppPub;
			}
			else
			{
				this.DutTxDiffSquareLPF2VppSetup = this.Eval.GetVar("tVoltVoltagePoint");
			}
		}
		/// <summary>
		///4.  ATF Host PC determines if Auto or Manual Verification of the OOB Stimulus Gap and Vth.
		///   Determine which cust_OOBGapVThreshDetection to run
		///   Determine desired OOB Gap
		///   Determine device type (host or Drive)
		///   Determine which OOB Response or Rejection to ask the User to perform.
		/// </summary>
		public void AutoOrManualMode()
		{
			//See if this Cust_OOBGapDetectionWindows is being ran manually
			if(cfgVar.GetVariable("OOBGapVThreshDetectionMode") == "manual")
			{
				//Ask the user to perform the OOB Gap Vth request by Manual Entry via a GUI Prompt
				this.cust_OOBGapVThreshDetectionManualTest = new Cust_OOBGapVThreshDetectionManualTest(this.device, this.responseReject, this.OOBStimulus);
				this.cust_OOBGapVThreshDetectionManualTest.SetObjRefs(this.Evaluator, this.Test);
				this.cust_OOBGapVThreshDetectionManualTest.ImplementPerformStep();
				this.OOBResponseRejectStatus = this.cust_OOBGapVThreshDetectionManualTest.OOBResponseRejectStatus;
				//if auto run this automatic pass/fail test below
				if(this.cust_OOBGapVThreshDetectionManualTest.OOBAutoManual == 1.0)
				{
					this.InitializeResponseRejectObjects();
				}
			}
			else if (cfgVar.GetVariable("OOBGapVThreshDetectionMode") == "auto")
			{
				//DesiredGap behavior is the same for: Host or Drive Response or Rejections
				this.InitializeResponseRejectObjects();
			}
		}

		/// <summary>
		/// 4.3 ATF Host PC Initializes the appropriate cust_OOBGapVThreshVerifcation to run
		/// </summary>
		public void InitializeResponseRejectObjects()
		{	
			// The comparisons ignore case. An unmatched device, stimulus or response/reject value
			// runs no check and leaves the status unchanged.
			if(this.device.ToUpper() == "HOST")
			{
				if(this.OOBStimulus.ToUpper() == "COMINIT")
				{
					if(this.responseReject.ToUpper() == "RESPONSE")
					{
						// Check for HostASR flag
						if(cfgVar.GetVariable("HostASR")=="Yes")
						{
							this.cust_OOBHostASRCOMINITResponseDetection = new Cust_OOBHostASRCOMINITResponseDetection
								(this.DutTxDiffSquareLPF2VppSetup, "ALTERNATE");
							this.cust_OOBHostASRCOMINITResponseDetection.SetObjRefs(this.Evaluator, this.Test);
							this.cust_OOBHostASRCOMINITResponseDetection.ImplementPerformStep();
							this.OOBResponseRejectStatus = this.cust_OOBHostASRCOMINITResponseDetection.OOBResponseStatus;
						}
						else
						{
							this.cust_OOBDriveHostCOMINITResponseDetection = new Cust_OOBDriveHostCOMINITResponseDetection
								(this.DutTxDiffSquareLPF2VppSetup, "COMWAKE");
							this.cust_OOBDriveHostCOMINITResponseDetection.SetObjRefs(this.Evaluator, this.Test);
							this.cust_OOBDriveHostCOMINITResponseDetection.ImplementPerformStep();
							this.OOBResponseRejectStatus = this.cust_OOBDriveHostCOMINITResponseDetection.OOBResponseStatus;
						}
					}
					else if (this.responseReject.ToUpper() == "REJECT")
					{
						// Check for HostASR flag
						if(cfgVar.GetVariable("HostASR")=="Yes")
						{
							// An ASR host is checked by the ASR rejection object, any other host by the
							// host rejection object. targetOOBResponse stays empty in this class because
							// nothing assigns it.
							this.cust_OOBDriveHostASRCOMINITRejectionDetection = new Cust_OOBDriveHostASRCOMINITRejectionDetection
								(this.DutTxDiffSquareLPF2VppSetup,targetOOBResponse);
							this.cust_OOBDriveHostASRCOMINITRejectionDetection.SetObjRefs(this.Evaluator, this.Test);
							this.cust_OOBDriveHostASRCOMINITRejectionDetection.ImplementPerformStep();
							this.OOBResponseRejectStatus = this.cust_OOBDriveHostASRCOMINITRejectionDetection.OOBRejectStatus;
						}
						else
						{
							Cust_OOBHostCOMINITRejectionDetection cust_OOBHostCOMINITRejectionDetection = new Cust_OOBHostCOMINITRejectionDetection
								(this.DutTxDiffSquareLPF2VppSetup,targetOOBResponse);
							cust_OOBHostCOMINITRejectionDetection.SetObjRefs(this.Evaluator, this.Test);
							cust_OOBHostCOMINITRejectionDetection.ImplementPerformStep();
							this.OOBResponseRejectStatus = cust_OOBHostCOMINITRejectionDetection.OOBRejectStatus;
						}
					}
				}
				else if(this.OOBStimulus.ToUpper() == "COMWAKE")
				{
					if(this.responseReject.ToUpper() == "RESPONSE")
					{
						// Check for HostASR flag
						if(cfgVar.GetVariable("HostASR")=="Yes")
						{
							this.cust_OOBHostASRCOMWAKEResponseDetection = new Cust_OOBHostASRCOMWAKEResponseDetection
								(this.DutTxDiffSquareLPF2VppSetup, "COMWAKE");
							this.cust_OOBHostASRCOMWAKEResponseDetection.SetObjRefs(this.Evaluator, this.Test);
							this.cust_OOBHostASRCOMWAKEResponseDetection.ImplementPerformStep();
							this.OOBResponseRejectStatus = this.cust_OOBHostASRCOMWAKEResponseDetection.OOBResponseStatus;
						}
						else
						{
							this.cust_OOBHostCOMWAKEResponseDetection = new Cust_OOBHostCOMWAKEResponseDetection
								(this.DutTxDiffSquareLPF2VppSetup, "COMWAKE");
							this.cust_OOBHostCOMWAKEResponseDetection.SetObjRefs(this.Evaluator, this.Test);
							this.cust_OOBHostCOMWAKEResponseDetection.ImplementPerformStep();
							this.OOBResponseRejectStatus = this.cust_OOBHostCOMWAKEResponseDetection.OOBResponseStatus;
						}
					}
					else if (this.responseReject.ToUpper() == "REJECT")
					{
						// Check for HostASR flag
						if(cfgVar.GetVariable("HostASR")=="Yes")
						{
							this.cust_OOBHostASRCOMWAKERejectionDetection = new Cust_OOBHostASRCOMWAKERejectionDetection
								(this.DutTxDiffSquareLPF2VppSetup, "ALTERNATE");
							this.cust_OOBHostASRCOMWAKERejectionDetection.SetObjRefs(this.Evaluator, this.Test);
							this.cust_OOBHostASRCOMWAKERejectionDetection.ImplementPerformStep();
							this.OOBResponseRejectStatus = this.cust_OOBHostASRCOMWAKERejectionDetection.OOBRejectStatus;
						}
						else
						{
							this.cust_OOBHostCOMWAKERejectionDetection = new Cust_OOBHostCOMWAKERejectionDetection
								(this.DutTxDiffSquareLPF2VppSetup,targetOOBResponse);
							this.cust_OOBHostCOMWAKERejectionDetection.SetObjRefs(this.Evaluator, this.Test);
							this.cust_OOBHostCOMWAKERejectionDetection.ImplementPerformStep();
							this.OOBResponseRejectStatus = this.cust_OOBHostCOMWAKERejectionDetection.OOBRejectStatus;
						}
					}
				}
			}
			else if (this.device.ToUpper() == "DRIVE")
			{
				if(this.OOBStimulus.ToUpper() == "COMINIT")
				{
					if(this.responseReject.ToUpper() == "RESPONSE")
					{
						this.cust_OOBDriveHostCOMINITResponseDetection = new Cust_OOBDriveHostCOMINITResponseDetection
							(this.DutTxDiffSquareLPF2VppSetup, "COMINIT");
						this.cust_OOBDriveHostCOMINITResponseDetection.SetObjRefs(this.Evaluator, this.Test);
						this.cust_OOBDriveHostCOMINITResponseDetection.ImplementPerformStep();
						this.OOBResponseRejectStatus = this.cust_OOBDriveHostCOMINITResponseDetection.OOBResponseStatus;

					}
					else if (this.responseReject.ToUpper() == "REJECT")
					{
						this.cust_OOBDriveHostASRCOMINITRejectionDetection = new Cust_OOBDriveHostASRCOMINITRejectionDetection
							(this.DutTxDiffSquareLPF2VppSetup,targetOOBResponse);
						this.cust_OOBDriveHostASRCOMINITRejectionDetection.SetObjRefs(this.Evaluator, this.Test);
						this.cust_OOBDriveHostASRCOMINITRejectionDetection.ImplementPerformStep();
						this.OOBResponseRejectStatus = this.cust_OOBDriveHostASRCOMINITRejectionDetection.OOBRejectStatus;
					}
				}
				else if(this.OOBStimulus.ToUpper() == "COMWAKE")
				{
					if(this.responseReject.ToUpper() == "RESPONSE")
					{
						this.cust_OOBCOMWAKEResponseDetection = new Cust_OOBDriveCOMWAKEResponseDetection
							(this.DutTxDiffSquareLPF2VppSetup, this.targetOOBResponse);
						this.cust_OOBCOMWAKEResponseDetection.SetObjRefs(this.Evaluator, this.Test);
						this.cust_OOBCOMWAKEResponseDetection.ImplementPerformStep();
						this.OOBResponseRejectStatus = this.cust_OOBCOMWAKEResponseDetection.OOBResponseStatus;
					}
					else if (this.responseReject.ToUpper() == "REJECT")
					{
						this.cust_OOBDriveCOMWAKERejectionDetection = new Cust_OOBDriveCOMWAKERejectionDetection
							(this.DutTxDiffSquareLPF2VppSetup, this.targetOOBResponse);
						this.cust_OOBDriveCOMWAKERejectionDetection.SetObjRefs(this.Evaluator, this.Test);
						this.cust_OOBDriveCOMWAKERejectionDetection.ImplementPerformStep();
						this.OOBResponseRejectStatus = this.cust_OOBDriveCOMWAKERejectionDetection.OOBRejectStatus;
					}
				}
			}
		}
		/// <summary>
		/// LoadPulsegenStimulusVpp()
		/// 5 ATF Host PC CMD File loaded into the  Pulse Gen, Pulsegen Vpp set, and 
		///	5.1 turnOnPulseIO - Turn Pulse IO to on
		///	5.2 Store the current trigger output divisor of the Pulse Gen.
		/// </summary>
		/// <param name="desiredGap">Desired gap, or "Ideal" for the ideal stimulus</param>
		/// <param name="turnOnPulseIO">Whether to turn on the Pulse Gen output</param>
		public void LoadPulsegenStimulusVppOrGap(string desiredGap, bool turnOnPulseIO)
		{
			try
			{
				this.PulseIO = FW.IO.GetConnection("pulsegen");
				this.ScopeIO = FW.IO.Scope;

				// Allow for user flexibility for Pulsegen Voltage
				int pulseGenVpp = this.GetDesiredVoltage();

				//4.	ATF Host PC loads CMD file
				if(desiredGap == "Ideal")
				{	
					// This file is used only when the caller passes "Ideal". The match is
					// case-sensitive, unlike the later device checks.
					Cust_LoadPulsegen.LoadToPulsegen("Cust_OOBGapDetectionWindows->LoadPulsegenStimulusVpp", "\\app\\81134\\OOB\\DRIVEHOSTCOMINIT320nsCOMWAKE106_67nsIDEAL.CMD");
				}
				else
				{
					// Loading Appropriate Files
					string cmdFilePath = "";
					// When the flag is not "false", no file is loaded here. The step waits for an
					// external host to signal ATFReady instead.
					if(cfgVar.GetVariable("ATFOOBResponseCMDFileArray")=="false")
					{
						if (cfgVar.GetVariable("HostASR") == "Yes" 
							&& this.OOBStimulus.ToUpper() == "COMWAKE" 
							&& this.responseReject.ToUpper() == "RESPONSE" 
							&& this.device.ToUpper() == "HOST")
						{
							// The file name is built from the gap value. For example, a gap of
							// "480" for a host response loads HOST480nsRESPONSEOneCOMINITTail.CMD.
							cmdFilePath = "\\app\\81134\\OOB\\" + "HOST" + desiredGap + "ns" + this.responseReject.ToUpper() + "OneCOMINITTail.CMD";
							Cust_LoadPulsegen.LoadToPulsegen("Cust_OOBGapDetectionWindows->LoadPulsegenStimulusVpp", cmdFilePath);
						}
						else
						{
							cmdFilePath = "\\app\\81134\\OOB\\" + "DRIVEHOST" + desiredGap+"ns" + this.responseReject.ToUpper() + ".CMD";
							Cust_LoadPulsegen.LoadToPulsegen("Cust_OOBGapDetectionWindows->LoadPulsegenStimulusVpp", cmdFilePath);
						}
					}
					else
					{
						try
						{
							UserMsg.Tell("ATF ATFOOBResponseCMDFileArray Flag Trigger From Cust_OOBGapDetectionWindows->LoadPulsegenStimulusVpp",UserMsg.EMsgType.eWarning);
							// Polls every 2 s and counts the total wait; the timeout trips once 240 s
							// in total have passed.
							int millisecondsWaited=0;
							while(cfgVar.GetVariable("ATFReady") == "false")
							{
								System.Threading.Thread.Sleep(2000);
								millisecondsWaited += 2000;
								if(millisecondsWaited >= 240000)
								{
									throw new ATFException("ATF Pooling Timeout after " + millisecondsWaited + "ms");
								}
							}
							// The flag is reset after it is consumed, so the next load has to wait
							// for a fresh ready signal.
							cfgVar.SetVariable("ATFReady","false");
						}
						catch(ATFException  ex)
						{
							UserMsg.Tell(ex.Message + " From Cust_OOBGapDetectionWindows-LoadPulsegenStimulusVpp" ,UserMsg.EMsgType.eError);
							this.CancelTest();
						}
					}
				}

				//5.1 Turn On Pulse IO
				if(turnOnPulseIO)
				{
					// Both channels get the same amplitude. The value is in mV as read from
					// config, and a non-numeric value throws a FormatException that is not caught
					// here.
					this.PulseIO.Output(":VOLT1 " + pulseGenVpp + "mV");
					this.PulseIO.Output(":VOLT2 " + pulseGenVpp + "mV");

					// Turn the Pulse generator on:
					this.PulseIO.Output(":ARM:SOURCE MANUAL");
					this.PulseIO.Output(":ARM:START");
				}
				
				// Get the divisor of the Pulse Gen
				int outputDivisor = System.Convert.ToInt32(PulseIO.Query(":OUTPUT0:DIV?").Substring(1));
				// Wincodes uses the eval to access the divisor.
				Eval.SetVar("CurrentTriggerOutDivisor", (double) outputDivisor);
			}
				// Catch potential error messages:
			catch (CalibrationFailureException rex)
			{
				UserMsg.Tell(rex.Message + "\nFrom Cust_OOBGapDetectionWindows->LoadPulsegenStimulusVpp", UserMsg.EMsgType.eError);
				Test.CancelTest();
			}
		}

		/// <summary>
		/// Allows access to the desired voltage set for 81134 OOB testing.
		/// </summary>
		/// <returns>The desired Pulsegen voltage in mV</returns>
		public int GetDesiredVoltage()
		{
			int returnVolt = 0;

			//Verify if the Volt has been set
			if(cfgVar.GetVariable("UserDebugMode") == "True")  
			{
				returnVolt = Convert.ToInt32(cfgVar.GetVariable("81134OOBVpp"));
			}
			else
			{
				returnVolt = Convert.ToInt32(cfgVar.GetVariable("GenericScopeVppDiffSettings"));
			}
			return returnVolt;
		}

		/// <summary>
		///6.	ATF Host PC Turns OFF the Pulse Generator Output Channel
		/// </summary>
		public void TurnOffPulsegenOutput()
		{
			try
			{
				this.PulseIO = FW.IO.GetConnection("pulsegen");
							
				// The arm source is set to manual before the stop, so the stop applies to manual
				// arming.
				this.PulseIO.Output(":ARM:SOURCE MANUAL");
				this.PulseIO.Output(":ARM:STOP");
			}
				// Catch potential error messages:
			catch (System.Exception exPulse)
			{
				UserMsg.Tell(exPulse.Message + "\nFrom Cust_OOBGapDetectionWindows->TurnOffPulsegenOutput", UserMsg.EMsgType.eError);
				this.CancelTest();
			}
		}

		/// <summary>
		/// 7.	ATF Host PC Reports the Pass/Fail of the OOB Gap Threshold Detection
		/// </summary>
		public void OOBGapDetectionReportPassFail()
		{                                          
			// This value is 0.0 for pass and 1.0 for fail, unless no branch ran, in which case it
			// stays at its starting 1.0 (fail).
			this.Eval.SetVar("OOBGapResponseRejectStatus", this.OOBResponseRejectStatus);
		}
	}
}
