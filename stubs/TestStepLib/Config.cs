// Stand-in for the Config class of the host's test-step library (TestStepLib): the process-wide store of the
// test plan's string configuration variables, fed by the plan, the steps and the persistent set-up controls.
using System.Collections.Generic;

namespace TestStepLib
{
	public class Config
	{
		private static readonly Config sInstance = new Config();
		private readonly Dictionary<string, string> mVariables = new Dictionary<string, string>();

		private Config() { }

		public static Config GetInstance()
		{
			return sInstance;
		}

		/// <summary>The value last stored under name, or null when nothing was stored.</summary>
		public string GetVariable(string name)
		{
			lock (mVariables)
			{
				string value;
				return mVariables.TryGetValue(name, out value) ? value : null;
			}
		}

		public void SetVariable(string name, string value)
		{
			lock (mVariables)
				mVariables[name] = value;
		}

		/// <summary>Same store; the flag (always true in the callers) changes nothing here.</summary>
		public void SetVariable(string name, string value, bool create)
		{
			SetVariable(name, value);
		}

		public bool VariableExists(string name)
		{
			lock (mVariables)
				return mVariables.ContainsKey(name);
		}

		/// <summary>Host side: a copy of all variables, to show what a step set.</summary>
		public Dictionary<string, string> Snapshot()
		{
			lock (mVariables)
				return new Dictionary<string, string>(mVariables);
		}
	}
}
