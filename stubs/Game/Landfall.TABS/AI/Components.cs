// Stand-in for the game (Landfall.TABS.AI.Components): the entity-side data of a unit's AI.
// HasTargetTag names the entity a unit goes for; FleeDistance is how far it keeps away when
// fleeing. UnitAPI reads both from the unit's entity.
using Unity.Entities;

namespace Landfall.TABS.AI.Components.Tags
{
    public struct HasTargetTag : IComponentData
    {
        public Entity Target;
    }
}

namespace Landfall.TABS.AI.Components.Modifiers
{
    public struct FleeDistance : IComponentData
    {
        public float Value;
    }
}
