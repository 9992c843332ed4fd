/*
 * Builds stand punch attacks as coroutines: a rapid multi-blow rush and a single heavy hook, both
 * drawing short-lived ghost limbs through Arm. Rush loops once per blow and re-reads the target's
 * position each time. It rebuilds a caster-relative frame from it (toward, side, home) and places
 * arms on that frame. Then it hurts and pins the target and waits a fixed interval, stopping early
 * if target or caster dies. Hook first yields the WindUp coroutine, then anchors the stand, sweeps
 * three arm frames along an arc and lands one strong hit. Rush tolerates a null stand by computing
 * shoulders itself; WindUp and Hook simply end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GarneNo
{
    public static class MC_StandRush
    {
        #region Helpers
        /// <summary>
        /// Drops height and normalizes; a vector with squared length at or below 0.001, such as a
        /// caster directly above the target, falls back to world forward so no NaN direction
        /// reaches the callers.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return (v.sqrMagnitude > 1e-3f) ? v.normalized : Vector3.forward;
        }

        /// <summary>One stand limb: a shaft from the socket to the fist plus a glowing cube.</summary>
        internal static void Arm(Vector3 shoulder, Vector3 fist, Color col, float size, float life)
        {
            Vector3 d = fist - shoulder;
            float len = d.magnitude;
            // Limbs shorter than 0.05 are skipped, which also keeps the division below away from a
            // near-zero length.
            if (len < 0.05f) return;
            Vector3 u = d / len;
            MC_FxAnim shaft = MC_FxPlus.Piece("MC_RushArm", MC_Stands.Capsule, Texture2D.whiteTexture, col,
                shoulder + d * 0.55f, Quaternion.FromToRotation(Vector3.up, u), life);
            // The shaft's from and to scales are equal, so it never grows, while the fist below
            // swells by 12% over its life.
            shaft.from = new Vector3(0.1f * size, len * 0.45f, 0.1f * size);
            shaft.to = shaft.from;
            shaft.inFrac = 0.02f; shaft.outFrac = 0.95f; shaft.easePow = 1f;
            MC_FxAnim punch = MC_FxPlus.Piece("MC_RushFist", MC_Stands.Cube, Texture2D.whiteTexture, col,
                fist, Quaternion.LookRotation(u, Vector3.up), life);
            punch.from = new Vector3(0.19f, 0.16f, 0.2f) * size;
            punch.to = punch.from * 1.12f;
            punch.inFrac = 0.02f; punch.outFrac = 0.95f;
        }

        /// <summary>
        /// Uses the stand's own shoulder when a stand exists; otherwise it sits 0.95*size above
        /// home, shifted 0.24*size along side, negative for arm 0 and positive for arm 1.
        /// </summary>
        private static Vector3 ShoulderOf(MC_Stand s, Vector3 home, Vector3 side, int arm, float size)
        {
            return (s != null) ? s.Shoulder(arm)
                : (home + Vector3.up * 0.95f * size + side * ((arm == 0) ? -0.24f : 0.24f) * size);
        }

        // Knuckle offsets in unit fist space: side (+x of target) and height.
        private static readonly Vector2[] Slots =
        {
            new Vector2(-0.30f,  0.30f), new Vector2( 0.28f,  0.15f), new Vector2(-0.10f, -0.05f),
            new Vector2( 0.20f,  0.45f), new Vector2( 0.00f,  0.18f), new Vector2(-0.35f,  0.02f),
            new Vector2( 0.15f, -0.10f), new Vector2( 0.36f,  0.32f), new Vector2(-0.18f,  0.50f),
            new Vector2( 0.05f,  0.35f)
        };
        #endregion Helpers

        /// <summary>The rush, painted: <paramref name="hits"/> blows walk a ten-knuckle ladder around the
        /// target, each blow painting up to three ghost arms, dealing damage and pinning the target,
        /// with glows, streaks, cries and camera shake at set intervals. Arms alternate every blow.</summary>
        internal static IEnumerator Rush(MC_AbilityCtx c, MC_Stand s, MC_StandPreset p,
            DataHandler t, int hits, float gap, float dmg, bool cries, int fists = 5)
        {
            if (p == null || !MC_PFx.Alive(t)) yield break;
            Color col = p.Colour;
            Color ghost = new Color(col.r, col.g, col.b, 0.42f);
            Color hot = MC_FxPlus.Hot(col, 0.55f);
            float size = (s != null) ? s.size : 1f;
            // Flooring the gap at 0.02 keeps the wait non-zero and 1/wait finite.
            float wait = Mathf.Max(0.02f, gap);
            var w = new WaitForSeconds(wait);
            // Ghost arms per blow: fists 5 gives 2, fists 1 gives 0 clamped up to 1, fists 8 gives
            // 4 clamped down to 3.
            int perHit = Mathf.Clamp(fists / 2, 1, 3);
            // The stand is told to rush for the whole sequence plus 0.05 s at one beat per wait,
            // e.g. 20 hits at 0.05 give 1.05 s at 20 per second.
            if (s != null) s.Rush(t.mainRig.position, hits * wait + 0.05f, 1f / wait);
            for (int i = 0; i < hits; i++)
            {
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
                Vector3 tgt = t.mainRig.position;
                Vector3 towardCaster = Flat(tgt - c.Pos);
                Vector3 side = Vector3.Cross(Vector3.up, towardCaster);
                // Home is 1.05*size in front of the target on the caster's side and 0.25*size
                // lower.
                Vector3 home = tgt - towardCaster * 1.05f * size + Vector3.down * 0.25f * size;
                if (s != null) { s.Anchor(home, tgt); s.RushAt(tgt); }

                Vector3 lead = tgt;
                for (int g = 0; g < perHit; g++)
                {
                    // Slots are consumed in order across blows: with two per blow, blow 4 uses
                    // slots 8 and 9 and blow 5 wraps back to 0 and 1.
                    Vector2 slot = Slots[(i * perHit + g) % Slots.Length];
                    int arm = (i + g) % 2;
                    Vector3 sh = ShoulderOf(s, home, side, arm, size)
                        + side * slot.x * 0.45f * size + Vector3.up * (slot.y - 0.2f) * 0.35f * size
                        - towardCaster * 0.10f * size;
                    Vector3 fist = tgt + side * slot.x * size
                        + Vector3.up * (0.15f + slot.y) * size - towardCaster * 0.22f * size;
                    // The lead arm is drawn at alpha 0.42 and the rest at 0.28; each lives three
                    // waits, clamped to 0.07–0.16 s.
                    Arm(sh, fist, (g == 0) ? ghost : new Color(col.r, col.g, col.b, 0.28f), size,
                        Mathf.Clamp(wait * 3f, 0.07f, 0.16f));
                    if (g == 0) lead = fist;
                }

                MC_AnimeKit.Hurt(c, t, dmg, towardCaster * 0.30f, 0f);
                // The pin lasts four waits (at least 0.05 s), so it is refreshed before it expires
                // while blows keep landing.
                MC_TimedBuff.For(t)?.Set("mc_rush_pin", 0.10f, -0.9f, 0f, Mathf.Max(0.05f, wait * 4f));
                MC_FxPlus.Glow(lead, Color.white, 0.45f * size, 0.05f, true);
                if (i % 2 == 0) MC_FxPlus.Glow(lead, hot, 0.8f * size, 0.10f, false);
                // Effect cadence by blow index: big glow on even blows, streaks every fourth,
                // punch effect at 3, 10, 17 and so on.
                if (i % 4 == 0) MC_FxPlus.Streaks(lead, col, 4, 6f * 1f, 0.15f, 0.04f, 0.2f);
                if (i % 7 == 3) MC_Fx3.Punch(lead, towardCaster, col, 0.22f);
                // Cries come at blows 0, 7, 14 and so on, switching sides every seven blows via (i
                // / 7) % 2.
                if (cries && i % 7 == 0)
                    MC_Stands.Cry(tgt + Vector3.up * UnityEngine.Random.Range(1.0f, 1.8f)
                        + side * ((i / 7) % 2 == 0 ? -1.2f : 1.2f), p.Cry, col, UnityEngine.Random.Range(0.8f, 1.05f));
                // At blows 21, 42 and so on the triple cry appears above the stand itself.
                if (cries && i > 0 && (i % 21) == 0 && s != null)
                    MC_Stands.Cry(s.transform.position + Vector3.up * 1.8f * size,
                        p.Cry + " " + p.Cry + " " + p.Cry + "!", col, 1.3f);
                if (i % 6 == 0) MC_CamShake.Shake(0.04f, 0.06f);
                yield return w;
            }
        }

        /// <summary>Cock one fist hard for a beat so the hook reads as a committed, telegraphed swing.</summary>
        internal static IEnumerator WindUp(MC_Stand s, MC_StandPreset p, int arm, float seconds)
        {
            if (s == null) yield break;
            s.WindUp(arm, seconds);
            MC_FxPlus.Glow(s.FistPos(arm), p.Colour, 1.2f * s.size, seconds + 0.05f, false);
            MC_FxPlus.Glow(s.FistPos(arm), Color.white, 0.5f * s.size, seconds + 0.05f, true);
            // Holding for the full duration lets Hook yield on this and resume only once the fist
            // is cocked; the glows outlast it by 0.05 s.
            yield return new WaitForSeconds(seconds);
        }

        /// <summary>One heavy hook: a wind-up, a three-frame ghost arc swinging into the target,
        /// strong knockback, a contact flash and hard camera/time punctuation.</summary>
        internal static IEnumerator Hook(MC_AbilityCtx c, MC_Stand s, MC_StandPreset p,
            DataHandler t, float dmg, int arm)
        {
            if (s == null || !MC_PFx.Alive(t)) yield break;
            yield return WindUp(s, p, arm, 0.10f);
            // Checked again because the target can die during the wind-up.
            if (!MC_PFx.Alive(t) || s == null) yield break;
            Vector3 tgt = t.mainRig.position;
            Vector3 toward = Flat(tgt - c.Pos);
            Vector3 side = Vector3.Cross(Vector3.up, toward);
            // Flipping side makes the arc bow out on the swinging arm's side.
            side = side * ((arm == 0) ? -1f : 1f);
            // The impact point sits 0.35*size above the target's center and 0.2*size back toward
            // the caster.
            Vector3 home = tgt + Vector3.up * 0.35f * s.size - toward * 0.2f * s.size;
            s.Anchor(tgt - toward * 1.10f * s.size + Vector3.down * 0.25f * s.size, tgt);
            s.Punch(home, arm, 0.14f);
            Vector3 origin = s.Shoulder(arm);
            Color tc = new Color(p.Colour.r, p.Colour.g, p.Colour.b, 0.35f);
            for (int j = 1; j <= 3; j++)
            {
                // Frames land at f = 1/3, 2/3 and 1; the sine bulge is about 0.87 of its full
                // value on the first two and zero on the last, so the final fist lands exactly on
                // the impact point. Lives of 0.15, 0.18 and 0.21 s make later frames linger
                // longer.
                float f = j / 3f;
                Vector3 fp = Vector3.Lerp(origin, home, f)
                    + side * Mathf.Sin(f * Mathf.PI) * 0.45f * s.size;
                Arm(origin, fp, tc, s.size, 0.12f + 0.03f * j);
            }
            // The knockback points mostly away from the caster (3.0) with a sideways shove (1.5)
            // in the swing's direction.
            MC_AnimeKit.Hurt(c, t, dmg, toward * 3.0f + side * 1.5f, 1.0f);
            MC_FxPlus.Glow(home, Color.white, 0.9f * s.size, 0.08f, true);
            MC_Fx3.Punch(home, toward, p.Colour, 0.45f);
            MC_CamShake.Shake(0.07f, 0.10f);
            MC_Vfx.HitStop(0.03f);
        }
    }
}
