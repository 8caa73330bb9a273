// ----------------------------------------------------------------------------------
//	Cust_PreTriggerScaling: to verify pretrigger pulse scaling and offset
// ----------------------------------------------------------------------------------
using System;
using System.Globalization;
using TestStepLib.Steps;
using TestStepLib;
using AutomatedTestEngine;
using AgtAppUtilClass;
using AgilentATE.Framework;



namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// Summary description for Cust_PreTriggerScaling.
	/// </summary>
	public class Cust_PreTriggerScaling : TestStep
	{		
		Sicl ScopeIO;
		Config cfgVar = Config.GetInstance();
		/// <summary>
		/// A Vpp reading above this is treated as the DUT sending no pre-trigger signal, per the
		/// comment below.
		/// </summary>
		private const double InfinityValue = 9.0E37;

		/// <summary>
		/// Constructor
		/// </summary>
		public Cust_PreTriggerScaling()
		{
		}

		/// <summary>
		/// Override method for perform step
		/// </summary>
		/// <returns></returns>
		public override bool ImplementPerformStep()
		{
			try
			{
				// Any exception is shown to the user and the test is cancelled, after which the
				// base step still runs.
				PreTriggerScaling();
			}
			catch(Exception e)
			{
				UserMsg.Tell("Error thrown: \n" + e.Message + "\nfrom Cust_PreTriggerScaling", UserMsg.EMsgType.Exclamation);
				Test.CancelTest();
			}
			return base.ImplementPerformStep ();
		}

		/// <summary>
		/// PreTriggerScaling
		/// </summary>
		public void PreTriggerScaling()
		{
			ScopeIO = FW.IO.Scope;
			//set horizontal scale
			double dutPulseMeasureValue1 = 0;

			// Any Generation value other than Gen I, including an unset one, gets the 25 ns range.
			if (cfgVar.GetVariable("Generation") == "Gen I")
			{
				ScopeIO.Output(":TIMebase:RANge 50E-9");
			}
			else
			{
				ScopeIO.Output(":TIMebase:RANge 25E-9");
			}

			//enable/disable channels
			ScopeIO.Output(":"+cfgVar.GetVariable("DutTxPos")+":DISPLAY OFF");
			ScopeIO.Output(":"+cfgVar.GetVariable("DutTxPos")+":DISPLAY ON");
			ScopeIO.Output(":"+cfgVar.GetVariable("DutTxNeg")+":DISPLAY ON");

			// Offsets are zeroed so that the Vpp reading below is taken on a centred trace.
			ScopeIO.Output(":"+cfgVar.GetVariable("DutTxPos")+":OFFSET 0");
			ScopeIO.Output(":"+cfgVar.GetVariable("DutTxNeg")+":OFFSET 0");
		

		
			//perform vertical scale
			ScopeIO.Output(":"+cfgVar.GetVariable("DutTxPos")+":SCALE 200E-3");
			ScopeIO.Output(":"+cfgVar.GetVariable("DutTxNeg")+":SCALE 200E-3");
			// Only the positive channel is measured; the negative channel follows the same scale.
			dutPulseMeasureValue1 = Convert.ToDouble(ScopeIO.Query(":MEASURE:VPP? "+cfgVar.GetVariable("DutTxPos")+""), CultureInfo.InvariantCulture);
			// Example: 0.15 V selects 100 mV/div. Readings from 0.2 V up to the infinity threshold
			// keep 200 mV/div.
			if(dutPulseMeasureValue1<0.2)
			{
				ScopeIO.Output(":"+cfgVar.GetVariable("DutTxPos")+":SCALE 100E-3");
				ScopeIO.Output(":"+cfgVar.GetVariable("DutTxNeg")+":SCALE 100E-3");
			}
			else if(dutPulseMeasureValue1> InfinityValue) // in case DUT not sending pre-trigger signal
			{
				// With no signal, both channels are set to the coarsest scale used here, 300
				// mV/div.
				ScopeIO.Output(":"+cfgVar.GetVariable("DutTxPos")+":SCALE 300E-3");
				ScopeIO.Output(":"+cfgVar.GetVariable("DutTxNeg")+":SCALE 300E-3");	
			}
		}
	}
}
