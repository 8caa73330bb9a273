// Stand-in for the FW facade of the host framework (AgilentATE.Framework, also reached as
// Agilent.AgilentATE.Framework): FW.IO hands out one shared Sicl session per device name, FW.View shows dialogs.
using System.Collections.Generic;
using System.Windows.Forms;
using AgtAppUtilClass;
using TestStepLib;

namespace AgilentATE.Framework
{
	public class FW
	{
		private static readonly IOManager sIO = new IOManager();
		private static readonly ViewManager sView = new ViewManager();

		public static IOManager IO
		{
			get { return sIO; }
		}

		public static ViewManager View
		{
			get { return sView; }
		}
	}

	public class IOManager
	{
		private readonly Dictionary<string, Sicl> mSessions = new Dictionary<string, Sicl>();

		/// <summary>The oscilloscope session, the same as GetConnection("scope").</summary>
		public Sicl Scope
		{
			get { return GetConnection("scope"); }
		}

		/// <summary>
		/// The one session of that device, addressed with SiclDevices.GetDevice(name).FullAddress (for the scope,
		/// the ScopeAddress setting while FullAddress is unset).
		/// </summary>
		public Sicl GetConnection(string deviceName)
		{
			Sicl session;
			lock (mSessions)
				if (!mSessions.TryGetValue(deviceName, out session))
					mSessions[deviceName] = session = new Sicl(deviceName);
			string address = SiclDevices.GetDevice(deviceName).FullAddress;
			if (address == null && deviceName == "scope")
				address = Settings.GetInstance().GetScopeAddress();
			if (address != null)
				session.Address = address;
			return session;
		}
	}

	public class ViewManager
	{
		public DialogResult ShowDialog(Form form)
		{
			return form.ShowDialog();
		}
	}
}

namespace Agilent.AgilentATE.Framework
{
	/// <summary>The same FW, under the name the application's own namespace reaches.</summary>
	public class FW : global::AgilentATE.Framework.FW
	{
	}
}
