/*
 * Measures the timing skew between the positive and negative legs of a differential transmit
 * signal on the oscilloscope and publishes the results as evaluator variables.
 * ImplementPerformStep first runs TimingAndVertDisplayAndThreshold, which waits for a trigger on
 * the positive channel and stores each channel's top and base voltages in fields. It then sets the
 * trigger level, vertical scale and timebase. If the test was not cancelled, SkewMeasurementMATLAB
 * captures both waveforms and passes them to a MATLAB component that returns the skew and two edge
 * deltas. SkewMeasurement and its helpers form a second, scope-measurement route that shares the
 * delta fields and uses ThresholdSettings, which depends on the stored voltages.
 */
using System;
using System.Globalization;
using TestStepLib;
using TestStepLib.Steps;
using AutomatedTestEngine;
using AgtAppUtilClass;

using AgilentATE.Framework;


//Added for MATLAB engine
using MathWorks.MATLAB.NET.Arrays;
using Agilent.SATA;

namespace Agilent.Velmevio.Apps.SATA2
{
    public class Cust_TxDifferentialSkewTest : TestStep
    {
		private TestStepLib.Config cfgVar = TestStepLib.Config.GetInstance();
        /// <summary>
        /// Each method that talks to the scope assigns this from FW.IO.Scope before use.
        /// ThresholdSettings does not assign it, so it relies on an earlier method having set it.
        /// </summary>
        private Sicl ScopeIO;
        /// <summary>
        /// Filled either by the averaging loop in SkewMeasurementwithoutInfiniiscan or by
        /// SpecialGetStatFunc, then reported by SkewCalculateAndReportVariables.
        /// </summary>
        private double deltaPosRise1MidNegFall1MidMean;
        private double deltaPosFall2MidNegRise2MidMean;
        private double TxSkewMean;
        /// <summary>
        /// These four voltages are measured in TimingAndVertDisplayAndThreshold. They set the
        /// trigger midpoint there and the TOPBase definitions in ThresholdSettings.
        /// </summary>
        private double DutTxPosVTop;
		private double DutTxPosVBase;
		private double DutTxNegVTop;
		private double DutTxNegVBase;

        public Cust_TxDifferentialSkewTest()
        {
        }

        public override bool ImplementPerformStep()
        {
            try
            {
                // This method catches its own exceptions and cancels the test instead of throwing,
                // which is why the next line checks for cancellation.
                TimingAndVertDisplayAndThreshold();
                // A setup that failed has already cancelled the test; nothing is captured then.
                if (!Test.IsCancelled())
                    SkewMeasurementMATLAB();
            }

            catch (Exception _exception)
            {
                // Exceptions reaching here come mainly from the capture and MATLAB call, since the
                // setup handles its own.
                UserMsg.Tell("Error thrown: \n" + _exception.Message + "\nfrom Cust_TxDifferentialSkewTest", UserMsg.EMsgType.msgStop);
                Test.CancelTest();
            }
            // The base step runs even after a cancellation.
            return base.ImplementPerformStep();
        }

        public void SkewMeasurementMATLAB()
        {
            ScopeIO = FW.IO.Scope;
            // 40 GSa/s must match the 40e9 factor used to size the record below; interpolation is
            // turned off.
            ScopeIO.Output(":MEAS:CLEAR");
            ScopeIO.Output(":ACQ:SRATE 40e+9");
            ScopeIO.Output(":ACQ:INT OFF");
            
            // The period is measured on the positive channel with the timebase set during setup,
            // and is parsed culture-independently.
            double period = Convert.ToDouble(ScopeIO.Query(":MEAS:PERIOD? " + cfgVar.GetVariable("DutTxPos")), CultureInfo.InvariantCulture);
            
            // A period above 3.5 ns stops the step before any capture, so no skew variables are
            // published.
            if (period > 3.5e-9)
            {
				UserMsg.Tell("Measured period is too large. Suspect invalid input patterns used. Please verify that only HFTP or MFTP patterns are used.", UserMsg.EMsgType.msgStop);
                Test.CancelTest();
                return;
            }
            
            GetWaveform CHOneObject = new GetWaveform();
            
            double skew = 1;
            double fideltaPosRise1MidNegFall1MidMean = 0; // average between rising-midpoint and falling-midpoint
            double fideltaPosFall2MidNegRise2MidMean = 0; // average between falling-midpoint and rising-midpoint
            int counter = 0;
            // The configured sample count is raised by 5 % as margin.
            double nsampleSize = Convert.ToDouble(cfgVar.GetVariable("DifferentialSkew_SampleSize")) * 1.05;
            
            // Points = half period × samples per second × samples wanted. For example, a 1.333 ns
            // period gives about 26.67 points per half period; with a sample size of 1000 (1050
            // after margin) that requests about 28000 points.
            ScopeIO.Output(":ACQ:POINTS " + ((period / 2) * 40e9 * nsampleSize).ToString(CultureInfo.InvariantCulture));
            
            // skew starts at 1, so the first pass always runs. Passes repeat while the returned
            // skew exceeds 0.1 ns, up to three in total (counter 1, 2, 3). The values from the
            // last pass are kept even if the skew is still above the limit.
            while ((skew > 1e-10) && (counter <= 2))
            {
                counter++;
                
                ScopeIO.Output(":DIG");
                
                // The arrays are sized from the point count the scope reports after the
                // acquisition.
                int numpoints = Convert.ToInt32(ScopeIO.Query(":acq:poin?"));
                
                double[] CHOneData = new double[numpoints];
                double[] CHTwoData = new double[numpoints];
                double[] CHOneTimes = new double[numpoints];
                double[] CHTwoTimes = new double[numpoints];

                // The positive channel's data and time arrays are taken out before the same reader
                // fetches the negative channel.
                CHOneObject.ReadWaveform(ScopeIO, cfgVar.GetVariable("DutTxPos"));
                
                CHOneData = CHOneObject.GetWaveformArray();
                CHOneTimes = CHOneObject.GetTimeArray();
                
                CHOneObject.ReadWaveform(ScopeIO, cfgVar.GetVariable("DutTxNeg"));
                
                CHTwoData = CHOneObject.GetWaveformArray();
                CHTwoTimes = CHOneObject.GetTimeArray();

                //skew calculated by the MATLAB component
                SATAMATLAB skewCal = new SATAMATLAB();
                // Three outputs are requested: index 0 is used as the skew and indices 1 and 2 as
                // the two edge deltas. The half period is passed as the last argument.
                MWArray[] skewOut = skewCal.SkewTest(3, (MWNumericArray)CHOneData, (MWNumericArray)CHTwoData, (MWNumericArray)CHOneTimes,
                                     (MWNumericArray)CHTwoTimes, (MWNumericArray)(period / 2));

                skew = ((MWNumericArray)skewOut[0]).ToScalarDouble();
                fideltaPosRise1MidNegFall1MidMean = ((MWNumericArray)skewOut[1]).ToScalarDouble();
                fideltaPosFall2MidNegRise2MidMean = ((MWNumericArray)skewOut[2]).ToScalarDouble();

            }

            // Only the final pass's results are published.
            base.Eval.SetVar("deltaPosRise1MidNegFall1MidMean", fideltaPosRise1MidNegFall1MidMean);
            base.Eval.SetVar("deltaPosFall2MidNegRise2MidMean", fideltaPosFall2MidNegRise2MidMean);
            base.Eval.SetVar("TxSkewMean", skew);
        }

        public void TimingAndVertDisplayAndThreshold()
        {
            try
            {
                ScopeIO = FW.IO.Scope;
                // Both channels are shown, and a 2,050,000-point record at 40 GSa/s is captured on
                // a rising edge of the positive channel.
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY ON");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY ON");
                ScopeIO.Output(":ACQuire:SRATe 40G");
                ScopeIO.Output(":ACQuire:POINts 2050000");
                ScopeIO.Output(":TRIGger:EDGE:SOURce " + cfgVar.GetVariable("DutTxPos"));
                ScopeIO.Output(":TRIGger:EDGE:SLOPe POS");
                ScopeIO.Output(":DIG");
                
                int triggerPollCount = 0;

                // The trigger is polled while the reply is exactly "+0", sleeping 1.5 s between
                // polls. On the tenth poll (about 15 s) it throws, and the catch at the end of
                // this method reports the error and cancels the test.
                while (ScopeIO.Query(":TER?") == "+0")
                {
                    triggerPollCount++;
                    System.Threading.Thread.Sleep(1500);
                    
                    if (triggerPollCount == 10)
                        throw new TriggerNotFoundException("From Cust_TxDifferentialSkewTest->TimingAndVertDisplayAndThreshold: Trigger Error. Test will be cancelled.");
                }

                ScopeIO = FW.IO.Scope;
                // The top and base levels of both legs are read after the triggered capture and
                // kept in fields for later threshold setup.
                DutTxPosVTop = ScopeIO.QueryDouble(":MEASure:VTOP? " + cfgVar.GetVariable("DutTxPos"));
                DutTxPosVBase = ScopeIO.QueryDouble(":MEASure:VBASe? " + cfgVar.GetVariable("DutTxPos"));

                DutTxNegVTop = ScopeIO.QueryDouble(":MEASure:VTOP? " + cfgVar.GetVariable("DutTxNeg"));
                DutTxNegVBase = ScopeIO.QueryDouble(":MEASure:VBASe? " + cfgVar.GetVariable("DutTxNeg"));

                // The trigger sits halfway between the positive leg's top and base; for example, a
                // top of 0.3 V and a base of -0.3 V give 0 V.
                double DutTxPosMid = (DutTxPosVTop + DutTxPosVBase) / 2;

                ScopeIO.Output(":TRIGGER:LEVEL " + cfgVar.GetVariable("DutTxPos") + "," + DutTxPosMid.ToString(CultureInfo.InvariantCulture));
                // Both channels get the scale and offset stored for the positive leg, so the two
                // legs display identically.
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":SCALe " + base.Eval.GetVar("DutTxPosScale").ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":OFFSet " + base.Eval.GetVar("DutTxPosOffset").ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":SCALe " + base.Eval.GetVar("DutTxPosScale").ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":OFFSet " + base.Eval.GetVar("DutTxPosOffset").ToString(CultureInfo.InvariantCulture));

                // The timebase depends on pattern and generation. In each case the position is
                // about 4/3 of the scale (for example 250 ps/div at 333 ps). Combinations not
                // listed leave the timebase unchanged.
                if (cfgVar.GetVariable("CurrentTestPattern") == "HFTP")
                {
                    if (cfgVar.GetVariable("Generation") == "Gen I")
                    {
                        ScopeIO.Output(":TIMEBASE:SCAL 250E-12");
                        ScopeIO.Output(":TIMebase:POSition 333E-12");
                    }

                    else if (cfgVar.GetVariable("Generation") == "Gen II")
                    {
                        ScopeIO.Output(":TIMEBASE:SCAL 125E-12");
                        ScopeIO.Output(":TIMebase:POSition 167E-12");
                    }
                }

                else if (cfgVar.GetVariable("CurrentTestPattern") == "MFTP")
                {
                    if (cfgVar.GetVariable("Generation") == "Gen I")
                    {
                        ScopeIO.Output(":TIMEBASE:SCAL 500E-12");
                        ScopeIO.Output(":TIMebase:POSition 666E-12");
                    }

                    else if (cfgVar.GetVariable("Generation") == "Gen II")
                    {
                        ScopeIO.Output(":TIMEBASE:SCAL 250E-12");
                        ScopeIO.Output(":TIMebase:POSition 333E-12");
                    }
                }

            }
            catch (Exception _exception)
            {
                UserMsg.Tell("Error thrown: \n" + _exception.Message + "\nfrom Cust_TxDifferentialSkewTest->TimingAndVertDisplayAndThreshold", UserMsg.EMsgType.msgStop);
                Test.CancelTest();
            }
        }

        // This method dertermines which skew measurement methodology is being used
        // Is the InfiinScan Option being used? If so the skew measurement will be DUT positive v.s. DUT negative
        // Otherwise the measurement runs without it
        public void SkewMeasurement()
        {
            if (Cust_InfiniiscanOptSetup.InfiiniscanOptCheck() == true)
            {
                // When the option check passes, the option is set up with fixed arguments ("ON",
                // "10000", "CONST") before the measurement runs.
                Cust_Statics.InfiniiscanOptSetupStatic(this.Evaluator, Test, cfgVar.GetVariable("CurrentTestPattern"), "ON", cfgVar.GetVariable("DutTxPos"), cfgVar.GetVariable("Generation"), "10000", "CONST");
                SkewMeasurementwithInfiniiscan();
            }
            else if (Cust_InfiniiscanOptSetup.InfiiniscanOptCheck() == false)
                SkewMeasurementwithoutInfiniiscan();
        }

        public void SkewMeasurementwithInfiniiscan()
        {
            try
            {
                ScopeIO = FW.IO.Scope;

                // Existing measurements are cleared first, so the delta-time results appear in a
                // known order in the results list.
                ScopeIO.Output(":MEASURE:Scratch");
                ScopeIO.Output(":DISPlay:CGRade ON");
                ScopeIO.Output(":ACQuire:SRATe 40G");
                // Each DEFine sets the edges for the DELTatime command that follows, so every pair
                // must stay in order. The first pair measures from the positive leg's first rising
                // midpoint to the negative leg's first falling midpoint. The second pair measures
                // from the second falling midpoint to the second rising midpoint.
                ScopeIO.Output(":MEASure:DEFine DELTatime,RISING,1,MIDDLE,FALLING,1,MIDDLE");
                ScopeIO.Output(":MEASure:DELTatime " + cfgVar.GetVariable("DutTxPos") + "," + cfgVar.GetVariable("DutTxNeg"));
                ScopeIO.Output(":MEASure:DEFine DELTatime,FALLING,2,MIDDLE,RISING,2,MIDDLE");
                ScopeIO.Output(":MEASure:DELTatime " + cfgVar.GetVariable("DutTxPos") + "," + cfgVar.GetVariable("DutTxNeg"));

                // ThresholdSettings is passed as a callback. It uses the voltages stored during
                // setup, so TimingAndVertDisplayAndThreshold must have run first.
                Cust_Statics.MaskRunSampleSizeStepStatic(this.Evaluator, Test, cfgVar.GetVariable("DifferentialSkew_SampleSize"), cfgVar.GetVariable("DutTxPos"), new Cust_Statics.Thresh(ThresholdSettings));
            }

            catch (Exception _exception)
            {
                UserMsg.Tell("Error thrown: \n" + _exception.Message + "\nfrom Cust_TxDifferentialSkewTest->SkewMeasurementISCAN", UserMsg.EMsgType.msgStop);
                Test.CancelTest();
            }
        }

        public void SkewMeasurementwithoutInfiniiscan()
        {
            try
            {
                ScopeIO = FW.IO.Scope;

                ScopeIO.Output(":MEASURE:Scratch");
                ScopeIO.Output(":ACQuire:SRATe 40G");
                // Unlike the option route, this one sets a 200-point record before defining the
                // same two delta-time measurements.
                ScopeIO.Output(":ACQuire:POINts 200");
                ScopeIO.Output(":MEASure:DEFine DELTatime,RISING,1,MIDDLE,FALLING,1,MIDDLE");
                ScopeIO.Output(":MEASure:DELTatime " + cfgVar.GetVariable("DutTxPos") + "," + cfgVar.GetVariable("DutTxNeg"));
                ScopeIO.Output(":MEASure:DEFine DELTatime,FALLING,2,MIDDLE,RISING,2,MIDDLE");
                ScopeIO.Output(":MEASure:DELTatime " + cfgVar.GetVariable("DutTxPos") + "," + cfgVar.GetVariable("DutTxNeg"));

                int i = 0;
                double TempFromFlightTimeMid2Rise1 = 0;
                double TempFromFlightTimeFall1toMi2 = 0;
                double resultsFromFlightTimeMid2Rise1 = 0;
                double resultsFromFlightTimeFall1toMid2 = 0;
                int sampleSize = Convert.ToInt32(cfgVar.GetVariable("DifferentialSkew_SampleSize"));
                
                // The loop ends only after sampleSize accepted readings; rejected captures do not
                // advance i. CheckForCancel is the only other way out.
                while (i < sampleSize)
                {
                    base.CheckForCancel();
                    
                    ScopeIO.Output(":DIG");
                    // The comma-separated results list is split, and fields 8 and 1 are used. Both
                    // are parsed before the check, so text that is not a number throws into the
                    // catch below.
                    string[] RawResults = ScopeIO.Query(":meas:res?").Split(new Char[] { ',' });
                    
                    resultsFromFlightTimeMid2Rise1 = Convert.ToDouble(RawResults[8], CultureInfo.InvariantCulture);
                    resultsFromFlightTimeFall1toMid2 = Convert.ToDouble(RawResults[1], CultureInfo.InvariantCulture);
                    
                    // A capture in which either field reads exactly "9.99999E+37" is discarded and
                    // the display is cleared before the next try.
                    if (RawResults[1] != "9.99999E+37" && RawResults[8] != "9.99999E+37")
                    {
                        TempFromFlightTimeMid2Rise1 = TempFromFlightTimeMid2Rise1 + resultsFromFlightTimeMid2Rise1;
                        TempFromFlightTimeFall1toMi2 = TempFromFlightTimeFall1toMi2 + resultsFromFlightTimeFall1toMid2;
                        i++;
                    }
                    else
                        ScopeIO.Output("CDISPLAY");

                    // Running sums are divided by the full sampleSize on every pass, so the fields
                    // hold the true mean only after the last accepted sample. For example,
                    // readings of 10, 12, 11 and 13 ps with sampleSize 4 give 46 / 4 = 11.5 ps.
                    // With a sampleSize of 0 the fields are left unchanged.
                    deltaPosRise1MidNegFall1MidMean = TempFromFlightTimeMid2Rise1 / sampleSize;
                    deltaPosFall2MidNegRise2MidMean = TempFromFlightTimeFall1toMi2 / sampleSize;
                }
            }

            catch (Exception _exception)
            {
                UserMsg.Tell("Error thrown: \n" + _exception.Message + "\nfrom Cust_TxDifferentialSkewTest->SkewMeasurementNoISCAN", UserMsg.EMsgType.msgStop);
                Test.CancelTest();
            }

        }

        public void SkewCalculateAndReportVariables()
        {
            try
            {
                // This replaces the fields with values read from the scope's results, discarding
                // any loop averages.
                SpecialGetStatFunc();
                // The mean of the two absolute deltas; for example, -12 ps and 10 ps give 11 ps.
                TxSkewMean = (Math.Abs(deltaPosRise1MidNegFall1MidMean) + Math.Abs(deltaPosFall2MidNegRise2MidMean)) / 2;
                base.Eval.SetVar("deltaPosRise1MidNegFall1MidMean", deltaPosRise1MidNegFall1MidMean);
                base.Eval.SetVar("deltaPosFall2MidNegRise2MidMean", deltaPosFall2MidNegRise2MidMean);
                base.Eval.SetVar("TxSkewMean", TxSkewMean);
            }

            catch (Exception _exception)
            {
                UserMsg.Tell("Error thrown: \n" + _exception.Message + "\nfrom Cust_TxDifferentialSkewTest->SkewCalculateAndReportVariables", UserMsg.EMsgType.msgStop);
                Test.CancelTest();
            }
        }

        public void SpecialGetStatFunc()
        {
            try
            {
                ScopeIO = FW.IO.Scope;

                // Fields 11 and 4 of the comma-separated results list are parsed into the two
                // delta fields.
                string[] RawResults = ScopeIO.Query(":meas:res?").Split(new Char[] { ',' });
                deltaPosRise1MidNegFall1MidMean = Convert.ToDouble(RawResults[11], CultureInfo.InvariantCulture);
                deltaPosFall2MidNegRise2MidMean = Convert.ToDouble(RawResults[4], CultureInfo.InvariantCulture);
            }

            catch (Exception _exception)
            {
                // Rethrown so the caller reports it, cancels the test and publishes no skew.
                throw new Exception("Error thrown: \n" + _exception.Message + "\nfrom Cust_TxDifferentialSkewTest->SpecialGetStatFunc");
            }
        }

		/// <summary>
		/// Each leg's top and base are set to the voltages measured in setup, with 80/50/20 %
		/// thresholds, so the middle crossing sits at 50 % between the measured levels. ScopeIO
		/// must already be assigned.
		/// </summary>
		public void ThresholdSettings()
        {
            ScopeIO.Output(":MEASure:DEFine TOPBase," + DutTxPosVTop.ToString(CultureInfo.InvariantCulture) + "," + DutTxPosVBase.ToString(CultureInfo.InvariantCulture) + "," + cfgVar.GetVariable("DutTxPos"));
			ScopeIO.Output(":MEASure:DEFine THResholds,percent,80,50,20," + cfgVar.GetVariable("DutTxPos"));
			ScopeIO.Output(":MEASure:DEFine TOPBase," + DutTxNegVTop.ToString(CultureInfo.InvariantCulture) + "," + DutTxNegVBase.ToString(CultureInfo.InvariantCulture) + "," + cfgVar.GetVariable("DutTxNeg"));
			ScopeIO.Output(":MEASure:DEFine THResholds,percent,80,50,20," + cfgVar.GetVariable("DutTxNeg"));
        }
    }
}
