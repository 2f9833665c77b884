// Stand-in for the Synty Sidekick Characters asset API: the asset namespaces the client imports without using a type from them.
namespace SidekickCharacters { internal static class Placeholder { } }
namespace SidekickCharacters.Variant { internal static class Placeholder { } }
namespace PolygonFantasyKingdom { internal static class Placeholder { } }
namespace Shared { internal static class Placeholder { } }
