/*
 * Reads the scope's measurement results for one measurement and source, and copies the six
 * statistics into the evaluator variables GetStatResult_cur, _min, _max, _mean, _std and _count.
 * The step substitutes variables into BaseVariable and Channel and builds the label the scope
 * prints for that measurement. It polls :MEAS:RES? until the label appears, then splits the text
 * after the label on commas. A Frequency measurement on "mt" re-acquires when a value is invalid,
 * Unit Int and Data rate check only min, max and mean, and any other measurement fails on any
 * invalid value.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using System.Xml.Serialization;
using TestStepLib.Expressions;
using AgilentATE;
using AgilentATE.Framework;
using AgtAppUtilClass;
using TestStepLib;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.SATA2
{
    public class GetStatStep : TestStep
    {
        /// <summary>
        /// Measurement name as the scope prints it, before variable substitution; it becomes the
        /// text in front of the parenthesis in the label.
        /// </summary>
        [XmlAttribute]
        public String BaseVariable = "";

        /// <summary>
        /// Source name such as CHAN1, FUNC2 or CHAN1-CHAN2; after Eval.SubstituteVars it selects
        /// the suffix of the label.
        /// </summary>
        [XmlAttribute]
        public String Channel = "";



        //********************
        // GetStatStep():
        //********************
        /// <summary>
        ///   Constructor.
        /// </summary>
        public GetStatStep()
            : base()
        {
        }


        // Method definition for class GetStatStep.
        //
        // Given a measurement variable, sets the cur,min,max,mean,std. dev.
        // and count result variables.
        //
        public override bool ImplementPerformStep()
        {
            // Both attributes may hold evaluator variables, so substitution happens before the
            // label is built and before the branches below compare against "mt", "Frequency",
            // "Unit Int" and "Data rate".
            string newBaseVariable = Eval.SubstituteVars(BaseVariable);
            String channel = Eval.SubstituteVars(Channel);
            String label = "";
            // Maps the source to its short form in parentheses: BaseVariable "Vpp" with CHAN2
            // gives "Vpp(2)", with FUNC3 gives "Vpp(f3)" and with CHAN1-CHAN4 gives "Vpp(1-4)".
            switch (channel)
            {
                case "CHAN1":
                    label = newBaseVariable + "(1)";
                    break;
                case "CHAN2":
                    label = newBaseVariable + "(2)";
                    break;
                case "CHAN3":
                    label = newBaseVariable + "(3)";
                    break;
                case "CHAN4":
                    label = newBaseVariable + "(4)";
                    break;
                case "FUNC1":
                    label = newBaseVariable + "(f1)";
                    break;
                case "FUNC2":
                    label = newBaseVariable + "(f2)";
                    break;
                case "FUNC3":
                    label = newBaseVariable + "(f3)";
                    break;
                case "FUNC4":
                    label = newBaseVariable + "(f4)";
                    break;
                case "CHAN1-CHAN2":
                    label = newBaseVariable + "(1-2)";
                    break;
                case "CHAN1-CHAN3":
                    label = newBaseVariable + "(1-3)";
                    break;
                case "CHAN1-CHAN4":
                    label = newBaseVariable + "(1-4)";
                    break;
                case "CHAN2-CHAN1":
                    label = newBaseVariable + "(2-1)";
                    break;
                case "CHAN2-CHAN3":
                    label = newBaseVariable + "(2-3)";
                    break;
                case "CHAN2-CHAN4":
                    label = newBaseVariable + "(2-4)";
                    break;
                case "CHAN3-CHAN1":
                    label = newBaseVariable + "(3-1)";
                    break;
                case "CHAN3-CHAN2":
                    label = newBaseVariable + "(3-2)";
                    break;
                case "CHAN3-CHAN4":
                    label = newBaseVariable + "(3-4)";
                    break;
                case "CHAN4-CHAN1":
                    label = newBaseVariable + "(4-1)";
                    break;
                case "CHAN4-CHAN2":
                    label = newBaseVariable + "(4-2)";
                    break;
                case "CHAN4-CHAN3":
                    label = newBaseVariable + "(4-3)";
                    break;
                // Any other source is used as written, so channel "mt" with Frequency gives
                // "Frequency(mt)", the label the first branch looks for.
                default:
                    label = newBaseVariable + "(" + channel + ")";
                    break;
            }

            // The scope connection is taken before the try, so the catch below only reports
            // failures from Connect onward.
            Sicl io = AgilentATE.Framework.FW.IO.Scope;
            try
            {
                // Test Connection

                io.Connect(40000);

                // Only this combination re-acquires on invalid values; the other branches fail at
                // the first invalid value they test.
                if ((channel == "mt") && (newBaseVariable == "Frequency"))
                {
                    bool keepMeas = true;
                    String[] results = new String[6];

                    int count = 0;

                    while (keepMeas)
                    {
                        //Look for a results by calling :MEAS:RES? and removing the null characters and the
                        //end lines, up to 5 attempts.
                        //reply will have the results as a string.
                        int j = 5;
                        int labelIndex = -1;
                        string reply = "";
                        // At most five queries; the loop stops as soon as the label is found, so
                        // labelIndex is still -1 afterwards only if all five replies lacked it.
                        while ((labelIndex < 0) && (j > 0))
                        {
                            reply = io.Query(":MEAS:RES?");
                            // Trailing null and newline characters are trimmed so the last comma
                            // field holds only the count value.
                            reply = reply.Trim('\0');
                            reply = reply.Trim('\n');
                            // IndexOf returns the first occurrence, so the fields read are the
                            // ones after the first place the label appears in the reply.
                            labelIndex = reply.IndexOf(label);
                            j--;
                        }

                        if (labelIndex < 0)
                            throw new Exception("No valid responses from DUT for measurement. Verify setup and try again.");
                        else
                        {
                            // Cutting at the label makes results[0] the label itself and
                            // results[1] through results[6] the cur, min, max, mean, std and count
                            // values, in that order.
                            reply = reply.Substring(labelIndex);
                            //Once it can find a result then split it and find if the results are not valid (9.99999E+37)
                            //if they are not then we need to clear the display and digitize again.
                            results = reply.Split(',');
                            // The set is assumed valid until a marked value is found; the break
                            // stops at the first one after a new acquisition has been requested.
                            keepMeas = false;
                            // Indices 1 to 6 are read, so a reply with fewer than seven comma
                            // fields throws IndexOutOfRangeException, which the catch turns into a
                            // message and a cancel.
                            for (int i = 1; i <= 6; i++)
                            {
                                if (results[i] == "9.99999E+37")
                                {
                                    keepMeas = true;
                                    io.Output(":CDISplay");
                                    io.Output(":DIG");
                                    break;
                                }
                            }
                            // Only an invalid set is counted, so a valid set ends the loop and the
                            // seventh invalid set gives up.
                            if (keepMeas && count++ > 5)
                            {
                                keepMeas = false;
                                throw new Exception("No valid responses from DUT for measurement. Verify setup and try again.");
                            }
                        }
                    }
                    //Finaly set the variables to the Results Table
                    Eval.SetVar("GetStatResult_cur", Convert.ToDouble(results[1], CultureInfo.InvariantCulture));
                    Eval.SetVar("GetStatResult_min", Convert.ToDouble(results[2], CultureInfo.InvariantCulture));
                    Eval.SetVar("GetStatResult_max", Convert.ToDouble(results[3], CultureInfo.InvariantCulture));
                    Eval.SetVar("GetStatResult_mean", Convert.ToDouble(results[4], CultureInfo.InvariantCulture));
                    Eval.SetVar("GetStatResult_std", Convert.ToDouble(results[5], CultureInfo.InvariantCulture));
                    Eval.SetVar("GetStatResult_count", Convert.ToDouble(results[6], CultureInfo.InvariantCulture));
                }
                else if (newBaseVariable == "Unit Int" || newBaseVariable == "Data rate")
                {
                    //Looking for measurements. Match the correct one.
                    //Used by: Unit Int and Data rate
                    int j = 5;
                    int labelIndex = -1;
                    string reply = "";
                    // Same five-try label search as above, but the reply comes from
                    // MyUtils.ReturnQuery rather than a direct Query with trimming.
                    while ((labelIndex < 0) && (j > 0))
                    {
                        reply = MyUtils.ReturnQuery(":MEAS:RES?", io);
                        labelIndex = reply.IndexOf(label);
                        j--;
                    }

                    if (labelIndex < 0)
                        throw new Exception("No valid responses from DUT for measurement. Verify setup and try again.");
                    else
                    {
                        reply = reply.Substring(labelIndex);
                        //Split it to get the results.
                        //Set the variables to the Results Table
                        String[] results = reply.Split(',');

                        // In this branch only the min, max and mean fields are tested for the
                        // invalid marker; cur, std and count are converted as they stand.
                        if(results[2] == "9.99999E+37" ||
                           results[3] == "9.99999E+37" ||
                           results[4] == "9.99999E+37")
                        {
                            throw new
                                Exception("No valid responses from DUT for measurement. Verify setup and try again.");
                        }

                        // InvariantCulture makes parsing use a dot as the decimal separator,
                        // independent of the PC's regional settings.
                        Eval.SetVar("GetStatResult_cur", Convert.ToDouble(results[1], CultureInfo.InvariantCulture));
                        Eval.SetVar("GetStatResult_min", Convert.ToDouble(results[2], CultureInfo.InvariantCulture));
                        Eval.SetVar("GetStatResult_max", Convert.ToDouble(results[3], CultureInfo.InvariantCulture));
                        Eval.SetVar("GetStatResult_mean", Convert.ToDouble(results[4], CultureInfo.InvariantCulture));
                        Eval.SetVar("GetStatResult_std", Convert.ToDouble(results[5], CultureInfo.InvariantCulture));
                        Eval.SetVar("GetStatResult_count", Convert.ToDouble(results[6], CultureInfo.InvariantCulture));
                    }
                }
                else
                {
                    //Looking for measurements. Match the correct one.
                    int j = 5;
                    int labelIndex = -1;
                    string reply = "";     
                   
                    while ((labelIndex < 0) && (j > 0))
                    {
                        reply = MyUtils.ReturnQuery(":MEAS:RES?", io);
                        labelIndex = reply.IndexOf(label);
                        j--;
                    }

                    if (labelIndex < 0)
                        throw new Exception("No valid responses from DUT for measurement. Verify setup and try again.");
                    else
                    {
                        reply = reply.Substring(labelIndex);
                        //Split it to get the results.
                        //Set the variables to the Results Table
                        String[] results = reply.Split(',');
                        // A marker in any of the six values fails the whole measurement at once,
                        // without a new acquisition.
                        for (int i = 1; i <= 6; i++)
                        {                            
                            if (results[i] == "9.99999E+37")
                            {                                
                                throw new
                                    Exception("No valid responses from DUT for measurement. Verify setup and try again.");
                            }
                        }
                        Eval.SetVar("GetStatResult_cur", Convert.ToDouble(results[1], CultureInfo.InvariantCulture));
                        Eval.SetVar("GetStatResult_min", Convert.ToDouble(results[2], CultureInfo.InvariantCulture));
                        Eval.SetVar("GetStatResult_max", Convert.ToDouble(results[3], CultureInfo.InvariantCulture));
                        Eval.SetVar("GetStatResult_mean", Convert.ToDouble(results[4], CultureInfo.InvariantCulture));
                        Eval.SetVar("GetStatResult_std", Convert.ToDouble(results[5], CultureInfo.InvariantCulture));
                        Eval.SetVar("GetStatResult_count", Convert.ToDouble(results[6], CultureInfo.InvariantCulture));
                    }
                }                  
            }
            catch (Exception err)
            {
                // Every failure ends here, including parse errors and short replies: the message
                // is shown and CancelTest is called instead of rethrowing.
                UserMsg.Tell(err.Message, UserMsg.EMsgType.MsgError);
                CancelTest();
            }
            // This also runs after the catch, so the step returns the base result even when the
            // test has been cancelled.
            return base.ImplementPerformStep();
        }
    }
}
