/*
 * Scope step that measures the transmitter's positive and negative single-ended channels, rescales
 * both channels and the edge trigger to fit the measured swing, and then builds a differential
 * FUNC4 (positive minus negative) and rescales it from its own measurement. ImplementPerformStep
 * runs ParseUserConfigVars, InitializeVars, Scaling and SetVariables in that order. SetVariables
 * then publishes the computed scale, offset, trigger level and differential settings through Eval.
 * Channel names come from the config variables DutTxPos and DutTxNeg and are spliced directly into
 * every command. Any exception shows a critical message and cancels the test, so SetVariables is
 * skipped when Scaling fails.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using AgtAppUtilClass;		// for Device IO
using System.Xml.Serialization;		// for code serialization, required for step lib
using Agilent.TMFramework.Common;	// Standard tmfx v3.0 test lib
using Agilent.TMFramework.DataStore;
using Agilent.TMFramework.ProgramEval;
using Agilent.TMFramework.Steps;
using Agilent.TMFramework.TestInterface;
using AgilentATE.Framework;

namespace Agilent.Velmevio.Apps.SATA2
{
	public class Cust_NonOOBScaling : TestStepLib.Steps.TestStep
	{
		//** Private Members
		const double IllegalValue = 9e37f;

		/// <summary>
		/// Shared config singleton; its DutTxPos and DutTxNeg values must be channel names that the
		/// scope accepts inside the command strings built below.
		/// </summary>
		TestStepLib.Config cfgVar = TestStepLib.Config.GetInstance();
		private Sicl ScopeIO;
		private Double DutTxPosVTop;
		private Double DutTxPosVBase;
		private Double DutTxNegVTop;
		private Double DutTxNegVBase;
		private Double DutTxPosVpp;
		private Double DutTxNegVpp;
		private Double DutDiffCh1minusCh3;

		private Double DutTxVertScalePos;
		private Double DutTxVertScaleNeg;
		private Double DutTxOffset;
		private Double DutTxTriggerLevel;

		private Double DutTxDiffVmin;
		private Double DutTxDiffVMax;
		private Double DutTxDiffVpp;
		private Double DutTxDiffRange;
		private Double DutTxDiffScale;
		private Double DutTxDiffOffset;
		private Double DutTxDiffVampCurrent;
		private Double DutTxDiffVampPrevious;


		public Cust_NonOOBScaling()
		{

		}

		/// <summary>
		/// Errors don't propagate: the catch reports them and cancels the test, and the base result
		/// is returned either way.
		/// </summary>
		public override bool ImplementPerformStep()
		{
			try
			{
				ParseUserConfigVars();
				InitializeVars();
				Scaling();
				
				SetVariables();

			}
			catch( Exception ExceptObj )
			{
				UserMsg.Tell("Error thrown: \n" + ExceptObj.Message +"\nfrom Cust_nonOOBScaling",UserMsg.EMsgType.CRIT);				
				Test.CancelTest();
			}
	
			return base.ImplementPerformStep();
		}

		public void ParseUserConfigVars()
		{


		}

		public void InitializeVars()
		{
			DutTxPosVTop = 0;
			DutTxPosVBase = 0;
			DutTxNegVTop = 0;
			DutTxNegVBase = 0;
			DutTxPosVpp = 0;
			DutTxNegVpp = 0;
			DutDiffCh1minusCh3 = 0;

			DutTxVertScalePos = 0;
			DutTxVertScaleNeg = 0;
			DutTxOffset = 0;
			DutTxTriggerLevel = 0;

			DutTxDiffRange = 0;
		}


		public void SetVariables()
		{
			// These names are read by later steps.
			Eval.SetVar(	"DutTxPosScale",
				DutTxVertScalePos		);

			Eval.SetVar(	"DutTxPosOffset",
				DutTxOffset		);

			Eval.SetVar(	"DutTriggerLevel",
				DutTxTriggerLevel		);

			Eval.SetVar(	"DutTxDiffRange",
				DutTxDiffRange		);

			Eval.SetVar(	"DutTxDiffScale",
				DutTxDiffScale		);

			Eval.SetVar(	"DutTxDiffOffset",
				DutTxDiffOffset		);
		}

		public void Scaling()
		{
			ScopeIO = FW.IO.Scope;
			ScopeIO.Output(":TRIGger:SWEEP SINGLE");
			ScopeIO.Output(":TRIGger:MODE EDGE");
			ScopeIO.Output(":TRIGger:EDGE:SLOPE POSITIVE");
			ScopeIO.Output(":TRIGger:EDGE:SOURCE " + cfgVar.GetVariable("DutTxPos"));

			// Convert throws FormatException on a non-numeric reply, and ImplementPerformStep
			// catches it.
			DutTxVertScalePos = Convert.ToDouble( ScopeIO.Query(":" + cfgVar.GetVariable("DutTxPos") + ":scale?"), CultureInfo.InvariantCulture );
			DutTxVertScaleNeg = Convert.ToDouble( ScopeIO.Query(":" + cfgVar.GetVariable("DutTxNeg") + ":scale?"), CultureInfo.InvariantCulture );

			// The first differential range is twice the positive channel's eight-division screen,
			// since the difference can swing both ways; for example, 0.1 V/div gives 0.1*2*8 = 1.6
			// V. FUNC4 uses this value until its own measurement replaces it.
			DutTxDiffRange = DutTxVertScalePos * 2 * 8;

			ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY ON");
			ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY ON");

			ScopeIO.Output(":MEAS:VPP " + cfgVar.GetVariable("DutTxPos"));
			ScopeIO.Output(":MEAS:VMIN " + cfgVar.GetVariable("DutTxPos"));
			ScopeIO.Output(":MEAS:VMIN " + cfgVar.GetVariable("DutTxNeg"));

			DutTxPosVpp = Convert.ToDouble(ScopeIO.Query(":MEAS:VPP? " + cfgVar.GetVariable("DutTxPos")), CultureInfo.InvariantCulture);
			DutTxPosVBase = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? " + cfgVar.GetVariable("DutTxPos")), CultureInfo.InvariantCulture);
			DutTxNegVBase = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? " + cfgVar.GetVariable("DutTxNeg")), CultureInfo.InvariantCulture);

			// Eight divisions at this scale cover 1.25 times the measured peak-to-peak; for
			// example, Vpp 0.4 V gives 0.0625 V/div, which is a 0.5 V screen.
			DutTxVertScalePos = DutTxPosVpp * 1.25/8;

			// This equals VBase + Vpp/2, the middle of the swing; for example, Vpp 0.4 and VBase
			// 0.1 give (0.4+0.2)/2 = 0.3 V.
			DutTxOffset = (DutTxPosVpp + DutTxPosVBase + DutTxPosVBase) / 2;
			// The trigger sits 20% of the screen height above centre; with the numbers above,
			// 0.0625*8*0.2 + 0.3 = 0.4 V.
			DutTxTriggerLevel = DutTxVertScalePos * 8 * 0.2 + DutTxOffset;

			ScopeIO.Output(":MEAS:CLEAR");


			ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY OFF");
			ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY OFF");

			ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":SCAL " + DutTxVertScalePos.ToString(CultureInfo.InvariantCulture));
			ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":OFFSET " + DutTxOffset.ToString(CultureInfo.InvariantCulture));

			// The negative channel takes the positive channel's scale and offset, so both channels
			// share one vertical setup.
			ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":SCAL " + DutTxVertScalePos.ToString(CultureInfo.InvariantCulture));
			ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":OFFSET " + DutTxOffset.ToString(CultureInfo.InvariantCulture));

			DutTxOffset = (DutTxPosVpp + DutTxPosVBase + DutTxPosVBase) / 2;
			DutTxTriggerLevel = DutTxVertScalePos * 8 * 0.2 + DutTxOffset;
			ScopeIO.Output(":TRIGger:LEVEL " + cfgVar.GetVariable("DutTxPos") + "," + DutTxTriggerLevel.ToString(CultureInfo.InvariantCulture));

			ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY ON");
			ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY ON");
			ScopeIO.Output(":DIG");
			ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY OFF");
			ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY OFF");


			// FUNC4 is the positive channel minus the negative one, centred at 0 and using the
			// range computed earlier until it is measured.
			ScopeIO.Output(":FUNC4:SUBT " + cfgVar.GetVariable("DutTxPos") + "," + cfgVar.GetVariable("DutTxNeg") );
			ScopeIO.Output(":FUNC4:OFFSET 0");
			ScopeIO.Output(":FUNC4:VERTICAL MANUAL");
			ScopeIO.Output(":FUNC4:VERTICAL:RANGE " + DutTxDiffRange.ToString(CultureInfo.InvariantCulture));
			ScopeIO.Output(":FUNC4:DISPLAY ON");
			ScopeIO.Output(":DIG");

			ScopeIO.Output(":MEAS:VPP Func4");
			ScopeIO.Output(":MEAS:VMIN Func4");
			ScopeIO.Output(":MEAS:VMAX Func4");
			DutTxDiffVpp = Convert.ToDouble(ScopeIO.Query(":MEAS:VPP? Func4"), CultureInfo.InvariantCulture);
			DutTxDiffVmin = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? Func4"), CultureInfo.InvariantCulture);
			DutTxDiffVMax = Convert.ToDouble(ScopeIO.Query(":MEAS:VMAX? Func4"), CultureInfo.InvariantCulture);


			// The range leaves 30% headroom over the differential Vpp and is spread over eight
			// divisions, and the offset is the midpoint Vmin + Vpp/2. For example, Vpp 0.8 and
			// Vmin -0.4 give range 1.04, scale 0.13 and offset 0.
			DutTxDiffRange = DutTxDiffVpp * 1.3;
			DutTxDiffScale = DutTxDiffRange/8;
			DutTxDiffOffset = (DutTxDiffVpp/2) + DutTxDiffVmin;


			ScopeIO.Output(":FUNC4:RANGE " + DutTxDiffRange.ToString(CultureInfo.InvariantCulture));
			ScopeIO.Output(":FUNC4:OFFSET " + DutTxDiffOffset.ToString(CultureInfo.InvariantCulture));
			ScopeIO.Output(":FUNC4:DISPLAY OFF");
			ScopeIO.Output(":MEAS:CLEAR");
		}

		/// <summary>
		/// Switches the trigger source to Channel1, clears status, runs, waits 4 s and reads :TER?.
		/// A reply of +0, after NUL and newline are trimmed, is treated as no trigger found and
		/// throws.
		/// </summary>
		public void VerifyTrigger()
		{
			ScopeIO.Output(":TRIGger:EDGE:SOURCE Channel1");
			ScopeIO.Output("*CLS");
			ScopeIO.Output(":RUN");
			System.Threading.Thread.Sleep(4000); 

			string response = ScopeIO.Query(":TER?").Trim(new Char[] {'\0'}).Trim(new Char[] {'\n'});

			if(response.Equals("+0"))
			{
				throw new Exception("SATA Test Pattern Signal Trigger not found");
			}
		}

	}
}
