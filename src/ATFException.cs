using System;

namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// Custom exception to be used when some measurement expected
    /// to get taken by the SATA Tests excute windows to display certain
    /// expected value but fails to do so.
    /// </summary>
    public class ATFException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="message"> The message from the exception. </param>
        public ATFException(String message) : base(message)
        {
        }
    }
}
