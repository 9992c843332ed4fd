// Stand-in for the game (Landfall.TABS and its libraries): namespaces that src/ imports with
// `using` but takes no type from. A namespace exists in a compiled library only while it holds
// a type, so each gets one internal marker.
namespace Landfall.TABS.AI.Actions { internal static class NamespaceMarker { } }
namespace Landfall.TABS.AI.Components { internal static class NamespaceMarker { } }
namespace Landfall.TABS.UnitEditor { internal static class NamespaceMarker { } }
namespace Landfall.TABS.Weapons { internal static class NamespaceMarker { } }
namespace Landfall.TABS.BodyPartEffects { internal static class NamespaceMarker { } }
namespace Landfall.TABS.Effect { internal static class NamespaceMarker { } }
namespace Landfall.TABS.Projectiles { internal static class NamespaceMarker { } }
namespace Landfall.TABS.GameEngine { internal static class NamespaceMarker { } }
namespace TFBGames { internal static class NamespaceMarker { } }
namespace DarkTonic.MasterAudio { internal static class NamespaceMarker { } }
namespace ContentUpdate { internal static class NamespaceMarker { } }
namespace Corruption.Scripts { internal static class NamespaceMarker { } }
