// Stand-in for the core plug-in (garneno.unitcreator): the core's other namespaces, which packs
// import. The packs use nothing from most of them; each holds only a marker so it exists.
namespace GarneNo.AI.Behaviours { internal static class NamespaceMarker { } }
namespace GarneNo.Actions { internal static class NamespaceMarker { } }
namespace GarneNo.Auth { internal static class NamespaceMarker { } }
namespace GarneNo.Commands { internal static class NamespaceMarker { } }
namespace GarneNo.Conditions { internal static class NamespaceMarker { } }
namespace GarneNo.Database.Content { internal static class NamespaceMarker { } }
namespace GarneNo.Database.Serializables { internal static class NamespaceMarker { } }
namespace GarneNo.GameEvents { internal static class NamespaceMarker { } }
namespace GarneNo.Items { internal static class NamespaceMarker { } }
namespace GarneNo.TabsUnitInfo { internal static class NamespaceMarker { } }
namespace GarneNo.UI.Unity { internal static class NamespaceMarker { } }
namespace GarneNo.UnitCreator { internal static class NamespaceMarker { } }
namespace GarneNo.UnitCreator.Scripts { internal static class NamespaceMarker { } }
namespace MC_UnitCreator { internal static class NamespaceMarker { } }
namespace MC_Harmony { internal static class NamespaceMarker { } }
namespace UCPP.Abilities { internal static class NamespaceMarker { } }
namespace BlueprintSpawner { internal static class NamespaceMarker { } }

namespace GarneNo_UnitCreator
{
    /// <summary>The core's tuning factors (imported under an alias).</summary>
    public static class MC_Factors
    {
    }
}
