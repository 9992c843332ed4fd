/*
 * Ability coroutines for a mixed set and a mob set of powers, plus helpers that build throwaway
 * meshes, halos and rocks for them. Each power reads colour, radius, amount, count and duration
 * from an MC_AbilityCtx, applying floors or defaults. It may wait out a charge time, then spawns
 * effects and deals damage, pulls or heals through helper calls. Longer-lived pieces such as orbs,
 * rock throws and outlines run as separate coroutines on MC_Redo.R, and built objects get Destroy
 * timers so they still go away if a power ends early. Mob powers scale with the caster's rage
 * stage: Stage feeds Boost for damage and Psy for colour, and Prism turns on rainbow effects from
 * stage 2 up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        // ---- mixed ----
        private static partial class Mixed
        {
            /// <summary>
            /// Kills every foe whose health fraction is at or below the threshold and only slashes
            /// the rest. Each kill sends a soul orb back to the caster that heals on arrival. With
            /// amount 30 the threshold is 0.3, so a foe at 25 of 100 health is reaped and one at 40
            /// of 100 is only slashed.
            /// </summary>
            internal static IEnumerator SoulHarvest(MC_AbilityCtx c)
            {
                Color soul = Col(c, new Color(0.55f, 1f, 0.85f));
                // Amount is a percentage. Clamping to 0..100 before dividing keeps the threshold
                // in 0..1, so an amount of 150 acts as 1 and -5 acts as 0.
                float below = Mathf.Clamp(c.amount, 0f, 100f) / 100f;
                // Healing per reaped soul. A negative count becomes 0, so the orbs still fly but
                // heal nothing.
                float heal = Mathf.Max(0, c.count);
                float r = Mathf.Max(1f, c.radius);

                // A charge time of zero or less skips the rooted wind-up, its glow and its puffs,
                // and the harvest fires at once.
                float d = Charge(c, 0.25f);
                if (d > 0f)
                {
                    MC_AnimeKit.Root(c, d);
                    MC_FxPlus.GroundGlow(c.data.mainRig.transform, c.Feet, new Color(0.1f, 0.4f, 0.3f, 0.7f), r * 1.6f, d + 0.6f);
                    MC_FxPlus.Puffs(c.data.mainRig.transform, new Color(0.1f, 0.3f, 0.25f, 0.5f), d + 0.4f, 20f, 0.8f, 0.8f);
                    yield return Wait(d);
                }
                Crescent(c.Pos + Up * 0.4f, c.Forward, Vector3.up, r * 0.75f, 340f, soul, 0.55f);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, r, soul, 0.6f);
                MC_Feel.PlayWords("reap", new[] { "swoosh", "ghost", "reaper", "whoosh" }, c.Pos, 1f, 0.8f);
                int reaped = 0;
                foreach (DataHandler e in MC_AnimeKit.Foes(c, c.Pos, r))
                {
                    // The divisor is floored at 1 so a zero maxHealth cannot divide by zero. The
                    // comparison is strict, so a foe sitting exactly on the threshold is reaped.
                    if (e.health / Mathf.Max(1f, e.maxHealth) > below)
                    {
                        MC_Redo.Slash(e.mainRig.position, Flat(e.mainRig.position - c.Pos), soul, 1f, MC_Redo.SlashStyle.Crescent);
                        continue;
                    }
                    // The position is taken before the damage call, so the pillar and the orb
                    // start where the foe stood when it was reaped.
                    Vector3 at = e.mainRig.position;
                    // Current health plus a large margin, so the hit is always bigger than the
                    // health the foe has left.
                    MC_PFx.Damage(e, e.health + 99999f, Vector3.up, c.unit);
                    MC_FxPlus.Pillar(MC_PFx.Ground(at), soul, 0.5f, 4f, 0.6f);
                    GameObject orb = MC_AnimeKit.Orb(soul, 0.35f);
                    MC_FxPlus.Flames(orb.transform, soul, 3f, 30f, 0.5f, 0.1f, 0.2f);
                    // The orb flight runs on its own coroutine so the loop can move on to the next
                    // foe. The arrival callback heals only if the caster is still alive by then.
                    MC_Redo.R.StartCoroutine(MC_AnimeKit.Fly(c, orb, at + Up, c.data, c.Pos, 10f, delegate(Vector3 a)
                    {
                        if (MC_PFx.Alive(c.data))
                        {
                            MC_PFx.Heal(c.data, heal);
                            MC_FxPlus.Glow(c.Pos, soul, 1.8f, 0.3f, true);
                        }
                    }, false, 0f, 40f));
                    reaped++;
                    // Kills are spaced 0.08 s apart, so five reaps take 0.4 s before the tally
                    // shows.
                    yield return new WaitForSeconds(0.08f);
                }
                // The tally text and glowing eyes appear only when at least one foe was reaped.
                if (reaped > 0)
                {
                    MC_FloatText.Show(c.data.mainRig.transform, "SOULS x" + reaped, soul);
                    MC_Vfx.GlowEyes(c.unit, soul, 2f);
                }
            }

            // ---- starfall blade ----
            // A long sword built from three parts: a blade, a cross-guard
            // and a darker grip.
            private static GameObject LightSword(Color col, float size, float life)
            {
                // Every part is parented under this root, so the single Destroy timer on the root
                // removes the whole sword after life seconds.
                GameObject root = new GameObject("MC_StarfallSword");
                UnityEngine.Object.Destroy(root, life);
                Color metal = Color.Lerp(col, Color.white, 0.6f);
                // blade: long and thin, hanging below the guard
                AddPart(root, MC_SeriesLook.Model.Box(metal, new Vector3(0.35f, 5f, 0.08f), life),
                    new Vector3(0f, -2.5f, 0f));
                // guard: wide bar
                AddPart(root, MC_SeriesLook.Model.Box(col, new Vector3(1.8f, 0.25f, 0.25f), life),
                    Vector3.zero);
                // grip: dark
                AddPart(root, MC_SeriesLook.Model.Box(Color.Lerp(col, Color.black, 0.3f),
                    new Vector3(0.2f, 1.1f, 0.2f), life),
                    new Vector3(0f, 0.6f, 0f));
                // Scale is applied after the parts are placed, so their local offsets scale too.
                // At size 2 the blade spans from the guard down to 10 units below it.
                root.transform.localScale = Vector3.one * size;
                return root;
            }

            private static void AddPart(GameObject root, GameObject part, Vector3 at)
            {
                // Passing false keeps the part's local transform rather than its world pose, and
                // the offset is then set in the root's space.
                part.transform.SetParent(root.transform, false);
                part.transform.localPosition = at;
            }

            /// <summary>
            /// Marks the aimed spot with pulsing rings and a sky beam for a charge window,
            /// following a live target as it goes. It then drops the sword from high above, slams
            /// it into the ground and explodes at that point.
            /// </summary>
            internal static IEnumerator StarfallBlade(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.85f, 0.9f, 1f));
                DataHandler t;
                // AimPoint returns the spot and may hand back a target. When it does, the marker
                // tracks that target during the window.
                Vector3 at = AimPoint(c, 40f, out t);
                float r = Mathf.Max(1.5f, c.radius);

                // The window is never shorter than 0.2 s, even when the charge time is zero.
                float window = Mathf.Max(0.2f, Charge(c, 0.5f));
                float t0 = Time.time;
                // Starting at 0 makes the first frame draw a marker at once.
                float next = 0f;
                while (Time.time < t0 + window)
                {
                    // If the target dies or is null, the strike stays on the last point it had.
                    if (t != null && MC_PFx.Alive(t))
                    {
                        at = t.mainRig.position;
                    }
                    if (Time.time >= next)
                    {
                        // Markers repeat every 0.12 s, so a 0.5 s window draws about five
                        // ring-and-beam pairs.
                        next = Time.time + 0.12f;
                        Vector3 g0 = MC_PFx.Ground(at) + Up * 0.06f;
                        RingPiece(g0, Quaternion.Euler(90f, 0f, 0f), col, r * 2.2f, 0.14f, 120f);
                        MC_FxPlus.Beam(new[] { g0 + Up * 40f, g0 }, new Color(col.r, col.g, col.b, 0.35f), 0.15f, 0.14f, 0.7f);
                    }
                    yield return null;
                }

                Vector3 g = MC_PFx.Ground(at);
                // The sword scale tracks the radius within 1..3. A radius of 1.5 gives 0.9, which
                // rises to 1. A radius of 4 gives 2.4, and any radius of 5 or more caps at 3.
                float size = Mathf.Clamp(r * 0.6f, 1f, 3f);
                // The 2.4 s life covers the 0.18 s fall plus a pause while the sword stands in the
                // ground.
                GameObject sword = LightSword(col, size, 2.4f);
                MC_FxPlus.GlowPiece(g, col, 4f, 0.6f, false).follow = sword.transform;
                Vector3 top = g + Up * 30f;
                // The blade hangs 5 * size below the root. Parking the root at 0.7 of that height
                // leaves 30% of the blade buried: at size 2 the root sits 7 units up and the tip 3
                // units down.
                Vector3 rest = g + Up * (5f * size * 0.7f);
                float s0 = Time.time;
                // The null check matters because the sword carries its own Destroy timer.
                while (sword != null && Time.time < s0 + 0.18f)
                {
                    // Squaring u makes the fall speed up toward impact over the 0.18 s drop.
                    float u = (Time.time - s0) / 0.18f;
                    sword.transform.position = Vector3.Lerp(top, rest, u * u);
                    yield return null;
                }
                // The last frame of the loop can stop short of u = 1, so the sword is snapped
                // exactly to its resting height.
                if (sword != null) { sword.transform.position = rest; }
                MC_AnimeKit.Explode(c, g + Up * 0.5f, c.amount, r, 700f);
                // brief, small flash — the slam is the spectacle
                MC_FxPlus.Glow(g + Up, Color.white, r * 4f, 0.4f, true);
                MC_FxPlus.Pillar(g, col, r * 0.6f, 20f, 0.8f);
                MC_FxPlus.Shockwave(g, 0.3f, r * 2.2f, col, 0.6f);
                // sharp cross at the strike point
                Vector3 fwd = Flat(g - c.Pos);
                Ribbon(new[] { g - fwd * r * 1.5f + Up * 0.06f, g + fwd * r * 1.5f + Up * 0.06f }, col, 0.25f, 1.2f);
                Ribbon(new[] { g - Side(fwd) * r * 1.5f + Up * 0.06f, g + Side(fwd) * r * 1.5f + Up * 0.06f }, col, 0.25f, 1.2f);
                MC_Feel.Scar(g, r, MC_Element.Holy);
                MC_Redo.Debris(g, col, 1.2f);
                MC_HeroFx.ImpactFrame(g, col, 1.1f);
                MC_CamShake.Shake(0.45f, 0.45f);
            }

            // ---- stellar detonation ----
            internal static IEnumerator StellarDetonation(MC_AbilityCtx c)
            {
                // Grows a star above the caster over the charge time, throwing off arcs and
                // streaks, then bursts it. The explosion is centred on the caster, not on the
                // star.
                Color col = Col(c, new Color(1f, 0.75f, 0.35f));
                float r = Mathf.Max(2f, c.radius);
                // The default charge is the duration, but never less than 0.3 s. A zero charge
                // skips the growth loop entirely, so u is never divided by zero.
                float charge = Charge(c, Mathf.Max(0.3f, c.duration));

                GameObject star = MC_Vfx.Orb(col, 0.3f, false);
                // This is a backstop timer. The star is also destroyed directly once charging
                // ends.
                UnityEngine.Object.Destroy(star, charge + 2f);
                MC_FxPlus.GlowPiece(c.Pos + Up * 3.5f, col, 4f, charge + 0.2f, true).follow = star.transform;
                MC_Feel.PlayBass(c.Pos);
                float t0 = Time.time;
                float nextLoop = 0f;
                // Charging stops early if the caster dies or the star is gone.
                while (Time.time < t0 + charge && MC_PFx.Alive(c.data) && star != null)
                {
                    // Over the charge, u runs from 0 to 1. The star rises from 3 to 4 units up and
                    // scales from 0.3 to r * 0.35, so r = 4 ends at 1.4.
                    float u = (Time.time - t0) / charge;
                    Vector3 at = c.Pos + Up * (3f + u);
                    star.transform.position = at;
                    star.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, r * 0.35f, u);
                    if (Time.time >= nextLoop)
                    {
                        nextLoop = Time.time + 0.12f;
                        Vector3 dir = UnityEngine.Random.onUnitSphere;
                        Vector3 perp = Vector3.Cross(dir, UnityEngine.Random.onUnitSphere).normalized;
                        // Arc size grows with progress: at r = 4 it goes from 0.4 at the start to
                        // 1.2 at the end.
                        float ar = r * 0.2f * (0.5f + u);
                        Ribbon(Arc(at + dir * ar, dir, perp, ar * 0.8f, -90f, 90f, 10), MC_FxPlus.Hot(col, 0.4f), 0.12f, 0.25f);
                        MC_FxPlus.Streaks(at + UnityEngine.Random.onUnitSphere * r, col, 3, -5f, 0.4f, 0.05f, 0f);
                    }
                    yield return null;
                }
                // The burst uses the star's last position when it still exists, and otherwise a
                // point 4 units above the caster.
                Vector3 burst = star != null ? star.transform.position : c.Pos + Up * 4f;
                if (star != null) { UnityEngine.Object.Destroy(star); }
                // A caster who died during the charge gets no explosion. The star is already
                // removed, so nothing is left behind.
                if (!MC_PFx.Alive(c.data)) { yield break; }

                MC_CombatHud.Flash(Color.white, 0.6f, 0.25f);
                MC_FxPlus.Glow(burst, Color.white, r * 4f, 0.5f, true);
                MC_FxRework.BigBang(burst, r * 0.8f, col);
                MC_FxRework.Ring(burst, Up, col, 0.5f, r * 1.4f, 0.5f);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, r * 1.6f, col, 0.7f);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, r * 1.1f, Color.white, 0.5f);
                MC_AnimeKit.Explode(c, c.Pos, c.amount, r, 900f);
                MC_Feel.Scar(c.Feet, r * 0.6f, MC_Element.Neutral);
                MC_HeroFx.ImpactFrame(burst, col, 1.3f);
                MC_SeriesLook.Ultimate(burst, col, false);
                MC_CamShake.Shake(0.55f, 0.55f);
            }

            // ---- void rift ----
            internal static IEnumerator VoidRift(MC_AbilityCtx c)
            {
                // Opens a vertical tear at the aimed ground point, facing the caster. For the
                // duration it drags and damages foes in radius every tick, then shuts with a
                // flash.
                Color edge = Col(c, new Color(0.6f, 0.3f, 1f));
                Color shadow = new Color(0.08f, 0.02f, 0.12f, 0.9f);
                // Only the aimed point is used here, and the returned target is discarded.
                Vector3 at = AimPoint(c, 30f, out DataHandler _);
                Vector3 g = MC_PFx.Ground(at);
                Vector3 mid = g + Up * 1.6f;
                float r = Mathf.Max(2f, c.radius);
                float dur = Mathf.Max(0.5f, c.duration);
                // face points from the rift back to the caster, and side runs across it, so the
                // tear opens sideways as the caster sees it.
                Vector3 face = Flat(c.Pos - g);
                Vector3 side = Side(face);

                // the tear: two open curves with the dark between them
                var upperPts = new Vector3[8];
                var lowerPts = new Vector3[8];
                // Eight points with u = i / 7 cover 0 to 1 inclusive. The sine bulge is zero at
                // both ends and 0.7 at the middle, so the two curves meet at the bottom and top
                // and split open in between. The random wiggle is shared by each pair, so the gap
                // stays 2 * bulge.
                for (int i = 0; i < 8; i++)
                {
                    float u = i / 7f;                              // 0 = bottom, 1 = top
                    float bulge = Mathf.Sin(u * Mathf.PI) * 0.7f;
                    Vector3 wig = side * UnityEngine.Random.Range(-0.08f, 0.08f);
                    upperPts[i] = g + Up * (u * 3.4f) - side * bulge + wig;
                    lowerPts[i] = g + Up * (u * 3.4f) + side * bulge + wig;
                }
                Ribbon(new[] { g, g + Up * 3.4f }, shadow, 1.3f, dur + 0.2f);
                Ribbon(upperPts, edge, 0.12f, dur + 0.2f);
                Ribbon(lowerPts, edge, 0.12f, dur + 0.2f);
                MC_FxPlus.Glow(mid, new Color(edge.r, edge.g, edge.b, 0.5f), 5f, dur + 0.2f, false);
                // the void swirls, so pulling actually reads
                MC_FxRework.Vortex(mid, edge, r, dur, true);
                MC_Feel.PlayWords("void", new[] { "dark", "shadow", "portal", "curse" }, mid, 1f, 0.7f);

                float end = Time.time + dur;
                // Damage below is amount * tick, so amount works as damage per second. An amount
                // of 20 deals 5 per tick, and a 2 s rift runs about eight ticks.
                float tick = 0.25f;
                while (Time.time < end)
                {
                    // The set of foes is rebuilt every tick, so anyone entering the radius
                    // mid-rift is caught too.
                    foreach (DataHandler e in MC_AnimeKit.Foes(c, mid, r))
                    {
                        Vector3 ep = e.mainRig.position;
                        // a writhing black strand up to the rift
                        Ribbon(Serpent(mid, ep, 0.5f, 1.5f, UnityEngine.Random.value * 6f, 10), shadow, 0.25f, tick + 0.05f);
                        Ribbon(Serpent(mid, ep, 0.5f, 1.5f, UnityEngine.Random.value * 6f, 10), new Color(edge.r, edge.g, edge.b, 0.6f), 0.06f, tick);
                        // pulled toward it
                        Vector3 pull = mid - ep;
                        // Pull strength is 1.5 per unit of distance, capped at 6. A foe 2 units
                        // away gets 3, and any foe 4 or more units away gets 6.
                        MC_UnitOps.Impulse(e, pull.normalized * Mathf.Min(6f, pull.magnitude * 1.5f));
                        Hurt(c, e, c.amount * tick, Vector3.zero, 0f);
                        // Streaks mark foes that have been dragged within 1.5 units of the rift's
                        // centre.
                        if (pull.magnitude < 1.5f)
                        {
                            MC_FxPlus.Streaks(ep, edge, 4, 4f, 0.25f, 0.05f, 0.3f);
                        }
                    }
                    yield return new WaitForSeconds(tick);
                }
                // it shuts
                MC_FxPlus.Glow(mid, Color.white, 3f, 0.2f, true);
                MC_FxPlus.Shockwave(g, r, 0.3f, edge, 0.3f);
                MC_FxRework.Ring(mid, face, edge, 2f, 0.2f, 0.3f);
                MC_CamShake.Shake(0.2f, 0.25f);
            }


            private static readonly Color Foam = new Color(0.88f, 0.96f, 1f, 0.95f);
            private static readonly Color FireCore = new Color(1f, 0.92f, 0.45f);
            private static readonly Color BloodRed = new Color(0.72f, 0.02f, 0.05f);
            private static readonly Color Spark = new Color(1f, 0.75f, 0.3f);
            private static readonly Color NenGold = new Color(1f, 0.85f, 0.35f);
        }

        private static partial class Mob
        {
            // ---- mob powers ----
            // 36 points keep the outline reading round; fewer visibly facet it
            private const int OutlinePoints = 36;
            /// <summary>
            /// OutlinePoints sets how many vertices each halo ring has.
            /// </summary>
            private static int stealing;

            /// <summary>
            /// Values at or below 0.01 fall back to the default, so Def(0, 20) and Def(0.005, 20)
            /// both return 20. DefI treats any count of zero or less the same way.
            /// </summary>
            internal static float Def(float v, float d) { return v > 0.01f ? v : d; }
            internal static int DefI(int v, int d) { return v <= 0 ? d : v; }
            /// <summary>
            /// Stage feeds Boost, so stage 0 gives a multiplier of 1 and stage 3 gives 2.5.
            /// </summary>
            internal static int Stage(MC_AbilityCtx c) { return MC_MobRage.StageOf(c.data); }
            // damage rises by half the base every stage
            internal static float Boost(MC_AbilityCtx c) { return 1f + 0.5f * Stage(c); }

            // Power colour follows the rage stage.
            internal static Color Psy(MC_AbilityCtx c)
            {
                // Stage 0 and below use the base psychic colour. Higher stages take the colour
                // from the caster's rage component, or from the static stage table when the caster
                // has none.
                int s = Stage(c);
                if (s <= 0) { return MC_AnimeKit.Col(c, MC_MobKit.Psychic); }
                MC_MobRage rage = MC_MobRage.Of(c.data);
                return MC_AnimeKit.Col(c, rage != null ? rage.Colour(s) : MC_MobRage.StageColour(s));
            }
            internal static bool Prism(MC_AbilityCtx c) { return Stage(c) >= 2; }

            // seconds, NOT Time.time: MC_TimedBuff counts down, a deadline passed
            // as an absolute time reads as already expired and never applies
            internal static void Stun(DataHandler d, float seconds)
            {
                // The ?. skips the stun when For returns null. Durations under 0.1 s are raised to
                // 0.1 s.
                MC_TimedBuff.For(d)?.Set("mc_stun", 0.1f, -0.9f, 0f, Mathf.Max(0.1f, seconds));
            }

            // where a moving target will BE after `seconds`. the boss version
            // had this, and it is the difference between a power that lands on
            // a dash and one that lands behind it
            internal static Vector3 Lead(DataHandler t, float seconds)
            {
                // A missing target or rig yields the world origin, not a point near the target.
                if (t == null || t.mainRig == null) { return Vector3.zero; }
                Vector3 v = t.mainRig.velocity;
                // Only horizontal motion is projected, so jumps and falls do not lift the lead
                // point.
                v.y = 0f;
                // Speed is capped at 12. A target moving at 20 units per second, led by 0.5 s, is
                // placed 6 units ahead rather than 10.
                return t.mainRig.position + Vector3.ClampMagnitude(v, 12f) * seconds;
            }

            // ---- the dot-eater outline ----
            // A spiky, off-round halo that breathes open and shut rather than
            // pulsing uniformly like a circle. Unequal sine terms perturb the
            // radius per point and their phase drifts over time. A second,
            // near-white inner ring sits inside it; `grow` widens both so a
            // one-off strike can punch it outwards.
            internal static IEnumerator Outline(Transform body, Color col, float seconds, float size, bool rainbow, DataHandler alive = null, Func<float> grow = null, Func<bool> stop = null)
            {
                // No body or a non-positive time means nothing is created.
                if (body == null || seconds <= 0f) { yield break; }
                float baseSize = size;
                Color outerCol = new Color(col.r, col.g, col.b, 0.6f);
                Color innerCol = Color.Lerp(col, Color.white, 0.65f);
                innerCol.a = 0.55f;

                LineRenderer outer = MC_Vfx.Line("MC_MobOutline", outerCol, 0.10f * size, OutlinePoints);
                LineRenderer inner = MC_Vfx.Line("MC_MobOutline", innerCol, 0.045f * size, OutlinePoints);
                outer.loop = true; inner.loop = true;
                // These timers remove the lines even if the coroutine is stopped before its own
                // cleanup below runs.
                UnityEngine.Object.Destroy(outer.gameObject, seconds + 1f);
                UnityEngine.Object.Destroy(inner.gameObject, seconds + 1f);
                var pts = new Vector3[OutlinePoints];
                float seed = UnityEngine.Random.value * 10f;
                float t0 = Time.time;
                float end = t0 + seconds;
                // The halo ends at the deadline, or as soon as the body or either line is
                // destroyed, the watched unit dies, or stop returns true.
                while (Time.time < end && body != null && outer != null && inner != null
                       && (alive == null || MC_PFx.Alive(alive)) && (stop == null || !stop()))
                {
                    // Fade rises over the first 0.2 s and falls over the last 0.35 s. For a 1 s
                    // halo it is 0.5 at 0.1 s in and about 0.29 at 0.9 s in.
                    float fade = Mathf.Min(1f, (Time.time - t0) / 0.2f) * Mathf.Min(1f, (end - Time.time) / 0.35f);
                    // grow is sampled every frame, so a caller can swell the halo for a moment and
                    // let it settle back.
                    float grown = baseSize * (grow != null ? grow() : 1f);
                    outer.widthMultiplier = 0.10f * grown;
                    inner.widthMultiplier = 0.045f * grown;
                    Camera cam = MC_CombatHud.Cam();
                    // The rings are laid out in the camera's right/up plane so they always face
                    // the viewer. Without a camera, world axes are used instead.
                    Vector3 rightDir = cam != null ? cam.transform.right : Vector3.right;
                    Vector3 upDir = cam != null ? cam.transform.up : Vector3.up;
                    Vector3 camFwd = cam != null ? cam.transform.forward : Vector3.forward;
                    // Moving along the camera's forward places the halo slightly farther from the
                    // camera than the body.
                    Vector3 centre = body.position + Vector3.up * 0.2f * grown + camFwd * 0.3f;
                    float t = Time.time;

                    // The outer ring shrinks with fade: at fade 0 it is 0.85 of full width and 0.8
                    // of full height.
                    Shape(pts, centre, rightDir, upDir, 0.8f * grown * (0.85f + 0.15f * fade), 1.3f * grown * (0.8f + 0.2f * fade), t * 1.1f, seed, 1f);
                    outer.SetPositions(pts);
                    // The inner ring is smaller and its phase moves faster. It is calmer (wild
                    // 0.7) and uses a shifted seed, so it does not move in step with the outer
                    // ring.
                    Shape(pts, centre, rightDir, upDir, 0.62f * grown, 1.05f * grown, t * 1.5f, seed + 3f, 0.7f);
                    inner.SetPositions(pts);

                    if (rainbow)
                    {
                        // The hue loops about every 2.2 s, and the line's far end always shows the
                        // opposite hue.
                        float h = Mathf.Repeat(t * 0.45f, 1f);
                        Color a = Color.HSVToRGB(h, 0.55f, 1f);
                        Color b = Color.HSVToRGB(Mathf.Repeat(h + 0.5f, 1f), 0.55f, 1f);
                        a.a = b.a = 0.6f * fade;
                        outer.startColor = a; outer.endColor = b;
                        Color core = new Color(1, 1, 1, 0.5f * fade);
                        inner.startColor = inner.endColor = core;
                    }
                    else
                    {
                        // Color is a struct, so the alpha is rewritten on the local copies each
                        // frame and then reassigned to the lines.
                        outerCol.a = 0.6f * fade; innerCol.a = 0.55f * fade;
                        outer.startColor = outer.endColor = outerCol;
                        inner.startColor = inner.endColor = innerCol;
                    }
                    yield return null;
                }
                if (outer != null) { UnityEngine.Object.Destroy(outer.gameObject); }
                if (inner != null) { UnityEngine.Object.Destroy(inner.gameObject); }
            }
            // Silhouette only. Two terms out of phase rather than one uniform
            // pulse: dot eaters breathe unevenly.
            private static void Shape(Vector3[] pts, Vector3 centre, Vector3 right, Vector3 up,
                float w, float h, float t, float seed, float wild)
            {
                // Point i sits at angle a from the top: sin gives x and cos gives y, so i = 0 is
                // straight up. Two sine terms with different frequencies scale each point's
                // radius. With wild 1 the radius stays between 0.84 and 1.16 of the base.
                int n = pts.Length;
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    float sw = Mathf.Sin(a), sh = Mathf.Cos(a);
                    float wob = 1f + 0.1f * wild * Mathf.Sin(5f * a + t * 5f + seed)
                        + 0.06f * wild * Mathf.Sin(11f * a - t * 8f);
                    float x = sw * w * wob, y = sh * h * wob;
                    // top is where the 3D head pokes past the sphere
                    if (sh > 0f) { y += sh * sh * h * 0.35f * wild * (0.6f + 0.4f * Mathf.Sin(7f * a - t * 9f + seed)); }
                    else { y *= 0.75f; }
                    pts[i] = centre + right * x + up * y;
                }
            }


            // ---- metal ----
            private static GameObject Part(Transform parent, PrimitiveType type, Color col, Vector3 pos, Vector3 scale, bool glow)
            {
                // The collider is removed so the piece is purely visual, and shadows are turned
                // off.
                GameObject g = GameObject.CreatePrimitive(type);
                UnityEngine.Object.Destroy(g.GetComponent<Collider>());
                g.transform.SetParent(parent, false);
                g.transform.localPosition = pos;
                g.transform.localScale = scale;
                MeshRenderer mr = g.GetComponent<MeshRenderer>();
                mr.sharedMaterial = MC_ModelKit.Mat(col, glow);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return g;
            }

            // the spoon itself: a thin shaft and a bulb at the end,
            // pivoted halfway down so the tip can bend over
            internal static GameObject Spoon(float scale, float life, out Transform bend)
            {
                // The root's timer takes down the handle and the whole pivot with it.
                GameObject root = new GameObject("MC_MobSpoon");
                UnityEngine.Object.Destroy(root, life);
                // the handle
                Part(root.transform, PrimitiveType.Cube, Steel,
                    new Vector3(0f, 0f, -0.11f), new Vector3(0.035f, 0.014f, 0.22f), false);
                // the bending half hangs off a pivot
                GameObject pivot = new GameObject("bend");
                // The pivot sits at the root's origin, between the handle behind it and the bent
                // half ahead. Rotating the returned bend transform folds the tip and bowl over.
                pivot.transform.SetParent(root.transform, false);
                Part(pivot.transform, PrimitiveType.Cube, Steel,
                    new Vector3(0f, 0f, 0.07f), new Vector3(0.028f, 0.012f, 0.14f), false);
                // the bowl
                Part(pivot.transform, PrimitiveType.Sphere, Steel,
                    new Vector3(0f, 0.012f, 0.19f), new Vector3(0.1f, 0.03f, 0.13f), false);
                root.transform.localScale = Vector3.one * scale;
                bend = pivot.transform;
                return root;
            }

            // A rock that sits partly sunk into the ground it was pulled from.
            internal static GameObject Chunk(Vector3 ground, float size, Color rim, float life = 15f)
            {
                // The rock is sunk by a fifth of its size. A decal, small debris and a shockwave
                // mark the spot it came from.
                GameObject rock = MC_MobKit.Rock(ground + Vector3.down * size * 0.2f, size, rim);
                UnityEngine.Object.Destroy(rock, life);
                // the ground it came from is left behind — without this it
                // reads as the rock wasn't pulled up, just levitating
                MC_Decals.Place(ground, "crack", new Color(0.12f, 0.1f, 0.09f, 0.9f), size * 2.4f, 10f, false, -1f);
                MC_Rocks.Burst(ground, 3, 4f, size * 0.2f);
                MC_FxPlus.Shockwave(ground, 0.1f, size * 1.6f, Dust, 0.4f);
                return rock;
            }

            // debris falls on its own, without a Rigidbody
            internal static void Drop(GameObject r, float life = 1.5f)
            {
                // A null rock is ignored. The rock is destroyed 0.1 s after the fall's life runs
                // out.
                if (r == null) { return; }
                MC_RockBit bit = r.AddComponent<MC_RockBit>();
                bit.vel = UnityEngine.Random.insideUnitSphere * 1.5f;
                bit.spin = UnityEngine.Random.insideUnitSphere * 120f;
                bit.ground = MC_PFx.Ground(r.transform.position).y;
                bit.life = life;
                UnityEngine.Object.Destroy(r, life + 0.1f);
            }

            // a static bolt, or — when the stage has earned it — a rainbow one
            internal static void Bolts(Vector3 from, Vector3 to, Color col, bool rainbow, float width)
            {
                // Rainbow mode uses a single bolt call. Otherwise a coloured bolt is layered with
                // a thinner white one.
                if (rainbow)
                {
                    MC_MobKit.RainbowBolt(from, to, width);
                }
                else
                {
                    MC_Vfx.Lightning(from, to, col, width, 0.2f, 8, 0.4f);
                    MC_Vfx.Lightning(from, to, Color.white, width * 0.5f, 0.15f, 8, 0.3f);
                }
            }

            // ---- debris storm ----
            internal static IEnumerator DebrisStorm(MC_AbilityCtx c)
            {
                // Raises a ring of rocks around the caster, eases them up into their ring spots,
                // then throws them one by one at targets picked in range. Stage 3 and up sets the
                // rocks alight and makes them larger.
                int stage = Stage(c);
                float boost = Boost(c);
                Color col = Psy(c);
                bool prism = Prism(c);
                bool burning = stage >= 3;
                Color fire = new Color(1f, 0.45f, 0.1f);
                // The count defaults to 8, doubles past stage 0, and is clamped to 3..30. Count 0
                // at stage 1 gives 16, and count 20 at stage 2 gives 40, which becomes 30.
                int n = Mathf.Clamp(DefI(c.count, 8) * (stage > 0 ? 2 : 1), 3, 30);
                float range = Def(c.radius, 20f);
                // With the default 35 at stage 1, each rock deals 52.5.
                float dmg = Def(c.amount, 35f) * boost;
                Vector3 g = c.Feet;                        // on the ground, not the chest

                // The rise is never shorter than 0.4 s.
                float rise = Mathf.Max(0.4f, MC_AnimeKit.Charge(c, 0.9f));
                // The halo lasts the rise plus about 0.11 s per rock and a 0.4 s margin, so 8
                // rocks with a 0.9 s rise give 2.18 s. Passing c.data ends it early if the caster
                // dies.
                MC_Redo.R.StartCoroutine(Outline(c.data.mainRig.transform, col, rise + n * 0.11f + 0.4f, 1f, prism, c.data));

                MC_FxPlus.Shockwave(g, 0.3f, 4.5f, col, 0.5f);
                MC_Feel.RaiseDebris(g, 1.2f, 1.5f, 12);
                MC_CamShake.Shake(0.12f, 0.4f);

                var rocks = new List<GameObject>();
                var starts = new List<Vector3>();
                for (int i = 0; i < n; i++)
                {
                    // Rocks are spread evenly around the caster with ±10° of jitter, at 2.2 to 4
                    // units out.
                    float ang = i * 360f / n + UnityEngine.Random.Range(-10f, 10f);
                    GameObject rock = Chunk(
                        MC_PFx.Ground(g + Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * UnityEngine.Random.Range(2.2f, 4f)),
                        UnityEngine.Random.Range(0.45f, 0.85f) * (burning ? 1.3f : 1f),
                        burning ? fire : col, 15f);
                    if (burning) { MC_FxPlus.Flames(rock.transform, fire, rise + 4f, 30f, 0.8f, 0.4f, 0.4f); }
                    rocks.Add(rock);
                    // Start positions are stored so the climb can interpolate from where each rock
                    // was spawned.
                    starts.Add(rock.transform.position);
                }

                // They come up with an EASED climb and settle into their ring
                // spots over the full rise time, not in a sudden step.
                float t0 = Time.time;
                while (Time.time < t0 + rise && MC_PFx.Alive(c.data))
                {
                    float p = (Time.time - t0) / rise;
                    // This ease-out moves quickly at first and slows at the end: p = 0.5 gives e =
                    // 0.75.
                    float e = 1f - (1f - p) * (1f - p);
                    for (int i = 0; i < rocks.Count; i++)
                    {
                        if (rocks[i] != null)
                        {
                            rocks[i].transform.position = Vector3.Lerp(starts[i], RingSpot(c, i, n), e);
                            rocks[i].transform.Rotate(70f * Time.deltaTime, 110f * Time.deltaTime, 0f);
                        }
                    }
                    // at higher stages rainbow lightning flickers between
                    // random pairs of rocks
                    if (prism && UnityEngine.Random.value < 0.15f && rocks.Count > 1)
                    {
                        GameObject a = rocks[UnityEngine.Random.Range(0, rocks.Count)];
                        GameObject b = rocks[UnityEngine.Random.Range(0, rocks.Count)];
                        if (a != null && b != null && a != b)
                        {
                            MC_MobKit.RainbowBolt(a.transform.position, b.transform.position, 0.04f);
                        }
                    }
                    yield return null;
                }

                // THEN they go — STAGGERED, not all at once. Each rock is released
                // on its own coroutine and the rest keep easing toward their ring
                // spots while it flies, so there's a deliberate interval between
                // launches.
                for (int i = 0; i < rocks.Count; i++)
                {
                    // Each slot is cleared as soon as its rock is taken.
                    GameObject rock = rocks[i];
                    rocks[i] = null;
                    if (rock == null) { continue; }
                    // A target is picked again for each rock. If the caster has died or nothing is
                    // in range, the rock just falls, and no 0.1 s pause follows.
                    DataHandler target = MC_PFx.Alive(c.data) ? MC_AnimeKit.Target(c, range) : null;
                    if (target == null) { Drop(rock); continue; }
                    // Each throw runs on its own coroutine, so several rocks can be in flight
                    // together.
                    MC_Redo.R.StartCoroutine(Hurl(c, rock, target, dmg, burning ? fire : col, burning));
                    float next = Time.time + 0.1f;
                    // During each 0.1 s gap, the rocks still waiting close 30% of their remaining
                    // distance to their ring spots every frame.
                    while (Time.time < next)
                    {
                        for (int j = i + 1; j < rocks.Count; j++)
                        {
                            if (rocks[j] != null && MC_PFx.Alive(c.data))
                            {
                                rocks[j].transform.position = Vector3.Lerp(
                                    rocks[j].transform.position, RingSpot(c, j, n), 0.3f);
                            }
                        }
                        yield return null;
                    }
                }
            }

        }
    }
}
