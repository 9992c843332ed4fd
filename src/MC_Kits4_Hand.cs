/*
 * Holds thin wrappers that forward to MC_AnimeKit and MC_Kits2, so the ability coroutines can use
 * short names, plus the cable tools the ODM moves share. Step runs a nested coroutine inline,
 * which is how each ability waits on a sub-step while staying a single coroutine. TwinThrow, Gas,
 * DropRopes, HighAnchor and SpinRing build the two-rope throw, the gas puffs, the rope retraction,
 * the overhead anchor and the blade ring, and Bleed deals periodic damage after a cut.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Kits4
    {
        // ---- helpers ----
        internal static Color Col(MC_AbilityCtx c, Color series) { return MC_AnimeKit.Col(c, series); }
        /// <summary>
        /// Every coroutine repeats this check after each wait, since a unit can die partway through
        /// an ability.
        /// </summary>
        internal static bool Alive(DataHandler d) { return MC_PFx.Alive(d); }
        internal static DataHandler T(MC_AbilityCtx c, float range) { return MC_AnimeKit.Target(c, range); }
        internal static List<DataHandler> Foes(MC_AbilityCtx c, Vector3 at, float r) { return MC_AnimeKit.Foes(c, at, r); }
        internal static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f) { MC_AnimeKit.Hurt(c, d, dmg, push, up); }
        internal static float W(MC_AbilityCtx c, float seconds) { return MC_AnimeKit.Charge(c, seconds); }
        internal static Vector3 Fl(Vector3 v) { return MC_Kits2.Fl(v); }
        internal static Vector3 Side(Vector3 dir) { return MC_Kits2.Side(dir); }
        internal static IEnumerator Wait(float seconds) { return MC_Kits2.Wait(seconds); }
        internal static Vector3 Head(DataHandler d) { return MC_Kits2.Head(d); }
        internal static Vector3 HandPos(MC_AbilityCtx c, bool right = true) { return MC_Kits2.HandPos(c, right); }
        internal static float Scale(DataHandler d) { return MC_Kits2.Scale(d); }
        internal static List<DataHandler> OnLine(MC_AbilityCtx c, Vector3 a, Vector3 b, float width) { return MC_Kits2.OnLine(c, a, b, width); }
        internal static IEnumerator Carry(DataHandler d, Func<float, Vector3> path, float seconds) { return MC_Kits2.Carry(d, path, seconds); }
        internal static void Smash(MC_AbilityCtx c, DataHandler t, float dmg, Vector3 push, float up, Color col, MC_Redo.ImpactStyle style, float size)
        { MC_Kits2.Smash(c, t, dmg, push, up, col, style, size); }
        // runs another coroutine's steps inside this one
        internal static IEnumerator Step(IEnumerator it) { while (it.MoveNext()) yield return it.Current; }

        // ==================== Attack on Titan: ODM tech ====================
        // the left hand, or the main hand when the unit has none
        private static Vector3 LeftHand(DataHandler d)
        { return d.leftHand != null ? d.leftHand.position : MC_GrappleKit.Hand(d); }

        // Two-cable twin throw: the right hand's cable flies to aimR, the left's to aimL, together
        private static IEnumerator TwinThrow(DataHandler me, MC_Rope rR, MC_Rope rL, Func<Vector3> aimR, Func<Vector3> aimL, float speed, float maxSeconds)
        {
            // Each hook head starts at its hand and moves speed times deltaTime per frame toward
            // an aim that is re-read every frame, snapping onto it once it is within one step.
            Vector3 pR = MC_GrappleKit.Hand(me), pL = LeftHand(me);
            float t0 = Time.time;
            while (Time.time < t0 + maxSeconds && Alive(me))
            {
                float step = speed * Time.deltaTime;
                Vector3 gr = aimR(), gl = aimL();
                bool dr = Vector3.Distance(pR, gr) <= step, dl = Vector3.Distance(pL, gl) <= step;
                pR = dr ? gr : pR + (gr - pR).normalized * step;
                pL = dl ? gl : pL + (gl - pL).normalized * step;
                // Slack starts at 0.2 and fades to 0 over the first third of a second; at 0.1 s it
                // is 0.14.
                float slack = 0.2f * Mathf.Clamp01(1f - (Time.time - t0) * 3f);
                rR.Lay(MC_GrappleKit.Hand(me), pR, 0.06f, slack, Time.time * 30f);
                rL.Lay(LeftHand(me), pL, 0.06f, slack, Time.time * 30f + 1f);
                // The throw ends only when both heads have arrived or maxSeconds has passed; the
                // closing sparks fire either way, wherever the heads stopped.
                if (dr && dl) break;
                yield return null;
            }
            MC_Weapons4Fx.Sparks(pR, 6, 5f); MC_Weapons4Fx.Sparks(pL, 6, 5f);
        }

        // ODM gas puffs at both sides of the waist
        private static void Gas(DataHandler me, float size)
        {
            Vector3 b = me.mainRig.position + Vector3.up * 0.1f;
            // The puffs sit 0.28 m to either side along the body's local right axis, 0.1 m above
            // the rig centre.
            Vector3 s = me.mainRig.transform.right * 0.28f;
            MC_Weapons4Fx.Gas(b + s, size); MC_Weapons4Fx.Gas(b - s, size);
        }

        // reels both ropes in and lets go
        private static void DropRopes(DataHandler me, MC_Rope rR, MC_Rope rL)
        {
            // Each rope is retracted toward its matching hand while the unit lives, otherwise
            // toward the rope's own head, falling back to the world origin if the head is gone;
            // null ropes are skipped.
            if (rR != null) R.StartCoroutine(MC_GrappleKit.Retract(rR, () => MC_PFx.Alive(me) ? MC_GrappleKit.Hand(me) : (rR.Head != null ? rR.Head.position : Vector3.zero), rR.Head != null ? rR.Head.position : Vector3.zero, 0.15f));
            if (rL != null) R.StartCoroutine(MC_GrappleKit.Retract(rL, () => MC_PFx.Alive(me) ? LeftHand(me) : (rL.Head != null ? rL.Head.position : Vector3.zero), rL.Head != null ? rL.Head.position : Vector3.zero, 0.15f));
        }

        // anchor for a spin: a high scenery point above the target
        private static Vector3 HighAnchor(DataHandler me, DataHandler t, float range)
        {
            Vector3 chest = MC_GrappleKit.Chest(t), lh = LeftHand(me);
            // Searches from the left hand toward a point 4 m above the target's chest, with 6 m of
            // extra range.
            MC_GrappleKit.Anchor a = MC_GrappleKit.Find(me, lh, (chest + Vector3.up * 4f) - lh, range + 6f, false, true, 10f);
            // A found anchor counts only if it is within 9 m of the chest; otherwise the cable
            // hooks 0.4 m above the chest itself.
            return a.Found && Vector3.Distance(a.Point, chest) < 9f ? a.Point : chest + Vector3.up * 0.4f;
        }

        // a slashing ring of blades whirling around the fighter
        private static void SpinRing(Vector3 centre, Vector3 dir, float radius, float phase)
        {
            // A near-zero direction becomes vertical; when the axis is vertical its cross product
            // with up vanishes, so forward is used instead.
            Vector3 axis = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.up;
            Vector3 side = Vector3.Cross(axis, Vector3.up);
            if (side.sqrMagnitude < 0.01f) side = Vector3.forward;
            // Phase turns the ring around its axis, so callers advance it each time to make the
            // blades whirl.
            side = Quaternion.AngleAxis(phase, axis) * side.normalized;
            MC_FxStyle.Slash(centre, side, axis, radius, 200f, Steel, 0.18f, -1f, MC_FxStyle.Family.Tech);
            MC_FxStyle.Slash(centre, -side, axis, radius * 0.85f, 160f, Color.white, 0.14f, -1f, MC_FxStyle.Family.Tech);
        }

        // a small bleed over time from cut abilities
        internal static IEnumerator Bleed(MC_AbilityCtx c, DataHandler t, float dps, float seconds)
        {
            // Damage lands every 0.5 s at half of dps, so dps is per second and 3 s gives about
            // six ticks. The wait comes first, so the first tick is half a second in; the loop
            // stops when the target dies or the caster's data is gone.
            float end = Time.time + seconds;
            while (Time.time < end && Alive(t) && c.data != null)
            {
                yield return Wait(0.5f);
                if (!Alive(t)) yield break;
                Hurt(c, t, dps * 0.5f, Vector3.zero);
                MC_SeriesLook.Blood(t.mainRig.position + Vector3.up * 0.3f, 0.35f);
            }
        }
    }
}
