// Stand-in for the instrument address registry of the host's test-step library (TestStepLib): one SiclDevice
// entry per device name ("scope", "pulsegen"), whose FullAddress FW.IO.GetConnection uses.
using System.Collections.Generic;

namespace TestStepLib
{
	public class SiclDevice
	{
		public SiclDevice() { }

		public SiclDevice(string deviceName)
		{
			DeviceName = deviceName;
		}

		public string DeviceName { get; private set; }
		public string FormattedAddress { get; set; }
		public string FullAddress { get; set; }
		public string Address { get; set; }

		/// <summary>Start of the instrument's "no error" reply to SYST:ERR?.</summary>
		public string NoErrString
		{
			get { return "0"; }
		}
	}

	public class SiclDevices
	{
		private static readonly Dictionary<string, SiclDevice> sDevices = new Dictionary<string, SiclDevice>();

		/// <summary>The entry of that name, the same object on every call.</summary>
		public static SiclDevice GetDevice(string name)
		{
			lock (sDevices)
			{
				SiclDevice device;
				if (!sDevices.TryGetValue(name, out device))
					sDevices[name] = device = new SiclDevice(name);
				return device;
			}
		}

		public static SiclDevice ScopeDevice
		{
			get { return GetDevice("scope"); }
		}
	}
}
