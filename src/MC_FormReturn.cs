/*
 * Replaces a unit with a stored blueprint once a deadline passes: Init sets the deadline, and
 * Update then spawns one tagged unit of that blueprint in place, on the same team, and removes the
 * old one.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // When the timer runs out, the unit is replaced by its original form at the same health share.
    public class MC_ReturnedForm : MonoBehaviour { }

    public class MC_FormRunner : MonoBehaviour
    {
        private UnitBlueprint original;
        private float until;
        private Color colour;

        public void Init(UnitBlueprint original, float duration, Color colour)
        {
            this.original = original; until = Time.time + duration; this.colour = colour;
        }

        private void Update()
        {
            if (Time.time < until) return;
            Unit u = GetComponent<Unit>();
            // Disabled before the checks, so the swap is attempted only once, even when the unit
            // is already dead or gone.
            enabled = false;
            if (u == null || u.data == null || u.data.Dead || u.data.mainRig == null || original == null) return;
            Vector3 pos = u.data.mainRig.position;
            // Health share in percent, kept between 1 and 100: 30 of 120 health gives 25.
            float hp = Mathf.Clamp(u.data.health / Mathf.Max(1f, u.data.maxHealth) * 100f, 1f, 100f);
            Vector3 fwd = u.data.mainRig.transform.forward;
            MC_PFx.Pulse(MC_PFx.Ground(pos), 0.2f, 2.5f, colour, 0.2f, 0.6f);
            List<GameObject> back = MC_UnitOps.SpawnUnits(original, 1, pos, fwd, u.data.team, hp, false);
            foreach (GameObject g in back) g.AddComponent<MC_ReturnedForm>();
            if (back.Count > 0) Destroy(u.gameObject);
        }
    }
}
