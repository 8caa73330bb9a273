// Stand-in for the user-configuration lists of the host's test-step library (TestStepLib.Objects): the host's
// one-of-N choices (e.g. "SRate", "MemoryDepth") that the application may narrow at start-up.
using System.Collections.Generic;

namespace TestStepLib.Objects
{
	public class Choice
	{
		public Choice(string value)
		{
			Value = value;
			Show = true;
		}

		public string Value { get; private set; }
		public bool Show { get; set; }
	}

	public class OneOfNCombo
	{
		public OneOfNCombo(string variableName, params string[] values)
		{
			VariableName = variableName;
			Choices = new Choice[values.Length];
			for (int i = 0; i < values.Length; i++)
				Choices[i] = new Choice(values[i]);
			UpdateChoices();
		}

		public string VariableName { get; private set; }
		public double Max { get; set; }
		public double Min { get; set; }
		public Choice[] Choices { get; private set; }

		/// <summary>Host side: the values of the choices shown, as of the last UpdateChoices.</summary>
		public string[] ShownValues { get; private set; }

		public void UpdateChoices()
		{
			List<string> shown = new List<string>();
			foreach (Choice choice in Choices)
				if (choice.Show)
					shown.Add(choice.Value);
			ShownValues = shown.ToArray();
		}
	}

	public class UserConfigs
	{
		private static readonly UserConfigs sInstance = new UserConfigs();
		private readonly Dictionary<string, OneOfNCombo> mConfigs = new Dictionary<string, OneOfNCombo>();

		public static UserConfigs GetInstance()
		{
			return sInstance;
		}

		/// <summary>Host side: registers a choice list under its variable name.</summary>
		public void Add(OneOfNCombo config)
		{
			mConfigs[config.VariableName] = config;
		}

		/// <summary>The list for that variable, or null.</summary>
		public OneOfNCombo GetConfig(string variableName)
		{
			OneOfNCombo config;
			return mConfigs.TryGetValue(variableName, out config) ? config : null;
		}
	}
}
