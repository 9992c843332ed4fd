/*
 * Turns each named ability action into one of 22 attacks or effects for a unit. `Run` checks the
 * name against the constants and either starts a coroutine on the shared kit runner or makes a
 * direct call. Most coroutines follow the same pattern: read the context's amount, radius,
 * duration and count with lower limits, play a pose, wait out a charge time, then spawn effects
 * and hurt the foes that `MC_AnimeKit.Foes` returns around a point. Explosion and fire damage is
 * scaled by `Power`, which reads the sweat component that `Sweat` adds and the `plusUntil` time
 * that `PlusUltra` writes on the heat gauge. `Cast` looks moves up by name in the catalog so one
 * move can trigger another, and `Entries` registers all 22 actions with their default values.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // ============================================================
    // HERO / MY HERO ACADEMIA - 22 ANIMATED ABILITIES.
    // ============================================================
    public static class MC_Hero8
    {
        /// <summary>
        /// Orange used by the explosion moves; `Blast` uses it for its fireball and shock ring.
        /// </summary>
        internal static readonly Color Boom = new Color(1f, 0.55f, 0.12f);
        /// <summary>
        /// Flame colour for the fire moves (lance, wall, vanish, flight, plus ultra).
        /// </summary>
        internal static readonly Color Fire = new Color(1f, 0.42f, 0.08f);
        internal static readonly Color WhiteFire = new Color(1f, 0.9f, 0.65f);
        /// <summary>
        /// Green shared by the lightning, glows and rings of the later moves and `DekuHit`.
        /// </summary>
        internal static readonly Color Green = new Color(0.35f, 1f, 0.45f);
        /// <summary>
        /// Dark translucent smoke; used only by `Dark` for its puffs and burst.
        /// </summary>
        private static readonly Color Smoke = new Color(0.08f, 0.08f, 0.09f, 0.85f);
        /// <summary>
        /// Every coroutine here is started on this one runner object, so the coroutines themselves
        /// hold no MonoBehaviour.
        /// </summary>
        private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        /// <summary>
        /// Category label passed to every entry in `Entries`.
        /// </summary>
        private const string HA = "My Hero Academia";

        /// <summary>
        /// Returns true when the action's name matches one of the 22 constants and false for any
        /// other name or for missing context, data or rig. Target-only cases still return true when
        /// the target is not alive, but they start nothing.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            if (a == null || c == null || c.data == null || c.data.mainRig == null) return false;
            // Called before the switch for every action name, including names that match nothing
            // below and casts that start no coroutine.
            MC_HeatGauge.Note(c, a.Name);
            DataHandler t = c.data.targetData;
            // Checked once here; the coroutines check again after each wait, because the target
            // can die while they run.
            bool hasT = MC_PFx.Alive(t);
            switch (a.Name)
            {
                case NPunches: R.StartCoroutine(Punches(c)); return true;
                case NAuto: if (hasT) R.StartCoroutine(Auto(c, t)); return true;
                case NPropel: R.StartCoroutine(Propel(c, t)); return true;
                case NGauntlet: R.StartCoroutine(Gauntlet(c, t)); return true;
                case NRam: if (hasT) R.StartCoroutine(Ram(c, t)); return true;
                case NBlastRush: if (hasT) R.StartCoroutine(BlastRush(c, t)); return true;
                // Passive cases run at once and add a component instead of starting a coroutine.
                case NSweat: Sweat(c.data); return true;
                case NSpinDodge: R.StartCoroutine(SpinDodge(c)); return true;
                case NBarrage: if (hasT) R.StartCoroutine(Barrage(c, t)); return true;
                // The return value is ignored here; `PlusUltra` keeps it to set the boost window.
                case NFlameBody: MC_HeatGauge.Wear(c.data); return true;
                case NLance: R.StartCoroutine(Lance(c, t)); return true;
                case NFireWall: R.StartCoroutine(FireWall(c, t)); return true;
                case NVanish: if (hasT) R.StartCoroutine(Vanish(c, t)); return true;
                case NFlight: if (hasT) R.StartCoroutine(Flight(c, t)); return true;
                case NPlusUltra: R.StartCoroutine(PlusUltra(c)); return true;
                case NArcs: Arcs(c.data); return true;
                case NDetroit100: R.StartCoroutine(Detroit100(c, t)); return true;
                case NOfa100: R.StartCoroutine(Ofa100(c)); return true;
                case NFloatDive: if (hasT) R.StartCoroutine(FloatDive(c, t)); return true;
                case NRicochet: if (hasT) R.StartCoroutine(Ricochet(c, t)); return true;
                case NWhipGrab: R.StartCoroutine(WhipGrab(c)); return true;
                case NDark: R.StartCoroutine(Dark(c)); return true;
            }
            // Unknown names fall through to false so the caller can tell the action was not
            // handled.
            return false;
        }

        // ------------------------------------------------ helpers
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward; }
        /// <summary>
        /// Falls back to a point 0.5 m ahead of and 0.3 m above the main rig when the unit has no
        /// right hand.
        /// </summary>
        private static Vector3 Hand(DataHandler d) { return d.rightHand != null ? d.rightHand.position : d.mainRig.position + d.mainRig.transform.forward * 0.5f + Vector3.up * 0.3f; }
        /// <summary>
        /// Aim point 0.25 m above the rig; blasts and beams target this instead of the rig origin.
        /// </summary>
        private static Vector3 Chest(DataHandler d) { return d.mainRig.position + Vector3.up * 0.25f; }
        /// <summary>
        /// Copies the colour with a new alpha.
        /// </summary>
        private static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }
        private static LineRenderer Line(Color a, Color b, float w0, float w1, int points) { return MC_Shiga8.Line(a, b, w0, w1, points); }
        /// <summary>
        /// Multiplies the two damage boosts together: the sweat component's `Power`, and ×1.5 while
        /// the current time is before the heat gauge's `plusUntil`. For example, sweat power 1.3
        /// inside a Plus Ultra window gives 1.3 × 1.5 = 1.95. With neither component it stays 1.
        /// </summary>
        private static float Power(MC_AbilityCtx c)
        {
            float p = 1f;
            if (c.data.unit != null)
            {
                MC_SweatBuild sb = c.data.unit.GetComponent<MC_SweatBuild>();
                if (sb != null) p *= sb.Power;
                MC_HeatGauge hg = c.data.unit.GetComponent<MC_HeatGauge>();
                if (hg != null && Time.time < hg.plusUntil) p *= 1.5f;
            }
            return p;
        }

        /// <summary>A hero blast: an inferno ball, a shock ring, debris and a crater.</summary>
        internal static void Blast(MC_AbilityCtx c, Vector3 at, float size, float dmg, float push, DataHandler skip = null)
        {
            MC_Fx3.Fireball(at, size, Boom);
            MC_FxPlus.Glow(at, new Color(1f, 0.95f, 0.75f), size * 1.3f, 0.12f, true);
            MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.2f, size * 1.6f, A(Boom, 0.7f), 0.3f);
            MC_Vfx.Burst(at, new Color(0.25f, 0.24f, 0.24f, 0.7f), 6, 2f, 0.6f, 1.2f, -0.2f, size * 0.5f);
            MC_Feel.Scar(MC_PFx.Ground(at), size * 0.5f, MC_Element.Fire);
            // The damage is the same for every foe in range; there is no falloff with distance.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, at, size + 0.5f))
                if (f != skip)
                    MC_AnimeKit.Hurt(c, f, dmg, Flat(f.mainRig.position - at) * push, push * 0.4f);
        }
        /// <summary>Fire a cataloged move from inside this kit.</summary>
        private static void Cast(MC_AbilityCtx c, string name)
        {
            // Runs the first catalog action whose name matches. If no name matches, nothing
            // happens, so a chained move that is missing from the catalog just fails to fire.
            foreach (AbAction a in MC_AbilityCatalog.Actions)
                if (a != null && a.Name == name) { MC_AnimeKit.RunNow(c.With(a), a); return; }
        }

        // ------------------------------------------------ 1
        private static IEnumerator Punches(MC_AbilityCtx c)
        {
            // Lasts at least 1 second and reaches at least 1 m, whatever the context holds.
            float until = Time.time + Mathf.Max(1f, c.duration);
            float reach = Mathf.Max(1f, c.radius);
            MC_FloatText.Show(c.data.mainRig.transform, "DIE!", Boom);
            while (Time.time < until && MC_PFx.Alive(c.data))
            {
                MC_Vfx.Burst(Hand(c.data), A(Boom, 0.9f), 2, 1.5f, 0.12f, 0.25f, 0.2f, 0.05f);
                // The target is read again on each pass, so the punches follow the unit when it
                // switches target.
                DataHandler t = c.data.targetData;
                // A punch fires only when the target is within reach + 0.6 m; with the default
                // reach of 2.2 that is 2.8 m.
                if (MC_PFx.Alive(t) && (t.mainRig.position - c.Pos).magnitude < reach + 0.6f)
                {
                    MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Punch, 0.05f, 1f, 0.15f);
                    // The blast lands 70% of the way from the hand to the target's chest.
                    Blast(c, Vector3.Lerp(Hand(c.data), Chest(t), 0.7f), 0.8f, c.amount * Power(c), 6f);
                    // A hit is followed by a 0.45 s gap. With no target in range, the loop polls
                    // every 0.15 s and only sparks the hand.
                    yield return new WaitForSeconds(0.45f);
                }
                else yield return new WaitForSeconds(0.15f);
            }
        }
        // ------------------------------------------------ 2: AP Shot
        private static IEnumerator Auto(MC_AbilityCtx c, DataHandler t)
        {
            // Fires 1 to 20 shots; range is at least 5 m.
            int n = Mathf.Clamp(c.count, 1, 20);
            float range = Mathf.Max(5f, c.radius);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Point, 0.15f, 1f, 0.2f * n, NAuto);
            // The root time covers the charge and every shot: 0.15 + 0.12 × n, so 6 shots root the
            // unit for 0.87 s.
            MC_AnimeKit.Root(c, 0.15f + 0.12f * n);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.15f));
            for (int i = 0; i < n && MC_PFx.Alive(c.data); i++)
            {
                // If the first target dies mid-volley, the remaining shots switch to the unit's
                // current target.
                DataHandler target = MC_PFx.Alive(t) ? t : c.data.targetData;
                Vector3 start = Hand(c.data) + c.data.mainRig.transform.forward * 0.3f;
                // Each shot aims at the chest with up to 0.3 m of random jitter; with no live
                // target it fires straight ahead for the full range.
                Vector3 aim = MC_PFx.Alive(target) ? Chest(target) + UnityEngine.Random.insideUnitSphere * 0.3f : start + c.data.mainRig.transform.forward * range;
                Vector3 dir = (aim - start).normalized;
                // Carries the beam 2 m past the aim point, but never beyond the range.
                aim = start + dir * Mathf.Min(range, (aim - start).magnitude + 2f);
                MC_FxPlus.Beam(new[] { start, aim }, Boom, 0.22f, 0.18f, 0.7f);
                MC_FxPlus.Beam(new[] { start, aim }, new Color(1f, 0.96f, 0.85f), 0.07f, 0.15f, 0.7f);
                MC_FxPlus.Glow(start, WhiteFire, 0.5f, 0.08f, true);
                // The sphere search covers the whole beam. The segment test then keeps only foes
                // within 0.8 m of the line, so the shot can pierce several units.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, (start + aim) * 0.5f, (aim - start).magnitude * 0.5f + 1f))
                    if (MC_AnimeKit.SegDist(f.mainRig.position, start, aim) < 0.8f)
                        MC_AnimeKit.Hurt(c, f, c.amount * Power(c), dir * 4f, 1f);
                MC_Fx3.Fireball(aim, 0.7f, Boom);
                MC_CamShake.Shake(0.08f, 0.08f);
                yield return new WaitForSeconds(0.12f);
            }
        }
        // ------------------------------------------------ 3
        private static IEnumerator Propel(MC_AbilityCtx c, DataHandler t)
        {
            // Leap distance is at least 3 m.
            float distMax = Mathf.Max(3f, c.radius);
            // A live target closer than 2 m makes this a getaway jump: it flies away instead of
            // toward the target, and there is no landing blast.
            bool away = MC_PFx.Alive(t) && (t.mainRig.position - c.Pos).magnitude < 2f;
            Vector3 dir;
            if (MC_PFx.Alive(t) && !away)
            {
                dir = Flat(t.mainRig.position - c.Pos);
                // The leap is shortened to the distance to the target, so it doesn't overshoot.
                distMax = Mathf.Min(distMax, (t.mainRig.position - c.Pos).magnitude);
            }
            else
            {
                Vector3 off = MC_PFx.Alive(t) ? Flat(c.Pos - t.mainRig.position) : -c.data.mainRig.transform.forward;
                // Turns the retreat about 35° to a random side (atan 0.7), so the jump goes away
                // and across rather than straight back.
                dir = (off + Vector3.Cross(Vector3.up, off) * (UnityEngine.Random.value < 0.5f ? 0.7f : -0.7f)).normalized;
            }
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Dash, 0.05f, 1f, 0.6f, NPropel);
            Vector3 back = c.Pos - dir * 0.6f;
            MC_Fx3.Fireball(back, 1f, Boom);
            MC_Fx3.FlameJet(back, -dir, 2.5f, 30f, Boom, 0.25f, 0.8f);
            MC_Waves.Ring(c.Feet, 1.5f, 0.2f, 0.5f);
            // Subtracts the current velocity so the result doesn't depend on how the unit was
            // already moving. A 10 m leap gives 18 horizontal plus 6 up.
            MC_UnitOps.Impulse(c.data, dir * distMax * 1.8f + Vector3.up * 6f - c.data.mainRig.velocity);
            float t0 = Time.time;
            // For 0.5 s it trails small fireballs behind the flight every 0.08 s.
            while (Time.time < t0 + 0.5f && MC_PFx.Alive(c.data))
            {
                MC_Fx3.Fireball(c.Pos - dir * 0.5f, 0.4f, Boom);
                yield return new WaitForSeconds(0.08f);
            }
            // The landing blast goes off 0.6 m ahead of where the unit is after the 0.5 s, not at
            // the target's position.
            if (!away && MC_PFx.Alive(c.data))
                Blast(c, c.Pos + dir * 0.6f, 1.6f, c.amount * Power(c), 10f);
        }
        // ------------------------------------------------ 4
        private static IEnumerator Gauntlet(MC_AbilityCtx c, DataHandler t)
        {
            // Direction is flattened, so the cone stays level even if the target is higher or
            // lower.
            Vector3 dir = MC_PFx.Alive(t) ? Flat(t.mainRig.position - c.Pos) : Flat(c.data.mainRig.transform.forward);
            float len = Mathf.Max(4f, c.radius);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Cast, 0.45f, 1f, 0.5f, NGauntlet);
            MC_AnimeKit.Root(c, 0.9f);
            MC_FloatText.Show(c.data.mainRig.transform, "*click*", new Color(0.9f, 0.9f, 0.9f));
            // Uses the charge time that `Charge` returns as the wind-up; during it the hand glow
            // grows by 2 per second.
            float w = MC_AnimeKit.Charge(c, 0.45f);
            float t0 = Time.time;
            while (Time.time < t0 + w && MC_PFx.Alive(c.data))
            {
                MC_FxPlus.Glow(Hand(c.data), WhiteFire, 0.4f + (Time.time - t0) * 2f, 0.08f, true);
                MC_Vfx.Burst(Hand(c.data), Boom, 3, 2f, 0.15f, 0.2f, 0f, 0.1f);
                yield return new WaitForSeconds(0.05f);
            }
            // A unit that dies while charging fires nothing.
            if (!MC_PFx.Alive(c.data)) yield break;
            // Aims again at release, so a target that moved during the charge is still hit.
            dir = MC_PFx.Alive(t) ? Flat(t.mainRig.position - c.Pos) : dir;
            Vector3 from = Hand(c.data);
            MC_HeroFx.ImpactFrame(from + dir * 2f, Boom, 1.2f);
            MC_CamShake.Shake(0.5f, 0.4f);
            MC_Fx3.FlameJet(from, dir, len, 28f, Boom, 0.5f, 2.2f);
            // Six fireballs along the cone, growing from about 1.17 at the first step to 3.0 at
            // the far end (0.8 + 2.2 × step / 6).
            for (int i = 1; i <= 6; i++)
            {
                float e = i / 6f;
                MC_Fx3.Fireball(from + dir * len * e, 0.8f + e * 2.2f, Boom);
            }
            // Recoil pushes the unit backward and slightly up.
            MC_UnitOps.Impulse(c.data, -dir * 8f + Vector3.up * 2f);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            // Keeps only foes ahead of the hand, closer than the length, and within 30° of the aim
            // on the flat. The set makes sure no foe is hit twice.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, from + dir * len * 0.5f, len * 0.6f + 1f))
            {
                Vector3 to = f.mainRig.position - from;
                float along = Vector3.Dot(to, dir);
                if (along <= 0f || along >= len || Vector3.Angle(Flat(to), dir) >= 30f || !hit.Add(f)) continue;
                // Damage falls linearly from full at the hand to 60% at the tip; a foe halfway
                // along takes 80%.
                MC_AnimeKit.Hurt(c, f, c.amount * Power(c) * Mathf.Lerp(1f, 0.6f, along / len), dir * 18f, 6f);
                // Every foe hit by the cone is also set burning.
                MC_AnimeKit.Burn(c, f, 15f, 2f);
            }
            MC_Feel.Embers(from + dir * len * 0.5f, len * 0.5f, 2f);
        }
        // ------------------------------------------------ 5
        private static IEnumerator Ram(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Slam, 0.15f, 1f, 0.35f, NRam);
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            MC_Fx3.FlameJet(c.Pos - dir * 0.5f, -dir, 3f, 30f, Boom, 0.3f, 1f);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.15f));
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;
            Vector3 from = c.Pos;
            // Closes the gap by teleporting to 1 m short of the target, but only when it is more
            // than 1.2 m away.
            if ((t.mainRig.position - from).magnitude > 1.2f)
                MC_UnitOps.Teleport(c.data, Flat(t.mainRig.position - from) * ((t.mainRig.position - from).magnitude - 1f));
            // A two-point streak from the start to the new position, removed after 0.25 s.
            var ln = Line(A(Boom, 0.9f), new Color(1f, 1f, 1f, 0f), 0.6f, 0.1f, 2);
            ln.SetPosition(0, from + Vector3.up * 0.3f);
            ln.SetPosition(1, c.Pos + Vector3.up * 0.3f);
            UnityEngine.Object.Destroy(ln.gameObject, 0.25f);
            MC_Vfx.HitStop(0.05f);
            // The blast centres on the target's chest with a radius of at least 1 m, so units near
            // the target are caught as well.
            Blast(c, Chest(t), Mathf.Max(1f, c.radius), c.amount * Power(c), 16f);
            MC_CamShake.Shake(0.3f, 0.25f);
            // Bounces the attacker back and up after the explosion.
            MC_UnitOps.Impulse(c.data, -dir * 6f + Vector3.up * 5f);
        }
        // ------------------------------------------------ 6
        private static IEnumerator BlastRush(MC_AbilityCtx c, DataHandler t)
        {
            // Always 2 to 12 hits; reach is at least 1.5 m.
            int n = Mathf.Clamp(c.count, 2, 12);
            float reach = Mathf.Max(1.5f, c.radius);
            // Gives up without doing anything when the target starts more than reach + 4 m away.
            if ((t.mainRig.position - c.Pos).magnitude > reach + 4f) yield break;
            // Each hit takes 0.08 + 0.12 = 0.2 s, so the root time covers all hits plus 0.3 s.
            MC_AnimeKit.Root(c, 0.2f * n + 0.3f);
            for (int i = 0; i < n && MC_PFx.Alive(c.data) && MC_PFx.Alive(t); i++)
            {
                float d = (t.mainRig.position - c.Pos).magnitude;
                // When the target has drifted out of reach, the unit teleports to 0.6 × reach from
                // it. With reach 3 and a 5 m gap, it moves 3.2 m and ends up 1.8 m away.
                if (d > reach) MC_UnitOps.Teleport(c.data, Flat(t.mainRig.position - c.Pos) * (d - reach * 0.6f));
                bool last = i == n - 1;
                MC_PoseLib.Play(c.data, last ? MC_PoseLib.Arch.Uppercut : MC_PoseLib.Arch.Punch, 0.04f, 1f, 0.12f);
                yield return new WaitForSeconds(0.08f);
                // Checks again after the swing delay, because the target may have died during it.
                if (!MC_PFx.Alive(t)) yield break;
                Vector3 fist = Vector3.Lerp(Hand(c.data), Chest(t), 0.7f);
                if (last)
                {
                    // The last hit does double damage from a blast 0.4 m lower, then throws the
                    // target upward.
                    Blast(c, fist - Vector3.up * 0.4f, 2f, c.amount * 2f * Power(c), 4f);
                    MC_UnitOps.Impulse(t, Vector3.up * 14f);
                    MC_CamShake.Shake(0.3f, 0.25f);
                }
                else { Blast(c, fist, 0.8f, c.amount * Power(c), 2f); MC_TimedBuff.For(t)?.Set("mc_stun", 0f, 0f, 0f, 0.25f); }
                yield return new WaitForSeconds(0.12f);
            }
        }
        // ------------------------------------------------ 7 (passive)
        private static void Sweat(DataHandler d)
        {
            // Adds the sweat component only once per unit; a second cast returns early and leaves
            // the existing build-up alone.
            if (d.unit == null || d.unit.GetComponent<MC_SweatBuild>() != null) return;
            d.unit.gameObject.AddComponent<MC_SweatBuild>().data = d;
        }
        // ------------------------------------------------ 8
        private static IEnumerator SpinDodge(MC_AbilityCtx c)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Spin, 0.02f, 1f, 0.4f, NSpinDodge);
            float r = Mathf.Max(1.5f, c.radius);
            // Dodges to a random side of the unit's facing.
            Vector3 side = Vector3.Cross(Vector3.up, c.data.mainRig.transform.forward) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
            MC_Fx3.Fireball(c.Pos - side * 0.6f, 1f, Boom);
            MC_UnitOps.Impulse(c.data, side * 10f + Vector3.up * 3f);
            float t0 = Time.time;
            while (Time.time < t0 + 0.35f && MC_PFx.Alive(c.data))
            {
                // The fireball circles the unit at 1400° per second, at 0.9 m, for the 0.35 s of
                // the dodge.
                float ang = (Time.time - t0) * 1400f;
                MC_Fx3.Fireball(c.Pos + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * 0.9f, 0.45f, Boom);
                // Enemy projectiles found within the radius are destroyed each 0.05 s tick while
                // the spin lasts.
                foreach (ProjectileHit ph in MC_PQ2.EnemyShots(c.Pos, r, c.data.unit.gameObject))
                {
                    if (ph == null) continue;
                    MC_Fx3.Fireball(ph.transform.position, 0.6f, Boom);
                    UnityEngine.Object.Destroy(ph.gameObject);
                }
                yield return new WaitForSeconds(0.05f);
            }
            // One damage pass at the end of the spin, pushing each foe outward.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, r))
                MC_AnimeKit.Hurt(c, f, c.amount * Power(c), Flat(f.mainRig.position - c.Pos) * 8f, 2f);
        }
        // ------------------------------------------------ 9
        private static IEnumerator Barrage(MC_AbilityCtx c, DataHandler t)
        {
            // Fires 4 to 40 blasts over at least 0.5 s.
            int n = Mathf.Clamp(c.count, 4, 40);
            float r = Mathf.Max(2f, c.radius);
            float secs = Mathf.Max(0.5f, c.duration);
            // The centre is fixed on the target's ground position at the start; blasts don't
            // follow the target afterward.
            Vector3 centre = MC_PFx.Ground(t.mainRig.position);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Lift, 0.2f, 1f, secs, NBarrage);
            MC_AnimeKit.Root(c, secs + 0.2f);
            MC_FloatText.Show(c.data.mainRig.transform, "CLUSTER!", Boom);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.2f));
            for (int i = 0; i < n && MC_PFx.Alive(c.data); i++)
            {
                // Random spot within the radius around the centre, 0.4 to 2.5 m above the ground.
                Vector3 spot = centre + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward * (UnityEngine.Random.value * r) + Vector3.up * UnityEngine.Random.Range(0.4f, 2.5f);
                MC_Vfx.Lightning(Hand(c.data), spot, A(Boom, 0.6f), 0.04f, 0.12f, 4, 0.2f);
                Blast(c, spot, UnityEngine.Random.Range(1.2f, 2f), c.amount * Power(c), 8f);
                // Shakes the camera on the first blast and every fourth after it, not on every
                // blast.
                if (i % 4 == 0) MC_CamShake.Shake(0.15f, 0.15f);
                // Spreads the blasts evenly over the duration; 16 blasts over 2 s gives one every
                // 0.125 s.
                yield return new WaitForSeconds(secs / n);
            }
            yield return new WaitForSeconds(0.3f);
            if (MC_PFx.Alive(c.data) && MC_PFx.Alive(c.data.targetData))
                Cast(c, "Howitzer Impact");
        }
        // ------------------------------------------------ 10
        private static IEnumerator Lance(MC_AbilityCtx c, DataHandler t)
        {
            // The lance aims in full 3D from hand to chest, so unlike the flattened moves it can
            // slant up or down.
            Vector3 dir = MC_PFx.Alive(t) ? (Chest(t) - Hand(c.data)).normalized : c.data.mainRig.transform.forward;
            float len = Mathf.Max(4f, c.radius);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Lance, 0.35f, 1f, 0.4f, NLance);
            MC_AnimeKit.Root(c, 0.75f);
            float w = MC_AnimeKit.Charge(c, 0.35f);
            float t0 = Time.time;
            while (Time.time < t0 + w && MC_PFx.Alive(c.data))
            {
                // Charge progress from 0 to 1; the small lower limit on `w` prevents a divide by
                // zero when the charge time is zero.
                float k = (Time.time - t0) / Mathf.Max(0.01f, w);
                Vector3 hand = Hand(c.data);
                for (int i = 0; i < 5; i++)
                {
                    // Five threads spaced 72° apart around the aim, spinning at 400° per second
                    // and closing in from 0.5 m to 0 as the charge ends.
                    Vector3 off = Quaternion.AngleAxis(i * 72f + Time.time * 400f, dir) * Vector3.Cross(dir, Vector3.up).normalized * (0.5f * (1f - k));
                    MC_Vfx.Lightning(hand + off, hand + dir * 1.2f, Fire, 0.05f, 0.08f, 4, 0.1f);
                }
                yield return new WaitForSeconds(0.05f);
            }
            if (!MC_PFx.Alive(c.data)) yield break;
            // Aims again at release, keeping the earlier direction if the target is gone.
            dir = MC_PFx.Alive(t) ? (Chest(t) - Hand(c.data)).normalized : dir;
            Vector3 a = Hand(c.data), b = a + dir * len;
            MC_FxPlus.Beam(new[] { a, b }, Fire, 0.55f, 0.4f, 0.7f);
            MC_FxPlus.Beam(new[] { a, b }, WhiteFire, 0.18f, 0.35f, 0.7f);
            MC_FxRework.FireRibbon(a, b, Vector3.Cross(dir, Vector3.up).normalized * 0.4f, Fire);
            MC_Fx3.Fireball(b, 1.4f, Fire);
            MC_CamShake.Shake(0.3f, 0.3f);
            // Hits foes within 1 m of the lance line and burns each for at least 0.5 s.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, (a + b) * 0.5f, len * 0.5f + 1f))
                if (MC_AnimeKit.SegDist(f.mainRig.position, a, b) < 1f)
                {
                    MC_AnimeKit.Hurt(c, f, c.amount * Power(c), dir * 10f, 2f);
                    MC_AnimeKit.Burn(c, f, 20f, Mathf.Max(0.5f, c.duration));
                }
        }
        // ------------------------------------------------ 11
        private static IEnumerator FireWall(MC_AbilityCtx c, DataHandler t)
        {
            // The wall stands 60% of the way toward the target, on the ground; with no target it
            // goes 4 m in front of the unit's feet.
            Vector3 centre = MC_PFx.Alive(t) ? MC_PFx.Ground(Vector3.Lerp(c.Pos, t.mainRig.position, 0.6f)) : c.Feet + c.data.mainRig.transform.forward * 4f;
            // The wall runs along `side`, across the approach line; `fwd` is the direction hit
            // foes are pushed.
            Vector3 fwd = Flat(centre - c.Pos), side = Vector3.Cross(Vector3.up, fwd);
            float len = Mathf.Max(3f, c.radius), secs = Mathf.Max(1f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Throw, 0.15f, 1f, 0.4f, NFireWall);
            yield return new WaitForSeconds(MC_AnimeKit.Charge(c, 0.15f));
            // About one pillar per 1.2 m, limited to 3–20; a 10 m wall gives round(8.33) = 8. The
            // minimum of 3 keeps the spacing division below above zero.
            int pillars = Mathf.Clamp(Mathf.RoundToInt(len / 1.2f), 3, 20);
            for (int i = 0; i < pillars; i++)
            {
                // Spreads the pillars evenly from one end of the wall to the other.
                Vector3 s = MC_PFx.Ground(centre + side * Mathf.Lerp(-len * 0.5f, len * 0.5f, i / (float)(pillars - 1)));
                MC_FxPlus.Pillar(s, Fire, 0.6f, 3.2f, secs);
                MC_Fx3.FlameJet(s, Vector3.up, 3f, 15f, Fire, secs, 0.8f);
            }
            MC_Feel.Scar(centre, len * 0.3f, MC_Element.Fire);
            float until = Time.time + secs;
            // Keeps burning for the full duration as long as the data exists; it doesn't check
            // whether the caster is alive.
            while (Time.time < until && c.data != null)
            {
                // Every 0.25 s, foes within 1 m of the wall line take 25% of the amount. With the
                // default 40 that is 10 per tick, or 40 per second before `Power`.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, centre, len * 0.5f + 1f))
                    if (MC_AnimeKit.SegDist(f.mainRig.position, centre - side * len * 0.5f, centre + side * len * 0.5f) < 1f)
                    {
                        MC_AnimeKit.Hurt(c, f, c.amount * Power(c) * 0.25f, -Flat(f.mainRig.position - centre) * 0f + fwd * 3f, 1f);
                        MC_AnimeKit.Burn(c, f, 10f, 1.5f);
                    }
                yield return new WaitForSeconds(0.25f);
            }
        }
        // ------------------------------------------------ 12
        private static IEnumerator Vanish(MC_AbilityCtx c, DataHandler t)
        {
            // Fails when the target is farther than the reach (at least 3 m) plus 2 m.
            if ((t.mainRig.position - c.Pos).magnitude > Mathf.Max(3f, c.radius) + 2f) yield break;
            MC_Fx3.FlameJet(c.Pos, -c.data.mainRig.transform.forward, 3f, 40f, Fire, 0.2f, 1.2f);
            MC_Fx3.Fireball(c.Pos, 1.2f, Fire);
            // The landing point is 1.2 m past the target along the approach line, so the unit ends
            // up behind it.
            Vector3 from = c.Pos, behind = t.mainRig.position + Flat(t.mainRig.position - c.Pos) * 1.2f;
            MC_UnitOps.Teleport(c.data, behind - c.Pos);
            MC_FxRework.FireRibbon(from, behind, Vector3.up * 0.5f, Fire);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Punch, 0.02f, 1f, 0.25f, NVanish);
            yield return new WaitForSeconds(0.06f);
            // The strike waits 0.06 s, and both units must still be alive after the wait.
            if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
            // The push is taken from the new position behind the target, so the blow knocks it
            // away from that side.
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            MC_Vfx.HitStop(0.06f);
            MC_Fx3.Punch(Chest(t), dir, Fire, 1.4f);
            MC_Fx3.Fireball(Chest(t) + dir * 0.8f, 1.3f, Fire);
            // Only the single target is damaged and burned; there is no area damage.
            MC_AnimeKit.Hurt(c, t, c.amount * Power(c), dir * 14f, 4f);
            MC_AnimeKit.Burn(c, t, 20f, 2f);
            MC_CamShake.Shake(0.25f, 0.2f);
        }
        // ------------------------------------------------ 13
        private static IEnumerator Flight(MC_AbilityCtx c, DataHandler t)
        {
            // Flies at most the distance setting (at least 3 m), and stops 1.5 m short of the
            // target. A target 5 m away with the default 12 m gives 3.5 m.
            float dist = Mathf.Min(Mathf.Max(3f, c.radius), (t.mainRig.position - c.Pos).magnitude - 1.5f);
            // No flight when it would cover less than 1 m, for example when the target is already
            // within 2.5 m.
            if (dist < 1f) yield break;
            Vector3 dir = Flat(t.mainRig.position - c.Pos), from = c.Pos, to = from + dir * dist;
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Fly, 0.05f, 1f, 0.7f, NFlight);
            MC_FxPlus.Flames(c.data.mainRig.transform, Fire, 0.8f, 110f, 1.6f, 0.5f, 0.6f);
            float secs = 0.6f, t0 = Time.time, nextScorch = 0f;
            while (Time.time < t0 + secs && MC_PFx.Alive(c.data))
            {
                float k = (Time.time - t0) / secs;
                // Straight line from start to end, plus a sine hop that peaks 2.5 m up halfway
                // through the 0.6 s flight.
                Vector3 p = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 2.5f;
                // Moves by an offset from the current position each frame, after passing it
                // through `SafeOffset`.
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, p - c.Pos));
                MC_Fx3.FlameJet(c.Pos, Vector3.down - dir * 0.6f, 2.5f, 20f, Fire, 0.1f, 0.7f);
                // Scorches the ground under the unit every 0.1 s. Each scorch deals 10% of the
                // amount to foes within 1.5 m, which adds up to the full amount per second.
                if (Time.time > nextScorch)
                {
                    nextScorch = Time.time + 0.1f;
                    Vector3 g = MC_PFx.Ground(c.Pos);
                    MC_Feel.Scar(g, 0.6f, MC_Element.Fire);
                    foreach (DataHandler f in MC_AnimeKit.Foes(c, g, 1.5f)) { MC_AnimeKit.Hurt(c, f, c.amount * Power(c) * 0.1f, Vector3.zero, 0f); MC_AnimeKit.Burn(c, f, 10f, 1.5f); }
                }
                yield return null;
            }
        }
        // ------------------------------------------------ 14
        private static IEnumerator PlusUltra(MC_AbilityCtx c)
        {
            float secs = Mathf.Max(1f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Idle, 0.3f, 1f, 0.8f, NPlusUltra);
            MC_AnimeKit.Root(c, 0.6f);
            MC_FloatText.Show(c.data.mainRig.transform, "PLUS ULTRA", WhiteFire);
            // `Wear` returns the gauge; writing `plusUntil` starts the window in which `Power`
            // gives ×1.5.
            MC_HeatGauge hg = MC_HeatGauge.Wear(c.data);
            if (hg != null) hg.plusUntil = Time.time + secs;
            MC_FxPlus.Flames(c.data.mainRig.transform, Fire, secs, 120f, 2.8f, 0.7f, 0.7f);
            MC_FxPlus.Pillar(c.Feet, Fire, 1.2f, 6f, 0.8f);
            MC_Feel.Haze(c.data.mainRig.transform, Fire, secs, 2.5f);
            MC_Waves.Ring(c.Feet, 3f, 0.4f, 0.6f);
            // Timed buff on the unit for the same length as the damage window.
            MC_TimedBuff.For(c.data)?.Set("endeavor_plus", 1.1f, 0.35f, 0f, secs);
            // Everything happens at once; the coroutine ends on its first step.
            yield break;
        }
        // ------------------------------------------------ Deku: Arcs
        private static void Arcs(DataHandler d)
        {
            // Same once-per-unit rule as `Sweat`, using the arcs component.
            if (d.unit == null || d.unit.GetComponent<MC_CowlArcs>() != null) return;
            d.unit.gameObject.AddComponent<MC_CowlArcs>().data = d;
        }
        /// <summary>
        /// Shared impact effect whose hit stop, shake, glow, streak count and lightning count all
        /// grow with `big`. At 1.2 it draws 25 streaks and 4 bolts; at 0.6, 16 streaks and 3 bolts.
        /// </summary>
        private static void DekuHit(Vector3 at, Vector3 dir, float big)
        {
            MC_Vfx.HitStop(0.03f + 0.06f * big);
            MC_CamShake.Shake(0.12f * big, 0.12f + 0.15f * big);
            MC_FxPlus.Glow(at, Color.white, 1f + big * 1.4f, 0.15f, true);
            MC_FxPlus.Glow(at, A(Green, 0.8f), 0.8f + big, 0.3f, false);
            MC_FxPlus.Streaks(at, Green, Mathf.RoundToInt(8f + 14f * big), 9f, 0.3f, 0.07f, 0.3f);
            for (int i = 0; i < 2 + Mathf.RoundToInt(big * 2f); i++)
                MC_Vfx.Lightning(at, at + UnityEngine.Random.onUnitSphere * (0.8f + big), Green, 0.05f, 0.15f, 5, 0.35f);
            // Falls back to forward when the direction is near zero.
            MC_Fx3.Punch(at, dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward, Green, 0.6f + 0.7f * big);
        }

        /// <summary>
        /// These strings are matched in `Run`, registered in `Entries`, passed as the last argument
        /// of `MC_PoseLib.Play` and looked up by `Cast`, so changing one changes all of these
        /// together.
        /// </summary>
        public const string NPunches = "Explosion Punches", NAuto = "AP Shot: Auto Cannon", NPropel = "Explosion Propulsion", NGauntlet = "Grenade Gauntlet", NRam = "Explode Kill", NBlastRush = "Blast Rush", NSweat = "Sweat Buildup", NSpinDodge = "Spinning Blast Dodge",
                       NBarrage = "Cluster Barrage", NFlameBody = "Flame Hero Body", NLance = "Hell Spider Lance", NFireWall = "Fire Wall", NVanish = "Vanishing Fist", NFlight = "Flame Flight", NPlusUltra = "Plus Ultra Burn", NArcs = "Full Cowl Arcs",
                       NDetroit100 = "100% Detroit Smash", NOfa100 = "One For All 100%", NFloatDive = "Float Dive", NRicochet = "Fa Jin Ricochet", NWhipGrab = "Blackwhip Grab", NDark = "Dark Deku";
        private static IEnumerator Detroit100(MC_AbilityCtx c, DataHandler t)
        {
            // Reach is at least 3 m.
            float reach = Mathf.Max(3f, c.radius);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Punch, 0.55f, 1f, 0.6f, NDetroit100);
            MC_AnimeKit.Root(c, 1f);
            MC_FloatText.Show(c.data.mainRig.transform, "DETROIT SMASH!!", Green);
            // During the charge, lightning and glow grow with progress `k`. The 0.05 lower limit
            // on `w` keeps `k` finite when the charge time is zero.
            float w = MC_AnimeKit.Charge(c, 0.55f);
            float t0 = Time.time;
            while (Time.time < t0 + w && MC_PFx.Alive(c.data))
            {
                float k = (Time.time - t0) / Mathf.Max(0.05f, w);
                Vector3 hand = Hand(c.data);
                for (int i = 0; i < 3; i++) MC_Vfx.Lightning(hand, hand + UnityEngine.Random.onUnitSphere * (0.5f + k * 0.5f), Green, 0.04f, 0.1f, 4, 0.25f);
                if (UnityEngine.Random.value < 0.4f) MC_Vfx.Lightning(hand, Chest(c.data), new Color(1f, 0.25f, 0.2f, 0.8f), 0.025f, 0.12f, 5, 0.12f);
                Vector3 hPt = hand + UnityEngine.Random.onUnitSphere * 1.8f;
                MC_FxPlus.Beam(new[] { hPt, Vector3.Lerp(hPt, hand, 0.7f) }, new Color(0.9f, 1f, 0.95f, 0.5f), 0.03f, 0.1f, 0.7f);
                MC_FxPlus.Glow(hand, A(Green, 0.6f), 0.5f + k * 1.2f, 0.08f, true);
                MC_CamShake.Shake(0.02f + 0.06f * k, 0.08f);
                yield return new WaitForSeconds(0.05f);
            }
            if (!MC_PFx.Alive(c.data)) yield break;
            // Reads the unit's current target again, since the one passed in may have died or
            // changed during the charge.
            t = c.data.targetData;
            Vector3 dir = MC_PFx.Alive(t) ? Flat(t.mainRig.position - c.Pos) : Flat(c.data.mainRig.transform.forward);
            Vector3 from = Hand(c.data);
            MC_HeroFx.ImpactFrame(from + dir * 2f, Green, 1.4f);
            MC_Vfx.HitStop(0.12f);
            MC_CamShake.Shake(0.7f, 0.6f);
            MC_CamShake.FovPunch(-12f, 0.5f);
            MC_FxPlus.Glow(from, Color.white, 4f, 0.2f, true);
            // The rings are drawn in the upright plane across the aim (side and up), so they face
            // along the smash.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // Ten rings along the reach, growing in radius from 1.06 to 3.4 (0.8 + 2.6 × i / 10).
            for (int i = 1; i <= 10; i++)
            {
                float k = i / 10f;
                Vector3 front = from + dir * reach * k;
                float rad = 0.8f + k * 2.6f;
                // 17 points cover a full turn of 16 segments; the first and last points are the
                // same, which closes the loop.
                var pts = new Vector3[17];
                for (int p = 0; p < pts.Length; p++)
                {
                    float ang = p * Mathf.PI * 2f / (pts.Length - 1);
                    pts[p] = front + (side * Mathf.Cos(ang) + Vector3.up * Mathf.Sin(ang)) * rad;
                }
                MC_FxPlus.Beam(pts, new Color(0.9f, 1f, 0.95f, 0.6f), 0.14f, 0.35f, 0.7f);
                MC_Waves.Ring(front, 1f + k * 3f, 0.3f, 0.8f);
                MC_Vfx.Burst(front, new Color(0.9f, 1f, 0.95f, 0.6f), 10, 6f, 0.5f, 0.5f, 0f, 0.6f + k);
                MC_Vfx.Lightning(front, front + UnityEngine.Random.onUnitSphere * 2f, Green, 0.05f, 0.2f, 5, 0.4f);
            }
            MC_HeroFx.Trench(c.Feet + dir, c.Feet + dir * reach, 2f, A(Green, 0.5f));
            MC_Rocks.Burst(c.Feet + dir * reach * 0.5f, 18, 9f, 0.3f);
            foreach (DataHandler f in MC_AnimeKit.Foes(c, from + dir * reach * 0.5f, reach * 0.6f + 1.5f))
            {
                Vector3 to = f.mainRig.position - from;
                float along = Vector3.Dot(to, dir);
                // Keeps foes from 0.5 m behind the hand to 1 m past the reach, within 35° of the
                // aim on the flat.
                if (along <= -0.5f || along >= reach + 1f || Vector3.Angle(Flat(to), dir) >= 35f) continue;
                // Damage is the plain amount; this move does not read `Power`.
                MC_AnimeKit.Hurt(c, f, c.amount, dir * 30f, 10f);
                MC_FxPlus.Streaks(Chest(f), Color.white, 12, 10f, 0.3f, 0.06f, 0.2f);
            }
            // Reads the duration value as a percentage of max health and never takes more than
            // health − 1. With 8% of 1000 the cost is 80; at 50 health it is 49.
            float hpCost = Mathf.Min(Mathf.Max(0f, c.duration) / 100f * c.data.maxHealth, c.data.health - 1f);
            // Skips the self-damage and its effects when the cost is zero or less, for example at
            // 1 health.
            if (hpCost > 0f)
            {
                MC_PFx.Damage(c.data, hpCost, Vector3.up);
                MC_Vfx.Burst(Hand(c.data), new Color(0.45f, 0.1f, 0.35f, 0.9f), 14, 1.5f, 0.12f, 0.6f, 0.6f, 0.15f);
                MC_FloatText.Show(c.data.mainRig.transform, "*crack*", new Color(0.6f, 0.2f, 0.5f));
            }
        }
        private static IEnumerator Ofa100(MC_AbilityCtx c)
        {
            float secs = Mathf.Max(1f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Idle, 0.4f, 1f, 0.5f, NOfa100);
            MC_AnimeKit.Root(c, 0.5f);
            // Short wind-up, and the boost starts only if the unit survives it.
            yield return new WaitForSeconds(0.35f);
            if (!MC_PFx.Alive(c.data)) yield break;
            MC_FloatText.Show(c.data.mainRig.transform, "100%", Green);
            MC_TimedBuff.For(c.data)?.Set("deku_100", 1.5f, 0.6f, 0f, secs);
            MC_Waves.Ring(c.Feet, 3f, 0.3f, 0.7f);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 4f, Green, 0.4f);
            MC_FxPlus.Glow(Chest(c.data), A(Green, 0.6f), 2.4f, 0.3f, true);
            MC_Vfx.HitStop(0.06f);
            MC_CamShake.Shake(0.2f, 0.3f);
            // The body tint runs as its own coroutine on the runner, for the same length as the
            // buff.
            if (c.data.unit != null) R.StartCoroutine(MC_FxPlus.TintBody(c.data.unit, Green, secs, 0.25f, 5f, 0.4f));
            float until = Time.time + secs;
            // The first health cost comes 1 s in; after that, once per second.
            float nextHurt = Time.time + 1f, nextGhost = 0f;
            while (Time.time < until && MC_PFx.Alive(c.data))
            {
                Vector3 at = c.Pos + UnityEngine.Random.insideUnitSphere * 0.5f;
                MC_Vfx.Lightning(at, at + UnityEngine.Random.onUnitSphere * 0.9f, Green, 0.05f, 0.12f, 5, 0.3f);
                // Leaves an after-image at most every 0.12 s, and only while the rig moves faster
                // than 3 m/s (squared speed over 9).
                if (Time.time > nextGhost && c.data.unit != null && c.data.mainRig.velocity.sqrMagnitude > 9f)
                {
                    nextGhost = Time.time + 0.12f;
                    MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, A(Green, 0.35f), 0.25f);
                }
                if (Time.time > nextHurt)
                {
                    nextHurt = Time.time + 1f;
                    // Each tick costs 1.5% of max health, limited so at least 1 health remains; at
                    // 1 health or less nothing is taken.
                    float cost = Mathf.Min(c.data.maxHealth * 0.015f, c.data.health - 1f);
                    if (cost > 0f) { MC_PFx.Damage(c.data, cost, Vector3.up); MC_Vfx.Burst(Chest(c.data), new Color(0.45f, 0.1f, 0.35f, 0.8f), 4, 1f, 0.1f, 0.4f, 0.4f, 0.2f); }
                }
                yield return new WaitForSeconds(0.06f);
            }
        }
        private static IEnumerator FloatDive(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Dash, 0.05f, 1f, 0.6f, NFloatDive);
            // Four large grey bursts at the feet.
            for (int i = 0; i < 4; i++) MC_Vfx.Burst(c.Feet + Vector3.up * 0.5f, new Color(0.75f, 0.75f, 0.78f, 0.75f), 22, 2.5f, 1.4f, 2.5f, -0.1f, 1.5f);
            // Launches straight up at 12, with the current velocity cancelled first.
            MC_UnitOps.Impulse(c.data, Vector3.up * 12f - c.data.mainRig.velocity);
            float t0 = Time.time;
            while (Time.time < t0 + 0.55f && MC_PFx.Alive(c.data))
            {
                // After 0.35 s, each frame removes 60% of the current velocity so the unit hangs
                // near the top until 0.55 s.
                if (Time.time > t0 + 0.35f)
                {
                    MC_UnitOps.Impulse(c.data, -c.data.mainRig.velocity * 0.6f);
                    MC_FxPlus.Glow(c.Pos, new Color(0.9f, 0.85f, 1f, 0.3f), 1.2f, 0.1f, false);
                }
                yield return null;
            }
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t)) yield break;
            // The landing spot is fixed on the target's ground position when the dive starts.
            Vector3 top = c.Pos, land = MC_PFx.Ground(t.mainRig.position);
            MC_FxPlus.Shockwave(land, Mathf.Max(1.5f, c.radius), 0.4f, Green, 0.25f);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Fly, 0.02f, 1f, 0.4f);
            t0 = Time.time;
            while (Time.time < t0 + 0.22f && MC_PFx.Alive(c.data))
            {
                float k = (Time.time - t0) / 0.22f;
                // Squared progress makes the dive start slowly and speed up; it ends 1 m above the
                // landing spot.
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, Vector3.Lerp(top, land + Vector3.up, k * k) - c.Pos));
                MC_Vfx.Lightning(c.Pos, c.Pos + Vector3.up * 1.5f + UnityEngine.Random.insideUnitSphere, Green, 0.05f, 0.1f, 4, 0.3f);
                if (c.data.unit != null && UnityEngine.Random.value < 0.5f) MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, A(Green, 0.35f), 0.2f);
                yield return null;
            }
            if (!MC_PFx.Alive(c.data)) yield break;
            float radius = Mathf.Max(1.5f, c.radius);
            DekuHit(land + Vector3.up * 0.5f, Vector3.down, 1.2f);
            MC_Vfx.Crater(land, radius * 0.6f);
            MC_Waves.Ring(land, radius, 0.4f, 1f);
            MC_FxPlus.Shockwave(land, 0.3f, radius * 1.5f, A(Green, 0.8f), 0.45f);
            MC_Rocks.Burst(land, 14, 8f, 0.3f);
            MC_Vfx.Burst(land + Vector3.up * 0.3f, new Color(0.75f, 0.75f, 0.78f, 0.7f), 24, 5f, 1f, 1f, 0f, radius * 0.5f);
            MC_CamShake.Shake(0.45f, 0.35f);
            // The original target takes the full amount and other foes in the radius take 60%, all
            // pushed outward from the landing point.
            foreach (DataHandler f in MC_AnimeKit.Foes(c, land, radius))
                MC_AnimeKit.Hurt(c, f, f == t ? c.amount : c.amount * 0.6f, Flat(f.mainRig.position - land) * 12f, 6f);
        }
        private static IEnumerator Ricochet(MC_AbilityCtx c, DataHandler t)
        {
            // Bounces 1 to 10 times; hop range is at least 3 m.
            int n = Mathf.Clamp(c.count, 1, 10);
            float range = Mathf.Max(3f, c.radius);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Slam, 0.3f, 1f, 0.3f, NRicochet);
            float w = MC_AnimeKit.Charge(c, 0.3f);
            float t0 = Time.time;
            while (Time.time < t0 + w && MC_PFx.Alive(c.data))
            {
                MC_Vfx.Lightning(c.Feet + Vector3.up * 0.3f, c.Pos, Green, 0.05f, 0.08f, 6, 0.4f);
                MC_FxPlus.Glow(c.Feet + Vector3.up * 0.2f, A(Green, 0.5f), 0.8f, 0.08f, false);
                yield return new WaitForSeconds(0.05f);
            }
            // Every foe already struck goes into this set, so the chain never returns to one.
            var done = new HashSet<DataHandler>();
            DataHandler cur = t;
            // The chain stops early when the unit dies or no next foe is found (`cur` becomes
            // null).
            for (int i = 0; i < n && MC_PFx.Alive(c.data) && MC_PFx.Alive(cur); i++)
            {
                done.Add(cur);
                Vector3 from = c.Pos;
                Vector3 dir = Flat(cur.mainRig.position - from);
                MC_Vfx.Crater(MC_PFx.Ground(from), 0.5f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(from), 0.2f, 1.6f, A(Green, 0.7f), 0.25f);
                // Lands 0.8 m short of the current foe, on the unit's side.
                Vector3 land = cur.mainRig.position - dir * 0.8f;
                LineRenderer trail = Line(A(Green, 0.9f), new Color(1f, 1f, 1f, 0f), 0.35f, 0.05f, 8);
                float h0 = Time.time; int pts = 0;
                // Each hop takes 0.12 s along an arc that peaks 1.2 m up, and records up to 8
                // trail points.
                while (Time.time < h0 + 0.12f && MC_PFx.Alive(c.data))
                {
                    float k = (Time.time - h0) / 0.12f;
                    Vector3 p = Vector3.Lerp(from, land, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.2f;
                    MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, p - c.Pos));
                    if (trail != null && pts < 8) { trail.positionCount = pts + 1; trail.SetPosition(pts, c.Pos); pts++; }
                    yield return null;
                }
                if (trail != null) UnityEngine.Object.Destroy(trail.gameObject, 0.25f);
                if (!MC_PFx.Alive(c.data)) yield break;
                MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Spin, 0.01f, 1f, 0.15f);
                // The hit lands only if the foe is still within 2.2 m after the hop, so a foe that
                // got away is skipped but still counts as done.
                if (MC_PFx.Alive(cur) && (cur.mainRig.position - c.Pos).magnitude < 2.2f)
                {
                    MC_AnimeKit.Hurt(c, cur, c.amount, dir * 9f, 6f);
                    DekuHit(Chest(cur), dir, 0.6f);
                }
                MC_Waves.Ring(MC_PFx.Ground(c.Pos), 1.2f, 0.2f, 0.6f);
                DataHandler next = null;
                // Starting `best` at the range means only foes strictly closer than the range are
                // chosen.
                float best = range;
                // The search starts at the foe just hit, or at the unit if that foe has no rig.
                Vector3 from2 = cur != null && cur.mainRig != null ? cur.mainRig.position : c.Pos;
                foreach (DataHandler f in MC_AnimeKit.Foes(c, from2, range))
                {
                    float dd = (f.mainRig.position - from2).magnitude;
                    if (!done.Contains(f) && dd < best) { best = dd; next = f; }
                }
                cur = next;
                yield return new WaitForSeconds(0.1f);
            }
        }
        private static IEnumerator WhipGrab(MC_AbilityCtx c)
        {
            float reach = Mathf.Max(3f, c.radius);
            // Grabs the 1–6 nearest foes within reach; a grab with no foes in reach ends at once.
            var grabbed = MC_AnimeKit.NearestFoes(c, Mathf.Clamp(c.count, 1, 6), reach);
            if (grabbed.Count == 0) yield break;
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Point, 0.15f, 1f, 0.8f, NWhipGrab);
            yield return new WaitForSeconds(0.12f);
            // One tendril per grabbed foe; the same index links the line to its foe.
            var ls = new List<LineRenderer>();
            foreach (DataHandler f in grabbed)
                ls.Add(Line(new Color(0.03f, 0.03f, 0.04f), new Color(0.1f, 0.3f, 0.15f, 0.7f), 0.12f, 0.03f, 12));
            float t0 = Time.time, hitAt = -1f;
            while (Time.time < t0 + 1f && MC_PFx.Alive(c.data))
            {
                // The tendril grows to full length over 0.18 s.
                float k = Mathf.Clamp01((Time.time - t0) / 0.18f);
                Vector3 hand = Hand(c.data);
                bool any = false;
                for (int i = 0; i < grabbed.Count; i++)
                {
                    DataHandler f = grabbed[i];
                    // A tendril whose foe has died is destroyed and then skipped on later frames.
                    if (!MC_PFx.Alive(f) || ls[i] == null) { if (ls[i] != null) UnityEngine.Object.Destroy(ls[i].gameObject); continue; }
                    Vector3 to = Chest(f);
                    Vector3 perp = Vector3.Cross(Flat(to - hand), Vector3.up);
                    // The wave is wide (0.35) while reaching out and tighter (0.12) once the grab
                    // has landed.
                    float droop = hitAt > 0f ? 0.12f : 0.35f;
                    for (int p = 0; p < 12; p++)
                    {
                        // The 12 points stop at the current growth; a sine wobble across the line,
                        // zero at both ends, makes it writhe.
                        float fr = p / 11f * k;
                        ls[i].SetPosition(p, Vector3.Lerp(hand, to, fr) + perp * Mathf.Sin(fr * 12f + Time.time * 22f + i * 2f) * droop * Mathf.Sin(fr * Mathf.PI));
                    }
                    if (UnityEngine.Random.value < 0.35f)
                    {
                        Vector3 on = Vector3.Lerp(hand, to, UnityEngine.Random.value * k);
                        MC_Vfx.Lightning(on, on + UnityEngine.Random.onUnitSphere * 0.3f, Green, 0.03f, 0.08f, 3, 0.1f);
                    }
                    // Pulling starts 0.12 s after the hit, at up to 20 m/s on the flat, clamped so
                    // a foe stops 1.3 m from the unit rather than on top of it.
                    if (hitAt > 0f && Time.time > hitAt + 0.12f)
                    {
                        Vector3 toC = c.Pos - f.mainRig.position;
                        if (toC.magnitude > 1.5f)
                        {
                            any = true;
                            MC_UnitOps.Move(f, Vector3.ClampMagnitude(Flat(toC) * 20f * Time.deltaTime, toC.magnitude - 1.3f));
                        }
                    }
                    else any = true;
                }
                // Runs once, at full length: every live grabbed foe takes the damage and a 0.9 s
                // stun.
                if (k >= 1f && hitAt < 0f)
                {
                    hitAt = Time.time;
                    foreach (DataHandler f in grabbed)
                        if (MC_PFx.Alive(f))
                        {
                            MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 0f);
                            MC_TimedBuff.For(f)?.Set("mc_stun", 0f, 0f, 0f, 0.9f);
                            MC_FxPlus.Glow(Chest(f), A(Green, 0.8f), 1f, 0.15f, true);
                        }
                    MC_Vfx.HitStop(0.05f);
                    MC_CamShake.Shake(0.12f, 0.2f);
                }
                // Ends when every live foe is within 1.5 m, or after 1 s at most.
                if (hitAt > 0f && !any) break;
                yield return null;
            }
            // Removes every remaining tendril however the loop ended.
            foreach (LineRenderer ln in ls) if (ln != null) UnityEngine.Object.Destroy(ln.gameObject);
        }
        private static IEnumerator Dark(MC_AbilityCtx c)
        {
            // Lasts at least 2 seconds.
            float secs = Mathf.Max(2f, c.duration);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Idle, 0.5f, 1f, 0.8f, NDark);
            MC_AnimeKit.Root(c, 0.6f);
            MC_FloatText.Show(c.data.mainRig.transform, "...", Green);
            yield return new WaitForSeconds(0.4f);
            if (!MC_PFx.Alive(c.data)) yield break;
            MC_TimedBuff.For(c.data)?.Set("deku_dark", 1.4f, 0.4f, 0.1f, secs);
            MC_FxPlus.Puffs(c.data.mainRig.transform, Smoke, secs, 26f, 0.9f, 0.8f);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 4f, new Color(0.05f, 0.08f, 0.05f), 0.5f);
            MC_Vfx.Burst(c.Pos, Smoke, 30, 3f, 1f, 1.2f, -0.2f, 0.8f);
            MC_CamShake.Shake(0.15f, 0.3f);
            if (c.data.unit != null) R.StartCoroutine(MC_FxPlus.TintBody(c.data.unit, new Color(0.08f, 0.12f, 0.08f), secs, 0.45f, 0f, 0.1f));
            float until = Time.time + secs;
            // Cycles through these three moves by name through `Cast`; "Smokescreen" must be in
            // the catalog or that step does nothing.
            string[] chain = { NWhipGrab, NRicochet, "Smokescreen" };
            int step = 0;
            // The first chained move comes 0.6 s after the form starts, then one every 2.2 s. Over
            // 10 s that casts WhipGrab, Ricochet, Smokescreen, WhipGrab, Ricochet.
            float nextMove = Time.time + 0.6f, nextGhost = 0f;
            while (Time.time < until && MC_PFx.Alive(c.data))
            {
                Vector3 at = c.Pos + UnityEngine.Random.insideUnitSphere * 0.5f;
                MC_Vfx.Lightning(at, at + UnityEngine.Random.onUnitSphere * 0.8f, Green, 0.04f, 0.1f, 4, 0.3f);
                if (Time.time > nextGhost && c.data.unit != null && c.data.mainRig.velocity.sqrMagnitude > 6f)
                {
                    nextGhost = Time.time + 0.15f;
                    MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, new Color(0.05f, 0.1f, 0.05f, 0.5f), 0.3f);
                }
                // Chained moves fire only while the unit has a live target; the timer waits
                // otherwise.
                if (Time.time > nextMove && MC_PFx.Alive(c.data.targetData))
                {
                    nextMove = Time.time + 2.2f;
                    // `step` keeps counting and the modulo wraps it through the chain.
                    Cast(c, chain[step % chain.Length]);
                    step++;
                }
                yield return new WaitForSeconds(0.08f);
            }
        }

        /// <summary>
        /// Each entry gives name, category, aim type, description, then up to four label/value
        /// pairs. The labels line up with how the coroutines read amount, radius, duration and
        /// count; for example, Detroit's third value 8 is read as `duration`, meaning 8% of max
        /// health.
        /// </summary>
        public static readonly AbAction[] Entries =
        {
            MC_AnimeKit.A(NPunches, HA, AbAim.Self, "Bakugo: every swing pops a blast at whoever is in front of him for a while.", "Damage per blast", 35f, "Reach (m)", 2.2f, "Lasts (s)", 8f, null, 0),
            MC_AnimeKit.A(NAuto, HA, AbAim.Target, "A rapid string of AP Shots: thin piercing needles of blast, one after another down the line.", "Damage per shot", 45f, "Range (m)", 25f, null, 0f, "Shots", 6),
            MC_AnimeKit.A(NPropel, HA, AbAim.Target, "Blasts from his palms throw him through the air at the target (or out of the way when it is too close).", "Landing blast damage", 50f, "Leap (m)", 10f, null, 0f, null, 0),
            MC_AnimeKit.A(NGauntlet, HA, AbAim.Target, "Pulls the pin on his gauntlet: one giant cone of explosion forward.", "Damage", 220f, "Length (m)", 12f, null, 0f, null, 0),
            MC_AnimeKit.A(NRam, HA, AbAim.Target, "Rockets into the target and explodes on contact.", "Damage", 130f, "Blast radius (m)", 2.5f, null, 0f, null, 0),
            MC_AnimeKit.A(NBlastRush, HA, AbAim.Target, "A string of blasting punches that ends with an explosive launcher.", "Damage per hit", 40f, "Reach (m)", 3f, null, 0f, "Hits", 5),
            MC_AnimeKit.A(NSweat, HA, AbAim.Self, "Passive: the longer he fights, the more nitroglycerin sweat he builds and the bigger his blasts get (up to 60% over a minute).", null, 0f, null, 0f, "Lasts (s)", 999f, null, 0),
            MC_AnimeKit.A(NSpinDodge, HA, AbAim.Self, "When a shot comes in he spins out of the way on a blast and blows nearby shots apart.", "Damage", 30f, "Radius (m)", 3f, null, 0f, null, 0),
            MC_AnimeKit.A(NBarrage, HA, AbAim.Target, "Fills the air over a group with blasts, then finishes with Howitzer Impact.", "Damage per blast", 60f, "Radius (m)", 7f, "Lasts (s)", 2f, "Blasts", 16),
            MC_AnimeKit.A(NFlameBody, HA, AbAim.Self, "Endeavor: his beard and shoulders burn all fight. After many fire moves in a row he overheats and slows down until he cools off.", null, 0f, null, 0f, "Lasts (s)", 999f, null, 0),
            MC_AnimeKit.A(NLance, HA, AbAim.Target, "Hell Spider's threads bundled into one lance of fire that pierces a line.", "Damage", 160f, "Length (m)", 18f, "Burn time (s)", 3f, null, 0),
            MC_AnimeKit.A(NFireWall, HA, AbAim.Target, "A line of flame rises across the enemies' path and burns anyone in it.", "Damage per second", 40f, "Wall length (m)", 10f, "Lasts (s)", 5f, null, 0),
            MC_AnimeKit.A(NVanish, HA, AbAim.Target, "A fire-jet burst of speed: he vanishes and hits the target from behind.", "Damage", 140f, "Reach (m)", 12f, null, 0f, null, 0),
            MC_AnimeKit.A(NFlight, HA, AbAim.Target, "Flies a short way on jets of fire toward the target, scorching the ground under him.", "Damage per second", 20f, "Distance (m)", 12f, null, 0f, null, 0),
            MC_AnimeKit.A(NPlusUltra, HA, AbAim.Self, "Builds his heat for a moment: a blazing aura, attacks faster and his next fire moves hit 50% harder.", null, 0f, null, 0f, "Lasts (s)", 8f, null, 0),
            MC_AnimeKit.A(NArcs, HA, AbAim.Self, "Deku: green One For All lightning crackles over his body all fight.", null, 0f, null, 0f, "Lasts (s)", 999f, null, 0),
            MC_AnimeKit.A(NDetroit100, HA, AbAim.Target, "100% Detroit Smash: a huge blast of wind that breaks his own arm (costs him health).", "Damage", 320f, "Reach (m)", 10f, "Self damage (% max health)", 8f, null, 0),
            MC_AnimeKit.A(NOfa100, HA, AbAim.Self, "One For All at 100%: much faster and stronger, but his body takes a little damage every second.", null, 0f, null, 0f, "Lasts (s)", 8f, null, 0),
            MC_AnimeKit.A(NFloatDive, HA, AbAim.Target, "Floats up inside a smokescreen, then dives onto the target in a smash.", "Damage", 150f, "Blast radius (m)", 4f, null, 0f, null, 0),
            MC_AnimeKit.A(NRicochet, HA, AbAim.Target, "Stored kinetic energy: he bounces off the ground from enemy to enemy, hitting each.", "Damage per hit", 70f, "Jump range (m)", 8f, null, 0f, "Bounces", 4),
            MC_AnimeKit.A(NWhipGrab, HA, AbAim.Target, "Black tendrils with green sparks lash out, grab up to three enemies and pull them in.", "Damage", 50f, "Reach (m)", 14f, null, 0f, "Grabs", 3),
            MC_AnimeKit.A(NDark, HA, AbAim.Self, "Dark Deku: ragged black smoke and green lightning, much faster, and he chains Blackwhip, Fa Jin and Smokescreen together.", null, 0f, null, 0f, "Lasts (s)", 10f, null, 0)
        };
    }
}
