// Stand-in for the Unity engine: the namespaces UnityEngine.UI and UnityEngine.EventSystems, which the client imports but takes no type from.
namespace UnityEngine.UI { internal static partial class StandInNamespace { } }
namespace UnityEngine.EventSystems { internal static partial class StandInNamespace { } }
