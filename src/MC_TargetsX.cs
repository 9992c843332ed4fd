/*
 * Chooses one target unit for an ability according to a numeric mode. Modes 16, 17 and 11 are
 * answered directly from summoner records or the last hitter. Every other mode first gathers live
 * units within range and then keeps the highest-scoring one. Each mode's score rule is set in the
 * switch.
 */
using UnityEngine;
using System.Collections.Generic;
using Landfall.TABS;

namespace GarneNo
{
    /// <summary>Extra target-selection modes: my summoner, my summoned units, the unit that last hit me, and scored picks among nearby units.</summary>
    public static class MC_TargetsX
    {
        public static DataHandler Pick(MC_AbilityCtx c, int mode, float range)
        {
            // When ene is true, only units on the caster's own team become candidates; otherwise
            // only units on other teams do. Modes 16 and 17 return early, so in practice this only
            // affects mode 15.
            Vector3 o = c.Pos; bool ene = mode == 15 || mode == 16 || mode == 17;

            if (mode == 16)                                     // my summoner
            { DataHandler s; return c.data != null && MC_UnitPowers.SummonerOf.TryGetValue(c.data, out s) && MC_PFx.Alive(s) ? s : null; }

            if (mode == 17)                                     // one of my summoned units
            {
                var own = new List<DataHandler>();
                // Finds every live unit whose SummonerOf entry points back to the caster, then
                // picks one at random; the int Random.Range excludes its upper bound.
                foreach (var kv in MC_UnitPowers.SummonerOf) if (kv.Value == c.data && MC_PFx.Alive(kv.Key)) own.Add(kv.Key);
                return own.Count > 0 ? own[Random.Range(0, own.Count)] : null;
            }

            // No team filter applies here, and the hitter gets half again as much reach: with
            // range 10 it counts up to 15 m away.
            if (mode == 11) { var h = MC_UnitMovement.LastHitter(c.data); var d = h != null ? h.data : null; return MC_PFx.Alive(d) && (d.mainRig.position - o).magnitude <= range * 1.5f ? d : null; }

            var cand = new List<DataHandler>();
            foreach (var u in MC_PFx.Units()) if (MC_PFx.Alive(u) && (u.team == c.Team) == ene && (u.mainRig.position - o).magnitude <= range) cand.Add(u);
            if (cand.Count == 0) return null;

            // Flattened so that the in-front test in modes 18 and 19 ignores pitch.
            Vector3 fwd = c.data != null && c.data.mainRig != null ? c.data.mainRig.transform.forward : Vector3.forward; fwd.y = 0f;
            DataHandler best = null; float score = float.MinValue;
            foreach (var c2 in cand)
            {
                Vector3 to = c2.mainRig.position - o; float d0 = to.magnitude, s;
                switch (mode)
                {
                    case 9: s = c2.unit != null ? c2.unit.transform.lossyScale.y : 1f; break; // biggest
                    case 10: s = c2.unit != null && c2.unit.unitBlueprint != null ? c2.unit.unitBlueprint.GetUnitCost(true) : 0f; break; // priciest
                    case 12: if (!MC_Activity.Busy(c2)) continue; s = -d0; break;            // busy
                    case 13: s = (c2.unit != null && MC_CombatHooks.IsRanged(c2.unit) ? 1000f : 0f) - d0; break;
                    // The count includes the candidate itself, so n is at least 1. Each neighbour
                    // within 4 m (squared distance under 16) is worth 100 m of distance.
                    case 14: int n = 0; foreach (var o2 in cand) { Vector3 w = o2.mainRig.position - c2.mainRig.position; if (w.sqrMagnitude < 16f) n++; } s = n * 100f - d0; break;
                    // The fraction is floored by a max health of 1 to avoid dividing by zero. With
                    // 30/100 and 50/100, -0.3 beats -0.5, so the most hurt ally below 60% wins.
                    case 15: float f = c2.health / Mathf.Max(1f, c2.maxHealth); if (f >= 0.6f) continue; s = -f; break; // hurt units
                    // Mode 18 keeps units whose dot product is at least 0.3, about 72 degrees
                    // either side of facing. Mode 19 keeps units at -0.3 or less, which are behind
                    // the caster.
                    case 18: case 19: Vector3 fw = to; fw.y = 0f; float ang = Vector3.Dot(fw.normalized, fwd.normalized); if (mode == 18 ? ang < 0.3f : ang > -0.3f) continue; s = -d0; break;
                    case 20: if (!MC_CombatHooks.MarkedBy(c2.unit, c.unit)) continue; s = -d0; break;
                    default: s = -d0; break;
                }
                // The comparison is strict, so ties keep the earlier candidate. If every candidate
                // is skipped, best stays null.
                if (s > score) { score = s; best = c2; }
            }
            return best;
        }
    }
}
