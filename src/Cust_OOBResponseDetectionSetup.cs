/*
 * Prepares the oscilloscope for out-of-band burst detection and measures the level the detection
 * step later uses. It autoscales, then fits the positive and negative transmit channels and the
 * trigger channel. A trigger-event check confirms a signal exists. It then builds a chain of math
 * functions: FUNC1 is the differential, FUNC2 is its square, and FUNC3 and FUNC4 are two 350 MHz
 * low-pass stages. Each stage is ranged from its own measured peak-to-peak value. The FUNC4
 * peak-to-peak value is exposed through DutTxDiffSquareLPF2VppPub. A user cancel is rethrown; any
 * other error is shown to the user and the test is cancelled.
 */
using System;
using System.Globalization;
using TestStepLib;
using TestStepLib.Steps;
using AgtAppUtilClass;
using MathWorks.MATLAB.NET.Arrays;

namespace Agilent.Velmevio.Apps.SATA2
{
    public class Cust_OOBResponseDetectionSetup : TestStep
    {
        /// <summary>
        /// Peak-to-peak readings above this value are treated as no valid measurement.
        /// </summary>
        private const double IllegalValue = 9e+37f;
        private Sicl ScopeIO;
        private Sicl PulseIO;
        Config cfgVar = Config.GetInstance();
        double DutTxPosVTop;
        double DutTxPosVBase;
        double DutTxNegVTop;
        double DutTxNegVBase;
        double DutTxPosVpp;
        double DutDiffCh1minusCh3;
        double DutTxVertScalePos;
        double DutTxVertScaleNeg;
        double DutTxOffset;
        double DutTxTriggerLevel;
        double DutTxDiffVmin;
        double DutTxDiffVMax;
        double DutTxDiffVpp;
        double DutTxDiffRange;
        double DutTxDiffScale;
        double DutTxDiffOffset;
        double DutTxDiffCurrentEdge;
        double DutTxDiffPreviousEdge;
        double DutTxDiffStartEdge;
        double DutTxDiffEndEdge;
        double DutTxDiffTimeBtwEdge;
        double DutTxDiffBurstStart;
        double DutTxDiffBurstEnd;
        double DutTxDiffGapStart;
        double DutTxDiffGapEnd;
        double DutTriggerVmin;
        double DutTriggerVmax;
        double DutTriggerVpp;
        double DutTriggerRange;
        double DutTriggerScale;
        double DutTriggerOffset;
        double DutTriggerCurrentEdge;
        double DutTriggerPreviousEdge;
        double DutTriggerStartEdge;
        double DutTriggerEndEdge;
        double DutTriggerOffsetEdge;
        double DutTriggerTimeBtwTrigger;
        double DutTxDiffSquareVmin;
        double DutTxDiffSquareVMax;
        double DutTxDiffSquareVpp;
        double DutTxDiffSquareRange;
        double DutTxDiffSquareScale;
        double DutTxDiffSquareOffset;
        double DutTxDiffSquareLPF1Vmin;
        double DutTxDiffSquareLPF1VMax;
        double DutTxDiffSquareLPF1Vpp;
        double DutTxDiffSquareLPF1Range;
        double DutTxDiffSquareLPF1Scale;
        double DutTxDiffSquareLPF1Offset;
        double DutTxDiffSquareLPF2Vmin;
        double DutTxDiffSquareLPF2VMax;
        double DutTxDiffSquareLPF2Vpp;
        double DutTxDiffSquareLPF2Range;
        double DutTxDiffSquareLPF2Scale;
        double DutTxDiffSquareLPF2Offset;
        double DutTxDiffSquareLPF2TVolt;


        /// <summary>
        /// This is the FUNC4 peak-to-peak value that Cust_OOBDriveHostASRCOMINITRejectionDetection
        /// takes in its constructor and scales by 0.27 to get its crossing threshold.
        /// </summary>
        public double DutTxDiffSquareLPF2VppPub
        {
            get { return DutTxDiffSquareLPF2Vpp; }
            
        }


        public Cust_OOBResponseDetectionSetup()
        {
        }
            
        
        /// <summary>
        /// The config flag is set whenever PreDetectionSetup returns, including after a non-cancel
        /// error has been reported there; it is not set when a cancel exception escapes.
        /// </summary>
        public override bool ImplementPerformStep()
        {
            PreDetectionSetup();
            cfgVar.SetVariable("StartedOOBResponseDetectionSetup", "true");
            return true;
        }

        public void PreDetectionSetup()
        {
            try
            {
                base.CheckForCancel();
                
                ScopeIO = AgilentATE.Framework.FW.IO.Scope;
                PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");

                // Preset, stop and autoscale give a known starting point; the 5.5 s pause lets
                // autoscale settle before its scales are read.
                ScopeIO.Output(":SYSTEM:PRESET");
                ScopeIO.Output(":STOP");
                ScopeIO.Output(":AUTOSCALE");
                
                System.Threading.Thread.Sleep(5500);

                ScopeIO.Output(":CHANNEL1:DISPLAY OFF");
                ScopeIO.Output(":CHANNEL3:DISPLAY OFF");
                ScopeIO.Output(":CHANNEL4:DISPLAY OFF");
               
                // Channel names come from config, so the same code serves whichever inputs carry
                // the transmit pair.
                DutTxVertScalePos = Convert.ToDouble(ScopeIO.Query(":" + cfgVar.GetVariable("DutTxPos") + ":scale?"), CultureInfo.InvariantCulture);
                DutTxVertScaleNeg = Convert.ToDouble(ScopeIO.Query(":" + cfgVar.GetVariable("DutTxNeg") + ":scale?"), CultureInfo.InvariantCulture);
                // This is twice the positive channel's eight-division span. It is the initial
                // FUNC1 range and is replaced after FUNC1 is measured.
                DutTxDiffRange = (DutTxVertScalePos * 2) * 8;

                // 5 million points at 2 GSa/s hold 2.5 ms, which is more than the 2 ms the
                // detection scan walks through.
                ScopeIO.Output(":ACQUIRE:SRATE 2G");
                ScopeIO.Output(":ACQUIRE:POINTS 5.0E+6");
                ScopeIO.Output(":TIMEBASE:REFERENCE LEFT");
                ScopeIO.Output(":TIMEBASE:POSITION 0");
                ScopeIO.Output(":TIMEBASE:SCALE 200E-6");




                base.CheckForCancel();
                ScopeIO.Output(":MEASURE:Scratch");
                ScopeIO.Output(cfgVar.GetVariable("DutTxPos") + ":SCAL " + DutTxVertScalePos.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(cfgVar.GetVariable("DutTxPos") + ":OFFSET 0");
                ScopeIO.Output(cfgVar.GetVariable("DutTxNeg") + ":SCAL " + DutTxVertScaleNeg.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(cfgVar.GetVariable("DutTxNeg") + ":OFFSET 0");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY ON");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY ON");

                // Single-sweep edge trigger on channel 4 at 75 mV, so each :DIG captures one
                // record that starts at that trigger.
                ScopeIO.Output(":TRIGger:MODE EDGE");
                ScopeIO.Output(":TRIGger:EDGE:SLOPE POSITIVE");
                ScopeIO.Output(":TRIGger:EDGE:SOURCE Channel4");
                ScopeIO.Output(":TRIGger:LEVEL Channel4,75E-3");
                ScopeIO.Output(":TRIGger:SWEEP SINGLE");
                ScopeIO.Output(":DIG");

                // These come from the first digitize with autoscale vertical settings and drive
                // the rescale below.
                DutTxPosVpp = Convert.ToDouble(ScopeIO.Query(":MEAS:VPP? " + cfgVar.GetVariable("DutTxPos")), CultureInfo.InvariantCulture);
                DutTxPosVBase = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? " + cfgVar.GetVariable("DutTxPos")), CultureInfo.InvariantCulture);
                DutTxNegVBase = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? " + cfgVar.GetVariable("DutTxNeg")), CultureInfo.InvariantCulture);

                // For Vpp 0.4 V and base 0.2 V, the scale is 0.06 V/div, so the swing fills 1/1.2
                // of the screen. The offset is (0.4 + 0.2 + 0.2) / 2 = 0.4 V, the middle of the
                // swing.
                DutTxVertScalePos = (DutTxPosVpp * 1.2) / 8;
                DutTxOffset = (DutTxPosVpp + DutTxPosVBase + DutTxPosVBase) / 2;
                DutTxTriggerLevel = DutTxVertScalePos * 8 * 0.2 + DutTxOffset;

                ScopeIO.Output(":MEAS:CLEAR");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY OFF");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY OFF");
               
                // Both channels get the positive channel's scale and offset so the pair is
                // displayed alike.
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":SCAL " + DutTxVertScalePos.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":OFFSET " + DutTxOffset.ToString(CultureInfo.InvariantCulture));

                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":SCAL " + DutTxVertScalePos.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":OFFSET " + DutTxOffset.ToString(CultureInfo.InvariantCulture));

                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY ON");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY ON");

                // Aborts through the general catch if channel 1 gives no trigger event.
                VerifyTrigger();



                // Re-measured after rescaling; under 10 mV or an invalid reading means no
                // out-of-band signal is present.
                DutTxPosVpp = Convert.ToDouble(ScopeIO.Query(":MEAS:VPP? " + cfgVar.GetVariable("DutTxPos")), CultureInfo.InvariantCulture);
                if (DutTxPosVpp < 0.01 || DutTxPosVpp > IllegalValue)
                {
                    throw new Exception("OOB Signal Not Found");
                }



                base.CheckForCancel();
                ScopeIO.Output(":MEASURE:Scratch");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxPos") + ":DISPLAY OFF");
                ScopeIO.Output(":" + cfgVar.GetVariable("DutTxNeg") + ":DISPLAY OFF");

                // Channel 4 is zeroed and captured again so its own swing can set its range and
                // offset.
                ScopeIO.Output(":CHAN4:OFFSET 0");
                ScopeIO.Output(":CHAN4:DISPLAY ON");
                ScopeIO.Output(":DIG");

               


                DutTriggerVpp = Convert.ToDouble(ScopeIO.Query(":MEAS:VPP? Chan4"), CultureInfo.InvariantCulture);
                DutTriggerVmin = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? Chan4"), CultureInfo.InvariantCulture);
                DutTriggerVmax = Convert.ToDouble(ScopeIO.Query(":MEAS:VMAX? Chan4"), CultureInfo.InvariantCulture);
                // Gives channel 4 four times its swing as range, i.e. half a division per Vpp/8
                // step, centred on the swing.
                DutTriggerRange = (DutTriggerVpp * 4);
                DutTriggerScale = DutTriggerRange / 8;
                DutTriggerOffset = (DutTriggerVpp / 2) + DutTriggerVmin;

                ScopeIO.Output(":CHAN4:RANGE " + DutTriggerRange.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":CHAN4:OFFSET " + DutTriggerOffset.ToString(CultureInfo.InvariantCulture));

                base.CheckForCancel();
                ScopeIO.Output(":MEASURE:Scratch");
                ScopeIO.Output(":CHAN4:DISPLAY OFF");

                // FUNC1 is positive minus negative, the differential signal, first shown with the
                // range derived from the autoscale scale.
                ScopeIO.Output(":FUNC1:SUBT " + cfgVar.GetVariable("DutTxPos") + "," + cfgVar.GetVariable("DutTxNeg"));
                ScopeIO.Output(":FUNC1:OFFSET 0");
                ScopeIO.Output(":FUNC1:VERTICAL MANUAL");
                ScopeIO.Output(":FUNC1:VERTICAL:RANGE " + (DutTxDiffRange).ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":FUNC1:DISPLAY ON");
                ScopeIO.Output(":DIG");

                DutTxDiffVpp = Convert.ToDouble(ScopeIO.Query(":MEAS:VPP? Func1"), CultureInfo.InvariantCulture);
                DutTxDiffVmin = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? Func1"), CultureInfo.InvariantCulture);
                DutTxDiffVMax = Convert.ToDouble(ScopeIO.Query(":MEAS:VMAX? Func1"), CultureInfo.InvariantCulture);
                // Gives 30% headroom on the differential swing. Vpp 0.8 V and Vmin -0.4 V give a
                // range of 1.04 V and an offset of 0.0 V.
                DutTxDiffRange = DutTxDiffVpp * 1.3;
                DutTxDiffScale = DutTxDiffRange / 8;
                DutTxDiffOffset = (DutTxDiffVpp / 2) + DutTxDiffVmin;

                ScopeIO.Output(":FUNC1:RANGE " + DutTxDiffRange.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":FUNC1:OFFSET " + DutTxDiffOffset.ToString(CultureInfo.InvariantCulture));

                base.CheckForCancel();
                ScopeIO.Output(":MEASURE:Scratch");
                ScopeIO.Output(":Func1:DISPLAY OFF");
                
                // Squaring makes both polarities of the differential signal positive, so bursts
                // appear as positive humps above zero.
                ScopeIO.Output(":FUNCtion2:MULTiply FUNC1,FUNC1");
                ScopeIO.Output(":FUNC2:OFFSET 0");
                ScopeIO.Output(":FUNC2:VERTICAL MANUAL");
                ScopeIO.Output(":FUNC2:DISPLAY ON");

                // No :DIG comes before these reads; FUNC2 is measured on the record already
                // captured.
                DutTxDiffSquareVpp = Convert.ToDouble(ScopeIO.Query(":MEAS:VPP? Func2"), CultureInfo.InvariantCulture);
                DutTxDiffSquareVmin = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? Func2"), CultureInfo.InvariantCulture);
                DutTxDiffSquareVMax = Convert.ToDouble(ScopeIO.Query(":MEAS:VMAX? Func2"), CultureInfo.InvariantCulture);
                // The same 2.67 factor is used for FUNC2, FUNC3 and FUNC4. A 0.3 V swing gives a
                // 0.801 V range. Only the range is sent; the offsets stay at 0.
                DutTxDiffSquareRange = (DutTxDiffSquareVpp) * 2.67;
                DutTxDiffSquareScale = DutTxDiffSquareRange / 8;
                DutTxDiffSquareOffset = (DutTxDiffSquareVpp / 2) + DutTxDiffSquareVmin;

                ScopeIO.Output(":FUNC2:RANGE " + DutTxDiffSquareRange.ToString(CultureInfo.InvariantCulture));

                base.CheckForCancel();
                ScopeIO.Output(":MEASURE:Scratch");
                ScopeIO.Output(":Func2:DISPLAY OFF");

                // FUNC3 low-passes FUNC2 and FUNC4 low-passes FUNC3, both at 350 MHz, to smooth
                // the squared signal into an envelope.
                ScopeIO.Output(":FUNCtion3:LOWPass FUNCTION2,350E+6");
                ScopeIO.Output(":FUNC3:OFFSET 0");
                ScopeIO.Output(":FUNC3:VERTICAL MANUAL");
                ScopeIO.Output(":FUNC3:DISPLAY ON");

                DutTxDiffSquareLPF1Vpp = Convert.ToDouble(ScopeIO.Query(":MEAS:VPP? Func3"), CultureInfo.InvariantCulture);
                DutTxDiffSquareLPF1Vmin = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? Func3"), CultureInfo.InvariantCulture);
                DutTxDiffSquareLPF1VMax = Convert.ToDouble(ScopeIO.Query(":MEAS:VMAX? Func3"), CultureInfo.InvariantCulture);
                DutTxDiffSquareLPF1Range = (DutTxDiffSquareLPF1Vpp) * 2.67;
                DutTxDiffSquareLPF1Scale = DutTxDiffSquareLPF1Range / 8;
                DutTxDiffSquareLPF1Offset = (DutTxDiffSquareLPF1Vpp / 2) + DutTxDiffSquareLPF1Vmin;

                ScopeIO.Output(":FUNC3:RANGE " + DutTxDiffSquareLPF1Range.ToString(CultureInfo.InvariantCulture));

                base.CheckForCancel();
                ScopeIO.Output(":MEASURE:Scratch");
                ScopeIO.Output(":Func3:DISPLAY OFF");

                ScopeIO.Output(":FUNCtion4:LOWPass FUNCTION3,350E+6");
                ScopeIO.Output(":FUNC4:OFFSET 0");
                ScopeIO.Output(":FUNC4:VERTICAL MANUAL");
                ScopeIO.Output(":FUNC4:DISPLAY ON");

                // This Vpp is the value published through DutTxDiffSquareLPF2VppPub.
                DutTxDiffSquareLPF2Vpp = Convert.ToDouble(ScopeIO.Query(":MEAS:VPP? Func4"), CultureInfo.InvariantCulture);
                DutTxDiffSquareLPF2Vmin = Convert.ToDouble(ScopeIO.Query(":MEAS:VMIN? Func4"), CultureInfo.InvariantCulture);
                DutTxDiffSquareLPF2VMax = Convert.ToDouble(ScopeIO.Query(":MEAS:VMAX? Func4"), CultureInfo.InvariantCulture);
                DutTxDiffSquareLPF2Range = (DutTxDiffSquareLPF2Vpp) * 2.67;
                DutTxDiffSquareLPF2Scale = DutTxDiffSquareLPF2Range / 8;
                DutTxDiffSquareLPF2Offset = (DutTxDiffSquareLPF2Vpp / 2) + DutTxDiffSquareLPF2Vmin;

                ScopeIO.Output(":FUNC4:RANGE " + DutTxDiffSquareLPF2Range.ToString(CultureInfo.InvariantCulture));
                ScopeIO.Output(":MEASURE:Scratch");
                ScopeIO.Output(":Func4:DISPLAY OFF");


                // Two graticules: the filtered envelope is on the first, and the differential and
                // trigger channel share the second.
                ScopeIO.Output(":DISPLAY:GRATICULE GRID");
                ScopeIO.Output(":DISPLAY:GRATICULE:NUMBER 2");
                ScopeIO.Output(":DISPlay:GRATicule:SETGrat Fn4,1");
                ScopeIO.Output(":DISPlay:GRATicule:SETGrat Fn1,2");
                ScopeIO.Output(":DISPlay:GRATicule:SETGrat CHN4,2");

                ScopeIO.Output(":FUNC4:DISPLAY ON");
                ScopeIO.Output(":FUNC1:DISPLAY ON");
                ScopeIO.Output(":CHAN4:DISPLAY ON");

                ScopeIO.Output(":DIG");
                // Final capture with all three traces shown, then a 15 s pause before the step
                // returns.
                System.Threading.Thread.Sleep(15000);
            }
            catch (UserCancelledTestException)
            {
                // Rethrows a cancel with its own message so it bypasses the general handler below.
                throw new UserCancelledTestException("User Cancelled Setup");
            }
            catch (Exception ex)
            {
                // Any other failure, including a missing signal or trigger, is shown to the user
                // and cancels the test instead of propagating.
                UserMsg.Tell("Error thrown: \n" + ex.Message + "\nFrom Cust_OOBResponseDetectionSetup->PreDetectionSetup", UserMsg.EMsgType.ERROR);
                base.CancelTest();
            }
            
            
        }

        /// <summary>
        /// Temporarily makes channel 1 the trigger source and runs the scope for 2 s. It then reads
        /// the trigger event register and restores channel 4 as the source.
        /// </summary>
        public void VerifyTrigger()
        {
            ScopeIO.Output(":TRIGger:EDGE:SOURCE Channel1");
            // Clearing status first means the register read below reflects only triggers from this
            // run.
            ScopeIO.Output("*CLS");
            ScopeIO.Output(":RUN");
            System.Threading.Thread.Sleep(2000);

            string triggerEventReply = ScopeIO.Query(":TER?");

            System.Threading.Thread.Sleep(2000);

            
            // NULs are stripped before the newline, so a reply of "+0\n\0" becomes "+0".
            triggerEventReply = triggerEventReply.Trim('\0'); 
            triggerEventReply = triggerEventReply.Trim('\n');

               // "+0" means no trigger occurred in the run window.
               if (triggerEventReply.Equals("+0"))
               {
                   throw new Exception("OOB Signal Trigger not found");
               }
            // Reached only when a trigger was seen; the exception path leaves channel 1 as the
            // source.
            ScopeIO.Output(":TRIGger:EDGE:SOURCE Channel4");
                
        }

    }
}
