// Stand-in for the Settings class of the host's test-step library (TestStepLib): the host application's settings,
// read from the plain-text settings file the start names (one Name=Value a line, '#' comments). Values of names
// ending in "Dir" or "File" are paths; relative ones resolve against the settings file's folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace TestStepLib
{
	public class Settings
	{
		private static readonly Settings sInstance = new Settings();
		private readonly Dictionary<string, string> mSettings = new Dictionary<string, string>();

		private Settings() { }

		public static Settings GetInstance()
		{
			return sInstance;
		}

		/// <summary>Host side: replaces all settings by those of the file at path; returns the singleton.</summary>
		public static Settings Load(string path)
		{
			string folder = Path.GetDirectoryName(Path.GetFullPath(path));
			string[] lines = File.ReadAllLines(path);
			lock (sInstance.mSettings)
			{
				sInstance.mSettings.Clear();
				foreach (string raw in lines)
				{
					string line = raw.Trim();
					int eq = line.IndexOf('=');
					if (line.Length == 0 || line.StartsWith("#"))
						continue;
					if (eq <= 0)
						throw new FormatException(path + ": expected Name=Value, got \"" + raw + "\"");
					string name = line.Substring(0, eq).Trim();
					string value = line.Substring(eq + 1).Trim();
					if ((name.EndsWith("Dir") || name.EndsWith("File")) && value.Length > 0)
					{
						value = value.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
						value = Path.GetFullPath(Path.Combine(folder, value)).TrimEnd(Path.DirectorySeparatorChar);
					}
					sInstance.mSettings[name] = value;
				}
			}
			return sInstance;
		}

		/// <summary>The setting's value, or null when it is not set.</summary>
		public string GetSetting(string name)
		{
			lock (mSettings)
			{
				string value;
				return mSettings.TryGetValue(name, out value) ? value : null;
			}
		}

		public void SetSetting(string name, string value)
		{
			lock (mSettings)
				mSettings[name] = value;
		}

		public string GetScopeAddress()
		{
			return GetSetting("ScopeAddress");
		}

		public string GetTestConfigDir()
		{
			return GetSetting("TestConfigDir");
		}

		public string ReportDir
		{
			get { return GetSetting("ReportDir"); }
		}

		public string ReportFilesDir
		{
			get { return GetSetting("ReportFilesDir"); }
		}

		/// <summary>The CurrentConnection setting (the name is spelled as the callers spell it).</summary>
		public string CurrentConnnection
		{
			get { return GetSetting("CurrentConnection"); }
		}
	}
}
