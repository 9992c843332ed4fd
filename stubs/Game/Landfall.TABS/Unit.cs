// Stand-in for the game (Landfall.TABS): Unit, the component on a unit's root object. It walks
// the unit to its target and attacks when the target is in reach.
using System;
using System.Collections.Generic;
using Landfall.TABS.AI;
using UnityEngine;

namespace Landfall.TABS
{
    public class Unit : MonoBehaviour
    {
        public DataHandler data;
        public UnitBlueprint unitBlueprint;
        public HoldingHandler holdingHandler;
        public UnitAPI api;

        public float m_AttackDistance = 1.5f;
        public float m_PreferedDistance = 1.2f;

        // Total damage this unit's hits have done.
        public float damageDealt;

        // Metres a second at a movement multiplier of 1.
        public const float BaseSpeed = 3f;

        readonly List<Action<Vector3, Rigidbody, Vector3>> attackActions = new List<Action<Vector3, Rigidbody, Vector3>>();

        public Team Team { get { return data != null ? data.team : default(Team); } }

        // A rider sits on another unit: its root hangs under that unit.
        public bool IsRider { get { return transform.parent != null && transform.parent.GetComponentInParent<Unit>() != null; } }

        // Reach long enough for a weapon of range metres; the unit stands a little inside it.
        internal void FitReach(float range)
        {
            m_AttackDistance = Mathf.Max(m_AttackDistance, range);
            m_PreferedDistance = Mathf.Max(0.5f, m_AttackDistance - 0.3f);
        }

        public void AddAttackAction(Action<Vector3, Rigidbody, Vector3> action) { attackActions.Add(action); }

        // One attack at the target along direction: the held weapons swing or fire.
        public void Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 direction)
        {
            if (data == null || data.Dead) return;
            foreach (var a in attackActions.ToArray()) a(targetPosition, targetRig, direction);
            if (data.weaponHandler != null) data.weaponHandler.Attack(targetPosition, targetRig, direction);
        }

        public Renderer[] GetAllRenderers() { return GetComponentsInChildren<Renderer>(true); }

        public void ShowRenderers(bool show)
        {
            foreach (Renderer r in GetAllRenderers()) r.enabled = show;
        }

        void Update()
        {
            if (data == null || data.Dead || data.mainRig == null) return;
            var gsm = ServiceLocator.GetService<GameState.GameStateManager>();
            if (gsm == null || gsm.GameState != GameState.GameState.BattleState) return;
            if (api == null) return;
            api.UpdateTarget();
            if (data.targetData == null) return;
            Vector3 to = data.targetData.mainRig.position - data.mainRig.position;
            to.y = 0f;
            float distance = to.magnitude;
            float flee = api.FleeDistance();
            float keep = Mathf.Max(api.PreferedDistance, flee);
            float speed = BaseSpeed * (unitBlueprint != null ? unitBlueprint.movementSpeedMuiltiplier : 1f);
            if (distance > keep && flee <= 0f)
                data.mainRig.transform.position += to.normalized * Mathf.Min(speed * Time.deltaTime, distance - keep);
            else if (flee > 0f && distance < flee && distance > 0.01f)
                data.mainRig.transform.position -= to.normalized * Mathf.Min(speed * Time.deltaTime, flee - distance);
            if (distance > 0.01f) data.mainRig.rotation = Quaternion.LookRotation(to.normalized);
            if (distance <= api.AttackDistance && data.weaponHandler != null && data.weaponHandler.AnyReady()) Attack(data.targetData.mainRig.position, data.targetData.mainRig, to);
        }
    }
}
