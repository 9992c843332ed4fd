/*
 * Gives a unit a timed lifelink. Start attaches or refreshes the runner, and Update heals the unit
 * each frame by a share of the growth in its damageDealt counter until the time runs out.
 */
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // For a time, the unit heals itself by a percentage of each point of damage it deals.
    public class MC_LifelinkRunner : MonoBehaviour
    {
        private Unit unit;
        private float percent, until, last;
        private Color colour;
        private float nextFx;

        public static void Start(Unit u, float percent, float duration, Color colour)
        {
            if (u == null) return;
            var l = u.GetComponent<MC_LifelinkRunner>();
            // The baseline is taken only when the component is new, so a refresh keeps counting
            // from where it was and earlier damage is never healed.
            if (l == null) { l = u.gameObject.AddComponent<MC_LifelinkRunner>(); l.last = u.damageDealt; }
            l.unit = u; l.percent = percent; l.until = Time.time + duration; l.colour = colour;
        }

        private void Update()
        {
            if (unit == null || unit.data == null || unit.data.Dead || Time.time > until) { Destroy(this); return; }
            float dealt = unit.damageDealt;
            if (dealt > last)
            {
                // Damage rising from 40 to 60 at percent 25 heals 5.
                MC_PFx.Heal(unit.data, (dealt - last) * percent / 100f);
                if (Time.time >= nextFx)
                {
                    nextFx = Time.time + 0.3f;
                    MC_PFx.Pulse(MC_PFx.Ground(unit.data.mainRig.position), 1f, 0.2f,
                        new Color(0.9f, 0.1f, 0.2f, 0.9f), 0.07f, 0.4f);
                }
            }
            last = dealt;
        }
    }
}
