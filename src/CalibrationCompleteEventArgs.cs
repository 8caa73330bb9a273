/*
 * Carries the outcome of a calibration to event handlers as an EventArgs payload of two flags and
 * two status strings, each stored and returned through a plain property with no checks.
 */
using System;

namespace Agilent.Velmevio.Apps.SATA2
{
    public class CalibrationCompleteEventArgs : EventArgs
    {
        private bool mDebugThreshold;
        private bool mDebugInterpolationMode;
        /// <summary>
        /// Both status strings stay null until a caller assigns them, so handlers must allow for
        /// null.
        /// </summary>
        private string mCalibrationStatus;
        private string mInterpolationStatus;

        //Constructor
        public CalibrationCompleteEventArgs() { }

        public bool DebugThreshold
        {
            get { return mDebugThreshold; }
            set { mDebugThreshold = value; }
        }

        public bool DebugInterpolationMode
        {
            get { return mDebugInterpolationMode; }
            set { mDebugInterpolationMode = value; }
        }

        public string CalibrationStatus
        {
            get { return mCalibrationStatus; }
            set { mCalibrationStatus = value; }
        }

        public string InterpolationStatus
        {
            get { return mInterpolationStatus; }
            set { mInterpolationStatus = value; }
        }
    }
}
