// Stand-in for the helpers of the host's utility library (AgtAppUtilClass): Utils (file paths, scope window),
// RemoteAppUtils (remote-operation flag) and RestoreWindowPos (a form's position kept in the user's registry).
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AgtAppUtilClass
{
	public class Utils
	{
		/// <summary>Full path of relativeFile (backslashes allowed) under directory.</summary>
		public static string GetFile(string directory, string relativeFile)
		{
			string path = Path.Combine(directory ?? "", relativeFile);
			return Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
		}

		/// <summary>Would bring the scope's window to the front; the simulated scope has no window.</summary>
		public static void RaiseScope()
		{
		}
	}

	public class RemoteAppUtils
	{
		/// <summary>Set by the host when the application is operated remotely.</summary>
		public static bool IsRemote { get; set; }
	}

	/// <summary>Restores the form's position and size on Load and saves them on closing, under
	/// HKCU\Software\AgtAppUtilClass\WindowPos\&lt;assembly&gt;\&lt;form name&gt;.</summary>
	public class RestoreWindowPos
	{
		private readonly Form mForm;
		private readonly string mAssemblyName;

		public RestoreWindowPos(Form form, string assemblyName)
		{
			mForm = form;
			mAssemblyName = assemblyName;
			form.Load += delegate { Restore(); };
			form.FormClosing += delegate { Save(); };
		}

		private string KeyName
		{
			get { return @"Software\AgtAppUtilClass\WindowPos\" + mAssemblyName + @"\" + mForm.Name; }
		}

		private void Restore()
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName))
			{
				if (key == null || key.GetValue("X") == null)
					return;
				mForm.StartPosition = FormStartPosition.Manual;
				mForm.Location = new Point((int)key.GetValue("X"), (int)key.GetValue("Y"));
				mForm.Size = new Size((int)key.GetValue("W"), (int)key.GetValue("H"));
			}
		}

		private void Save()
		{
			if (mForm.WindowState != FormWindowState.Normal)
				return;
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName))
			{
				key.SetValue("X", mForm.Left);
				key.SetValue("Y", mForm.Top);
				key.SetValue("W", mForm.Width);
				key.SetValue("H", mForm.Height);
			}
		}
	}
}
