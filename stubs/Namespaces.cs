// Stand-in for the namespaces of the host framework and its libraries that the application imports but takes
// nothing from: each holds one empty public marker type so that it exists in the assembly.

namespace TestStepLib.TestEnumerations
{
	/// <summary>
	/// Only an empty marker lives here; code using any real type of this namespace will not compile
	/// against this stub.
	/// </summary>
	public static class NamespaceMarker { }
}

namespace TestStepLib.Measurements
{
	public static class NamespaceMarker { }
}

namespace TestStepLib.Limits
{
	public static class NamespaceMarker { }
}

namespace TestStepLib.Connections
{
	public static class NamespaceMarker { }
}

namespace TestStepLib.Instruments.Data
{
	public static class NamespaceMarker { }
}

namespace TestStepLib.Expressions
{
	public static class NamespaceMarker { }
}

namespace TestStepLib.Max
{
	public static class NamespaceMarker { }
}

namespace AutomatedTestEngine
{
	public static class NamespaceMarker { }
}

namespace AgilentATE
{
	public static class NamespaceMarker { }
}

namespace AgilentATE.Framework.Automator
{
	public static class NamespaceMarker { }
}

namespace AgilentATE.FW
{
	public static class NamespaceMarker { }
}

namespace AgilentATE.TestPlanAPI
{
	public static class NamespaceMarker { }
}

namespace AgilentATE.SATA.Utils
{
	public static class NamespaceMarker { }
}

namespace Agilent.AgilentATE
{
	public static class NamespaceMarker { }
}

namespace Agilent.AgilentATE.AgtLib
{
	public static class NamespaceMarker { }
}

namespace Agilent.AgilentATE.Services
{
	public static class NamespaceMarker { }
}

namespace Agilent.TMFramework.Common
{
	public static class NamespaceMarker { }
}

namespace Agilent.TMFramework.Steps
{
	public static class NamespaceMarker { }
}

namespace Agilent.TMFramework.ProgramEval
{
	public static class NamespaceMarker { }
}

namespace Agilent.TMFramework.TestInterface
{
	public static class NamespaceMarker { }
}

namespace Agilent.TMFramework.DataStore
{
	public static class NamespaceMarker { }
}

namespace SATA
{
	public static class NamespaceMarker { }
}

namespace MathWorks.MATLAB.NET.Utility
{
	public static class NamespaceMarker { }
}

namespace MathWorksLib10
{
	public static class NamespaceMarker { }
}
