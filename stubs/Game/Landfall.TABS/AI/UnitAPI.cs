// Stand-in for the game (Landfall.TABS.AI): a unit's AI: how it picks its target, the reach
// values its movement uses and the entity data (HasTargetTag, FleeDistance) it steers by.
using System.Collections.Generic;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Tags;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS.AI
{
    // How a unit chooses whom to fight. The plain kind takes the nearest living foe; any other
    // kind leaves the choice to the unit's HasTargetTag.
    public class TargetingType
    {
        public virtual DataHandler FindTarget(DataHandler self, List<DataHandler> units)
        {
            DataHandler best = null;
            float bestSqr = float.MaxValue;
            foreach (DataHandler d in units)
            {
                if (d == null || d == self || d.Dead || d.team == self.team || d.mainRig == null) continue;
                float sqr = (d.mainRig.position - self.mainRig.position).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = d; }
            }
            return best;
        }
    }

    public class UnitAPI : MonoBehaviour
    {
        internal Unit unit;

        readonly TargetingType defaultTargeting = new TargetingType();
        TargetingType current;

        // The reach values the movement uses, copied from the unit by UpdateECSValues.
        internal float AttackDistance { get; private set; }
        internal float PreferedDistance { get; private set; }

        public TargetingType DefaultTargetingType { get { return defaultTargeting; } }
        public TargetingType CurrentTargetingType { get { return current ?? defaultTargeting; } }

        public void SetTargetingType(TargetingType targetingType) { current = targetingType; }

        // Takes the unit's current reach into the values the AI moves by.
        public void UpdateECSValues()
        {
            if (unit == null) return;
            AttackDistance = unit.m_AttackDistance;
            PreferedDistance = unit.m_PreferedDistance;
        }

        // The distance the unit keeps from its target while its entity has a FleeDistance; 0 when not fleeing.
        internal float FleeDistance()
        {
            GameObjectEntity ge = GetComponent<GameObjectEntity>();
            if (ge == null || !ge.EntityManager.HasComponent<FleeDistance>(ge.Entity)) return 0f;
            return ge.EntityManager.GetComponentData<FleeDistance>(ge.Entity).Value;
        }

        // Picks the unit's target for this frame and notes it and the distance to it.
        internal void UpdateTarget()
        {
            DataHandler data = unit != null ? unit.data : null;
            if (data == null || data.mainRig == null) return;
            List<DataHandler> units = UnitRegistry.All();
            GameObjectEntity ge = GetComponent<GameObjectEntity>();
            bool tagged = ge != null && ge.EntityManager.HasComponent<HasTargetTag>(ge.Entity);
            DataHandler target = null;
            if (CurrentTargetingType != defaultTargeting && tagged)
                target = Owner(ge.EntityManager.GetComponentData<HasTargetTag>(ge.Entity).Target, units);
            if (target == null || target.Dead)
                target = CurrentTargetingType.FindTarget(data, units);
            if (tagged)
            {
                GameObjectEntity te = target != null && target.unit != null ? target.unit.GetComponent<GameObjectEntity>() : null;
                ge.EntityManager.SetComponentData(ge.Entity, new HasTargetTag { Target = te != null ? te.Entity : Entity.Null });
            }
            data.targetData = target;
            data.targetMainRig = target != null ? target.mainRig : null;
            data.distanceToTarget = target != null ? Vector3.Distance(target.mainRig.position, data.mainRig.position) : 0f;
        }

        // The unit whose entity is entity.
        static DataHandler Owner(Entity entity, List<DataHandler> units)
        {
            if (entity == Entity.Null) return null;
            foreach (DataHandler d in units)
            {
                GameObjectEntity e = d != null && d.unit != null ? d.unit.GetComponent<GameObjectEntity>() : null;
                if (e != null && e.Entity == entity) return d;
            }
            return null;
        }
    }
}
