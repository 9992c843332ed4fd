/*
 * Gives a unit a foresight component and registers a shared damage defence. While purified, the
 * defence cuts incoming damage by 30% and Mult reports 1.4. Separately, a hit can be fully dodged,
 * with effects and a push away from the attacker.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameState;
using Landfall.TABS.Weapons;

namespace GarneNo {
    public class MC_Foresight : MonoBehaviour {
        public DataHandler data; float purifiedUntil, nextDodge;
        static bool installed;
        public static void Wear(MC_AbilityCtx c) {
            // The static flag limits registration to the first Wear call, however many units wear
            // it.
            if (!installed) { installed = true; MC_Hooks.Defences.Add(Defence); }
            // Skips units that already carry the component, so repeated Wear calls never stack.
            if (c.data.unit == null || c.data.unit.GetComponent<MC_Foresight>() != null) return;
            c.data.unit.gameObject.AddComponent<MC_Foresight>().data = c.data;
        }
        static MC_Foresight Of(DataHandler d) { return (d != null && d.unit != null) ? d.unit.GetComponent<MC_Foresight>() : null; }
        public static bool Purified(DataHandler d) { var f = Of(d); return f != null && Time.time < f.purifiedUntil; }
        public static float Mult(DataHandler d) { return Purified(d) ? 1.4f : 1f; }
        public static void Purify(DataHandler d, float seconds) {
            var f = Of(d); if (f != null) f.purifiedUntil = Time.time + seconds;
        }
        static bool Defence(DataHandler victim, ref float damage, Unit damager, int kind) {
            var f = Of(victim); if (f == null || victim.Dead || damage <= 0f) return false;
            if (Time.time < f.purifiedUntil) damage *= 0.7f;
            // A dodge needs the cooldown elapsed and a 25% roll; a dodge at t=5 blocks another
            // until t=5.6.
            if (Time.time > f.nextDodge && Random.value < 0.25f) {
                f.nextDodge = Time.time + 0.6f; damage = 0f;
                Vector3 at = victim.mainRig.position;
                MC_FloatText.Show(victim.mainRig.transform, "foreseen", MC_Lucius.Chrono);
                MC_Vfx.Flash(at + Vector3.up, MC_Lucius.Chrono, 5f, 3f, 0.15f);
                for (int k = 0; k < 4; k++) MC_FxPlus.Glow(at + Vector3.up * (0.3f + k * 0.4f) + Random.insideUnitSphere * 0.2f, MC_Lucius.Chrono, 0.7f, 0.5f, false);
                if (damager != null && damager.data != null && damager.data.mainRig != null)
                    MC_UnitOps.Impulse(victim, (MC_PQ2.Flat(at - damager.data.mainRig.position)).normalized * 3f);
            }
            // Every path returns false; damage changes only through the ref parameter.
            return false;
        }
    }
}
