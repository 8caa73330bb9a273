/*
 * Test step that digitizes repeatedly on the scope until enough samples have been captured to
 * cover a requested number of unit intervals. It parses its attributes and derives points per unit
 * interval from the data rate and sample rate. It then splits the total into acquisitions that fit
 * the scope memory, optionally widens the timebase to match, and loops :DIG acquisitions while
 * reading back a measurement result. Any error, including the check that fails after 50 counted
 * acquisitions, is shown to the user and cancels the test; the base step still runs afterwards.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;

using TestStepLib.Steps;

using AgtAppUtilClass;

using AgilentATE.Framework;

namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// Summary description for RepeatSamplesAcquisition.
    /// </summary>
    public class Cust_RepeatSamplesAcquisition : TestStep
    {

        [XmlAttribute]
        public string attribRepCount		= "";
        [XmlAttribute]
        public string attribChangeTimeBase	= "";
        [XmlAttribute]
        public string attribSamplingRate	= "";
        [XmlAttribute]
        public string attribDataRate	= "";
        [XmlAttribute]
        public string attribMemoryDepth		= "";
        [XmlAttribute]
        public string attribTestPattern		= "";
        [XmlAttribute]
        public string attribTimeout			= "";
        [XmlAttribute]
        public string attribExtCalcDatarate		= "false";

        int nRepCount;
        string nChangeTimeBase					= "";
        double nSamplingRate;
        double dataRate;
        int nMemoryDepth;
        string TestPattern						= "";
        int nTimeOut;

        double nUnitInterval;
        double nTimeBtwSamples;

        int NumberOfPointsPerUI					= 0;
        int NumberOfPointsForTotalSample		= 0;

        bool bExtCalcDatarate;

        public Cust_RepeatSamplesAcquisition() : base()
        {
        }

        /// <summary>
        /// Only the MFTP pattern halves the configured rate, and only when bExtCalcDatarate is
        /// false; every other case returns the rate unchanged. Example: 3e9 with MFTP gives 1.5e9.
        /// </summary>
        public double ActualDataRate
        {
            get
            {
                double dataRateValue = dataRate;
                if (TestPattern == "HFTP" || bExtCalcDatarate == true)
                {
                    dataRateValue = dataRateValue/1;
                }
                else if (TestPattern == "MFTP")
                {
                    dataRateValue = dataRateValue/2;
                }
                else
                    dataRateValue = dataRateValue/1;

                return dataRateValue;
            }
        }

        /// <summary>
        /// Recomputed from nSamplingRate on each read, so ParseVariables must run first.
        /// </summary>
        public double TimeBtwSamples
        {
            get
            {
                nTimeBtwSamples = 1/ nSamplingRate;
                return nTimeBtwSamples;
            }
        }
        // Evaluate the Number of sample for 1 UI.
        public double UnitInterval
        {
            get
            {
                nUnitInterval = 1/ ActualDataRate;
                return nUnitInterval;
            }
        }
        /// <summary>
        /// Every attribute must evaluate to a valid value. The timeout and the external-datarate
        /// flag use int.Parse and bool.Parse, which throw on other text, and this runs before the
        /// try block in ImplementPerformStep.
        /// </summary>
        public void ParseVariables()
        {
            nRepCount = Eval.StringToInt(attribRepCount);
            nChangeTimeBase = Eval.SubstituteVars(attribChangeTimeBase);
            nSamplingRate = Eval.StringToDouble(attribSamplingRate);
            dataRate = Eval.StringToDouble(attribDataRate);
            nMemoryDepth = Eval.StringToInt(attribMemoryDepth);
            TestPattern = Eval.SubstituteVars(attribTestPattern);
            nTimeOut = int.Parse(Eval.SubstituteVars(attribTimeout)); // timeout in  ms
            bExtCalcDatarate = bool.Parse(Eval.SubstituteVars(attribExtCalcDatarate));
        }
       

        #region OVERRIDE: TestStep implementation
        public override bool ImplementPerformStep() 
        {
            ParseVariables();
           
            // Example: a 3e9 data rate with HFTP gives a 333.3 ps unit interval. At 40e9 samples
            // per second the spacing is 25 ps, so the ratio 13.33 rounds to 13, plus one gives 14
            // points per UI, and 1000 repetitions need 14000 points.
            NumberOfPointsPerUI = Convert.ToInt32(Math.Round(UnitInterval/TimeBtwSamples)) +1;
            NumberOfPointsForTotalSample = NumberOfPointsPerUI*nRepCount;

            Sicl IODevice = FW.IO.Scope;

       
            try
            {
                string measure_results="";
				int repcounter =0;
                int numMeasTest =0;
                double x =0; double y =0;
                bool bExitLoop = false;

                IODevice.Connect(nTimeOut); // Time could be increased if many points acquisition is needed
                

                int optimizedAcqPts;
                optimizedAcqPts = OptimizedAcquisitionPoints(NumberOfPointsForTotalSample, nMemoryDepth);
                
                double newTimeBase;
                if (nChangeTimeBase == "true")
                {
                    // The range spans the whole acquisition plus two percent; for example, 4667
                    // points at 25 ps give about 119 ns.
                    newTimeBase = OptimizedTimeBase(TimeBtwSamples, optimizedAcqPts);
                    IODevice.Output(":TIMebase:RANGe " + newTimeBase.ToString(CultureInfo.InvariantCulture));
                }

                IODevice.Output(":ACQuire:POINts " + optimizedAcqPts);
               
                // Steps through the total in acquisition-sized chunks. With 14000 points and 4667
                // per acquisition it runs at most three times, for i = 0, 4667 and 9334.
                for(int i = 0; i < NumberOfPointsForTotalSample; i+= optimizedAcqPts)
                {
                    
                    if (bExitLoop)
                        break;
                    IODevice.Output(":DIG");  

					System.Threading.Thread.Sleep(500);
					
                    // The result list is comma separated and index 6 is read as the amplitude
                    // value, so a reply with fewer than seven fields throws and lands in the catch
                    // below.
                    measure_results = MyUtils.ReturnQuery(":MEAS:RES?", IODevice, 70000);

                    string[] STEResults = measure_results.Split(',');

                    y = x;
                    x = Convert.ToDouble(STEResults[6], CultureInfo.InvariantCulture); // Vamp result

                    // A reading of exactly 9.99999E+37 is treated as no result: it is stored as 0
                    // and counted. More than ten such readings without an intervening rise end the
                    // loop without an error.
                    if (x == 9.99999E+37)
                    {
                        x = 0;
                        numMeasTest++;
                        if (numMeasTest > 10)
                            bExitLoop = true;
                    }
                    else if (y < x)
                    {
                        // A reading higher than the previous one resets the invalid count. This
                        // adjustment plus the increment below leaves repcounter unchanged when it
                        // was nonzero, and moves it from 0 to 2 otherwise.
                        numMeasTest = 0;
						if (repcounter == 0)
                           repcounter = 1; 
						else  repcounter--;
					
                    }
					
					repcounter ++;
					
                    // Every other acquisition adds one, so 50 acquisitions without enough rising
                    // readings raise the error handled below.
                    if (repcounter >= 50)
                    {
                         bExitLoop = true;
                         throw new Exception("Scope failed to acquire required waveform !");
                    }
                }
                
            }
            catch (Exception e)
            {				
                UserMsg.Tell("Error thrown: \n" + e.Message + "\nFrom Cust_RepeatSamplesAcquisition", UserMsg.EMsgType.MsgError);
                Test.CancelTest();
            }
            return base.ImplementPerformStep();
            
        }
        #endregion
        public double OptimizedTimeBase(double timeBtwSamples, int optimizedAcqPts)
        {
            return optimizedAcqPts * timeBtwSamples * 1.02; //1.02 to improve the instrument setting
        }
        /// <summary>
        /// When the total exceeds the memory, divides it by 2, 3, 4 and so on, rounding up, until a
        /// chunk fits. Example: 14000 points with 5000 memory tries 7000, then 4667, which is
        /// returned. Otherwise the total itself is returned.
        /// </summary>
        public int OptimizedAcquisitionPoints(int NumberOfPointNeededForTotalSample, int scopeMaxMemory)
        {
            int tempOptimizedAcqPts=0;  
            if (NumberOfPointNeededForTotalSample > scopeMaxMemory)
            {
                int divisor= 2;
                double tempAcqPts=0;
                while(tempAcqPts > scopeMaxMemory || tempAcqPts == 0)
				{
					tempAcqPts = Math.Ceiling(Convert.ToDouble(NumberOfPointNeededForTotalSample)/divisor);
                    divisor++;
				}
				tempOptimizedAcqPts = Convert.ToInt32(tempAcqPts);
			}
            else if (NumberOfPointNeededForTotalSample <= scopeMaxMemory)
            {
                tempOptimizedAcqPts = NumberOfPointNeededForTotalSample;
            }
            return tempOptimizedAcqPts;
        }
    }
}
