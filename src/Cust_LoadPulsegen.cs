/*
 * Runs a command file from the test configuration directory on the "pulsegen" connection, with an
 * *IDN? query before and after it. Command-file errors are reported to the user through
 * PulsegenCmdFileError, which names the caller kept in a static field. Any exception is rethrown
 * as a plain Exception carrying only the original message.
 */
using System;
using AgtAppUtilClass;
using AgilentATE.Framework;

namespace Agilent.Velmevio.Apps.SATA2
{
    public static class Cust_LoadPulsegen
    {
        private static string callerLocation = "";

        public static void LoadToPulsegen(string caller, string fileToLoad)
        {
            try
            {
                Sicl PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");
                Sicl ScopeIO = AgilentATE.Framework.FW.IO.Scope;

                callerLocation = caller;
                // fileToLoad is appended with no separator added, so any path separator must
                // already end the directory or begin the file name.
                string cmdFilePath = TestStepLib.Settings.GetInstance().GetTestConfigDir() + fileToLoad;

                PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");
                PulseIO.Connect();
                PulseIO.Query("*IDN?");

                PulseIO.RunCmdFile(cmdFilePath, new Sicl.ErrorCallback(PulsegenCmdFileError));
                PulseIO.Query("*IDN?");

            }
            catch (System.Exception exc)
            {
                throw new System.Exception(exc.Message);
            }
        }

        /// <summary>
        /// Matches the Sicl.ErrorCallback signature; the code and message it receives are not
        /// shown, only the stored caller location.
        /// </summary>
        private static void PulsegenCmdFileError(int code, string message)
        {
            UserMsg.Tell("Error in Pulsegen Command File Creation in " + callerLocation, UserMsg.EMsgType.msgError);
        }


    }
}
