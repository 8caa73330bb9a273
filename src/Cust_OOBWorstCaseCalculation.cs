/*
 * Test step that reads a list of measured values and a pair of bounds, picks the value farthest
 * from the midpoint of the bounds, and publishes it as an evaluator variable. ImplementPerformStep
 * calls ParseUserConfig, WorstCaseCalculation and OOBCalculateAndReportVariables in that order,
 * and they share the parsed values through fields. Any exception is reported to the user and
 * cancels the test.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using TestStepLib.Steps;

using AgtAppUtilClass;

namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// Finds the OOB value furthest from the middle of the given bounds.
    /// </summary>
    public class Cust_OOBWorstCaseCalculation : TestStep
    {
        /// <summary>
        /// All inputs and distances are rounded to ten decimals, so differences smaller than that
        /// do not decide which value wins.
        /// </summary>
        private const int roundPrecision = 10;
        private List<string> compareParameter;

        [XmlArray("ParameterList"),
        XmlArrayItem("Params")]
        public List<string> ParameterList 
        {
            get { return compareParameter; }
            set { compareParameter = value; }
        }

        [XmlAttribute]
        public string attribOOBType = "";
        [XmlAttribute]
        public string attribBurstGapOpt = "";
        [XmlAttribute]
        public string attribUpperBound = "";
        [XmlAttribute]
        public string attribLowerBound = "";

        private string OOBType = "";
        private string BurstOrGap = "";

        private double upperBound;
        private double lowerBound;
        /// <summary>
        /// Fixed at ten slots; ParseUserConfig writes one slot per ParameterList entry, starting at
        /// index 0.
        /// </summary>
        private double[] arrayValue = new double[10];

        private double meanValue;
        private double worstValue;

        #region Constructor
        public Cust_OOBWorstCaseCalculation() : base()
		{
		}
        #endregion

        #region OVERRIDE: TestStep implementation
        public override bool ImplementPerformStep()
        {
            try
            {

                ParseUserConfig();
                WorstCaseCalculation();
                OOBCalculateAndReportVariables();

            }
            catch (Exception e)
            {
                UserMsg.Tell("Error thrown: \n" + e.Message + "\nfrom Cust_OOBWorstCaseCalculation", UserMsg.EMsgType.MsgError);
                CancelTest();
            }

           return base.ImplementPerformStep();
        }
        #endregion

        public void ParseUserConfig()
        {
            upperBound = Eval.StringToDouble(attribUpperBound);
            lowerBound = Eval.StringToDouble(attribLowerBound);

            OOBType = Eval.SubstituteVars(attribOOBType);
            BurstOrGap = Eval.SubstituteVars(attribBurstGapOpt);

            for (int i = 0; i < ParameterList.Count; i++)
            {
                 // Each entry is expanded through the evaluator and must then parse as a plain
                 // double.
                 arrayValue[i] = double.Parse(Eval.SubstituteVars(ParameterList[i]));
                 arrayValue[i] = Math.Round(arrayValue[i], roundPrecision);
            }

            upperBound = Math.Round(upperBound, roundPrecision);
            lowerBound = Math.Round(lowerBound, roundPrecision);
            
        }

        public void WorstCaseCalculation()
        {
            // Example: bounds 100 and 50 give a mean of 75. Values 60 and 95 have distances 15 and
            // 20, so 95 becomes the worst value.
            meanValue = (upperBound + lowerBound)/2 ;
            worstValue = arrayValue[0];

            double maxDifference = Math.Abs(worstValue - meanValue);
            maxDifference = Math.Round(maxDifference, roundPrecision);

            for (int i = 0; i < ParameterList.Count; i++)
            {
                
                double currentValue = arrayValue[i];
                double difference = Math.Abs(currentValue - meanValue);
                difference = Math.Round(difference, roundPrecision);
                // The comparison is strict, so when two distances are equal the earliest value in
                // the list is kept.
                if (difference > maxDifference)
                {
                    maxDifference = difference;
                    worstValue = currentValue;
                }
            }
        }



        public void OOBCalculateAndReportVariables()
        {
            // The variable name is built from the OOB type and the burst/gap option; for example,
            // type "X" and option "Burst" give "XWorstOOBBurst".
            this.Eval.SetVar(OOBType+"WorstOOB"+BurstOrGap, Convert.ToString(worstValue));
        }

    }
}
