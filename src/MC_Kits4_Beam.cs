/*
 * Plays the two beam attacks and a self-buff. FinalShine and FinalImpact pass their beam from
 * MC_AnimeKit.Beam through NamedBeam, so the ability name is set on MC_CombatHooks.CurrentAbility
 * only while the beam coroutine's first step runs. FinalImpact dashes to point-blank range first
 * and knocks the target back after the beam ends. Pride is a rooted charge followed by a burst
 * effect, a heal of a fraction of max health, a timed aura and a small knockback ring.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Kits4
    {
        // the named beam attacks start their beam under their own name, so the beam created in
        // that first step carries the ability's name
        private static IEnumerator NamedBeam(string name, IEnumerator beam)
        {
            // The previous value is saved and restored in finally, so CurrentAbility goes back to
            // what it was even if the first step throws; only the first MoveNext runs under the
            // name, and the rest are passed through unchanged.
            string prev = MC_CombatHooks.CurrentAbility;
            MC_CombatHooks.CurrentAbility = name;
            bool more;
            try { more = beam.MoveNext(); }
            finally { MC_CombatHooks.CurrentAbility = prev; }
            // If the first step already finished the beam, more is false and nothing is yielded.
            while (more) { yield return beam.Current; more = beam.MoveNext(); }
        }

        // ---- Final Shine: the signature ki cannon, a green beam, clashable with other beams ----
        private static IEnumerator FinalShine(MC_AbilityCtx c)
        {
            Color g = Col(c, ShineGreen);
            // Length is clamped to 5-60 m and beam time is floored at 0.3 s. The target search
            // reaches 10 m past the beam length, and a null target is passed on to AimDir as it
            // is.
            float len = Mathf.Clamp(c.radius, 5f, 60f), secs = Mathf.Max(0.3f, c.duration);
            DataHandler t = T(c, len + 10f);
            MC_HeroFx.Say(c.data, "FINAL SHINE...", g, 1f, 1.2f);
            // The aura covers the charge, the beam and 0.3 s more; with a 0.8 s charge and a 1.3 s
            // beam it lasts 2.4 s.
            MC_FxStyle.Aura(c.data.mainRig.transform, g, W(c, 0.8f) + secs + 0.3f, MC_FxStyle.Family.KiBeam);
            MC_FxStyle.Shockwave(c.Feet, g, 3f, 0.4f, MC_FxStyle.Family.KiBeam);
            // Started as a separate coroutine so the second shout lands when the charge ends,
            // while this coroutine is already inside the beam.
            R.StartCoroutine(ShoutLater(c, "ATTACK!!", g, W(c, 0.8f)));   // the classic shout as the charge ends
            yield return Step(NamedBeam(NShine, MC_AnimeKit.Beam(c, MC_AnimeKit.AimDir(c, t), len, 1.5f, c.amount, 0.8f, secs, g, 8f, null)));
        }

        /// <summary>
        /// Waits only when the delay is positive, and skips the shout if the caster died in the
        /// meantime.
        /// </summary>
        private static IEnumerator ShoutLater(MC_AbilityCtx c, string text, Color col, float delay)
        { if (delay > 0f) yield return Wait(delay); if (Alive(c.data)) MC_HeroFx.Say(c.data, text, col, 1.3f, 1.2f); }

        // ---- Final Impact: point-blank beam with knockback ----
        private static IEnumerator FinalImpact(MC_AbilityCtx c)
        {
            Color g = Col(c, ImpactGold);
            float len = Mathf.Clamp(c.radius, 5f, 60f), secs = Mathf.Max(0.2f, c.duration);
            DataHandler t = T(c, 30f);
            // With no target within 30 m the attack does nothing at all.
            if (t == null) yield break;
            // flash-step to point-blank first
            Vector3 from0 = c.Pos, lastAt = t.mainRig.position;
            float gap = MC_UnitOps.Flat(lastAt - from0).magnitude;
            // The dash only happens when the flat horizontal gap is over 2.5 m.
            if (gap > 2.5f)
            {
                MC_FxPlus.GhostUnit(c.unit, Vector3.zero, new Color(g.r, g.g, g.b, 0.5f), 0.25f);
                // The dash end point follows the target every frame and stops 1.3 m short along
                // the flat line from the start. The duration is gap/35 clamped to 0.1-0.6 s, so a
                // 14 m gap takes 0.4 s.
                yield return Step(Carry(c.data, k => { if (Alive(t)) lastAt = t.mainRig.position; return Vector3.Lerp(from0, lastAt - Fl(lastAt - from0) * 1.3f, k); }, Mathf.Clamp(gap / 35f, 0.1f, 0.6f)));
                MC_Weapons3Fx.Streak(from0 + Vector3.up * 0.4f, c.Pos + Vector3.up * 0.4f, g);
            }
            if (!Alive(c.data)) yield break;
            MC_HeroFx.Say(c.data, "FINAL IMPACT!", g, 1.3f, 1.4f);
            // If the target died during the dash, AimDir gets null.
            Vector3 dir = MC_AnimeKit.AimDir(c, Alive(t) ? t : null);
            if (Alive(t)) { MC_GameSwing.Toward(c.data, t, 0.25f); MC_FxStyle.Impact(MC_GrappleKit.Chest(t), g, 1.4f, dir, MC_FxStyle.Family.KiBeam); MC_Vfx.HitStop(0.07f); }
            MC_CamShake.PunchToward(c.Pos + dir * 2f, 0.4f, 0.3f);
            yield return Step(NamedBeam(NImpact, MC_AnimeKit.Beam(c, dir, len, 1.9f, c.amount, 0f, secs, g, 20f, null)));
            // The knockback waits until the beam coroutine has finished and uses the direction
            // fixed before firing.
            if (Alive(t)) MC_UnitOps.Impulse(t, dir * 14f + Vector3.up * 4f);
        }

        // ---- Prince's Pride: a flaring aura + heal + a roaring burst ----
        private static IEnumerator Pride(MC_AbilityCtx c)
        {
            Color g = Col(c, PrinceViolet), gold = ImpactGold;
            // Amount is a power percent capped at 300 and radius is a heal percent capped at 100,
            // both turned into fractions: 50 and 15 give p 0.5 and heal 0.15, which heals 150 on a
            // unit with 1000 max health.
            float secs = Mathf.Max(1f, c.duration), p = Mathf.Clamp(c.amount, 0f, 300f) / 100f, heal = Mathf.Clamp(c.radius, 0f, 100f) / 100f;
            MC_HeroFx.Say(c.data, "I am the prince of all Saiyans!", g, 1.1f, 2f);
            float w = W(c, 0.5f);
            // During the charge the caster is rooted for the wind-up plus 0.1 s, with a lightning
            // arc and a small shake every 0.08 s; the loop stops early if the caster dies.
            if (w > 0f) { MC_AnimeKit.Root(c, w + 0.1f); float t0 = Time.time; while (Time.time < t0 + w && Alive(c.data)) { MC_FxStyle.Lightning(c.Pos + Vector3.up * 0.3f, c.Pos + UnityEngine.Random.onUnitSphere * 1.6f, UnityEngine.Random.value < 0.5f ? g : gold, 0.06f, MC_FxStyle.Family.KiBeam); MC_CamShake.Shake(0.05f, 0.1f); yield return Wait(0.08f); } }
            if (!Alive(c.data)) yield break;
            MC_Banner.Show("PRINCE OF ALL SAIYANS", g);
            MC_FxPlus.Pillar(c.Feet, g, 1.4f, 9f, 0.6f);
            MC_FxStyle.Shockwave(c.Feet, gold, 5f, 0.5f, MC_FxStyle.Family.KiBeam);
            MC_FxStyle.Crack(c.Feet, 2.5f, g, 2f, MC_FxStyle.Family.KiBeam);
            MC_HeroFx.ImpactFrame(c.Pos, g, 0.8f);
            MC_PFx.Heal(c.data, c.data.maxHealth * heal);
            MC_AnimeKit.Aura(c, secs, g, 1.1f, p, 0.25f, 0f, 0f, null, 1f);
            // The burst hits foes within 4 m for a fixed 20, pushing them flat outward; it does
            // not scale with amount.
            foreach (DataHandler f in Foes(c, c.Pos, 4f)) Hurt(c, f, 20f, Fl(f.mainRig.position - c.Pos) * 10f, 3f);
        }
    }
}
