/*
 * Plays rage visuals on a hurt unit and flies small glowing sparks toward a target, with both
 * effects gated by the shared effect budget in MC_FxBudget. BerserkFx keeps a per-unit cooldown in
 * berserkNext and scales its effects with the missing fraction. Wisp starts WispRoutine on
 * MC_KitRunner.Instance, which moves a temporary object along a curved path for 0.4 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static class MC_Pass2
    {
        public const float MaxDamage = 6f;
        public const float MaxAttack = 3f;
        public const float MaxMove = 3f;
        public const float MaxSize = 3f;

        // ===================================================== berserk
        public static void BerserkFx(DataHandler d, float missing)
        {
            // A missing fraction below 0.3 plays nothing.
            if (d == null || d.mainRig == null || missing < 0.3f) return;
            float nextAt;
            // The cooldown stamp is written only after the budget allows the effect, so a refused
            // call leaves the unit free to try again on its next call.
            if (berserkNext.TryGetValue(d, out nextAt) && Time.time < nextAt) return;
            if (!MC_FxBudget.Allow()) return;
            berserkNext[d] = Time.time + 2.6f;
            Color c = new Color(1f, .12f, .1f);
            // Maps 0.3–1 missing onto 0–1. For example, 0.65 gives 0.5, so the glow gets 2 +
            // 1.2·0.5 = 2.6 and the stream gets 14 + 50·0.5 = 39.
            float intensity = Mathf.InverseLerp(0.3f, 1f, missing);
            Transform t = d.mainRig.transform;
            MC_FxPlus.GroundGlow(t, MC_PFx.Ground(d.mainRig.position), c, 2f + 1.2f * intensity, 3f).pulse = 0.35f;
            MC_Vfx.Stream(t, c, 14f + 50f * intensity, 3f, 0.28f, 2.5f, -0.8f, 0.45f);
            // The body tint needs a heavier loss (0.7 or more) and a unit to tint.
            if (missing >= 0.7f && d.unit != null)
                MC_KitRunner.Instance.StartCoroutine(MC_FxPlus.TintBody(d.unit, c, 3f, 0.25f, 0.5f, 0.4f));
        }

        // ===================================================== wisp
        public static void Wisp(Vector3 from, Transform to, Color colour)
        {
            if (to == null || !MC_FxBudget.Allow()) return;
            MC_KitRunner.Instance.StartCoroutine(WispRoutine(from, to, colour));
        }

        private static IEnumerator WispRoutine(Vector3 from, Transform to, Color colour)
        {
            GameObject mover = new GameObject("MC_Wisp");
            mover.transform.position = from;
            MC_Vfx.Trail(mover.transform, colour, .25f, .3f, .5f);
            MC_FxPlus.GlowPiece(from, colour, .7f, .45f, false).follow = mover.transform;
            // One random sideways direction per spark, so sparks from the same point take
            // different arcs.
            Vector3 side = UnityEngine.Random.onUnitSphere;
            float t0 = Time.time;
            // If the target is destroyed, the loop stops early and the spark stays where it was
            // until it is destroyed.
            while (Time.time - t0 < 0.4f && to != null)
            {
                float f = (Time.time - t0) / 0.4f;
                Vector3 target = to.position + Vector3.up * 0.2f;
                // Smoothstep easing. For example, f = 0.25 gives s = 0.15625, and f = 0.5 gives
                // 0.5.
                float s = f * f * (3f - 2f * f);
                // The sideways bulge is sin(f·π)·0.8. It is zero at both ends and peaks at 0.8 at
                // f = 0.5, so the arc starts at from and ends at the target.
                mover.transform.position =
                    Vector3.Lerp(from, target, s) + side * (Mathf.Sin(f * Mathf.PI) * 0.8f);
                yield return null;
            }
            UnityEngine.Object.Destroy(mover, 0.7f);
        }

        private static readonly Dictionary<DataHandler, float> berserkNext =
            MC_BattleReset.Track(new Dictionary<DataHandler, float>());
    }
}
