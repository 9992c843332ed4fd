/*
 * Runs a set of hero abilities as Unity coroutines. Run takes an ability context and an action,
 * picks a routine by the action's name and starts it on the shared runner R. Most moves follow the
 * same pattern. They play a pose and wait through a wind-up, then check again that the caster and
 * usually the target are still alive. After that they draw effects (animated lines from Shape and
 * Line, glows, dust, shakes) and deal damage through Hit to foes found around sample points along
 * the move's path. Dash and Gather are shared building blocks that several moves run inline or
 * alongside. The static lineMat is created on first use and shared by every line drawn here.
 * Entries defines the seven named abilities with their default numbers and labels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    // The hero's moves, hand-animated on the shared poses in MC_PoseLib. Run starts the matching coroutine for an
    // ability and reports whether it took over the cast; the classic smashes only run while MightSmashesOn is set.
    public static class MC_Might8
    {
        /// <summary>
        /// Both the first switch in Run and Entries use these constants, so renaming one changes
        /// the dispatch key and the defined ability name together.
        /// </summary>
        public const string NMissouri = "Missouri Smash";
        public const string NHampshire = "New Hampshire Smash";
        public const string NCounter = "Detroit Counter";
        public const string NRush = "Plus Ultra Rush";
        public const string NHere = "I Am Here";
        public const string NBeyond = "Go Beyond";
        public const string NFinal = "Final Smash";
        /// <summary>
        /// Category string passed to every entry in Entries.
        /// </summary>
        private const string HA = "My Hero Academia";

        /// <summary>
        /// Read again on each access, so each coroutine starts on whatever runner
        /// MC_AbilityKit.Runner returns at that moment.
        /// </summary>
        private static MC_KitRunner R { get { return MC_AbilityKit.Runner; } }
        private static readonly Color Gold = new Color(1f, 0.85f, 0.3f);
        private static readonly Color Air = new Color(0.92f, 0.96f, 1f, 0.75f);
        /// <summary>
        /// Created lazily by Line and then shared as the sharedMaterial of every LineRenderer made
        /// here.
        /// </summary>
        private static Material lineMat;

        /// <summary>
        /// Returns true when this class has claimed the action. The seven moves in the first switch
        /// always claim it, even when a target-based move has no living target and so starts
        /// nothing. The classic smashes are claimed only while MightSmashesOn is set and their
        /// target condition holds.
        /// </summary>
        public static bool Run(MC_AbilityCtx c, AbAction a)
        {
            // Every routine below reads c.data.mainRig, so a missing context, action or rig makes
            // the cast fall through unclaimed.
            if (a == null || c == null || c.data == null || c.data.mainRig == null)
            {
                return false;
            }
            DataHandler t = c.data.targetData;
            // Decides whether the target-based moves start at all.
            bool have = MC_PFx.Alive(t);
            bool on = MC_FrameCfg.MightSmashesOn;
            switch (a.Name)
            {
                case NMissouri: if (have) R.StartCoroutine(Missouri(c, t)); return true;
                case NHampshire: if (have) R.StartCoroutine(Hampshire(c, t)); return true;
                case NCounter: R.StartCoroutine(Counter(c)); return true;
                case NRush: if (have) R.StartCoroutine(Rush(c, t)); return true;
                case NHere: Here(c); return true;
                case NBeyond: R.StartCoroutine(Beyond(c)); return true;
                case NFinal: if (have) R.StartCoroutine(Uss(c, t, true)); return true;
                // Muscle Form only adds steam and still reports false, so the cast is not marked
                // as taken over.
                case "Muscle Form": Steam(c.data, 30); return false;
            }
            // The classic smashes below are only handled while this setting is on; otherwise the
            // cast falls through.
            if (!on) return false;
            // Oklahoma Smash is centred on his own feet, so it is the one classic smash that runs
            // without a living target.
            if (!have && a.Name != "Oklahoma Smash") return false;
            switch (a.Name)
            {
                case "Detroit Smash": R.StartCoroutine(Detroit(c, t, 1f)); return true;
                case "Texas Smash": R.StartCoroutine(Texas(c, t)); return true;
                case "Carolina Smash": R.StartCoroutine(Carolina(c, t)); return true;
                case "Oklahoma Smash": R.StartCoroutine(Oklahoma(c)); return true;
                case "Delaware Smash": R.StartCoroutine(Delaware(c, t)); return true;
                case "Manchester Smash": R.StartCoroutine(Manchester(c, t)); return true;
                case "United States of Smash": R.StartCoroutine(Uss(c, t, false)); return true;
            }
            // Names in neither switch are left to other handlers.
            return false;
        }

        // ------------------------------------------------------------------ utilities

        private static Vector3 Flat(Vector3 v)
        {
            // Drops the vertical part and normalizes. For example (3, 5, 4) becomes (3, 0, 4) and
            // then (0.6, 0, 0.8). A direction shorter than about 0.03 after flattening, such as a
            // target straight above, falls back to world forward so callers never get a zero
            // vector.
            v.y = 0f;
            return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward;
        }

        private static Vector3 Fist(DataHandler d)
        {
            // Without a right hand, the fist is taken as 0.6 in front of the rig and 0.3 above it.
            return d.rightHand != null ? d.rightHand.position : d.mainRig.position + d.mainRig.transform.forward * 0.6f + Vector3.up * 0.3f;
        }

        private static Vector3 Chest(DataHandler d)
        {
            // Effects and hit checks aim at a point 0.25 above the rig rather than at its pivot.
            return d.mainRig.position + Vector3.up * 0.25f;
        }

        private static float Size(MC_AbilityCtx c)
        {
            // The unit's vertical scale, never below 0.6.
            return Mathf.Max(0.6f, c.unit.transform.localScale.y);
        }

        private static void Hit(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up)
        {
            // All damage and knockback here goes through this one call, so changing how hits land
            // only needs this line.
            MC_AnimeKit.Hurt(c, d, dmg, push, up);
        }

        private static void Steam(DataHandler d, int n)
        {
            if (d != null && d.mainRig != null)
            {
                // White puff 0.4 above the rig. It does nothing when the unit or its rig is gone,
                // so it can be called after death checks have failed.
                MC_Vfx.Burst(d.mainRig.position + Vector3.up * 0.4f, new Color(0.95f, 0.95f, 0.95f, 0.6f), n, 2.5f, 0.5f, 1.1f, -0.35f, 0.5f);
            }
        }

        private static void Shout(MC_AbilityCtx c, string text)
        {
            // Floating text follows the rig's transform in the gold colour.
            MC_FloatText.Show(c.data.mainRig.transform, text, Gold);
        }

        /// <summary>
        /// Makes a new GameObject for each line. It is registered in MC_UnitOps.world, and Shape
        /// destroys it when its animation ends.
        /// </summary>
        private static LineRenderer Line(Color a, Color b, float w0, float w1, int points)
        {
            GameObject g = new GameObject("UCPP_MightLine");
            LineRenderer lr = g.AddComponent<LineRenderer>();
            lr.positionCount = points;
            lr.startWidth = w0;
            lr.endWidth = w1;
            if (lineMat == null)
            {
                // Shader.Find runs only once; later lines reuse the same material.
                lineMat = new Material(Shader.Find("Sprites/Default"));
            }
            lr.sharedMaterial = lineMat;
            lr.startColor = a;
            lr.endColor = b;
            lr.numCapVertices = 3;
            MC_UnitOps.world.Add(g);
            return lr;
        }

        /// <summary>
        /// Redraws the line every frame for life seconds. k is elapsed time from 0 to 1, and u is
        /// the position along the line from 0 at the first point to 1 at the last; every caller
        /// passes at least 2 points. Start alpha fades as 1 - k², so at k = 0.5 it is 75% of col.a,
        /// and width grows to 1.8 times by the end. The loop also stops if the line was destroyed
        /// elsewhere.
        /// </summary>
        private static IEnumerator Shape(Func<float, float, Vector3> shape, int points, float width, float life, Color col)
        {
            LineRenderer lr = Line(col, new Color(col.r, col.g, col.b, 0f), width, width * 0.3f, points);
            float t0 = Time.time;
            while (Time.time < t0 + life && lr != null)
            {
                float k = (Time.time - t0) / life;
                for (int i = 0; i < points; i++)
                {
                    lr.SetPosition(i, shape(k, i / (float)(points - 1)));
                }
                float f = 1f - k * k;
                lr.startColor = new Color(col.r, col.g, col.b, col.a * f);
                lr.widthMultiplier = 1f + k * 0.8f;
                yield return null;
            }
            if (lr != null)
            {
                // Removes the line's GameObject once its time is up.
                UnityEngine.Object.Destroy(lr.gameObject);
            }
        }

        private static void Dust(Vector3 at, int n, float spread)
        {
            // Dust starts 0.15 above the ground under the point, and its speed grows with spread.
            MC_Vfx.Burst(MC_PFx.Ground(at) + Vector3.up * 0.15f, MC_Crush2.Dust, n, 4f + spread, 0.8f, 1f, 0.05f, spread);
        }

        private static void Smack(Vector3 at, Vector3 dir, float big)
        {
            // One hit-feel bundle scaled by big. At big = 1 the hit stop is 0.1 s and 24 streaks
            // are drawn; at big = 0.5 it is 0.07 s and 17 streaks.
            MC_Vfx.HitStop(0.04f + 0.06f * big);
            MC_CamShake.Shake(0.12f * big, 0.12f + 0.15f * big);
            MC_FxPlus.Glow(at, Color.white, 1.2f + big * 1.5f, 0.15f, true);
            MC_FxPlus.Glow(at, Gold, 0.8f + big, 0.25f, false);
            MC_FxPlus.Streaks(at, Air, Mathf.RoundToInt(10f + 14f * big), 10f, 0.3f, 0.07f, 0.2f);
            // A near-zero dir falls back to forward so the punch effect still has a facing.
            MC_Fx3.Punch(at, dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward, Gold, 0.7f + 0.7f * big);
        }

        // The run-up: moves the body along the offset in steps, leaving after-images and dust at his feet.
        private static IEnumerator Dash(MC_AbilityCtx c, Vector3 offset, int steps)
        {
            // Divides the offset evenly over the steps, moving one step per frame. A 6 m offset in
            // 4 steps moves 1.5 m per frame. Max(1, steps) avoids dividing by zero; zero steps
            // just skips the loop. The dash stops early if the caster dies. After-images and dust
            // appear on frames 0, 2, 4 and so on.
            Vector3 step = offset / Mathf.Max(1, steps);
            for (int i = 0; i < steps && MC_PFx.Alive(c.data); i++)
            {
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(c.Pos, step));
                if (c.data.unit != null && i % 2 == 0)
                {
                    MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, new Color(1f, 0.9f, 0.6f, 0.35f), 0.25f);
                }
                if (i % 2 == 0)
                {
                    Dust(c.Feet, 4, 0.4f);
                }
                yield return null;
            }
        }

        // Light gathering at the fist.
        private static IEnumerator Gather(DataHandler d, float seconds)
        {
            // Every 0.04 s the glow at the fist brightens and grows as f goes from 0 to 1. A
            // streak is also drawn from a random point on a sphere around the fist, whose radius
            // shrinks from 1.6 to 1.0, running three quarters of the way in. The fist position is
            // read again each tick, so the light follows the moving hand.
            float t0 = Time.time;
            while (Time.time < t0 + seconds && MC_PFx.Alive(d))
            {
                float f = (Time.time - t0) / seconds;
                Vector3 o = Fist(d);
                MC_FxPlus.Glow(o, new Color(Gold.r, Gold.g, Gold.b, 0.4f + 0.4f * f), 0.5f + f * 1.2f, 0.1f, false);
                Vector3 from = o + UnityEngine.Random.onUnitSphere * (1.6f - f * 0.6f);
                MC_FxPlus.Beam(new Vector3[] { from, Vector3.Lerp(from, o, 0.75f) }, new Color(0.95f, 0.97f, 1f, 0.55f), 0.03f, 0.1f, 0.7f);
                yield return new WaitForSeconds(0.04f);
            }
        }

        // --------------------------------------------------------------- moves

        private static IEnumerator Detroit(MC_AbilityCtx c, DataHandler t, float scale)
        {
            // Gather runs for the same 0.32 s as the wait below, so the charge light ends as the
            // punch fires.
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Punch, 0.35f, 1f, 0.35f, "Detroit Smash");
            MC_AnimeKit.Root(c, 0.5f);
            Shout(c, "DETROIT SMASH!");
            R.StartCoroutine(Gather(c.data, 0.32f));
            yield return new WaitForSeconds(0.32f);
            // Caster or target may die during the wind-up; the move is dropped rather than fired
            // at a stale position.
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t))
            {
                yield break;
            }
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            Vector3 o = Fist(c.data);
            // Reach follows the ability radius, kept within 4 to 20 and then scaled. Run always
            // passes scale 1, so a radius of 10 gives a 10 m punch.
            float reach = Mathf.Clamp(c.radius, 4f, 20f) * scale;
            Vector3 side = Vector3.Cross(dir, Vector3.up);
            for (int e = 0; e < 3; e++)
            {
                // 2.09 rad is about a third of a turn, so the three spiral lines start evenly
                // spaced around the punch axis.
                float ph = e * 2.09f;
                // Each spiral's length grows to the full reach in the first third of its life
                // (Min(1, k * 3)). Its radius widens from 0.3 at the fist to 1.5 at the far end.
                R.StartCoroutine(Shape((k, u) => o + dir * (u * reach * Mathf.Min(1f, k * 3f)) + (side * Mathf.Cos(u * 14f + ph + k * 10f) + Vector3.up * Mathf.Sin(u * 14f + ph + k * 10f)) * (0.3f + u * 1.2f), 24, 0.2f, 0.5f, Air));
            }
            // The wind arc from the fist.
            MC_Waves.Ring(o, 3f * scale, 0.35f, 0.9f);
            MC_FxPlus.Glow(o, new Color(1f, 1f, 1f, 0.8f), 2.4f * scale, 0.2f, true);
            MC_CamShake.FovPunch(-7f * scale, 0.35f);
            // The sample circles below overlap, so this set makes sure each foe is damaged once
            // per punch.
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            for (int step = 1; step <= 6; step++)
            {
                Vector3 at = o + dir * reach * step / 6f;
                // Six samples along the reach, with circles widening from 1.15 to 2.9 so the blast
                // flares like a cone.
                float rr = 0.8f + step * 0.35f;
                Dust(at, 8, rr * 0.5f);
                foreach (DataHandler d in MC_AnimeKit.Foes(c, at, rr))
                {
                    if (hit.Add(d))
                    {
                        // The chosen target takes full damage and anyone else caught in the wind
                        // takes 60%.
                        Hit(c, d, c.amount * scale * (d == t ? 1f : 0.6f), dir * 16f * scale, 5f);
                    }
                }
                yield return new WaitForSeconds(0.02f);
            }
            // The finish is full strength only if something was hit; a miss gets half.
            Smack(o + dir * 0.6f, dir, (hit.Count > 0 ? 1f : 0.5f) * scale);
            MC_PFx.Pulse(MC_PFx.Ground(o + dir * reach), 0.3f, 3f * scale, new Color(1f, 1f, 1f, 0.5f), 0.12f, 0.5f);
            MC_HeroFx.Trench(c.Feet + dir, c.Feet + dir * reach * 0.8f, 1.4f * scale, new Color(1f, 0.95f, 0.8f, 0.5f));
        }

        private static IEnumerator Texas(MC_AbilityCtx c, DataHandler t)
        {
            // The wind-up is shorter than Detroit's, 0.15 s with no Gather, so this reads as a
            // quick jab.
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Punch, 0.15f, 1f, 0.25f, "Texas Smash");
            Shout(c, "TEXAS SMASH!");
            yield return new WaitForSeconds(0.15f);
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t))
            {
                yield break;
            }
            // Not flattened: the beam aims in 3D from the fist to the target rig, so it can angle
            // up or down.
            Vector3 dir = (t.mainRig.position - Fist(c.data)).normalized;
            Vector3 o = Fist(c.data);
            // The beam runs 8 to 50 m whatever the target's distance.
            float len = Mathf.Clamp(c.radius, 8f, 50f);
            Vector3 side = Vector3.Cross(Flat(dir), Vector3.up);
            // side and up are both perpendicular to dir and give the frame for the parallel
            // streaks and the ring of light.
            Vector3 up = Vector3.Cross(side, dir);
            MC_Waves.Ring(o, 1.6f, 0.25f, 0.7f);
            MC_FxPlus.Glow(o, Color.white, 1.4f, 0.12f, true);
            for (int b = 0; b < 4; b++)
            {
                // Offsets for b = 0, 1, 2, 3 are +side, +up, -side and -up, each 0.45 off the
                // axis. That makes four parallel streaks around the beam.
                Vector3 off = (b % 2 == 0 ? side : up) * (b < 2 ? 0.45f : -0.45f);
                R.StartCoroutine(Shape((k, u) => o + off + dir * (u * len * Mathf.Min(1f, k * 4f)), 2, 0.08f, 0.4f, Air));
            }
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            for (int step = 1; step <= 10; step++)
            {
                // Ten samples along the beam, each checked with a 1 m radius, 15 ms apart, so the
                // beam travels out over about 0.15 s.
                Vector3 at = o + dir * len * step / 10f;
                // A little donut of light so it reads as a beam, not a line.
                Vector3[] ring = new Vector3[11];
                for (int j = 0; j < ring.Length; j++)
                {
                    // The 11th point lands at 2π, on top of the first, so the beam ring is drawn
                    // closed.
                    float a = j * Mathf.PI * 2f / (ring.Length - 1);
                    ring[j] = at + (side * Mathf.Cos(a) + up * Mathf.Sin(a)) * 0.5f;
                }
                MC_FxPlus.Beam(ring, new Color(1f, 1f, 1f, 0.45f), 0.05f, 0.2f, 0.7f);
                foreach (DataHandler d in MC_AnimeKit.Foes(c, at, 1f))
                {
                    if (hit.Add(d))
                    {
                        Hit(c, d, c.amount, dir * 18f, 2f);
                        MC_FxPlus.Streaks(Chest(d), Air, 10, 8f, 0.25f, 0.06f, 0.2f);
                        // The hit stop fires only on the first foe struck, so a crowd in line does
                        // not stack freezes.
                        if (hit.Count == 1)
                        {
                            MC_Vfx.HitStop(0.05f);
                        }
                    }
                }
                yield return new WaitForSeconds(0.015f);
            }
            MC_CamShake.Shake(0.15f, 0.18f);
        }

        private static IEnumerator Carolina(MC_AbilityCtx c, DataHandler t)
        {
            // The kick pose is 0.35 s in and the wait is 0.33 s, so the strike comes just before
            // the pose peaks.
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Kick, 0.35f, 1f, 0.3f, "Carolina Smash");
            Shout(c, "CAROLINA SMASH!");
            yield return new WaitForSeconds(0.33f);
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t))
            {
                yield break;
            }
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            float d0 = (t.mainRig.position - c.Pos).magnitude;
            // The run-up only happens between 2.5 m and 8 m and stops 1.8 m short. At 5 m that is
            // a 3.2 m dash over 4 frames; nearer or farther targets get no dash.
            if (d0 > 2.5f && d0 < 8f)
            {
                // Yielding an IEnumerator runs Dash inline, so the rest of the move waits until
                // the run-up ends.
                yield return Dash(c, dir * (d0 - 1.8f), 4);
            }
            // Two crossing trails, then the kick snaps through.
            Vector3 side = Vector3.Cross(dir, Vector3.up);
            // Taken after the dash, so the kick starts from where he ended up, but along the
            // direction measured before it.
            Vector3 o = Chest(c.data) + dir * 0.6f;
            float len = Mathf.Clamp(c.radius, 3f, 12f);
            // e = -1 and e = +1 give two diagonals mirrored across the path that cross into an X
            // as they fly forward.
            for (int e = -1; e <= 1; e += 2)
            {
                Vector3 diag = (side * e + Vector3.up).normalized;
                R.StartCoroutine(Shape((k, u) => o + dir * (k * len) + diag * ((u - 0.5f) * 2.6f), 2, 0.26f, 0.45f, Air));
            }
            MC_FxPlus.Glow(o, Gold, 1.8f, 0.25f, true);
            yield return new WaitForSeconds(0.08f);
            HashSet<DataHandler> hit = new HashSet<DataHandler>();
            // All five samples are checked in the same frame, so the whole 3 to 12 m path is hit
            // at once.
            for (int step = 1; step <= 5; step++)
            {
                Vector3 at = o + dir * len * step / 5f;
                foreach (DataHandler d in MC_AnimeKit.Foes(c, at, 1.6f))
                {
                    if (hit.Add(d))
                    {
                        Hit(c, d, c.amount, dir * 12f, 3f);
                        MC_Vfx.Burst(Chest(d), Air, 12, 4f, 0.15f, 0.3f, 0f, 0.2f);
                        if (hit.Count == 1)
                        {
                            Smack(Chest(d), dir, 0.8f);
                        }
                    }
                }
            }
            MC_CamShake.Shake(0.18f, 0.2f);
        }

        private static IEnumerator Oklahoma(MC_AbilityCtx c)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.DownStrike, 0.15f, 1f, 0.6f, "Oklahoma Smash");
            Shout(c, "OKLAHOMA SMASH!");
            yield return new WaitForSeconds(0.15f);
            if (!MC_PFx.Alive(c.data))
            {
                yield break;
            }
            Vector3 o = c.Feet;
            // The radius is kept between 2 and 10 m for the rings, dust and damage.
            float r = Mathf.Clamp(c.radius, 2f, 10f);
            for (int wave = 0; wave < 4; wave++)
            {
                float h = 0.3f + wave * 0.6f;
                float ph = wave * 1.3f;
                float grow = 1f + wave * 0.15f;
                // Four rings at heights 0.3, 0.9, 1.5 and 2.1. Each spans 330 degrees and turns
                // two full circles over its life. Each wave starts about 74 degrees after the
                // previous one (1.3 * 57), and each spreads 15% further than the one below.
                R.StartCoroutine(Shape((k, u) => o + Vector3.up * h + Quaternion.Euler(0f, u * 330f + k * 720f + ph * 57f, 0f) * Vector3.forward * (0.6f + k * r * grow), 28, 0.16f, 0.6f, Air));
            }
            Dust(o, 34, r * 0.6f);
            MC_FxPlus.Shockwave(o, 0.4f, r * 1.2f, new Color(1f, 1f, 1f, 0.6f), 0.4f);
            MC_PFx.Pulse(o, 0.4f, r, new Color(1f, 1f, 1f, 0.5f), 0.14f, 0.5f);
            int hits = 0;
            foreach (DataHandler d in MC_AnimeKit.Foes(c, o, r))
            {
                Vector3 p = Flat(d.mainRig.position - o);
                // The push is outward plus 0.6 of a sideways part. For a foe at (1, 0, 0) from the
                // centre that part is (0, 0, -1), so the push is (1, 0, -0.6) normalized times 14
                // and foes are flung around in a spin.
                Hit(c, d, c.amount, (p + Vector3.Cross(Vector3.up, p) * 0.6f).normalized * 14f, 6f);
                hits++;
            }
            // Only counted so the hit stop is skipped when the spin catches no one.
            if (hits > 0)
            {
                MC_Vfx.HitStop(0.06f);
            }
            MC_CamShake.Shake(0.22f, 0.3f);
        }

        private static IEnumerator Delaware(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Beam, 0.15f, 1f, 0.25f, "Delaware Smash");
            // This quick shot has no shout, unlike the other smashes.
            MC_FxPlus.Glow(Fist(c.data), Gold, 0.5f, 0.15f, true);
            yield return new WaitForSeconds(0.15f);
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t))
            {
                yield break;
            }
            Vector3 o = Fist(c.data);
            MC_Waves.Ring(o, 1.2f, 0.25f, 0.6f);
            MC_FxPlus.Glow(o, Air, 1f, 0.12f, true);
            MC_CamShake.Shake(0.06f, 0.08f);
            // A small fast bolt, not the whole air slash.
            float flight = Mathf.Clamp((t.mainRig.position - o).magnitude / 45f, 0.05f, 0.5f);
            float t0 = Time.time;
            Vector3 last = o;
            while (Time.time < t0 + flight && MC_PFx.Alive(t))
            {
                // The end point is read again every frame, so the bolt homes on the target as it
                // moves.
                Vector3 at = Vector3.Lerp(o, Chest(t), (Time.time - t0) / flight);
                MC_FxPlus.Glow(at, new Color(1f, 1f, 1f, 0.7f), 0.5f, 0.1f, false);
                // Each frame adds a lightning piece from the last point to the new one, so the
                // bolt leaves a jagged trail.
                MC_Vfx.Lightning(last, at, new Color(0.9f, 0.95f, 1f, 0.5f), 0.05f, 0.15f, 2, 0f);
                last = at;
                yield return null;
            }
            // Only the locked target can be hit, and only if it survived the flight.
            if (MC_PFx.Alive(t))
            {
                Vector3 dir = Flat(t.mainRig.position - c.Pos);
                Hit(c, t, c.amount, dir * 20f, 3f);
                Smack(Chest(t), dir, 0.5f);
                MC_PFx.Pulse(MC_PFx.Ground(t.mainRig.position), 0.2f, 1.6f, new Color(1f, 1f, 1f, 0.5f), 0.08f, 0.3f);
                MC_Vfx.Burst(Chest(t), Air, 12, 5f, 0.12f, 0.3f, 0f, 0.1f);
            }
        }

        private static IEnumerator Manchester(MC_AbilityCtx c, DataHandler t)
        {
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Crouch, 0.25f, 1f, 0.5f, "Manchester Smash");
            Shout(c, "MANCHESTER SMASH!");
            yield return new WaitForSeconds(0.2f);
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t))
            {
                yield break;
            }
            // The offset to the target is taken once, at take-off; later movement of the target is
            // not followed.
            Vector3 to = t.mainRig.position - c.Pos;
            Vector3 v0 = to / 0.6f;
            // A projectile solution for covering the offset in 0.6 s. Horizontally it is the
            // offset over time. Vertically it adds half of gravity times 0.6, about 2.94 m/s with
            // standard gravity, to cancel the fall over that time.
            v0.y = (to.y / 0.6f) + 0.5f * -Physics.gravity.y * 0.6f;
            // The current rig velocity is subtracted, so the push aims to leave him moving at v0
            // whatever his motion was.
            MC_UnitOps.Impulse(c.data, v0 - c.data.mainRig.velocity);
            Dust(c.Feet, 16, 0.8f);
            MC_Vfx.Crater(c.Feet, 0.7f);
            // Marks the landing zone at the target's ground point, sized by Reach(c).
            MC_FxPlus.Shockwave(MC_PFx.Ground(t.mainRig.position), Reach(c), 0.4f, new Color(1f, 0.9f, 0.6f, 0.7f), 0.3f);
            // The leap: he tucks up in the air, then turns straight down over the target.
            float t0 = Time.time;
            // The air phase is 0.45 s, shorter than the 0.6 s arc, so the dive below cuts the arc
            // short.
            while (Time.time < t0 + 0.45f && MC_PFx.Alive(c.data))
            {
                if (c.data.unit != null && UnityEngine.Random.value < 0.3f)
                {
                    MC_FxPlus.GhostUnit(c.data.unit, Vector3.zero, new Color(1f, 0.9f, 0.6f, 0.3f), 0.25f);
                }
                yield return null;
            }
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.TuckDown, 0.02f, 1f, 0.3f, null);
            if (MC_PFx.Alive(c.data))
            {
                // The 10 m/s downward shove, 0.12 s before the blast, brings him down onto the
                // spot.
                MC_UnitOps.Impulse(c.data, Vector3.down * 10f);
            }
            yield return new WaitForSeconds(0.12f);
            if (!MC_PFx.Alive(c.data))
            {
                yield break;
            }
            // The blast is at his feet where he landed, not at the target, so a moved target can
            // escape it.
            Vector3 g = c.Feet;
            float r = Reach(c);
            Vector3 hd = Flat(to);
            Vector3 side = Vector3.Cross(hd, Vector3.up);
            // A horizontal bar across the path. It widens as it drops from 1.6 m to the ground, so
            // the blast reads as a downward slam.
            R.StartCoroutine(Shape((k, u) => g + side * ((u - 0.5f) * r * 1.6f * (0.4f + k)) + Vector3.up * (1.6f * (1f - k)), 12, 0.28f, 0.4f, Air));
            foreach (DataHandler d in MC_AnimeKit.Foes(c, g, r))
            {
                // Foes are pushed outward from the landing point, with more upward push than the
                // other smashes.
                Hit(c, d, c.amount, Flat(d.mainRig.position - g) * 8f, 7f);
            }
            Smack(g + Vector3.up * 0.3f, Vector3.down, 1.1f);
            MC_FxPlus.Shockwave(g, 0.3f, r * 1.4f, new Color(1f, 1f, 1f, 0.6f), 0.4f);
            MC_Vfx.Crater(g, r * 0.6f);
            MC_Rocks.Burst(g + Vector3.up * 0.3f, 16, 7f, 0.2f);
            Dust(g, 26, r * 0.5f);
        }

        private static float Reach(MC_AbilityCtx c)
        {
            // Manchester uses this for both the landing marker and the blast, so both stay the
            // same size.
            return Mathf.Clamp(c.radius, 2f, 8f);
        }

        // ---------------------------------------------------------- new poses

        private static IEnumerator Missouri(MC_AbilityCtx c, DataHandler t)
        {
            // Unlike the other wind-ups, the run-up starts right away, while the spin pose plays.
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Spin, 0.25f, 1f, 0.35f, NMissouri);
            Shout(c, "MISSOURI SMASH!");
            // Measured once before the dash and kept. The arc sweeps the first heading even if the
            // target moves.
            Vector3 dir0 = Flat(t.mainRig.position - c.Pos);
            float d0 = (t.mainRig.position - c.Pos).magnitude;
            // Dashes only when the target is between 2.5 m and 12 m away, stopping 2 m short: at
            // 10 m that is 8 m over 6 frames.
            if (d0 > 2.5f && d0 < 12f)
            {
                yield return Dash(c, dir0 * (d0 - 2f), 6);
            }
            yield return new WaitForSeconds(0.1f);
            // Only the caster must still be alive; the sweep fires even if the target died during
            // the dash.
            if (!MC_PFx.Alive(c.data))
            {
                yield break;
            }
            // The arc: from where he stands now, so a missed move still sweeps the air over his target.
            Vector3 o = Chest(c.data);
            // With the default 7 m the search circle is centred 2.8 m ahead and has a 3.85 m
            // radius.
            float w = Mathf.Clamp(c.radius, 3f, 14f);
            // Two arcs, 140 and 120 degrees wide, fan out from his chest; the inner one is lifted
            // 0.4 m.
            R.StartCoroutine(Shape((k, u) => o + Quaternion.AngleAxis((u - 0.5f) * 140f, Vector3.up) * dir0 * (1f + k * w * 0.8f), 20, 0.28f, 0.45f, Air));
            R.StartCoroutine(Shape((k, u) => o + Vector3.up * 0.4f + Quaternion.AngleAxis((u - 0.5f) * 120f, Vector3.up) * dir0 * (0.8f + k * w * 0.7f), 18, 0.14f, 0.4f, Air));
            MC_Waves.Ring(o + dir0, 2f, 0.3f, 0.7f);
            bool any = false;
            foreach (DataHandler d in MC_AnimeKit.Foes(c, o + dir0 * w * 0.4f, w * 0.55f))
            {
                Vector3 p = Flat(d.mainRig.position - c.Pos);
                // p is a unit vector, so a dot product over 0.1 keeps only foes within about 84
                // degrees of the heading. Those behind him inside the circle are spared.
                if (Vector3.Dot(p, dir0) > 0.1f)
                {
                    // Foes are pushed halfway between straight out from him and the sweep
                    // direction.
                    Hit(c, d, c.amount, (p + dir0).normalized * 13f, 4f);
                    MC_FxPlus.Streaks(Chest(d), Air, 8, 8f, 0.25f, 0.06f, 0.2f);
                    any = true;
                }
            }
            Smack(o + dir0, dir0, any ? 0.8f : 0.3f);
        }

        private static IEnumerator Hampshire(MC_AbilityCtx c, DataHandler t)
        {
            // Taken before the wind-up and used for both the blast behind and the dash forward.
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Punch, 0.2f, 1f, 0.3f, NHampshire);
            Shout(c, "NEW HAMPSHIRE SMASH!");
            yield return new WaitForSeconds(0.2f);
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t))
            {
                yield break;
            }
            // The punch into the air behind him.
            Vector3 o = Chest(c.data) - dir * 0.8f;
            MC_Waves.Ring(o, 2.5f, 0.3f, 0.8f);
            MC_FxPlus.Glow(o, new Color(1f, 1f, 1f, 0.7f), 2.2f, 0.2f, true);
            MC_FxPlus.Shockwave(MC_PFx.Ground(o), 0.3f, 2.5f, new Color(1f, 1f, 1f, 0.6f), 0.3f);
            Dust(o, 20, 1f);
            MC_CamShake.FovPunch(6f, 0.25f);
            // The dash is the ability radius kept within 4 to 20, capped so he stops 1.2 m short
            // of the target. A radius of 14 with a target 10 m away gives 8.8 m.
            float dash = Mathf.Min(Mathf.Clamp(c.radius, 4f, 20f), (t.mainRig.position - c.Pos).magnitude - 1.2f);
            Vector3 from = Chest(c.data);
            // Skips the dash when the target is already within about 1.7 m.
            if (dash > 0.5f)
            {
                // A trail along the dash as he races forward.
                R.StartCoroutine(Shape((k, u) => Vector3.Lerp(from, from + dir * dash, u) + Vector3.up * 0.1f, 2, 0.6f, 0.35f, Air));
                yield return Dash(c, dir * dash, 5);
            }
            if (!MC_PFx.Alive(c.data))
            {
                yield break;
            }
            bool any = false;
            // The ram hits every foe within 2 m of a point 1 m ahead of where the dash ended, not
            // just the target.
            foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos + dir, 2f))
            {
                Hit(c, d, c.amount, dir * 18f, 5f);
                any = true;
            }
            if (any)
            {
                Smack(c.Pos + dir + Vector3.up * 0.3f, dir, 1f);
            }
            MC_CamShake.Shake(0.2f, 0.2f);
        }

        // Detroit Counter: braces first with a little gathering light, waits in a guard while the field around him is
        // watched, and then the moment somebody comes in range he explodes into the full Detroit Smash.
        private static IEnumerator Counter(MC_AbilityCtx c)
        {
            // Waits 0.5 to 5 s and watches a 1.5 to 4 m radius.
            float wait = Mathf.Clamp(c.duration, 0.5f, 5f);
            float reach = Mathf.Clamp(c.radius, 1.5f, 4f);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Brace, 0.1f, 1f, wait, NCounter);
            MC_TimedBuff bw = MC_TimedBuff.For(c.data);
            // The buff lasts the whole wait; if For returns null the guard runs without it.
            bw?.Set("might_counter", 0.4f, 0f, 0.5f, wait);
            MC_FxPlus.Glow(Chest(c.data), new Color(Gold.r, Gold.g, Gold.b, 0.4f), 1.4f, 0.3f, false);
            // Health at the start of the guard. Losing more than 1 point of it counts as being
            // hit.
            float hp = c.data.health;
            float t0 = Time.time;
            DataHandler who = null;
            float nextGlint = 0f;
            while (Time.time < t0 + wait && MC_PFx.Alive(c.data))
            {
                if (Time.time > nextGlint)
                {
                    nextGlint = Time.time + 0.3f;
                    MC_FxPlus.Glow(Fist(c.data), new Color(Gold.r, Gold.g, Gold.b, 0.5f), 0.5f, 0.25f, false);
                }
                bool hurt = c.data.health < hp - 1f;
                foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, reach))
                {
                    // Only the first foe found is taken.
                    who = d;
                    break;
                }
                if (who != null || hurt)
                {
                    // A hit with no foe in reach falls back to the caster's current target as the
                    // one to punch. If neither happens before the wait runs out, who stays null.
                    who = who ?? c.data.targetData;
                    break;
                }
                yield return null;
            }
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(who))
            {
                yield break;
            }
            // Closes the last of the distance and fires. If it came to him he has everything he needs already.
            Vector3 dir = Flat(who.mainRig.position - c.Pos);
            float d0 = (who.mainRig.position - c.Pos).magnitude;
            // Dashes only when the foe is past the guarded reach by more than 0.5 m but under 8 m
            // away, stopping 1.4 m short. The distance is then measured again for the close or far
            // choice below.
            if (d0 > reach + 0.5f && d0 < 8f)
            {
                yield return Dash(c, dir * (d0 - 1.4f), 3);
                d0 = (who.mainRig.position - c.Pos).magnitude;
            }
            Shout(c, "DETROIT SMASH!");
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Punch, 0.03f, 1f, 0.3f, "Detroit Smash");
            // Within reach + 1.5 m (4 m at the default 2.5 m reach) the punch lands on that foe's
            // chest for full damage. Otherwise it becomes a 60% blast over a 3 m circle 3 m ahead.
            Vector3 o = d0 < reach + 1.5f ? Chest(who) : (Chest(c.data) + dir);
            if (d0 < reach + 1.5f)
            {
                Hit(c, who, c.amount, dir * 22f, 7f);
            }
            else
            {
                foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos + dir * 3f, 3f))
                {
                    Hit(c, d, c.amount * 0.6f, dir * 16f, 5f);
                }
            }
            Smack(o, dir, 1.2f);
            MC_Waves.Ring(o, 3f, 0.3f, 1f);
            Vector3 side = Vector3.Cross(dir, Vector3.up);
            // A fixed 6 m wind spiral, not scaled by the ability radius.
            R.StartCoroutine(Shape((k, u) => o + dir * (u * 6f * Mathf.Min(1f, k * 3f)) + (side * Mathf.Cos(u * 12f + k * 10f) + Vector3.up * Mathf.Sin(u * 12f + k * 10f)) * (0.3f + u), 20, 0.18f, 0.4f, Air));
        }

        // Plus Ultra Rush: close in, then a long flurry of blows, and one final upward punch that sends the target
        // flying off into the sky as they drop out of the barrage. The total damage is c.amount, spread over the fists.
        private static IEnumerator Rush(MC_AbilityCtx c, DataHandler t)
        {
            // Refused outright when the target is farther than the radius (at least 2 m). The rush
            // is a close-range move.
            float d0 = (t.mainRig.position - c.Pos).magnitude;
            if (d0 > Mathf.Max(2f, c.radius))
            {
                yield break;
            }
            Vector3 dir = Flat(t.mainRig.position - c.Pos);
            // Closes to 1.4 m first if the target is more than 1.8 m away.
            if (d0 > 1.8f)
            {
                yield return Dash(c, dir * (d0 - 1.4f), 4);
            }
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t))
            {
                yield break;
            }
            // The punches take 75% of the damage, split evenly, and the uppercut takes the other
            // 25%. With 260 damage and 14 punches each punch does about 13.9 and the uppercut 65,
            // so the total is reached only if every blow lands.
            int n = Mathf.Clamp(c.count, 4, 30);
            float per = c.amount * 0.75f / n;
            // Each punch takes 0.07 s, so 14 punches make a 0.98 s barrage. The root lasts 0.3 s
            // longer and the fist effect 0.1 s longer, so he stays in place until the uppercut.
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Rush, 0.08f, 1f, n * 0.07f, NRush);
            MC_AnimeKit.Root(c, n * 0.07f + 0.3f);
            MC_FistRush.Begin(c.data, 0f, n * 0.07f + 0.1f, 9f, t);
            Shout(c, "PLUS ULTRA!");
            Vector3 side = Vector3.Cross(dir, Vector3.up);
            // The flurry stops early if either side dies, and the check after the loop then ends
            // the move.
            for (int i = 0; i < n && MC_PFx.Alive(t) && MC_PFx.Alive(c.data); i++)
            {
                // Each blow lands at a random spot around the target's chest, pulled 0.3 m back
                // toward him.
                Vector3 at = Chest(t) - dir * 0.3f + side * UnityEngine.Random.Range(-0.4f, 0.4f) + Vector3.up * UnityEngine.Random.Range(-0.3f, 0.4f);
                MC_FxPlus.Glow(at, new Color(1f, 1f, 1f, 0.6f), 0.8f, 0.08f, i % 3 == 0);
                MC_Vfx.Burst(at, Air, 5, 3f, 0.1f, 0.2f, 0f, 0.1f);
                MC_Fx3.Punch(at, dir, Gold, 0.35f);
                Hit(c, t, per, dir * 1.5f, 0f);
                // Each blow keeps them from getting up for a moment so the flurry lands on them.
                MC_TimedBuff.For(t)?.Set("mc_stun", 0f, 0f, 0f, 0.2f);
                if (i % 4 == 0)
                {
                    MC_CamShake.Shake(0.06f, 0.08f);
                }
                yield return new WaitForSeconds(0.07f);
            }
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t))
            {
                yield break;
            }
            // The last punch: up. The fist rises through the sky and sends them with it.
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Lift, 0.08f, 1f, 0.4f, null);
            yield return new WaitForSeconds(0.1f);
            if (MC_PFx.Alive(t))
            {
                Vector3 at = Chest(t);
                // The 18 upward push is what launches the target, against the 0 lift of the flurry
                // punches.
                Hit(c, t, c.amount * 0.25f, dir * 4f, 18f);
                Smack(at, Vector3.up, 1.3f);
                // A spiral rising 6 m, turning twice along its length.
                R.StartCoroutine(Shape((k, u) => at + Vector3.up * (u * 6f * Mathf.Min(1f, k * 3f)) + Quaternion.Euler(0f, u * 720f, 0f) * Vector3.forward * 0.5f, 20, 0.2f, 0.45f, Air));
                MC_Waves.Ring(at, 2.5f, 0.3f, 0.8f);
                MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, 3f, new Color(1f, 1f, 1f, 0.6f), 0.35f);
            }
        }

        // ------------------------------------------------------ the two long ones

        private static IEnumerator Uss(MC_AbilityCtx c, DataHandler t, bool final)
        {
            // One routine serves both United States of Smash (final false) and Final Smash (final
            // true). Only the final version adds embers, a larger blast, orange colours and the
            // health cost.
            Shout(c, final ? "ONE FOR ALL..." : "UNITED STATES OF...");
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Crouch, 0.35f, 1f, 0.7f, "United States of Smash");
            MC_AnimeKit.Root(c, 0.35f);
            Steam(c.data, 30);
            if (final)
            {
                R.StartCoroutine(Embers(c.data, 2.5f));
            }
            // He crouches and gathers before the jump.
            yield return new WaitForSeconds(0.35f);
            if (!MC_PFx.Alive(c.data) || !MC_PFx.Alive(t))
            {
                yield break;
            }
            Dust(c.Feet, 28, 1.2f);
            MC_Vfx.Crater(c.Feet, 1f);
            MC_PFx.Pulse(c.Feet, 0.3f, 3f, new Color(1f, 1f, 1f, 0.5f), 0.12f, 0.5f);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 3.5f, new Color(1f, 1f, 1f, 0.6f), 0.35f);
            MC_CamShake.Shake(0.15f, 0.2f);
            // The leap: a ballistic jump that comes down on the target.
            Vector3 to = t.mainRig.position - c.Pos;
            // Same projectile solution as Manchester but over 1.1 s. It is matched by the waits
            // below: 0.605 + 0.495 = 1.1 s, so the impact fires as the arc lands.
            Vector3 v0 = to / 1.1f;
            v0.y = (to.y / 1.1f) + 0.5f * -Physics.gravity.y * 1.1f;
            MC_UnitOps.Impulse(c.data, v0 - c.data.mainRig.velocity);
            // The landing spot is marked while he is in the air.
            Vector3 spot = MC_PFx.Ground(t.mainRig.position);
            // Blast radius is 3 to 14 m, times 1.2 for the final version: 7 m becomes 8.4 m.
            float rr = Mathf.Clamp(c.radius, 3f, 14f) * (final ? 1.2f : 1f);
            MC_FxPlus.Shockwave(spot, rr, 0.5f, new Color(1f, 0.85f, 0.4f, 0.6f), 1.1f);
            yield return new WaitForSeconds(0.605f);
            if (!MC_PFx.Alive(c.data))
            {
                yield break;
            }
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Kick, 0.15f, 1f, 0.5f, "United States of Smash");
            // The 0.44 s gather ends just before the 0.495 s wait, so the light peaks at impact.
            R.StartCoroutine(Gather(c.data, 0.44f));
            yield return new WaitForSeconds(0.495f);
            if (!MC_PFx.Alive(c.data))
            {
                yield break;
            }
            // The impact where the target stands.
            Shout(c, final ? "FINAL SMASH!" : "SMAAASH!");
            // Falls back to his own spot if the target died in the air, so the smash still lands
            // somewhere.
            Vector3 g = MC_PFx.Ground(MC_PFx.Alive(t) ? t.mainRig.position : c.Pos);
            float r = rr;
            float d = c.amount;
            MC_HeroFx.ImpactFrame(g + Vector3.up, final ? new Color(1f, 0.6f, 0.15f) : Gold, 1.6f);
            MC_Vfx.HitStop(0.18f);
            MC_CamShake.Shake(0.8f, 0.8f);
            MC_CamShake.FovPunch(-14f, 0.6f);
            MC_FxPlus.Glow(g + Vector3.up, new Color(1f, 1f, 1f), r * 1.2f, 0.4f, true);
            MC_FxPlus.Glow(g + Vector3.up, final ? new Color(1f, 0.6f, 0.15f) : Gold, r, 0.7f, false);
            MC_Waves.Ring(g + Vector3.up, r * 1.5f, 0.8f, 1.4f);
            R.StartCoroutine(Shape((k, u) => g + Vector3.up * (u * 30f * Mathf.Min(1f, k * 5f)), 2, r * 0.5f, 0.9f, new Color(1f, 1f, 1f, 0.55f)));
            for (int i = 0; i < 4; i++)
            {
                // 1.57 rad is a quarter turn, so the four rising spirals start evenly around the
                // column.
                float ph = i * 1.57f;
                R.StartCoroutine(Shape((k, u) => g + Vector3.up * (u * 18f * Mathf.Min(1f, k * 4f)) + Quaternion.Euler(0f, u * 900f + ph * 57f + k * 400f, 0f) * Vector3.forward * (r * 0.3f + u * 1.5f), 30, 0.25f, 0.9f, Air));
            }
            for (int i = 0; i < 16; i++)
            {
                // Sixteen steps of 22.5 degrees make a full circle of dust at 0.8 of the blast
                // radius.
                Dust(g + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * r * 0.8f, 10, 1.4f);
            }
            MC_FxPlus.Shockwave(g, 0.5f, r * 1.6f, new Color(1f, 1f, 1f, 0.7f), 0.6f);
            MC_PFx.Pulse(g, 0.5f, r * 1.4f, new Color(1f, 1f, 1f, 0.6f), 0.25f, 0.8f);
            foreach (DataHandler foe in MC_AnimeKit.Foes(c, g, r))
            {
                // Damage falls off linearly from full at the centre to half at the edge. With r =
                // 7, a foe 3.5 m away takes 75%.
                float f = 1f - Mathf.Clamp01((foe.mainRig.position - g).magnitude / r) * 0.5f;
                Hit(c, foe, d * f, Flat(foe.mainRig.position - g) * 24f, 12f);
            }
            // The crater is capped at 8 m however large the blast.
            MC_Vfx.Crater(g, Mathf.Min(8f, r * 0.7f));
            MC_Rocks.Burst(g + Vector3.up * 0.3f, 30, 11f, 0.28f);
            if (final && MC_PFx.Alive(c.data))
            {
                // This is the strongest single thing he can do, and he pays for it.
                float cost = Mathf.Min(c.data.maxHealth * 0.33f, c.data.health - 1f);
                if (cost > 0f)
                {
                    MC_PFx.Damage(c.data, cost, Vector3.up, null);
                }
                Steam(c.data, 50);
                MC_FloatText.Show(c.data.mainRig.transform, "*cough*", new Color(0.7f, 0.1f, 0.1f));
            }
        }

        private static IEnumerator Embers(DataHandler d, float seconds)
        {
            float t0 = Time.time;
            // Orange sparks every 0.05 s, about 50 over the 2.5 s Uss gives it, ending early if he
            // dies.
            while (Time.time < t0 + seconds && MC_PFx.Alive(d))
            {
                MC_Vfx.Burst(d.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.4f, new Color(1f, 0.6f, 0.15f, 0.9f), 3, 1.2f, 0.08f, 0.9f, -0.5f, 0.2f);
                yield return new WaitForSeconds(0.05f);
            }
        }

        private static void Here(MC_AbilityCtx c)
        {
            // Not a coroutine: everything happens in the frame Run is called, with no wind-up and
            // no target needed.
            Shout(c, "I AM HERE!");
            MC_Banner.Show("I AM HERE!", Gold);
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Stomp, 0.2f, 1f, 1f, NHere);
            Dust(c.Feet, 36, 1.5f);
            MC_Vfx.Crater(c.Feet, 0.9f);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 5f, new Color(1f, 0.9f, 0.6f, 0.6f), 0.5f);
            MC_PFx.Pulse(c.Feet, 0.3f, 4f, new Color(1f, 1f, 1f, 0.5f), 0.12f, 0.6f);
            MC_CamShake.Shake(0.2f, 0.3f);
            // Affects units within at least 3 m, or the radius if larger.
            float lift = Mathf.Max(3f, c.radius);
            foreach (DataHandler ally in MC_AbilityKit.Near(c, c.Pos, lift, true))
            {
                if (MC_PFx.Alive(ally))
                {
                    // The buff lasts the ability duration, at least 1 s. Units For gives no buff
                    // holder for get only the glow.
                    MC_TimedBuff.For(ally)?.Set("might_here", 1.1f, 0.15f, 0.05f, Mathf.Max(1f, c.duration));
                    MC_FxPlus.Glow(Chest(ally), Gold, 0.7f, 0.5f, true);
                }
            }
        }

        private static IEnumerator Beyond(MC_AbilityCtx c)
        {
            // The surge lasts at least 1 s.
            float secs = Mathf.Max(1f, c.duration);
            Shout(c, "GO BEYOND! PLUS ULTRA!");
            MC_PoseLib.Play(c.data, MC_PoseLib.Arch.Stomp, 0.3f, 1f, 0.6f, NBeyond);
            MC_AnimeKit.Root(c, 0.5f);
            yield return new WaitForSeconds(0.35f);
            if (!MC_PFx.Alive(c.data))
            {
                yield break;
            }
            // Applied after the 0.35 s stomp wind-up, so an early death skips the buff completely.
            MC_TimedBuff.For(c.data)?.Set("might_beyond", 1.3f, 0.4f, 0.1f, secs);
            Steam(c.data, 30);
            MC_FxPlus.Shockwave(c.Feet, 0.3f, 4f, Gold, 0.4f);
            MC_FxPlus.Pillar(c.Feet, new Color(1f, 0.9f, 0.5f, 0.6f), 0.8f, 6f, 0.5f);
            MC_Vfx.HitStop(0.06f);
            MC_CamShake.Shake(0.2f, 0.3f);
            if (c.data.unit != null)
            {
                R.StartCoroutine(MC_FxPlus.TintBody(c.data.unit, Gold, secs, 0.2f, 3f, 0.35f));
            }
            float t0 = Time.time;
            while (Time.time < t0 + secs && MC_PFx.Alive(c.data))
            {
                // One small burst every 0.1 s: about 100 over a 10 s surge.
                MC_Vfx.Burst(c.data.mainRig.position + UnityEngine.Random.insideUnitSphere * 0.5f, new Color(1f, 0.85f, 0.35f, 0.7f), 2, 1.5f, 0.12f, 0.5f, -0.4f, 0.3f);
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// Seven definitions. Each gives a name, the shared category, an aim mode and a
        /// description, then three label-value pairs and a label with an integer; a null label with
        /// 0 leaves a slot unused. Rush's integer 14 sits under the "Punches" label, and Counter's
        /// pairs are its reach and its longest wait.
        /// </summary>
        public static readonly AbAction[] Entries = new AbAction[]
        {
            MC_AnimeKit.A(NMissouri, HA, AbAim.Target, "A running clothesline: a wide arc of wind sweeps everything in front aside.", "Damage", 140f, "Arc width (m)", 7f, null, 0f, null, 0),
            MC_AnimeKit.A(NHampshire, HA, AbAim.Target, "Punches the air behind him to rocket forward and rams the target.", "Damage", 160f, "Dash (m)", 14f, null, 0f, null, 0),
            MC_AnimeKit.A(NCounter, HA, AbAim.Self, "Braces and waits: the first enemy that comes close or hits him eats a point-blank Detroit Smash.", "Damage", 220f, "Reach (m)", 2.5f, "Waits up to (s)", 2.5f, null, 0),
            MC_AnimeKit.A(NRush, HA, AbAim.Target, "A barrage of heavy punches, then an uppercut that launches the target.", "Total damage", 260f, "Reach (m)", 6f, null, 0f, "Punches", 14),
            MC_AnimeKit.A(NHere, HA, AbAim.Self, "\"I AM HERE!\": lands with a dust burst and a laugh; allies near him fight harder for a while.", null, 0f, "Range (m)", 15f, "Boost lasts (s)", 6f, null, 0),
            MC_AnimeKit.A(NBeyond, HA, AbAim.Self, "\"Go beyond! Plus Ultra!\": a surge of speed and power.", null, 0f, null, 0f, "Lasts (s)", 10f, null, 0),
            MC_AnimeKit.A(NFinal, HA, AbAim.Target, "One last United States of Smash with the embers of One For All: it costs him a big part of his health.", "Damage", 420f, "Blast radius (m)", 7f, null, 0f, null, 0)
        };
    }
}
