namespace Agilent.Velmevio.Apps.SATA2
{
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using System.Xml.Serialization;
    using TestStepLib;
    using TestStepLib.Steps;

    /// <summary>
    /// Command the scope to send a query
    /// This is typically used to query the scope 
    /// for the power spectrum or some other Analysis
    /// </summary>
    /// 
    public class MeasTJRJDJStep : TestStep
    {
        /// <summary>
        /// Gets the timeout.
        /// </summary>
        [XmlAttribute("timeout")]
        public string timeout = "timeout";
        /// <summary>
        ///  The MeasTJRJDJStep class constructor
        /// </summary>
        public MeasTJRJDJStep()
        {
            // To declare variable that the user is to specify, 
            // declare the variable as public as shown below
        }

        /// <summary>
        /// This method validates Variable values entered by user and 
        /// sends a scope Query.
        /// </summary>
        /// <returns>returns true if passed</returns>
        public override bool ImplementPerformStep()
        {
            // The step descriptor is used as the command text, so it must read "name = query" or
            // the step fails.
            return (this.DoScopeQuery(base.StepDescriptor));
        }

        public bool DoScopeQuery(string Cmd)
        {
            // The timeout attribute is parsed after variable substitution; a non-numeric result
            // throws outside the try block, so it is not caught here.
            int iTimeout = int.Parse(base.Eval.SubstituteVars(timeout));
            bool bReturnVal = false;
            AgtAppUtilClass.Sicl scope = AgilentATE.Framework.FW.IO.Scope;

            try
            {
                // Group 1 is an identifier of letters, digits and underscores; group 2 is
                // everything after the first "=", with no trimming at the end.
                Regex rx = new Regex(@"^\s*([0-9A-Za-z_]+)\s*=\s*(.*)$", RegexOptions.None);
                Match m = rx.Match(Cmd);
                if (!m.Success)
                {
                    throw (new Exception("invalid query assignment expression: \n" + Cmd));
                }

                string variable = m.Groups[1].Value;
                string query = base.Eval.SubstituteVars(m.Groups[2].Value);

                scope.Timeout = iTimeout;

                scope.Connect();
                // Waits for the scope to finish pending operations before the real query is sent.
                scope.Query("*OPC?\n");
                string message = scope.Query(query);
                if (message == null)
                {
                    throw (new Exception("timeout issuing query: " + query));
                }

                string trimmedMessage = message.Trim(new char[] { '\0' });
                int tjIndex = trimmedMessage.IndexOf("TJ(1E-12)");
                string tjMessage = trimmedMessage.Substring(tjIndex);

                // The reply is treated as a comma list in which field 1 is total jitter and field
                // 7 is deterministic jitter, so at least eight fields are needed.
                string[] messageSplit = trimmedMessage.Split(new char[] { ',' });

                // Any parse or index failure lands in the catch, leaves the result false and skips
                // setting both variables.
                base.Eval.SetVar("Jitter_TJ", Convert.ToDouble(messageSplit[1], CultureInfo.InvariantCulture));
                base.Eval.SetVar("JItter_DJ", Convert.ToDouble(messageSplit[7], CultureInfo.InvariantCulture));

                bReturnVal = true;

            }
            catch (System.Exception e)
            {
                AppDebug.DoException(e, "Error (MeasTJRJDJStep) Sending Command to Scope.");
            }
            finally
            {
                // Runs on every path, including a failed match, so each call's Connect is paired
                // with one Disconnect.
                scope.Disconnect();
            }

            return bReturnVal;
        }
    }
}
