/// <summary>
/// OOBInconsistencyException is here in case a gap voltage threshold is incorrect.
/// </summary>
///
using System;
using System.Security.Cryptography;
using AgilentATE.Framework;
using MathWorksLib10;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// Thrown by the OOB scan steps to stop a scan; the detection step catches it and copies
    /// Message into the configuration variable OOBGapVthreshErrorMesssage.
    /// </summary>
    public class OOBInconsistencyException : System.Exception
    {
        /// <summary>
        /// Burst number given to the richer constructors; it stays 0 when only a message is passed.
        /// </summary>
        public double NumberCount;
        public string OOBType;
        public double burstWidth;
        public int signalCount;

        public OOBInconsistencyException(string message)
            : base(message)
        {
        }

        public OOBInconsistencyException(string message, double BurstNumber)
            : base(message)
        {
            NumberCount = BurstNumber;
            // Set to an empty string here, while the message-only constructor leaves OOBType null.
            OOBType = "";
        }

        public OOBInconsistencyException(string message, double BurstNumber, string OOBGapType)
            : base(message)
        {
            NumberCount = BurstNumber;
            OOBType = OOBGapType;
        }

        public OOBInconsistencyException(string message, double BurstNumber, string OOBGapType, double detectedburstWidth)
            : base(message)
        {
            NumberCount = BurstNumber;
            OOBType = OOBGapType;
            // signalCount stays 0 with this constructor; only the five-argument form sets it.
            burstWidth = detectedburstWidth;
        }

        public OOBInconsistencyException(string message, double BurstNumber, string OOBGapType, double detectedburstWidth, int signalCountIndex)
            : base(message)
        {
            NumberCount = BurstNumber;
            OOBType = OOBGapType;
            signalCount = signalCountIndex;
            burstWidth = detectedburstWidth;
        }
    }
}
