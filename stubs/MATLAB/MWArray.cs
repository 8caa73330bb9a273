// Stand-in for the array types of the MATLAB runtime's .NET interface (MWArray.dll): only what the skew step uses,
// a numeric array made from double[] or double and read back as a scalar. Holds the values as a plain row vector.
using System;

namespace MathWorks.MATLAB.NET.Arrays
{
	/// <summary>Base type of every array handed to or returned by a compiled-MATLAB component.</summary>
	public abstract class MWArray
	{
	}

	/// <summary>Numeric (double) array, stored as a row vector.</summary>
	public class MWNumericArray : MWArray
	{
		private readonly double[] values;

		private MWNumericArray(double[] values)
		{
			this.values = values;
		}

		/// <summary>Copy of the values, for the stand-in components in this assembly.</summary>
		internal double[] ToVector()
		{
			return (double[])values.Clone();
		}

		public static explicit operator MWNumericArray(double[] values)
		{
			if (values == null)
				throw new ArgumentNullException("values");
			return new MWNumericArray((double[])values.Clone());
		}

		public static explicit operator MWNumericArray(double value)
		{
			return new MWNumericArray(new double[] { value });
		}

		/// <summary>Value of a 1x1 array; any other size is an error.</summary>
		public double ToScalarDouble()
		{
			if (values.Length != 1)
				throw new InvalidOperationException("MWNumericArray: array of " + values.Length + " elements is not a scalar.");
			return values[0];
		}
	}
}
