// Stand-in for the application hooks of the host framework (AgilentATE.Framework): AppEventSink, whose virtual
// methods the host calls at start-up, run and trial start, and the [ATEApplication] marker of the set-up panel.
using System;
using TestStepLib.Objects;

namespace AgilentATE.Framework
{
	public class AppEventSink
	{
		public virtual void OnAppStartup() { }
		public virtual void OnStartingRun() { }
		public virtual void OnStartingTrial() { }
		public virtual void OnControlChanging(OneOfNCombo cbo) { }

		/// <summary>Whether a project saved by that application version may be loaded.</summary>
		public virtual bool OnLoadProject(Version appVersion)
		{
			return true;
		}
	}

	/// <summary>Marks the application's set-up panel class.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ATEApplicationAttribute : Attribute
	{
	}
}
