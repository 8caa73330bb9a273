// Stand-in for the compiled-MATLAB component SATAMATLAB (its SkewTest function), which computes the intra-pair skew
// of the two Tx legs from their waveforms. Plain C#; needs no MATLAB runtime.
using System;
using System.Collections.Generic;
using MathWorks.MATLAB.NET.Arrays;

namespace Agilent.SATA
{
	public class SATAMATLAB
	{
		public SATAMATLAB()
		{
		}

		/// <summary>
		/// Skew between the Tx+ and Tx- legs. Data in volts, times in seconds, halfPeriod in seconds.
		/// Each leg's mid level is (top+base)/2, where top/base are the means of that leg's samples above/below
		/// (min+max)/2; crossings of it are interpolated linearly between samples. Each Tx+ rising crossing is paired
		/// with the nearest Tx- falling crossing no more than halfPeriod away, each Tx+ falling crossing with the
		/// nearest Tx- rising crossing. Outputs (seconds, 1x1 each, the first numArgsOut of them):
		/// [0] skew = (|[1]| + |[2]|) / 2; [1] mean of (neg - pos) over the rising-falling pairs;
		/// [2] the same over the falling-rising pairs.
		/// </summary>
		public MWArray[] SkewTest(int numArgsOut, MWArray posData, MWArray negData, MWArray posTimes, MWArray negTimes, MWArray halfPeriod)
		{
			if (numArgsOut < 0 || numArgsOut > 3)
				throw new ArgumentOutOfRangeException("numArgsOut", "SkewTest has 3 outputs.");
			double window = Numeric(halfPeriod, "halfPeriod").ToScalarDouble();
			if (!(window > 0))
				throw new ArgumentException("SkewTest: halfPeriod must be positive.");

			List<double> posRise, posFall, negRise, negFall;
			Crossings(Vector(posData, "posData"), Vector(posTimes, "posTimes"), "Tx+", out posRise, out posFall);
			Crossings(Vector(negData, "negData"), Vector(negTimes, "negTimes"), "Tx-", out negRise, out negFall);

			double delta1 = MeanDelta(posRise, negFall, window, "Tx+ rising / Tx- falling");
			double delta2 = MeanDelta(posFall, negRise, window, "Tx+ falling / Tx- rising");
			double[] results = { (Math.Abs(delta1) + Math.Abs(delta2)) / 2, delta1, delta2 };

			MWArray[] outputs = new MWArray[numArgsOut];
			for (int i = 0; i < numArgsOut; i++)
				outputs[i] = (MWNumericArray)results[i];
			return outputs;
		}

		private static MWNumericArray Numeric(MWArray array, string name)
		{
			MWNumericArray numeric = array as MWNumericArray;
			if (numeric == null)
				throw new ArgumentException("SkewTest: " + name + " must be a numeric array.");
			return numeric;
		}

		private static double[] Vector(MWArray array, string name)
		{
			return Numeric(array, name).ToVector();
		}

		/// <summary>Interpolated times at which the waveform crosses its mid level upwards and downwards.</summary>
		private static void Crossings(double[] v, double[] t, string leg, out List<double> rising, out List<double> falling)
		{
			if (v.Length != t.Length || v.Length < 2)
				throw new ArgumentException("SkewTest: " + leg + " needs at least 2 samples and as many times as samples.");
			double min = double.MaxValue, max = double.MinValue;
			foreach (double x in v)
			{
				min = Math.Min(min, x);
				max = Math.Max(max, x);
			}
			double split = (min + max) / 2, top = 0, bottom = 0;
			int nTop = 0, nBottom = 0;
			foreach (double x in v)
			{
				if (x > split) { top += x; nTop++; }
				else { bottom += x; nBottom++; }
			}
			if (nTop == 0 || nBottom == 0)
				throw new ArgumentException("SkewTest: " + leg + " has no edges (flat waveform).");
			double mid = (top / nTop + bottom / nBottom) / 2;

			rising = new List<double>();
			falling = new List<double>();
			for (int i = 0; i + 1 < v.Length; i++)
			{
				bool up = v[i] < mid && v[i + 1] >= mid, down = v[i] >= mid && v[i + 1] < mid;
				if (!up && !down)
					continue;
				double time = t[i] + (mid - v[i]) / (v[i + 1] - v[i]) * (t[i + 1] - t[i]);
				(up ? rising : falling).Add(time);
			}
		}

		/// <summary>Mean of (nearest neg crossing - pos crossing) over the pos crossings having one within window.</summary>
		private static double MeanDelta(List<double> pos, List<double> neg, double window, string pairs)
		{
			double sum = 0;
			int count = 0;
			foreach (double tp in pos)
			{
				int k = neg.BinarySearch(tp);
				if (k < 0)
					k = ~k;
				double best = double.MaxValue;
				for (int j = Math.Max(k - 1, 0); j <= k && j < neg.Count; j++)
					if (Math.Abs(neg[j] - tp) < Math.Abs(best))
						best = neg[j] - tp;
				if (Math.Abs(best) <= window)
				{
					sum += best;
					count++;
				}
			}
			if (count == 0)
				throw new InvalidOperationException("SkewTest: no " + pairs + " edge pairs within the half period.");
			return sum / count;
		}
	}
}
