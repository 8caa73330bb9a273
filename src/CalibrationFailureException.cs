/*
 * Plain exception type that only passes its message to the base Exception.
 */
using System;

namespace Agilent.Velmevio.Apps.SATA2
{
	public class CalibrationFailureException : System.Exception
	{
		public CalibrationFailureException(string message) : base(message)
		{
		}
	}
}
