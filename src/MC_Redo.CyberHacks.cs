/*
 * Casts Cyber and DragonBall abilities. Each Cyber entry point applies its lasting effects at
 * once, such as timed buffs keyed by strings like "mc_stun" or a status from MC_StatusRunner. It
 * then starts a coroutine for the timed visuals, which stops when its time runs out or the target
 * is no longer alive by MC_PFx.Alive. Contagion passes one HashSet through Infect, Jump and Virus,
 * so every unit in a chain shares one infection record and one cap. The DragonBall part wraps
 * MC_AnimeKit, MC_HeroKits and MC_PFx helpers and builds two charge-then-fire coroutines on them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class Cyber
        {
            // ---- Cyberpsychosis: frenzy and split images ----------
            internal static void Psychosis(MC_AbilityCtx c, DataHandler t, Color col)
            {
                // Duration is floored at 0.5 seconds, so a zero or negative c.duration still gives
                // a 0.5 second frenzy; the status, buff, eye glow and PsychoRun all share this one
                // length.
                float secs = Mathf.Max(0.5f, c.duration);
                // Position is read once, so the burst effects below stay where the target stood at
                // cast time.
                Vector3 at = t.mainRig.position;
                MC_StatusRunner.Apply(t, MC_StatusRunner.Kind.Berserk, secs, 0f, at, col, c.Team);
                // If MC_TimedBuff.For returns null, the buff is skipped but the status and effects
                // still apply.
                MC_TimedBuff.For(t)?.Set("mc_cp_frenzy", 1.2f, 0.4f, 0f, secs);
                MC_Vfx.GlowEyes(t.unit, col, secs);
                MC_FxPlus.Shockwave(MC_PFx.Ground(at), 0.3f, 4f, col, 0.5f);
                Impact(at, col, 1.2f, ImpactStyle.Dark);
                // The screen glitch runs only when NearCam passes for this point with a radius of
                // 15.
                if (NearCam(at, 15f))
                    MC_CyberFx.Glitch(0.35f, 0.8f);
                // The repeating visuals run in a coroutine, so Psychosis returns as soon as the
                // one-off effects are placed.
                R.StartCoroutine(PsychoRun(t, col, secs));
            }

            private static IEnumerator PsychoRun(DataHandler t, Color col, float secs)
            {
                // The end time is fixed once at start; the loop also stops early when the target
                // dies.
                float end = Time.time + secs;
                while (Time.time < end && MC_PFx.Alive(t))
                {
                    Split(t, Random.Range(0.06f, 0.16f), 0.15f);
                    // About 40% of ticks also draw a lightning arc to a random point one unit from
                    // the rig.
                    if (Random.value < 0.4f)
                        MC_Vfx.Lightning(t.mainRig.position,
                            t.mainRig.position + Random.onUnitSphere,
                            col, 0.04f, 0.15f, 5, 0.3f);
                    // Four ticks a second; for example, a 2 second frenzy gives about 8 splits.
                    yield return new WaitForSeconds(0.25f);
                }
            }

            // ---- Suicide: execute below the threshold -------------
            // Above it the target is only dazed and the caster's RAM
            // pool is refilled.
            internal static void Suicide(MC_AbilityCtx c, DataHandler t, Color col)
            {
                // The threshold is c.amount percent of max health: with amount 25 and maxHealth
                // 400, targets at 100 health or less are executed.
                if (t.health <= t.maxHealth * c.amount / 100f)
                {
                    // The return skips the RAM refund and the daze when the execution path is
                    // taken.
                    R.StartCoroutine(Flatline(c, t, col));
                    return;
                }
                MC_Cyber cyber = MC_Cyber.For(c.data);
                if (cyber != null)
                    cyber.ram = Mathf.Min(cyber.ramMax, cyber.ram + Mathf.Max(0, c.count) * 0.5f);
                // The daze uses the same "mc_stun" key as the execution, but with the milder
                // values 0.2 and -0.6, for one second.
                MC_TimedBuff.For(t)?.Set("mc_stun", 0.2f, -0.6f, 0f, 1f);
                Glyph(Head(t) + Vector3.up * 0.9f, Cyan, 0.3f, 0.7f, true);
            }

            private static IEnumerator Flatline(MC_AbilityCtx c, DataHandler t, Color col)
            {
                // Uses the same stun values as SystemReset, for one second, so the target stays
                // held through the twitches.
                MC_TimedBuff.For(t)?.Set("mc_stun", 0.02f, -0.98f, 0f, 1f);
                Heartbeat(Head(t) + Vector3.up * 0.8f, col, false, 0.5f);
                // Up to five twitches 0.1 seconds apart, about half a second in all, stopping at
                // once if the target dies.
                for (int i = 0; i < 5 && MC_PFx.Alive(t); i++)
                {
                    MC_UnitOps.Impulse(t, Random.insideUnitSphere * 2.5f);
                    Split(t, 0.1f, 0.1f);
                    yield return new WaitForSeconds(0.1f);
                }
                // If something else killed the target during the twitches, the finishing effects
                // and the lethal hit are skipped.
                if (!MC_PFx.Alive(t))
                    yield break;

                Vector3 at = t.mainRig.position;
                Heartbeat(Head(t) + Vector3.up * 0.8f, Color.white, true, 1.2f);
                Impact(at, col, 1.2f, ImpactStyle.Dark);
                MC_FxPlus.Glow(at, col, 2.5f, 0.35f, true);
                if (NearCam(at, 15f))
                    MC_CyberFx.Glitch(0.3f, 1f);
                // Damage is current health plus 99999, so the hit is far above what the target has
                // left. It pushes straight down with no upward lift.
                MC_AnimeKit.Hurt(c, t, t.health + 99999f, Vector3.down, 0f);
            }

            // ---- System Reset: hard stun with a shutdown line -----
            internal static void SystemReset(MC_AbilityCtx c, DataHandler t, Color col)
            {
                float secs = Mathf.Max(0.5f, c.duration);
                // Stuns for the full floored duration with the near-total values also used by
                // Flatline.
                MC_TimedBuff.For(t)?.Set("mc_stun", 0.02f, -0.98f, 0f, secs);
                MC_UnitOps.Impulse(t, Vector3.down * 4f);
                MC_FxRework.Go(MC_FxPlus.TintBody(t.unit,
                    new Color(0.45f, 0.5f, 0.55f), 0.8f, 0.6f, 0f, 0f));
                if (NearCam(t.mainRig.position, 15f))
                    MC_CyberFx.Glitch(0.25f, 0.6f);
                R.StartCoroutine(ResetRun(t, col, secs));
            }

            private static IEnumerator ResetRun(DataHandler t, Color col, float secs)
            {
                // Falls back to world right when there is no camera, so the lines are still drawn.
                Camera cam = MC_CombatHud.Cam();
                Vector3 right = cam != null ? cam.transform.right : Vector3.right;
                // The head point is taken once; the closing lines stay there even if the unit
                // moves.
                Vector3 head = Head(t);
                for (int i = 0; i < 4; i++)
                {
                    // Half-width goes from 1.6 down to 0.05 over i = 0..3, giving about 1.6, 1.08,
                    // 0.57 and 0.05, so each line is shorter than the last.
                    float half = Mathf.Lerp(1.6f, 0.05f, i / 3f);
                    MC_FxPlus.Beam(new[] { head - right * half, head + right * half },
                        Color.white, 0.08f, 0.12f, 0.6f);
                    yield return new WaitForSeconds(0.05f);
                }
                MC_FxPlus.Glow(head, Color.white, 0.8f, 0.2f, true);
                // The pulse loop begins after the four lines, about 0.2 seconds in, and then runs
                // the full secs.
                float end = Time.time + secs;
                while (Time.time < end && MC_PFx.Alive(t))
                {
                    // Head is read again each pulse, so the glow follows the unit, once a second.
                    MC_FxPlus.Glow(Head(t) + Vector3.up * 0.6f, col, 0.35f, 0.4f, false);
                    yield return new WaitForSeconds(1f);
                }
            }

            // ---- Contagion: a virus that jumps between foes -------
            internal static void Contagion(MC_AbilityCtx c, DataHandler t, Color col)
            {
                // Each cast starts with a fresh set, so chains from different casts have separate
                // caps and can infect the same unit.
                Infect(c, t, new HashSet<DataHandler>(), col);
            }

            private static void Infect(MC_AbilityCtx c, DataHandler t,
                HashSet<DataHandler> infected, Color col)
            {
                // HashSet.Add returns false for a unit already in the set, so within one chain a
                // unit never gets a second Virus coroutine.
                if (infected.Add(t))
                    R.StartCoroutine(Virus(c, t, infected, col));
            }

            private static void Jump(MC_AbilityCtx c, Vector3 from, DataHandler to,
                HashSet<DataHandler> infected, Color col)
            {
                Vector3 land = to.mainRig.position;
                // The arc's control point is the midpoint raised 1.5 units.
                Vector3 mid = (from + land) * 0.5f + Vector3.up * 1.5f;
                Vector3[] arc = new Vector3[8];
                for (int i = 0; i < 8; i++)
                    arc[i] = Bezier(from, mid, land, i / 7f);
                Neon(arc, col, 0.08f, 0.5f);
                MC_FxPlus.Glow(land, col, 1.4f, 0.3f, true);
                Infect(c, to, infected, col);
            }

            private static IEnumerator Virus(MC_AbilityCtx c, DataHandler t,
                HashSet<DataHandler> infected, Color col)
            {
                float secs = Mathf.Max(0.5f, c.duration);
                float spread = Mathf.Max(2f, c.radius);
                // infected.Count also counts units that have since died, so the cap of 6 limits
                // the total per cast, not the number infected at once.
                R.StartCoroutine(ScanSweep(t, col, 0.4f, false));
                HexPanel(t.mainRig.position, col, 1.8f, 0.4f);
                MC_FxPlus.Puffs(t.mainRig.transform, A(col, 0.5f), secs, 10f, 0.6f, 0.8f);
                float end = Time.time + secs;
                // The first damage tick comes at 0.5 seconds and the first jump attempt at 1
                // second.
                float nextTick = Time.time + 0.5f;
                float nextJump = Time.time + 1f;
                while (Time.time < end && MC_PFx.Alive(t))
                {
                    if (Time.time >= nextTick)
                    {
                        // The next tick is set from now, not from the schedule. With amount 20 and
                        // secs 3, ticks land near 0.5, 1.0 ... 2.5 for about 5 × 10 = 50 damage.
                        nextTick = Time.time + 0.5f;
                        MC_AnimeKit.Hurt(c, t, c.amount * 0.5f, Vector3.zero, 0f);
                        MC_Vfx.Burst(t.mainRig.position, col, 6, 2f, 0.12f, 0.5f, 0.3f, 0.2f);
                    }
                    // An attempt is made every 1.2 seconds. Only the first uninfected foe in Foes
                    // order is taken. The timer resets even when no foe qualifies.
                    if (Time.time >= nextJump && infected.Count < 6)
                    {
                        nextJump = Time.time + 1.2f;
                        foreach (DataHandler h in MC_AnimeKit.Foes(c, t.mainRig.position, spread))
                            if (!infected.Contains(h))
                            {
                                Jump(c, t.mainRig.position, h, infected, col);
                                break;
                            }
                    }
                    // Yields each frame, so the timers above are checked once a frame.
                    yield return null;
                }

                // Killed while infected: the virus bursts to up to two more.
                if (t != null && t.mainRig != null && !MC_PFx.Alive(t))
                {
                    Vector3 at = t.mainRig.position;
                    Impact(at, col, 1f, ImpactStyle.Energy);
                    int jumped = 0;
                    // Up to two jumps from the body, still bound by the chain cap of 6.
                    foreach (DataHandler h in MC_AnimeKit.Foes(c, at, spread))
                        if (jumped < 2 && infected.Count < 6 && !infected.Contains(h))
                        {
                            Jump(c, at, h, infected, col);
                            jumped++;
                        }
                }
            }

            // ---- Ping: scan dome that marks and slows -------------
            internal static void Ping(MC_AbilityCtx c, string name)
            {
                // If Pay fails, nothing is shown or applied.
                if (!Pay(c, name))
                    return;

                Color col = MC_AnimeKit.Col(c, Cyan);
                float range = Mathf.Max(2f, c.radius);
                float secs = Mathf.Max(0.5f, c.duration);
                Vector3 feet = c.Feet;
                MC_FxAnim dome = MC_FxPlus.Piece("MC_PingDome", MC_FxPlus.Dome,
                    MC_FxPlus.HexTex, A(col, 0.35f), feet, Quaternion.identity, 0.8f);
                // The dome grows from 0.5 to range units across its 0.8 second life.
                dome.from = Vector3.one * 0.5f;
                dome.to = Vector3.one * range;
                dome.easePow = 3f;
                dome.outFrac = 0.6f;
                MC_FxPlus.Shockwave(feet, 0.3f, range, col, 0.8f);
                // A second, white ring reaches 70% of the range.
                MC_FxPlus.Shockwave(feet, 0.3f, range * 0.7f, Color.white, 0.6f);
                MC_FxPlus.Glow(c.Pos, col, 2.5f, 0.3f, true);
                MC_CyberFx.GlitchText(c.Pos + Vector3.up * 2.2f, "PING", col, 0.5f);
                // The hand point is read once, so every scan beam starts from the same spot.
                Vector3 hand = Hand(c.data, true).position;
                // Foes are found around c.Pos, while the dome and rings are centred on the feet.
                foreach (DataHandler h in MC_AnimeKit.Foes(c, c.Pos, range))
                {
                    // The third value is minus c.amount/100 clamped to 0..1: amount 30 gives -0.3,
                    // amount 150 gives -1, and a negative amount gives 0.
                    MC_TimedBuff.For(h)?.Set("mc_ping", 1f, 0f,
                        -Mathf.Clamp01(c.amount / 100f), secs);
                    MC_StatusRunner.Mark(h, secs, col);
                    MC_CyberFx.Scan(h, col, 0.6f);
                    MC_FxPlus.Beam(new[] { hand, h.mainRig.position }, A(col, 0.6f), 0.03f, 0.4f, 0.7f);
                    Glyph(Head(h) + Vector3.up * 0.7f, col, 0.18f, 1.2f, false);
                    MC_FxPlus.Beam(new[] { MC_PFx.Ground(h.mainRig.position), Head(h) + Vector3.up * 0.5f },
                        A(col, 0.5f), 0.04f, 1.2f, 0.5f);
                }
            }

            // Local palette aliases: shorter to write, and they ARE
            // MC_CyberKit values - never a second definition that can
            // drift.
            private static readonly Color Cyan = MC_CyberKit.Cyan;
            private static readonly Color Pink = MC_CyberKit.Pink;
            private static readonly Color Yellow = MC_CyberKit.Yellow;

            /// <summary>
            /// These colours are defined here rather than taken from MC_CyberKit.
            /// </summary>
            private static readonly Color Green = new Color(0.3f, 1f, 0.45f);
            private static readonly Color Red = new Color(1f, 0.12f, 0.18f);
            private static readonly Color Fire = new Color(1f, 0.45f, 0.1f);
            private static readonly Color Toxic = new Color(0.45f, 1f, 0.3f);

            // Per-unit sequence counters, cleared by MC_BattleReset.
            private static readonly Dictionary<DataHandler, KeyValuePair<object, int>> skips
                = MC_BattleReset.Track(new Dictionary<DataHandler, KeyValuePair<object, int>>());

            // Per-unit dose tallies, cleared by MC_BattleReset.
            private static readonly Dictionary<DataHandler, int> doses
                = MC_BattleReset.Track(new Dictionary<DataHandler, int>());

            // Cached shared waits - `new WaitForSeconds` inside a
            // yield per frame per unit is the profiler's greatest hit.
            private static readonly WaitForSeconds zap = new WaitForSeconds(0.1f);

            private static readonly Color Speed = new Color(1f, 0.85f, 0.1f);
            private static readonly Color SpeedRed = new Color(1f, 0.25f, 0.1f);
            private static readonly WaitForSeconds tick = new WaitForSeconds(0.06f);

            // ---- CP Saber: RETRIEVAL / photonic lance -------------
            // A blade that returns.
            internal static IEnumerator SaberThrow(MC_AbilityCtx c)
            {
                DataHandler self = c.data;
                // A red-orange default is passed to MC_AnimeKit.Col along with the context.
                Color eg = MC_AnimeKit.Col(c, new Color(1f, 0.15f, 0.1f));
                float reach = Mathf.Max(3f, c.radius);
                // The target search reaches 5 units past the blade's reach, so a slightly distant
                // foe still sets the aim; the end point is clamped below.
                DataHandler pick = MC_AnimeKit.Target(c, reach + 5f);
                Vector3 dir = MC_AnimeKit.AimDir(c, pick);
                Vector3 from = Hand(self, true).position;
                // With a target, the end point is 1.5 units past it along dir, so the blade's path
                // goes through the target.
                Vector3 end = pick != null ? pick.mainRig.position + dir * 1.5f
                                               : c.Pos + dir * reach;
                // Caps the throw at reach + 2 from the hand: with reach 3 and a foe 8 units away,
                // the end point lies 5 units out.
                end = from + Vector3.ClampMagnitude(end - from, reach + 2f);
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                GameObject blade = Saber(eg, 6f);
                HashSet<DataHandler> cut = new HashSet<DataHandler>();
                // Leg time is distance / 20, floored at 0.25 seconds: 5 units takes 0.25 seconds
                // and 10 units takes 0.5.
                float leg = Mathf.Max(0.25f, (end - from).magnitude / 20f);
                for (int leg2 = 0; leg2 < 2; leg2++) // out, then coming back
                {
                    // Clearing per leg lets each foe be cut once going out and once coming back.
                    cut.Clear();
                    float start = Time.time;
                    Vector3 prev = leg2 == 0 ? from : end;
                    while (blade != null && Time.time < start + leg)
                    {
                        float t = (Time.time - start) / leg;
                        // The return leg homes on the live hand, or on the throw origin if the
                        // caster has died.
                        Vector3 tip = MC_PFx.Alive(self)
                            ? Hand(self, true).position : from;
                        // A sideways bulge peaking at 1.2 units at t = 0.5, on opposite sides for
                        // the two legs, so the path forms a loop.
                        Vector3 at = leg2 == 0
                            ? Vector3.Lerp(from, end, t)
                                + side * (Mathf.Sin(t * Mathf.PI) * 1.2f)
                            : Vector3.Lerp(end, tip, t)
                                - side * (Mathf.Sin(t * Mathf.PI) * 1.2f);

                        // HoldsShot may change at through ref. When it returns true, the blade
                        // hangs, is destroyed, and the whole throw ends with no return leg.
                        if (MC_InfinityGuard.HoldsShot(prev, ref at, c.Team,
                                c.unit, 1.4f, naturalBlock: true))
                        {
                            // Parked at the Infinity frame: the
                            // invulnerable trace shows the HELD
                            // blade - no slash vs the frame.
                            yield return MC_InfinityGuard.Hang(blade.transform,
                                at, c.Team, c.unit, 1.4f);
                            if (blade != null)
                                Object.Destroy(blade);
                            yield break;
                        }

                        blade.transform.position = at;
                        // Spins 1500 degrees a second about the vertical, tilted 10 degrees.
                        blade.transform.rotation = Quaternion.AngleAxis(
                            Time.time * 1500f, Vector3.up)
                            * Quaternion.Euler(10f, 0f, 0f);
                        Vector3 dlt = at - prev;
                        // Moves shorter than 0.01 units fall back to the aim direction rather than
                        // normalizing a near-zero vector.
                        Vector3 swing = dlt.sqrMagnitude > 0.0001f ? dlt.normalized : dir;
                        prev = at;
                        foreach (DataHandler h in MC_AnimeKit.Foes(c, at, 1.4f))
                            if (cut.Add(h))
                            {
                                // Knockback follows the blade's travel direction at 4 units, with
                                // 1 of lift.
                                MC_AnimeKit.Hurt(c, h, c.amount, swing * 4f, 1f);
                                Slash(h.mainRig.position, swing, eg, 1.2f, SlashStyle.Cross);
                                MC_FxPlus.Streaks(h.mainRig.position,
                                    new Color(1f, 0.85f, 0.5f), 12, 7f, 0.3f, 0.06f, 1f);
                            }
                        yield return null;
                    }
                }
                // After both legs the blade is removed, with a glow at the hand if the caster is
                // alive.
                if (blade != null)
                {
                    if (MC_PFx.Alive(self))
                        MC_FxPlus.Glow(Hand(self, true).position, eg, 1.2f, 0.2f, true);
                    Object.Destroy(blade);
                }
            }
        }

        private static partial class DragonBall
        {
            /// <summary>
            /// Thin wrappers that forward to MC_AnimeKit, MC_HeroKits and MC_PFx, so the ability
            /// bodies below are shorter.
            /// </summary>
            private static Color Col(MC_AbilityCtx c, Color series)
            {
                return MC_AnimeKit.Col(c, series);
            }

            private static DataHandler Target(MC_AbilityCtx c, float range)
            {
                return MC_AnimeKit.Target(c, range);
            }

            private static List<DataHandler> Foes(MC_AbilityCtx c, Vector3 at, float r)
            {
                return MC_AnimeKit.Foes(c, at, r);
            }

            private static void Hurt(MC_AbilityCtx c, DataHandler d, float dmg, Vector3 push, float up = 0f)
            {
                MC_AnimeKit.Hurt(c, d, dmg, push, up);
            }

            private static float Charge(MC_AbilityCtx c, float seconds)
            {
                return MC_AnimeKit.Charge(c, seconds);
            }

            private static IEnumerator Wait(float seconds)
            {
                return MC_HeroKits.Wait(seconds);
            }

            private static bool Alive(DataHandler d)
            {
                return MC_PFx.Alive(d);
            }

            private static Vector3 Hands(MC_AbilityCtx c, float forward = 0.7f)
            {
                return MC_HeroKits.Hands(c, forward);
            }

            private static Vector3 Head(DataHandler d)
            {
                return MC_HeroKits.Head(d);
            }

            // Roots the caster and keeps them upright through a cast.
            private static void Hold(MC_AbilityCtx c, float seconds)
            {
                // The root lasts 0.05 seconds and the upright hold 0.3 seconds beyond the given
                // time.
                MC_AnimeKit.Root(c, seconds + 0.05f);
                MC_StayUpright.For(c.data, seconds + 0.3f);
            }

            // Aim point ahead of a moving target, capped in time and speed.
            private static Vector3 Lead(DataHandler t, Vector3 from, float speed)
            {
                Vector3 pos = t.mainRig.position;
                Vector3 vel = t.mainRig.velocity;
                // Only horizontal velocity is used for leading, so jumps and falls don't tilt the
                // aim.
                vel.y = 0f;
                // Lead time is distance / speed, with speed floored at 1 and the result capped at
                // 1.2 seconds. At 17 units and speed 34 that is 0.5 seconds; with velocity capped
                // at 8, a foe moving 6 units a second is led by 3 units.
                float ahead = Mathf.Min(1.2f, (pos - from).magnitude / Mathf.Max(1f, speed));
                return pos + Vector3.ClampMagnitude(vel, 8f) * ahead;
            }

            // Keeps the current target, or picks a new one if it died.
            private static DataHandler Keep(MC_AbilityCtx c, DataHandler t, float range)
            {
                if (!Alive(t))
                    return Target(c, range);
                return t;
            }

            private static MC_FxAnim Dome(Vector3 at, Color col, float radius, float life, float alpha = 0.55f)
            {
                MC_FxAnim dome = MC_FxPlus.Piece("MC_DbDome", MC_Stands.Sphere, MC_FxPlus.GlowTex,
                    new Color(col.r, col.g, col.b, alpha), at, Quaternion.identity, life);
                // The scale grows from 0.3 × radius to 2 × radius: radius 4 gives 1.2 to 8.
                dome.from = Vector3.one * radius * 0.3f;
                dome.to = Vector3.one * radius * 2f;
                dome.inFrac = 0.06f;
                dome.outFrac = 0.6f;
                dome.easePow = 4f;
                return dome;
            }

            // Area damage, falling off to half at the edge.
            private static void Blast(MC_AbilityCtx c, Vector3 at, float radius, float dmg, float push, float up)
            {
                foreach (DataHandler h in Foes(c, at, radius))
                {
                    Vector3 off = h.mainRig.position - at;
                    // Linear falloff from 1 at the centre to 0.5 at the radius: with radius 4, a
                    // foe 2 units away takes 0.75. Damage, push and lift all scale by it.
                    float fall = Mathf.Lerp(1f, 0.5f,
                        Mathf.Clamp01(off.magnitude / Mathf.Max(0.1f, radius)));
                    Hurt(c, h, dmg * fall, Flat(off) * push * fall, up * fall);
                }
            }

            // ---- Big Bang Attack: charged ki orb ------------------
            internal static IEnumerator BigBang(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(0.55f, 0.85f, 1f));
                DataHandler t = Target(c, 45f);
                // Charge may return 0, in which case the inflow effect and the wait are skipped.
                float charge = Charge(c, 0.3f);
                Hold(c, charge + 0.2f);
                Vector3 hands = Hands(c, 0.85f);
                MC_FxPlus.Glow(hands, col, 1.8f, charge + 0.2f, true);
                if (charge > 0f)
                {
                    R.StartCoroutine(MC_HeroFx.Inflow(c.data.mainRig.transform,
                        c.Forward * 0.85f + Vector3.up * 0.25f, col, charge, 2.5f));
                    yield return Wait(charge);
                }
                // If the caster died while charging, nothing is fired.
                if (!Alive(c.data))
                    yield break;

                // Re-targets if the first target died, and re-reads the hands since the caster may
                // have turned while charging.
                t = Keep(c, t, 45f);
                hands = Hands(c, 0.85f);
                // Leads at 34, the same speed given to KiShot.
                Vector3 dir = t != null ? Lead(t, hands, 34f) - hands : c.Forward;
                GameObject orb = MC_Vfx.Orb(col, 1.1f, true);
                MC_FxRework.SwirlOn(orb, col, 0.9f, 5);
                MC_Vfx.Flash(hands, col, 10f, 6f, 0.25f);
                MC_FxRework.Ring(hands, Flat(dir), Color.white, 0.3f, 2.4f, 0.3f);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 3f, col, 0.35f);
                MC_CamShake.ShakeDir(dir, 0.15f, 0.2f);
                // The recoil pushes the caster opposite the flat firing direction.
                MC_UnitOps.Impulse(c.data, -Flat(dir) * 3f);
                // Damage and radius are copied into locals that the impact lambda captures.
                float dmg = c.amount;
                float rad = Mathf.Max(2f, c.radius);
                // The lambda holds everything done at the blast point at; its hit argument is not
                // used here.
                yield return KiShot(c, orb, hands, dir, t, 34f, 50f, 90f, 0.9f,
                    (at, hit) =>
                    {
                        Vector3 floor = MC_PFx.Ground(at);
                        MC_HeroFx.ImpactFrame(at, col, 1f);
                        Dome(at, col, rad, 0.9f, 0.55f);
                        MC_FxRework.BigBang(at, rad, col);
                        Impact(at, col, rad * 0.6f, ImpactStyle.Blast);
                        Debris(floor, col, rad * 0.4f);
                        MC_HeroFx.Crater(at, rad * 0.5f,
                            new Color(col.r, col.g, col.b, 0.6f), -1f);
                        // Area hit with push 18 and lift 6, all falling to half at the radius's
                        // edge.
                        Blast(c, at, rad, dmg, 18f, 6f);
                        MC_CamShake.Shake(0.35f, 0.35f);
                    });
            }

            // ---- Destructo Disc: homing cutting disc --------------
            internal static IEnumerator DestructoDisc(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(1f, 0.85f, 0.4f));
                // Range is floored at 8 for both targeting and flight distance.
                DataHandler t = Target(c, Mathf.Max(8f, c.radius));
                GameObject disc = MC_FxRework.Disc(col, 1f);
                float charge = Charge(c, 0.55f);
                Hold(c, charge + 0.15f);
                float t0 = Time.time;
                // With zero charge the loop never runs, so the division by charge below is never
                // reached.
                while (Time.time < t0 + charge && Alive(c.data) && disc != null)
                {
                    float k = (Time.time - t0) / charge;
                    disc.transform.position = c.Pos + Vector3.up * 1.5f;
                    // Scale eases in with k squared from 0.15 to 1: at half charge it is about
                    // 0.36.
                    disc.transform.localScale = Vector3.one * Mathf.Lerp(0.15f, 1f, k * k);
                    if (Random.value < 0.3f)
                        MC_FxPlus.Streaks(disc.transform.position, col, 3, 6f, 0.2f, 0.05f, 0.5f);
                    yield return null;
                }
                // A dead caster or destroyed disc ends the move, cleaning up the disc if it still
                // exists.
                if (!Alive(c.data) || disc == null)
                {
                    if (disc != null)
                        Object.Destroy(disc);
                    yield break;
                }

                disc.transform.localScale = Vector3.one;
                MC_HeroFx.Say(c.data, "DESTRUCTO DISC!", col, 1f, 1f);
                t = Keep(c, t, Mathf.Max(8f, c.radius));
                // Launch point is 0.6 ahead and 0.1 up from the caster.
                Vector3 p = c.Pos + c.Forward * 0.6f + Vector3.up * 0.1f;
                Vector3 dir = t != null ? Flat(Lead(t, p, 24f) - p) : c.Forward;
                MC_FxPlus.Glow(p, Color.white, 2.5f, 0.2f, true);
                HashSet<DataHandler> cut = new HashSet<DataHandler>();
                float range = Mathf.Max(8f, c.radius);
                float flown = 0f;
                float nextCheck = 0f;
                while (flown < range && disc != null)
                {
                    // Homes in at up to 70 degrees a second.
                    if (Alive(t))
                        dir = Vector3.RotateTowards(dir, Flat(t.mainRig.position - p),
                            1.2217305f * Time.deltaTime, 0f);
                    // Flies at 24 units a second; the minimum range of 8 takes about a third of a
                    // second.
                    float step = 24f * Time.deltaTime;
                    RaycastHit wall;
                    // The ray looks step + 0.2 ahead on MapMask, ignoring triggers; a wall hit
                    // ends flight with sparks and a scar.
                    if (Physics.Raycast(p, dir, out wall, step + 0.2f, MC_UnitOps.MapMask,
                            QueryTriggerInteraction.Ignore))
                    {
                        MC_FxPlus.Streaks(wall.point, col, 25, 10f, 0.3f, 0.06f, 0.5f);
                        MC_Feel.Scar(MC_PFx.Ground(wall.point), 1f, MC_Element.None);
                        break;
                    }
                    p += dir * step;
                    flown += step;
                    disc.transform.position = p;
                    // Foes are checked every 0.04 seconds; at 24 units a second the disc moves
                    // about 1 unit between checks, less than the 1.6 check radius.
                    if (Time.time >= nextCheck)
                    {
                        nextCheck = Time.time + 0.04f;
                        foreach (DataHandler h in Foes(c, p, 1.6f))
                            if (cut.Add(h))
                            {
                                Vector3 at = h.mainRig.position;
                                Slash(at, dir, Color.Lerp(col, Color.white, 0.5f), 1.6f, SlashStyle.Thrust);
                                MC_FxPlus.Streaks(at, col, 20, 12f, 0.3f, 0.06f, 0.4f);
                                MC_SeriesLook.Blood(at, 0.7f);
                                // Each victim is pushed 4 units to a randomly chosen side of the
                                // flight path, with 1.5 of lift.
                                Hurt(c, h, c.amount,
                                    Vector3.Cross(Vector3.up, dir) * (Random.value < 0.5f ? 4f : -4f), 1.5f);
                                MC_Vfx.HitStop(0.03f);
                            }
                    }
                    yield return null;
                }
                // Reached when range is used up or a wall stops the disc; either way it ends with
                // a glow.
                if (disc != null)
                {
                    MC_FxPlus.Glow(disc.transform.position, col, 3f, 0.25f, true);
                    Object.Destroy(disc);
                }
            }
        }
    }
}
