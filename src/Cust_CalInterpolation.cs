/*
 * Reads pulse generator calibration points from the current user's registry, builds a descending
 * list of threshold inputs from two evaluator variables, and estimates a value for each input by
 * Lagrange interpolation through all loaded points. PerformInterpolation runs the steps in order
 * (load points, generate inputs, interpolate), and each step rewraps its errors as a general
 * exception that PerformInterpolation reports before cancelling the test. Whatever happens, its
 * finally block writes a Success or Failed record to the registry, publishes the table through
 * Globals on success, and raises InterpolateEventCompletion carrying the same status.
 */
using System;
using System.Collections.Generic;
using TestStepLib;
using TestStepLib.Steps;
using TestStepLib.TestEnumerations;
using AgilentATE.Framework;
using Microsoft.Win32;
using System.Threading;

namespace Agilent.Velmevio.Apps.SATA2
{
    public class Cust_CalInterpolation : TestStep
    {
        #region Variables

        //Instruments & IO
        AgtAppUtilClass.Sicl ScopeIO;
        AgtAppUtilClass.Sicl PulseIO;

        //Vars
        Decimal[] interpolationInput;
        /// <summary>
        /// Calibration x points and their matching y values at the same index;
        /// LoadDebugRegistryCalInterpolation refills both with up to 100 entries and trims them to
        /// the count read.
        /// </summary>
        Decimal[] xArray;
        Decimal[] yArray;
        /// <summary>
        /// One interpolated value per entry of interpolationInput, at the same index;
        /// StoreInterpolationData depends on both arrays having equal length.
        /// </summary>
        Decimal[] estimatedArray;
        /// <summary>
        /// Rebuilt on each successful store as a double-keyed copy of inputs and estimates, then
        /// handed to Globals.PulsegenCalValueStatic.
        /// </summary>
        Dictionary<Double, Double> debugInterpolationKeyValuePair;
        #endregion

        Config cfgVar = Config.GetInstance();
        /// <summary>
        /// LagrangeInterpolation sets this to Success and PerformInterpolation's catch blocks set
        /// it back to Failed; StoreInterpolationData uses it to choose which record to write.
        /// </summary>
        String debugInterpolationStatus = "Failed";
        #region Declared Variables
        /// <summary>
        /// Raised from PerformInterpolation's finally block after the registry is written, on
        /// success and failure alike; InterpolationStatus in the args says which.
        /// </summary>
        public event EventHandler<CalibrationCompleteEventArgs> InterpolateEventCompletion;
        CalibrationCompleteEventArgs calibrationCompleteEventArgs;
        #endregion

        public Cust_CalInterpolation()
        {
            // These 100-entry arrays are only initial values; each step replaces them with arrays
            // sized to its own data.
            interpolationInput = new Decimal[100];
            xArray = new Decimal[100];
            yArray = new Decimal[100];
            estimatedArray = new Decimal[100];
            debugInterpolationKeyValuePair = new Dictionary<Double, Double>();
            calibrationCompleteEventArgs = new CalibrationCompleteEventArgs();

        }

        #region Calfactor update using Lagrange Interpolation & Registry Management
        /// <summary>
        /// Performs the interpolation of the calibration values and stores the result
        /// </summary>
        /// <param name="interpolationInputSteps">Step between the interpolation inputs</param>
        public void PerformInterpolation(Decimal interpolationInputSteps)
        {
            // The order matters: xArray, yArray and interpolationInput must all be filled before
            // LagrangeInterpolation reads them.
            try
            {
                LoadDebugRegistryCalInterpolation();
                GenerateInterpolationInput(interpolationInputSteps);
                LagrangeInterpolation();
            }
            catch (ThreadAbortException Tcx)
            {
                debugInterpolationStatus = "Failed";
                AgtAppUtilClass.UserMsg.Tell("Calibration Process Aborted\n" + Tcx.Message + "\nAborting From Cust_CalInterpolation->SetupAndCalibrate " + "\nStackTrace: " + Tcx.StackTrace, AgtAppUtilClass.UserMsg.EMsgType.MSGTYPE_ERROR);
            }
            catch (Exception ex)
            {
                // A failure in any of the three steps ends up here; the test is cancelled, but the
                // finally block still stores the Failed record.
                debugInterpolationStatus = "Failed";
                AgtAppUtilClass.UserMsg.Tell("Error thrown: \n" + ex.Message + "\nfrom Cust_CalInterpolation->PerformInterpolation", AgtAppUtilClass.UserMsg.EMsgType.MSGTYPE_FAIL);
                CancelTest();
            }
            finally
            {
                // Runs even after an abort or an error, so the registry and any listener always
                // receive a status.
                StoreInterpolationData();
                if (InterpolateEventCompletion != null)
                    InterpolateEventCompletion(this, calibrationCompleteEventArgs);
            }
        }
        /// <summary>
        /// Performs Lagrange's Interpolation for Debug response to inconsistent steps
        /// </summary>
        private void LagrangeInterpolation()
        {
            try
            {
                // Sized to the inputs, so StoreInterpolationData can pair every input with an
                // estimate.
                estimatedArray = new Decimal[interpolationInput.Length];
                for (int target = 0; target < interpolationInput.Length; target++)
                {
                    // Each pass overwrites the estimate, so only the last order, xArray.Length -
                    // 1, is kept; that polynomial passes through every loaded point. With fewer
                    // than two points the loop never runs, the estimates stay 0, and the status
                    // still becomes Success.
                    for (int order = 1; order <= xArray.Length - 1; order++)
                    {
                        estimatedArray[target] = LagrangeInterpolationAlgorithm(interpolationInput[target], xArray, yArray, order);
                    }
                }
                debugInterpolationStatus = "Success";
            }
            catch (ThreadAbortException)
            {
                //No Message needed here, Thrown and Handled at PerformInterpolation()
            }
            catch (Exception ex)
            {
                throw new System.Exception("Error thrown: \n" + ex.Message + "\nfrom Cust_CalInterpolation->LagrangeInterpolation");
            }
        }

        /// <summary>
        /// Evaluates the Lagrange polynomial through points 0..order at targetX: each y[i] is
        /// scaled by the product of (targetX - x[j]) / (x[i] - x[j]) over the other points, and the
        /// terms are summed. For x = {1, 2}, y = {10, 20}, order 1, targetX 1.5: 10 * (-0.5)/(-1) =
        /// 5, plus 20 * 0.5/1 = 10, gives 15. Two equal x values divide by zero, and decimal
        /// division then throws DivideByZeroException.
        /// </summary>
        private Decimal LagrangeInterpolationAlgorithm(Decimal targetX, Decimal[] x, Decimal[] y, int order)
        {
            Decimal targetY = 0;
            Decimal term = 0;
            for (int i = 0; i <= order; i++)
            {
                term = y[i];
                for (int j = 0; j <= order; j++)
                {
                    if (i != j)
                        term = term * (targetX - x[j]) / (x[i] - x[j]);
                }
                targetY = targetY + term;
            }
            return targetY;
        }

        private void GenerateInterpolationInput(decimal steps)
        {
            try
            {
                // Both bounds are rounded to three decimals; inputs run from the upper bound down
                // to the lower bound, and include the lower bound when a step lands exactly on it.
                Decimal upperBoundary = Math.Round(Convert.ToDecimal(Evaluator.Instance.GetVar("VthreshDebugResponsetoInconsistentStepsUpperBoundary")), 3);
                Decimal lowerBoundary = Math.Round(Convert.ToDecimal(Evaluator.Instance.GetVar("VthreshDebugResponsetoInconsistentStepsLowerBoundary")), 3);
                Decimal currentInput = upperBoundary;
                int counter = 0;
                interpolationInput = new Decimal[100];
                // Example: upper 0.5, lower 0.4, steps 0.05 gives 0.5, 0.45, 0.4 and a counter of
                // 3. More than 100 inputs, or a step of zero or less, run past index 99 and throw;
                // the catch below rethrows that as a general exception.
                while (currentInput >= lowerBoundary)
                {
                    interpolationInput[counter] = Math.Round(currentInput, 3);
                    currentInput = currentInput - steps;
                    counter += 1;
                }
                // Trimmed to the count written; an upper bound below the lower bound leaves an
                // empty array, and the later steps then produce no values.
                System.Array.Resize(ref interpolationInput, counter);
                // Published before interpolation runs, so Globals sees the inputs even if a later
                // step fails.
                Globals.InterpolationInputs = interpolationInput;
            }
            catch (ThreadAbortException)
            {
                //No Message needed here, Thrown and Handled at PerformInterpolation()
            }
            catch (Exception ex)
            {
                throw new System.Exception("Error thrown: \n" + ex.Message + "\nfrom Cust_CalInterpolation->GenerateInterpolationInput");
            }
        }

        /// <summary>
        /// Load Calibration Values
        /// </summary>
        private void LoadDebugRegistryCalInterpolation()
        {
            string keyName;
            int xArrayIterator = 0;

            try
            {
                keyName = @"SOFTWARE\Agilent\Velmevio Apps\SATA\PulsegenCal";
                RegistryKey OpenKey = Registry.CurrentUser.OpenSubKey(keyName);
                // A missing PulsegenCal key, or any status other than Success, means there are no
                // points to read; this is raised as CalibrationFailureException and rewrapped by
                // the catch below.
                if (OpenKey != null)
                {
                    string status = (string)OpenKey.GetValue("PulsegenCalStatus");
                    if (status == "Success")
                    {
                        TestStepLib.Config.GetInstance().SetVariable("PulsegenCalibrationStatus", "Success");
                        keyName = @"SOFTWARE\Agilent\Velmevio Apps\SATA\PulsegenCal\Target";
                        // CreateSubKey opens Target or creates it empty; an empty key leaves both
                        // arrays with zero length.
                        RegistryKey SetKey = Registry.CurrentUser.CreateSubKey(keyName);
                        if (SetKey != null)
                        {
                            xArray = new Decimal[100];
                            yArray = new Decimal[100];
                            foreach (string name in SetKey.GetValueNames())
                            {
                                // Each value name is parsed as the x point and its data as the y
                                // point, so text that Convert.ToDecimal cannot parse throws. More
                                // than 100 values overrun the arrays and also throw. Points keep
                                // whatever order GetValueNames returns, and the interpolation does
                                // not need them sorted.
                                Decimal Value = Convert.ToDecimal(SetKey.GetValue(name));
                                xArray.SetValue(Convert.ToDecimal(name), xArrayIterator);
                                yArray.SetValue(Value, xArrayIterator);
                                xArrayIterator += 1;
                            }
                            System.Array.Resize<Decimal>(ref xArray, xArrayIterator);
                            System.Array.Resize<Decimal>(ref yArray, xArrayIterator);
                        }
                        SetKey.Close();

                    }
                    else
                    {
                        // A failed or unknown calibration status leaves no points to interpolate.
                        OpenKey.Close();
                        throw new CalibrationFailureException("Calibration values not found in Registry while interpolating, please run calibration procedure again!");
                    }
                }
                else
                {
                    throw new CalibrationFailureException("Calibration values not found in Registry while interpolating, please run calibration procedure again!");

                }
                OpenKey.Close();
            }
            catch (ThreadAbortException)
            {
                //No Message needed here, Thrown and Handled at PerformInterpolation()
            }
            catch (Exception ex)
            {
                // Every failure here, including the CalibrationFailureException above, leaves as a
                // general exception that carries the original message plus this method's name.
                throw new System.Exception("Error thrown: \n" + ex.Message + "\nfrom Cust_CalInterpolation->LoadDebugRegistryCalInterpolation");
            }
        }

        private void StoreInterpolationData()
        {
            // With status Success, this writes the status and step size under DebugInterpolation,
            // then the full interpolated table under InterpolatedValues.
            if (debugInterpolationStatus == "Success")
            {
                //Storing Debug Status Success
                string keyName = @"SOFTWARE\Agilent\Velmevio Apps\SATA\PulsegenCal\DebugInterpolation";
                RegistryKey SetKey = OpenCreateKey(keyName);
                SetKey.SetValue("DebugCalibrationAndInterpolationStatus", "Success");
                // The step size saved here is read from Config, not taken from the argument given
                // to PerformInterpolation.
                decimal steps = Math.Round(Convert.ToDecimal(cfgVar.GetVariable("VthreshDebugResponsetoInconsistentSteps")), 3);
                SetKey.SetValue("DebugCalSteps", steps);
                calibrationCompleteEventArgs.InterpolationStatus = "Success";
                SetKey.Close();
                cfgVar.SetVariable("DebugCalibrationAndInterpolationStatus", "Success");
                //Storing Debug Interpolation Success
                keyName = @"SOFTWARE\Agilent\Velmevio Apps\SATA\PulsegenCal\DebugInterpolation\InterpolatedValues";
                RegistryKey OpenKey = Registry.CurrentUser.OpenSubKey(keyName, true);
                if (OpenKey != null)
                    Registry.CurrentUser.DeleteSubKey(keyName);
                
                SetKey = Registry.CurrentUser.CreateSubKey(keyName);

                debugInterpolationKeyValuePair = new Dictionary<Double, Double>();
                // Each input is written as a value name in its decimal string form, with its
                // estimate as the data. This is the same name-to-value layout that
                // LoadDebugRegistryCalInterpolation reads from Target. Two inputs that round to
                // the same three decimals would make Dictionary.Add throw.
                for (int i = 0; i < interpolationInput.Length; i++)
                {
                    SetKey.SetValue(interpolationInput[i].ToString(), estimatedArray[i]);
                    debugInterpolationKeyValuePair.Add(Convert.ToDouble(interpolationInput[i]), Convert.ToDouble(estimatedArray[i]));
                }
                Globals.PulsegenCalValueStatic = debugInterpolationKeyValuePair;
                SetKey.Close();
            }
            else if (debugInterpolationStatus == "Failed")
            {
                // On failure, the record is marked Failed, the text null is stored as the step
                // size, no table is written, and Config's PulsegenCalibrationStatus is also set to
                // Failed.
                string keyName = @"SOFTWARE\Agilent\Velmevio Apps\SATA\PulsegenCal\DebugInterpolation";
                RegistryKey SetKey = OpenCreateKey(keyName);
                SetKey.SetValue("DebugCalibrationAndInterpolationStatus", "Failed");
                SetKey.SetValue("DebugCalSteps", "null");
                calibrationCompleteEventArgs.InterpolationStatus = "Failed";
                SetKey.Close();

                cfgVar.SetVariable("PulsegenCalibrationStatus", "Failed");
            }
        }

        /// <summary>
        /// Opens a key in Registry, If Key already exisits, it deletes and creates a new Key
        /// </summary>
        /// <param name="KeyName"> Key of the sub-folder</param>
        /// <returns></returns>
        private static RegistryKey OpenCreateKey(string KeyName)
        {
            // The whole tree is deleted, as the key may have subkeys, such as InterpolatedValues
            // under DebugInterpolation.
            RegistryKey OpenKey = Registry.CurrentUser.OpenSubKey(KeyName, true);

            // The caller always gets a new, empty key under HKEY_CURRENT_USER, so old values never
            // mix with the new record.
            if (OpenKey != null)
                Registry.CurrentUser.DeleteSubKeyTree(KeyName);
            OpenKey = Registry.CurrentUser.CreateSubKey(KeyName);

            return OpenKey;
        }
        #endregion
    }
}
