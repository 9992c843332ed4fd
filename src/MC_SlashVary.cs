using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo {

    // SLASH SHAPE VARIETY. Picks a different arc per swing so the eye reads
    // different moves.
    public static class MC_SlashVary {
        const MC_FxStyle.Family Fam = MC_FxStyle.Family.Melee;

        public enum Look {
            Generic,      // the plain parent arc, unchanged
            Crescent,     // arched sickle, narrow tip to full cutting edge
            Thin,         // a narrow needle of a blade
            Heavy,        // a thick blade on a reach
            BigCrescent,  // a wide sweeping crescent, for heavy, power, ranged
            Double,       // two blades offset on the normal
            Cross,        // two blades crossed in one plane
            X,            // two blades crossed, off a shared hilt
            Triple,       // three blades fanned apart
            Flurry,       // several small blades kicked out across the swing
            Ring,         // a sash of blades with a bright bite across the middle
            Ribbon,       // a wide three layer sweep, like a banner through the air
            Lightning,    // thin jagged streak, for lightning
            Claw,         // several thin stabs spread along the swing
            Fire,         // a sweep with flame licks under and past it, for fire
        }

        /// <summary>
        /// Pick only ever returns these six, plus Heavy on a big swing.
        /// </summary>
        static readonly Look[] Pool = {
            Look.Crescent, Look.Thin, Look.Double, Look.Cross, Look.X, Look.Flurry
        };

        // Per handler memory so a unit never repeats itself back to back.
        static readonly Dictionary<DataHandler, Seen> seen = MC_BattleReset.Track(new Dictionary<DataHandler, Seen>());
        static readonly Seen shared = new Seen();
        /// <summary>
        /// Reused on every pick rather than allocated each time.
        /// </summary>
        static readonly List<Look> candidates = new List<Look>();
        class Seen { public Look last; public Look prev; }

        // ---------- the entry point ----------

        public static void Arc(Look look, DataHandler who, Vector3 centre, Vector3 forward,
            Vector3 normal, float radius, float degrees, Color colour,
            float life = 0.35f, float thickness = 0.35f)
        {
            try {
                // A zero forward or a NaN centre or radius would give a broken arc, so the swing
                // is dropped without drawing anything.
                if (forward.sqrMagnitude < 0.0001f || float.IsNaN(centre.x) || float.IsNaN(radius)) return;
                forward = forward.normalized;
                if (normal.sqrMagnitude < 0.0001f) normal = Vector3.up;
                normal = normal.normalized;
                float r = Mathf.Clamp(radius, 0.15f, 4f);
                // With the default thickness 0.35 and r = 1 this gives max(0.455, 0.3, 0.15) =
                // 0.455. At r = 4 the radius term wins with 1.2.
                float th = Mathf.Max(thickness * 1.3f, r * 0.3f, 0.15f);
                life = Mathf.Max(0.2f, life);
                // Only Generic is chosen at random. Any other look passed in is drawn as asked,
                // and that is the only way to reach the looks outside Pool.
                if (look == Look.Generic) look = Pick(who, r);
                Draw(look, centre, forward, normal, r, Mathf.Clamp(degrees, 10f, 360f), colour, life, th);
            } catch (Exception e) {
                MC_Debug.Caught("slash look", e);
            }
        }

        static Look Pick(DataHandler who, float r)
        {
            Seen s = shared;
            // A handler without memory gets a fresh Seen whose last and prev are both Generic.
            // Generic is not in Pool, so all six looks are open. A null handler shares one memory
            // with every other null caller.
            if (who != null && !seen.TryGetValue(who, out s)) seen[who] = s = new Seen();

            candidates.Clear();
            foreach (var l in Pool) if (l != s.last && l != s.prev) candidates.Add(l);
            // The heavy blade is kept for a big move, and only if the unit
            // did not just use it.
            if (r >= 1.6f && s.last != Look.Heavy && s.prev != Look.Heavy)
                candidates.Add(Look.Heavy);
            if (candidates.Count == 0) foreach (var l in Pool) if (l != s.last) candidates.Add(l);

            var pick = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            // The history shifts by one, so after picks A then B, last is B and prev is A, and the
            // next pick avoids both.
            s.prev = s.last;
            s.last = pick;
            return pick;
        }

        // ---------- the looks ----------

        static void Draw(Look look, Vector3 c, Vector3 f, Vector3 n, float r, float deg,
            Color col, float life, float thick)
        {
            switch (look) {

                case Look.Thin:
                    Blade(c, f, n, Mathf.Min(r * 1.1f, 4f), deg * 0.85f, col, life * 0.7f, thick * 0.45f, 0f);
                    return;

                case Look.Heavy: {
                    Blade(c, f, n, r, deg, col, life * 1.25f, thick * 1.5f, 0f);
                    // A debris puff from the heavy's working tip.
                    Sparks(c, f, n, r, deg, col, life * 0.25f, 1f);
                    // The arc it cuts dissolves at the tail.
                    Dissolve(c, f, n, r, deg, col, life * 0.8f);
                    // Pick offers Heavy only at r of 1.6 or more, so this test matters only when a
                    // caller asks for Heavy directly.
                    if (r >= 1.2f) GroundCut(c, f, n, r, col, life);
                    return;
                }

                // The big crescent for the biggest, widest moves, with debris
                // and a ground cut.
                case Look.BigCrescent: {
                    // r = 3.5 would give 4.375, held to the same cap of 4 as Arc.
                    float br = Mathf.Min(r * 1.25f, 4f);
                    float bd = Mathf.Max(deg, 150f);
                    Blade(c, f, n, br, bd, col, life * 1.3f, thick * 1.6f, 0f);
                    // The dark keyline the arch lifts off.
                    Blade(c, f, n, br * 0.95f, bd * 0.9f, new Color(0.06f, 0.02f, 0.05f),
                        life * 1.2f, thick * 0.7f, 0.02f);
                    Sparks(c, f, n, br, bd, col, life * 0.3f, 1.3f);
                    GroundCut(c, f, n, br, col, life * 1.2f);
                    return;
                }

                // Two blades a breath apart on the normal, one slightly smaller.
                case Look.Double:
                    Blade(c, f, n, r, deg, col, life, thick * 0.8f, 0f);
                    Blade(c + n * thick * 1.3f, f, n, r * 0.92f, deg * 0.95f, col, life * 0.9f, thick * 0.6f, 0.07f);
                    return;

                // Two blades crossed in the same plane, a full X.
                case Look.Cross:
                    Blade(c, f, n, r, deg, col, life, thick * 0.8f, 0f);
                    // A 90 degree roll puts the second blade's plane square to the first.
                    Blade(c, f, Roll(f, n, 90f), r * 0.95f, deg, col, life, thick * 0.8f, 0.06f);
                    Sparks(c, f, n, r, 0f, col, 0.08f, 0.6f);
                    return;

                case Look.X:
                    Blade(c, f, Roll(f, n, 40f), r, deg, col, life, thick * 0.85f, 0f);
                    Blade(c, f, Roll(f, n, -40f), r, deg, col, life, thick * 0.85f, 0.05f);
                    Sparks(c, f, n, r, 0f, col, 0.1f, 0.7f);
                    return;

                // Three blades fanned apart, the one in the middle full length.
                case Look.Triple:
                    // i - 1 runs -1, 0, 1, giving rolls of -35, 0 and 35 degrees, radii of 0.92r,
                    // r and 0.92r, and delays of 0, 0.05 and 0.1.
                    for (int i = 0; i < 3; i++)
                        Blade(c, f, Roll(f, n, (i - 1) * 35f),
                            r * (1f - Mathf.Abs(i - 1) * 0.08f), deg, col, life, thick * 0.75f, i * 0.05f);
                    Sparks(c, f, n, r, deg, col, 0.15f, 0.8f);
                    return;

                // Several small fast blades kicked out at random through the
                // swing, the busiest read this lot has.
                case Look.Flurry: {
                    // Three at low quality, five at high.
                    int count = MC_CombatHooks.Quality >= 0.5f ? 5 : 3;
                    for (int i = 0; i < count; i++) {
                        Vector3 off = UnityEngine.Random.insideUnitSphere * r * 0.25f;
                        // When deg is below 100 the span still runs from 90 to 100, so a blade is
                        // never narrower than 90 degrees. The first blade has no delay and is
                        // drawn at once.
                        Blade(c + off, f, Roll(f, n, UnityEngine.Random.Range(-70f, 70f)),
                            r * UnityEngine.Random.Range(0.6f, 1f),
                            UnityEngine.Random.Range(90f, Mathf.Max(100f, deg)),
                            col, life * 0.7f, thick * 0.55f, i * 0.05f);
                    }
                    return;
                }

                // Aoe. A sash of blades laid flat around the unit with a bright
                // bite across the middle, and a second sash turned against it
                // so the length never reads as one box.
                case Look.Ring: {
                    Blade(c, f, n, r, 360f, col, life, thick * 0.6f, 0f);
                    // Turned 120 degrees about the normal so its gap falls away from the first
                    // sash's seam.
                    Vector3 f2 = Quaternion.AngleAxis(120f, n) * f;
                    Blade(c + n * r * 0.22f, f2, n, r * 0.85f, 300f, col, life * 0.9f, thick * 0.45f, 0.05f);
                    // The bright bite itself, short and thin so it reads as hit.
                    Blade(c - n * r * 0.18f, -f, n, r * 1.05f, 220f,
                        Color.Lerp(col, Color.white, 0.5f), life * 0.8f, thick * 0.3f, 0.1f);
                    return;
                }

                // A wide three layer sweep, like a banner against the air.
                case Look.Ribbon: {
                    Color edge1 = Color.Lerp(col, new Color(0.08f, 0.25f, 0.7f), 0.45f);
                    Color edge2 = Color.Lerp(col, Color.white, 0.75f);
                    Blade(c, f, n, r, deg, col, life * 1.4f, thick * 0.5f, 0f);
                    Blade(c + n * r * 0.10f, f, n, r * 0.9f, deg * 0.92f, edge1, life * 1.3f, thick * 0.4f, 0.05f);
                    Blade(c - n * r * 0.08f, f, n, r * 1.06f, deg * 0.80f, edge2, life * 1.1f, thick * 0.22f, 0.10f);
                    Sparks(c, f, n, r, deg, edge2, life * 0.4f, 0.5f);
                    return;
                }

                // A thin blade with a jagged streak along it.
                case Look.Lightning:
                    LightningStreak(c, f, n, r, deg, col, life, thick);
                    return;

                // Three needle thin stabs across the swing.
                case Look.Claw: {
                    float step = r * 0.16f;
                    // Offsets of -step, 0 and +step on the normal, with delays of 0, 0.02 and
                    // 0.04.
                    for (int i = -1; i <= 1; i++)
                        Blade(c + n * step * i, f, n, r * (1f - Mathf.Abs(i) * 0.06f),
                            deg * 0.85f, col, life * 0.8f, thick * 0.4f, (i + 1) * 0.02f);
                    return;
                }

                // A sweep with flame licks under and past it.
                case Look.Fire:
                    Blade(c, f, n, r, deg, col, life, thick, 0f);
                    Flames(c, f, n, r, deg, col, life);
                    Dissolve(c, f, n, r, deg, new Color(0.25f, 0.2f, 0.18f), life);
                    return;

                default:
                    Blade(c, f, n, r, deg, col, life, thick, 0f);
                    return;
            }
        }

        // One blade. delay staggers a copy so a card can land in more than one
        // beat.
        static void Blade(Vector3 c, Vector3 f, Vector3 n, float r, float deg,
            Color col, float life, float thick, float delay)
        {
            // Fit may move c and r, and the queued copy captures the fitted values.
            MC_LookArc.Fit(ref c, f, n, ref r, deg);
            if (delay <= 0f) {
                MC_FxStyle.Slash(c, f, n, r, deg, col, life, Mathf.Max(0.05f, thick), Fam);
                return;
            }
            MC_PQ.Later(delay, delegate {
                MC_FxStyle.Slash(c, f, n, r, deg, col, life, Mathf.Max(0.05f, thick), Fam);
            });
        }

        // Turn the normal n about the forward axis f, which tilts the whole
        // arc plane without moving the centre.
        static Vector3 Roll(Vector3 f, Vector3 n, float degrees)
            => Quaternion.AngleAxis(degrees, f) * n;

        // The working tip, half way along the arc.
        static Vector3 Tip(Vector3 c, Vector3 f, Vector3 n, float r, float deg)
            => MC_LookArc.Point(c, f, n, r, deg * 0.5f);

        // A colour to glow with. Dark colours are the wrong thing to glow.
        static Color Glowing(Color col)
            => MC_LookArc.Ink(col) ? MC_LookArc.Rim(col) : MC_LookArc.Lift(col);

        // ---------- effects ----------

        // One debris puff at the blade's working tip, thrown along the arc.
        static void Sparks(Vector3 c, Vector3 f, Vector3 n, float r, float deg, Color col, float delay, float size)
        {
            var tip = Tip(c, f, n, r, deg);
            var along = (Tip(c, f, n, r, deg + 4f) - tip).normalized;
            var sc = Glowing(col);
            // r = 1 and size = 1 give 0.4, held between 0.3 and 1.6.
            float s = Mathf.Clamp(r * 0.4f * size, 0.3f, 1.6f);
            // At least 0.02 seconds, so even a zero delay waits for the blade to appear.
            MC_PQ.Later(Mathf.Max(0.02f, delay), delegate {
                MC_FxStyle.Impact(tip, sc, s, along, Fam);
            });
        }

        static void Dissolve(Vector3 c, Vector3 f, Vector3 n, float r, float deg, Color col, float delay)
        {
            if (MC_CombatHooks.Quality < 0.5f) return;
            // A dead, faded smoke, dark against the arc.
            var smoke = Color.Lerp(col, new Color(0.55f, 0.55f, 0.58f), 0.6f);
            smoke.a = 0.5f;
            for (int i = 0; i < 4; i++) {
                // i / 3 runs 0, 1/3, 2/3, 1. For a 120 degree arc the puffs sit at -48, -16, 16
                // and 48 degrees.
                var p = MC_LookArc.Point(c, f, n, r, Mathf.Lerp(-deg * 0.4f, deg * 0.4f, i / 3f));
                // p is declared inside the loop, so each queued puff keeps its own point rather
                // than all four sharing the last one.
                MC_PQ.Later(delay + i * 0.03f, delegate {
                    MC_FxStyle.Smoke(p, smoke, 0.6f, Mathf.Clamp(r * 0.25f, 0.25f, 0.9f), Fam);
                });
            }
        }

        static void Flames(Vector3 c, Vector3 f, Vector3 n, float r, float deg, Color col, float life)
        {
            // A couple of flame licks under the blade when quality is low, a
            // few more when it is high. They are staggered so they don't all
            // light at once.
            int burners = MC_CombatHooks.Quality >= 0.5f ? 4 : 2;
            for (int i = 0; i < burners; i++) {
                // burners is only 2 or 4, so the divisor is 1 or 3 and the licks span -0.4 to +0.4
                // of the arc.
                var p = MC_LookArc.Point(c, f, n, r, Mathf.Lerp(-deg * 0.4f, deg * 0.4f, i / (float)(burners - 1)));
                MC_PQ.Later(0.03f + i * 0.03f, delegate {
                    MC_FxStyle.Fire(p, col, Mathf.Clamp(r * 0.22f, 0.2f, 0.8f), life * 1.4f, Fam);
                });
            }
        }

        // ---------- lightning ----------

        // A thin needle of a blade with a single jagged streak sketched along
        // the arc just behind it, the way a bolt strobes.
        static void LightningStreak(Vector3 c, Vector3 f, Vector3 n, float r, float deg, Color col, float life, float thick)
        {
            var bolt = Color.Lerp(Glowing(col), Color.white, 0.35f);
            // The racing arc under the streak.
            Blade(c, f, n, Mathf.Min(r * 1.1f, 4f), deg * 0.9f, bolt, life * 0.6f, thick * 0.35f, 0f);
            // A jagged bolt along the arc, with two forks off its end.
            var pts = new Vector3[5];
            for (int i = 0; i < 5; i++)
                pts[i] = MC_LookArc.Point(c, f, n, r * UnityEngine.Random.Range(0.93f, 1.07f),
                    Mathf.Lerp(-deg * 0.45f, deg * 0.45f, i / 4f));
            // The points are fixed now and drawn 0.03 later, so the bolt keeps the jitter rolled
            // here. Four segments join the five points, and the forks and impact start from the
            // last one.
            MC_PQ.Later(0.03f, delegate {
                for (int i = 0; i < 4; i++)
                    MC_FxStyle.Lightning(pts[i], pts[i + 1], bolt, Mathf.Clamp(thick * 0.25f, 0.04f, 0.12f), Fam);
                var p = pts[4];
                for (int i = 0; i < 2; i++)
                    MC_FxStyle.Lightning(p, p + UnityEngine.Random.onUnitSphere * r * 0.45f, bolt, 0.04f, Fam);
                MC_FxStyle.Impact(p, bolt, Mathf.Clamp(r * 0.3f, 0.3f, 1.2f), (pts[4] - pts[3]).normalized, Fam);
            });
        }

        // ---------- a line drawn into the ground ----------

        // A glowing line laid into the floor under the front of a big cut, in
        // the arc's colour.
        static void GroundCut(Vector3 c, Vector3 f, Vector3 n, float r, Color col, float life)
        {
            // Across the swing, not along it.
            var line = Vector3.Cross(n, Vector3.up);
            // A nearly flat swing has a normal close to up, so the cross product nearly vanishes.
            // Below 0.05 (about 13 degrees off vertical) forward is used instead. If forward is
            // also vertical, the flattened line is empty and no cut is drawn.
            if (line.sqrMagnitude < 0.05f) line = f;
            line.y = 0;
            if (line.sqrMagnitude < 0.0001f) return;
            line.Normalize();

            var at = c + f * r * 0.6f;
            var ground = MC_PFx.Ground(at);
            // No cut is laid when the front of the swing is more than 3 + r above the floor below
            // it.
            if (at.y - ground.y > 3f + r) return;

            // r = 2 gives 4.4. A small r = 0.5 would give 1.1, raised to 1.5.
            float len = Mathf.Clamp(r * 2.2f, 1.5f, 7f);
            var glow = Glowing(col);
            // The default life of 0.35 holds the cut for 1.05 seconds.
            float seconds = Mathf.Clamp(life * 3f, 0.8f, 2f);
            MC_PQ.Later(0.06f, delegate {
                if (MC_FxStyle.IsCel(Fam)) {
                    // A flat cube streak on the ground. Its height comes from
                    // the angle, not the length, so the length is turned into
                    // an angle on a fixed radius.
                    var side = Vector3.Cross(Vector3.up, line);
                    float rad = 4f;
                    // The length becomes an angle on the fixed radius of 4. A len of 4.4 gives 1.1
                    // radians, about 63 degrees, which is then held between 15 and 90.
                    float deg = Mathf.Clamp(len / rad * Mathf.Rad2Deg, 15f, 90f);
                    MC_FxStyle.Slash(ground + Vector3.up * 0.04f - side * rad, side,
                        Vector3.up, rad, deg, glow, seconds, 0.1f, Fam);
                } else {
                    // Lifted 0.04 so the line sits just above the floor surface. A wide glow and a
                    // thinner, brighter core lasting 70% as long are drawn over the same span.
                    var a = ground + Vector3.up * 0.04f - line * len * 0.5f;
                    var b = ground + Vector3.up * 0.04f + line * len * 0.5f;
                    MC_FxPlus.Beam(new[] { a, (a + b) * 0.5f + Vector3.up * 0.01f, b }, glow, 0.09f, seconds, 0.7f);
                    MC_FxPlus.Beam(new[] { a, b },
                        Color.Lerp(glow, Color.white, 0.6f), 0.03f, seconds * 0.7f, 0.7f);
                }
                MC_FxStyle.Crack(ground, Mathf.Clamp(r * 0.5f, 0.6f, 2.5f), glow, seconds, Fam);
            });
        }
    }
}
