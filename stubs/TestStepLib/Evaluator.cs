// Stand-in for the Evaluator of the host's test-step library (TestStepLib): the one process-wide store of test
// variables, and the substitution of %CFG:name% (Config), %STG:name% (Settings), %EV:name% and %name% (test
// variables) in step attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TestStepLib
{
	public class Evaluator
	{
		private static readonly Evaluator sInstance = new Evaluator();
		private static readonly Regex sToken = new Regex(@"%(?:(CFG|EV|STG):)?([^%:\s]+)%", RegexOptions.IgnoreCase);
		private readonly Dictionary<string, object> mVars = new Dictionary<string, object>();

		private Evaluator() { }

		public static Evaluator Instance
		{
			get { return sInstance; }
		}

		public void SetVar(string name, double value)
		{
			lock (mVars)
				mVars[name] = value;
		}

		public void SetVar(string name, string value)
		{
			lock (mVars)
				mVars[name] = value;
		}

		/// <summary>Host side: a copy of all variables as text, to show what a step set.</summary>
		public Dictionary<string, string> Snapshot()
		{
			Dictionary<string, string> copy = new Dictionary<string, string>();
			lock (mVars)
				foreach (KeyValuePair<string, object> pair in mVars)
					copy[pair.Key] = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
			return copy;
		}

		/// <summary>The variable's number (text values are parsed); an unset variable is an error.</summary>
		public double GetVar(string name)
		{
			object value = Lookup(name);
			if (value == null)
				throw new ArgumentException("Test variable \"" + name + "\" is not set.");
			return value is double ? (double)value : Convert.ToDouble((string)value, CultureInfo.CurrentCulture);
		}

		/// <summary>Replaces each %CFG:x%, %STG:x%, %EV:x% and %x% whose value is known; unknown ones stay as written.</summary>
		public string SubstituteVars(string expression)
		{
			if (expression == null)
				return null;
			return sToken.Replace(expression, delegate(Match m)
			{
				string kind = m.Groups[1].Value.ToUpperInvariant(), name = m.Groups[2].Value, value;
				if (kind == "CFG")
					value = Config.GetInstance().GetVariable(name);
				else if (kind == "STG")
					value = Settings.GetInstance().GetSetting(name);
				else
					value = Format(Lookup(name));
				return value ?? m.Value;
			});
		}

		/// <summary>A number written out, a %..% expression giving one, or the name of a test variable.</summary>
		public double StringToDouble(string expression)
		{
			if (expression == null)
				throw new ArgumentNullException("expression");
			string text = SubstituteVars(expression).Trim();
			double number;
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
				return number;
			if (Lookup(text) != null)
				return GetVar(text);
			throw new FormatException("\"" + expression + "\" is neither a number nor a test variable.");
		}

		public int StringToInt(string expression)
		{
			return Convert.ToInt32(StringToDouble(expression));
		}

		private object Lookup(string name)
		{
			lock (mVars)
			{
				object value;
				return mVars.TryGetValue(name, out value) ? value : null;
			}
		}

		private static string Format(object value)
		{
			if (value is double)
				return ((double)value).ToString("R", CultureInfo.CurrentCulture);
			return (string)value;
		}
	}
}
