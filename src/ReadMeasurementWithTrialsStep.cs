/*
 * Sends a configured scope query and stores the numeric reply in an evaluator variable. It retries
 * after 500 ms whenever the value is 3E+21 or more. All attributes are strings in which evaluator
 * variables are substituted at run time. If the step runs out of trials, it tells the user and
 * cancels the test. Any exception is replaced by one generic message, and the scope is always
 * disconnected.
 */
using System;
using System.Globalization;

using System.Xml.Serialization;
using System.Windows.Forms;

using TestStepLib;
using TestStepLib.Steps;
using AutomatedTestEngine;
using AgtAppUtilClass;

using AgilentATE.Framework;
namespace Agilent.Velmevio.Apps.SATA2
{
    public class ReadMeasurementWithTrialsStep : TestStep
    {
        [XmlAttribute]public string querystring = "";
        /// <summary>
        /// Number of extra retries after the first reading; it must parse as an integer once
        /// substituted.
        /// </summary>
        [XmlAttribute]public string trials = "5";
        [XmlAttribute]public string basevariable = "";
        [XmlAttribute]public string timeout = "40000";

        public ReadMeasurementWithTrialsStep()
        {
        }

        public override bool ImplementPerformStep()
        {
            string nquerystring = base.Eval.SubstituteVars(querystring);
            // int.Parse throws here on text that is not an integer, before the scope is connected
            // and outside the try.
            int ntrials = int.Parse(base.Eval.SubstituteVars(trials));
            string nbasevariable = base.Eval.SubstituteVars(basevariable);
            int ntimeout = int.Parse(base.Eval.SubstituteVars(timeout));

            string fieldRead = "";

            Sicl siclScope = FW.IO.Scope;

            try
            {
                siclScope.Connect(ntimeout);
                int i = 1;
                bool success = false;
                bool tryagain = true;

                while (tryagain && (success==false))
                {
                    fieldRead = MyUtils.ReturnQuery(nquerystring, siclScope);

                    // A reply that does not parse as a number throws into the catch below, which
                    // rethrows it with a generic message.
                    if (Convert.ToDouble(fieldRead, CultureInfo.InvariantCulture) < 3E+21)
                    {
                        base.Eval.SetVar(nbasevariable, Convert.ToDouble(fieldRead, CultureInfo.InvariantCulture));
                        success = true;
                    }
                    else
                    {
                        // i starts at 1 and is post-incremented, so with trials 5 it gives up on
                        // the sixth rejected reading. The variable is then left unset, and the 500
                        // ms wait still happens once more.
                        if (i++ > ntrials)
                        {
                            tryagain = false;

                            UserMsg.Tell("The oscilloscope could not obtain a valid measurement. Please verify the setup, and rerun the test. The test will be canceled now.",
                                UserMsg.EMsgType.msgStop);
                            Test.CancelTest();
                        }

                        success = false;

                        System.Threading.Thread.Sleep(500);
                    }
                }
            }

            catch (System.Exception)
            {
                throw new System.Exception("The oscilloscope could not obtain a valid measurement. Please verify the setup, and rerun the test. The test will be canceled now.");
            }
            finally
            {
                siclScope.Disconnect();
            }

            return base.ImplementPerformStep();
        }
    }
}
