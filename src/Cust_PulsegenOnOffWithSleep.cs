/*
 * Step that arms the pulse generator for a timed interval: it stops it, waits, starts it, waits,
 * stops it again and waits once more. ParseUserConfigVars turns the three XML attributes into
 * millisecond delays, using defaults when an attribute is empty, before AttemptPulsegenStartStop
 * drives the instrument.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;		// for code serialization, required for step lib

using Agilent.TMFramework.Common;	// Standard tmfx v3.0 test lib
using Agilent.TMFramework.DataStore;
using Agilent.TMFramework.ProgramEval;
using Agilent.TMFramework.Steps;
using Agilent.TMFramework.TestInterface;

using TestStepLib.Instruments.Data;

using AgilentATE.Framework;
using AgtAppUtilClass;


namespace Agilent.Velmevio.Apps.SATA2
{
	public class Cust_PulsegenOnOffWithSleep : TestStepLib.Steps.TestStep
	{
		private Sicl PulseIO;
		private Sicl ScopeIO;
		/// <summary>
		/// These hold whole milliseconds.
		/// </summary>
		int sleepTimeBeforeStart;
		int sleepTimeBetweenStartStop;
		int sleepTimeAfterStop;

		[XmlAttribute]
		public string attribSleepTimeBeforeStart = "";

		[XmlAttribute]
		public string attribSleepTimeBetweenStartStop = "";
		
		[XmlAttribute]
		public string attribSleepTimeAfterStop = "";


		public Cust_PulsegenOnOffWithSleep()
		{}


		/// <summary>
		/// Values set through these properties are overwritten on each run, since
		/// ParseUserConfigVars always assigns all three.
		/// </summary>
		public int SleepTimeBeforeStart
		{
			get{return sleepTimeBeforeStart;}
			set{sleepTimeBeforeStart = value;}
		}

		public int SleepTimeBetweenStartStop
		{
			get{return sleepTimeBetweenStartStop;}
			set{sleepTimeBetweenStartStop = value;}
		}

		public int SleepTimeAfterStop
		{
			get{return sleepTimeAfterStop;}
			set{sleepTimeAfterStop = value;}
		}


		/// <summary>
		/// A parse failure is only reported here, without cancelling, and the pulse generator is
		/// not touched. Instrument errors are handled inside AttemptPulsegenStartStop, which
		/// cancels the test.
		/// </summary>
		public override bool ImplementPerformStep()
		{
			try
			{
				ParseUserConfigVars();
				AttemptPulsegenStartStop();
			}
			catch( Exception ExceptObj )
			{
				UserMsg.Tell("Error thrown: \n" + ExceptObj.Message +"\nfrom Cust_PulsegenOnOffWithSleep",UserMsg.EMsgType.CRIT);				
			}
			return base.ImplementPerformStep();
		}


		public void AttemptPulsegenStartStop()
		{
			try
			{
				ScopeIO = FW.IO.Scope;
				PulseIO = FW.IO.GetConnection("pulsegen");

				ScopeIO.Connect();
				PulseIO.Connect();

				PulseIO.Output(":ARM:Stop");
				// Thread.Sleep throws for negative values other than -1, and -1 waits forever.
				System.Threading.Thread.Sleep(this.SleepTimeBeforeStart);
				PulseIO.Output(":ARM:Start");
				System.Threading.Thread.Sleep(this.SleepTimeBetweenStartStop);
				PulseIO.Output(":ARM:Stop");
				System.Threading.Thread.Sleep(this.SleepTimeAfterStop);
			}
			catch( Exception ExceptObj )
			{
				UserMsg.Tell("Error thrown: \n" + ExceptObj.Message +"\nfrom Cust_PulsegenOnOffWithSleep",UserMsg.EMsgType.CRIT);	
				Test.CancelTest();
			}
		}

		public void ParseUserConfigVars()
		{
			// Empty attributes give 2000, 2000 and 500 ms. Other values are expanded with
			// Eval.SubstituteVars and must parse as an integer, or int.Parse throws.
			if(this.attribSleepTimeBeforeStart == "")
				this.sleepTimeBeforeStart = 2000;
			else
				this.sleepTimeBeforeStart = int.Parse( Eval.SubstituteVars(attribSleepTimeBeforeStart) );

			if(this.attribSleepTimeBetweenStartStop == "")
				this.sleepTimeBetweenStartStop = 2000;
			else
				this.sleepTimeBetweenStartStop = int.Parse( Eval.SubstituteVars(attribSleepTimeBetweenStartStop) );

			if(this.attribSleepTimeAfterStop == "")
				this.sleepTimeAfterStop = 500;
			else
				this.sleepTimeAfterStop = int.Parse( Eval.SubstituteVars(attribSleepTimeAfterStop) );
		}
	}
}
