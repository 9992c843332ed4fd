/*
 * Runs ability coroutines for a static partial class. The web shot flies toward a led aim point
 * and latches onto the first foe it touches. It then slows and marks that foe and ties it to four
 * ground anchors until the duration ends or the foe dies. The stand moves resolve a preset, summon
 * the stand through Call, run attacks with yields between frames, and dismiss it. SummonStand
 * shares MC_JoJoMoves.standing with other code: it adds the user's free stand after a summon
 * succeeds and removes it when its loop ends. The small helpers wrap option lookups, buffs and
 * charge timing, so each move reads its tuning as o1..o4 numbers and t1..t3 toggles under its key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        /// <summary>Heroes: a web is thrown across the field and anchors what it catches.</summary>
        private static partial class Heroes
        {
            /// <summary>
            /// Picks a target within range and ends at once if none resolves. A projectile then
            /// moves 35 units per second along a fixed heading until it catches a foe within 1
            /// unit, flies range + 3 units, or stalls too long.
            /// </summary>
            internal static System.Collections.IEnumerator WebShot(MC_AbilityCtx c)
            {
                // Floors keep a short web usable: radius 2 still gives range 5, and duration 0
                // still webs for 0.3 s.
                float range = Mathf.Max(5f, c.radius);
                float seconds = Mathf.Max(0.3f, c.duration);
                DataHandler target = T(c, range);
                if (target == null) yield break;
                Color silk = new Color(0.95f, 0.95f, 0.95f);
                Vector3 hand = HandPos(c, true);
                float speed = 35f;
                // Lead receives the expected flight time, distance / speed; a target 14 units away
                // gives 0.4 s.
                Vector3 fly = Lead(target, (target.mainRig.position - hand).magnitude / speed);
                MC_FxPlus.Glow(hand, Color.white, 0.6f, 0.12f, true);
                GameObject thread = MC_Vfx.Orb(silk, 0.25f, true);
                LineRenderer rope = Rope("MC_WebStrand", silk, 0.025f, 2);
                Vector3 at = hand;
                Vector3 heading = (fly - hand).normalized;
                float flown = 0f;
                DataHandler hit = null;
                float lost = 0f;
                while (flown < range + 3f && hit == null)
                {
                    float step = speed * Time.deltaTime;
                    Vector3 was = at;
                    at += heading * step;
                    // HoldsShot may rewrite the position by ref. While it reports the shot held,
                    // the step does not count toward distance, and more than 0.8 s of held time
                    // abandons the shot.
                    if (MC_InfinityGuard.HoldsShot(was, ref at, c.Team, c.unit, 1f))
                    {
                        if ((lost += Time.deltaTime) > 0.8f) break;
                    }
                    else flown += step;
                    if (thread != null) thread.transform.position = at;
                    // The rope start tracks the caster's hand only while the caster lives; the end
                    // always follows the projectile.
                    if (Alive(c.data)) rope.SetPosition(0, HandPos(c, true));
                    rope.SetPosition(1, at);
                    List<DataHandler> near = Foes(c, at, 1f);
                    // Takes the first foe in the returned list, which ends the flight loop on the
                    // next check.
                    if (near.Count > 0) hit = near[0];
                    yield return null;
                }
                // Projectile and rope are removed on both hit and miss, before the miss exits.
                if (thread != null) UnityEngine.Object.Destroy(thread);
                if (rope != null) UnityEngine.Object.Destroy(rope.gameObject);
                if (hit == null) yield break;
                Vector3 spot = MC_PFx.Ground(hit.mainRig.position);
                MC_FxPlus.Streaks(hit.mainRig.position, silk, 14, 4f, 0.3f, 0.06f, 1f);
                WebSplat(spot, 1.4f, seconds);
                // The ?. skips the slow when no buff holder is returned; the mark below still
                // applies for the full duration.
                MC_TimedBuff.For(hit)?.Set("mc_webbed", 0.05f, -0.7f, 0f, seconds);
                MC_StatusRunner.Mark(hit, seconds, silk);
                LineRenderer[] ties = new LineRenderer[4];
                Vector3[] anchors = new Vector3[4];
                for (int i = 0; i < 4; i++)
                {
                    ties[i] = Rope("MC_WebTie", silk, 0.03f, 2);
                    // Places anchors at 45, 135, 225 and 315 degrees around the splat, 1.2 units
                    // out, snapped to ground.
                    anchors[i] = MC_PFx.Ground(spot + Quaternion.AngleAxis(i * 90f + 45f, Vector3.up) * Vector3.forward * 1.2f);
                }
                float end = Time.time + seconds;
                // Each frame redraws the ties from the victim's rig to the fixed anchors, stopping
                // early if the victim dies.
                while (Time.time < end && Alive(hit))
                {
                    for (int i = 0; i < 4; i++)
                    {
                        ties[i].SetPosition(0, hit.mainRig.position);
                        ties[i].SetPosition(1, anchors[i]);
                    }
                    yield return null;
                }
                foreach (LineRenderer rope2 in ties) if (rope2 != null) UnityEngine.Object.Destroy(rope2.gameObject);
            }
        }
        /// <summary>JoJo: stands that fight beside their user.</summary>
        private static partial class JoJo
        {
            private static float F(MC_AbilityCtx c, string a, string k) { return MC_AbilityOptions.F(c, a, k); }
            private static bool B(MC_AbilityCtx c, string a, string k) { return MC_AbilityOptions.B(c, a, k); }
            /// <summary>
            /// Resolves the stand chosen by the "stand" option, swallowing any exception from the
            /// lookup. It falls back to preset fallback, then preset 1, and returns null only if
            /// all three give nothing.
            /// </summary>
            private static MC_StandPreset Pre(MC_AbilityCtx c, string a, int fallback)
            {
                MC_StandPreset p = null;
                try { p = MC_StandsAb.Resolve(MC_AbilityOptions.I(c, a, "stand"), fallback, c); } catch (Exception) { }
                return p ?? MC_StandsAb.Get(fallback, c) ?? MC_StandsAb.Get(1, c);
            }

            /// <summary>
            /// A nonzero "stand" option overrides the drawn look entirely and goes through Pre with
            /// fallback 1.
            /// </summary>
            private static MC_StandPreset Own(MC_AbilityCtx c, string a, string name, Color col, string cry, string finisher)
            {
                if (MC_AbilityOptions.I(c, a, "stand") != 0) return Pre(c, a, 1);
                // Borrow the default stand's unit when one resolves; otherwise keep the drawn preset.
                MC_StandPreset drawn = new MC_StandPreset { Name = name, Colour = col, Accent = Color.white, Cry = cry, Finisher = finisher };
                try
                {
                    MC_StandPreset skin = MC_StandsAb.Resolve(0, 1, c);
                    if (skin != null && skin.Unit != null) { drawn.Unit = skin.Unit; drawn.Natural = skin.Natural; }
                }
                catch (Exception) { }
                return drawn;
            }

            /// <summary>
            /// Size is floored at 0.3. A failed summon yields null instead of an exception, so
            /// every caller checks the stand for null.
            /// </summary>
            private static MC_Stand Call(MC_AbilityCtx c, MC_StandPreset p, float size, float seconds)
            {
                try { return MC_Stand.Summon(c.data, p, Mathf.Max(0.3f, size), seconds); }
                catch (Exception) { return null; }
            }

            private static Vector3 Flat(Vector3 v) { return MC_AnimeKit.Flat(v); }
            private static Vector3 Rnd(float r) { return UnityEngine.Random.insideUnitSphere * r; }
            /// <summary>
            /// Duration is floored at 0.05 s, so a zero-length pin still lands for a moment.
            /// </summary>
            private static void Pin(DataHandler d, string key, float seconds)
            {
                MC_TimedBuff.For(d)?.Set(key, 0.1f, -0.9f, 0f, Mathf.Max(0.05f, seconds));
            }

            /// <summary>
            /// Charge may change the wait. A result of zero or less yields nothing, so the caller
            /// continues in the same frame.
            /// </summary>
            private static System.Collections.IEnumerator Wait(MC_AbilityCtx c, float seconds)
            {
                float w = MC_AnimeKit.Charge(c, seconds);
                if (w > 0f) yield return new WaitForSeconds(w);
            }

            /// Flurries go through the shared stand rush runner.
            internal static IEnumerator Rush(MC_AbilityCtx c, MC_Stand s, MC_StandPreset p, DataHandler t, int hits, float gap, float dmg, bool cries, int fists = 5)
            { return MC_StandRush.Rush(c, s, p, t, hits, gap, dmg, cries, fists); }

            /// The stand's signature finishing blow.
            internal static void Smash(MC_AbilityCtx c, MC_Stand s, MC_StandPreset p, DataHandler t, float dmg, float launch, bool pause, ImpactStyle style)
            {
                // A dead or missing target gets no effects and no damage.
                if (!MC_PFx.Alive(t)) return;
                Vector3 p2 = t.mainRig.position;
                Vector3 dir = Flat(p2 - c.Pos);
                // The stand's punch aims 0.6 units past the target along the flattened line from
                // the user, driving through it.
                if (s != null) s.Punch(p2 + dir * 0.6f, 1, 0.16f);
                if (pause) MC_Vfx.HitStop(0.14f);
                MC_HeroFx.ImpactFrame(p2, p.Colour, 1f);
                Impact(p2, p.Colour, 2.2f, style);
                MC_Fx3.Punch(p2, dir, p.Colour, 1.6f);
                Shockwave(MC_PFx.Ground(p2), p.Colour, 4.5f, 0.45f);
                MC_FxPlus.Streaks(p2, p.Colour, 30, 14f, 0.4f, 0.12f, 0.3f);
                MC_CamShake.FovPunch(6f, 0.3f);
                MC_CamShake.ShakeDir(dir, 0.35f, 0.3f);
                MC_Stands.Cry(p2 + Vector3.up * 1.8f, p.Finisher, p.Colour, 1.6f);
                // The launch is horizontal along dir with a vertical part of 0.3 × launch; launch
                // 12 gives a 12-unit push and 3.6 upward.
                MC_AnimeKit.Hurt(c, t, dmg, dir * launch, launch * 0.3f);
            }

            /// <summary>A short wind-up while the stand's fists gather.</summary>
            private static System.Collections.IEnumerator Ready(MC_AbilityCtx c, MC_Stand s, Color col, float seconds)
            {
                // Charge replaces the requested wind-up; zero or less skips the shockwave and glow
                // entirely.
                seconds = MC_AnimeKit.Charge(c, seconds);
                if (seconds <= 0f) yield break;
                MC_FxPlus.Shockwave(c.Feet, 2.5f, 0.4f, col, seconds);
                float end = Time.time + seconds;
                // Glows at both fists every 0.06 s, or in front of the user when no stand exists,
                // until time runs out or the user dies.
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    if (s != null)
                    {
                        MC_FxPlus.Glow(s.FistPos(0), col, 0.8f, 0.1f, false);
                        MC_FxPlus.Glow(s.FistPos(1), col, 0.8f, 0.1f, false);
                    }
                    else MC_FxPlus.Glow(c.Pos + c.Forward * 0.5f, col, 1f, 0.1f, false);
                    yield return new WaitForSeconds(0.06f);
                }
            }

            internal static IEnumerator SummonStand(MC_AbilityCtx c, string a)
            {
                MC_StandPreset p = Pre(c, a, 1);
                Color col = p.Colour;
                // Whether the stand is free depends on the entity name; a missing blueprint or
                // entity passes null.
                bool free = MC_FrameCfg.StandFreeFor(c.bp != null && c.bp.Entity != null ? c.bp.Entity.Name : null);
                // One free stand per user at a time: if it is already standing, call it back instead.
                if (free && MC_JoJoMoves.standing.TryGetValue(c.data, out MC_Stand called) && called != null)
                {
                    called.Anchor(null, null);
                    yield break;
                }
                // A free stand gets an effectively endless lifetime. Its loop ends by the battle
                // check instead.
                float seconds = free ? 9999f : Mathf.Max(0.5f, c.duration);
                // A free stand looks for targets within this leash.
                float leash = Mathf.Max(7f, c.radius);
                MC_FxPlus.Pillar(c.Feet, col, 0.9f, 4.5f, 0.6f);
                MC_Redo.AuraBurst(c.data.mainRig.transform, col, 0.7f);
                yield return Wait(c, 0.3f);
                if (!MC_PFx.Alive(c.data)) yield break;
                MC_Stand s = Call(c, p, F(c, a, "o1"), seconds);
                if (s == null) yield break;
                // Registers only after a successful summon, so a failed summon leaves no stale
                // entry.
                if (free) MC_JoJoMoves.standing[c.data] = s;
                MC_Banner.Show(p.Name.ToUpperInvariant() + "!", col);
                MC_Redo.Shockwave(c.Feet, col, 5f, 0.45f);
                MC_Redo.Impact(s.transform.position + Vector3.up * 0.6f, col, 1.4f, ImpactStyle.Energy);
                if (B(c, a, "t1")) MC_Menacing.For(c.data, seconds, new Color(0.65f, 0.3f, 0.9f));
                // Option o3 is a percentage clamped to 0..95; 40 becomes a 0.4 guard, and 0 sets
                // no buff.
                float guard = Mathf.Clamp(F(c, a, "o3"), 0f, 95f) / 100f;
                if (guard > 0f) MC_TimedBuff.For(c.data)?.Set("mc_stand_guard", 1f, 0f, guard, seconds);
                // The base delay o2 is divided by the stand's speed and floored at 0.15 s; o2 0.6
                // with speed 2 gives 0.3 s.
                float every = Mathf.Max(0.15f, F(c, a, "o2") / MC_JoJoMoves.SpeedOf(p));
                // The rounded o4 is the punch count that triggers a finisher; zero or less
                // disables finishers.
                int finisherEvery = Mathf.RoundToInt(F(c, a, "o4"));
                bool cries = B(c, a, "t2");
                float end = Time.time + seconds;
                float next = 0f;
                int punches = 0;
                int combo = 0;
                // Starting far in the past lets the first close-range rush fire without waiting
                // out the 3.5 s cooldown.
                float lastRush = -99f;
                // A free stand fights only while a battle is running or TryActive holds; a timed
                // stand runs until its duration ends.
                while (Time.time < end && MC_PFx.Alive(c.data) && s != null && (!free || MC_Battle.InBattleNow() || MC_Feel.TryActive))
                {
                    // A target is looked up only once the cooldown has passed. A free stand
                    // searches its leash, and a timed stand takes the nearest foe within max(1.5,
                    // radius) + 1.
                    DataHandler t = Time.time >= next ? (free ? MC_JoJoMoves.FreeTarget(c, leash) : MC_PQ.Nearest(c.Pos, Mathf.Max(1.5f, c.radius) + 1f, true, c.Team)) : null;
                    // With no target the stand is anchored back to default and the loop waits one
                    // frame.
                    if (t == null) { s.Anchor(null, null); yield return null; continue; }
                    combo++;
                    // Close range is 3 × size + 1.5, so 4.5 units for size 1. Blows run jab, hook,
                    // jab, then a rush on the fourth if close and off cooldown; otherwise the even
                    // blow falls through to a hook.
                    if ((t.mainRig.position - c.Pos).magnitude < 3f * s.size + 1.5f && combo % 4 == 0 && Time.time - lastRush > 3.5f)
                    {
                        // Every fourth blow at close range, a full rush.
                        lastRush = Time.time; next = Time.time + every * 3f;
                        yield return Rush(c, s, p, t, 8, 0.04f, c.amount, cries, 4);
                        punches += 8;
                    }
                    else if (combo % 2 == 1)
                    {
                        // Odd blows are a quick two-fist jab.
                        next = Time.time + every * 1.6f;
                        yield return Rush(c, s, p, t, 2, 0.12f, c.amount, false, 2);
                        punches += 2;
                    }
                    else
                    {
                        // Otherwise a committed hook.
                        next = Time.time + every * 2f;
                        // The final argument is 1 unless combo is a multiple of 3; the hook counts
                        // as two punches.
                        yield return MC_StandRush.Hook(c, s, p, t, c.amount * 1.8f, combo % 3 != 0 ? 1 : 0);
                        punches += 2;
                    }
                    // With o4 = 6, a jab (2), hook (4) and jab (6) reach the threshold. The
                    // counter resets and the smash follows the third blow.
                    if (finisherEvery > 0 && punches >= finisherEvery && MC_PFx.Alive(t) && s != null)
                    {
                        punches = 0;
                        yield return new WaitForSeconds(0.06f);
                        // The signature finishing blow.
                        Smash(c, s, p, t, c.amount * 4f * MC_JoJoMoves.Signature(c, p, s, t, Flat(t.mainRig.position - c.Pos)), 12f, true, ImpactStyle.Blunt);
                        yield return new WaitForSeconds(0.2f);
                    }
                    if (s != null) s.Anchor(null, null);
                }
                // The registry entry is removed before dismissal so a later summon starts a fresh
                // stand.
                if (free) MC_JoJoMoves.standing.Remove(c.data);
                if (s != null) s.Dismiss();
            }

            /// <summary>
            /// The target is taken within radius + 4. It ends before any effect when nothing
            /// resolves.
            /// </summary>
            internal static IEnumerator Barrage(MC_AbilityCtx c, string a)
            {
                DataHandler t = MC_AnimeKit.Target(c, c.radius + 4f);
                if (t == null) yield break;
                MC_StandPreset p = Pre(c, a, 1);
                Color col = p.Colour;
                // Option o4 is floored at 0.2 and multiplied by the stand's speed.
                float speed = Mathf.Max(0.2f, F(c, a, "o4")) * MC_JoJoMoves.SpeedOf(p);
                // Fist count is clamped to 3..80.
                int hits = Mathf.Clamp(c.count, 3, 80);
                // 0.04s a fist, shortened by the stand's speed.
                float gap = 0.04f / speed;
                // Lifetime covers the rush plus 1.8 s of finisher; 20 hits at 0.02 s give 2.2 s.
                float seconds = hits * gap + 1.8f;
                Vector3 tp = t.mainRig.position;
                Vector3 away = Flat(tp - c.Pos);
                // The dash toggle acts only when the target is more than 2.4 units away.
                if (B(c, a, "t3") && (tp - c.Pos).magnitude > 2.4f)
                {
                    // Closes the gap, stopping short of the target.
                    Vector3 spot = tp - away * 1.8f;
                    Streak(c.Pos, spot, col, 0.8f);
                    // Teleport is given an offset from the current position rather than a
                    // destination.
                    MC_UnitOps.Teleport(c.data, spot - c.Pos);
                }
                MC_StayUpright.For(c.data, seconds);
                // The rush buff ends 0.6 s before the stand's lifetime.
                MC_TimedBuff.For(c.data)?.Set("mc_rush", 0.05f, 0f, 0.3f, seconds - 0.6f);
                MC_Stand s = Call(c, p, F(c, a, "o3"), seconds);
                if (s != null) s.Anchor(c.Pos + away * 0.9f + Vector3.up * 0.1f, tp);
                bool cries = B(c, a, "t1");
                if (cries) MC_Stands.Cry(c.Pos + Vector3.up * 2f, p.Cry + "...", col, 1.3f);
                yield return Ready(c, s, col, 0.3f);
                yield return Rush(c, s, p, t, hits, gap, c.amount, cries, 6);
                // The finisher needs both the target and the user alive after the rush.
                if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                {
                    yield return MC_StandRush.WindUp(s, p, 1, 0.16f);
                    float sig = MC_JoJoMoves.Signature(c, p, s, t, Flat(t.mainRig.position - c.Pos));
                    // Damage is amount × max(1, o1) × the signature multiplier. Launch is o2
                    // floored at 0, and t2 enables the hit-stop.
                    Smash(c, s, p, t, c.amount * Mathf.Max(1f, F(c, a, "o1")) * sig, Mathf.Max(0f, F(c, a, "o2")), B(c, a, "t2"), ImpactStyle.Blunt);
                    MC_Banner.Show(p.Finisher, col);
                }
                yield return new WaitForSeconds(0.45f);
                if (s != null) s.Dismiss();
            }

            internal static IEnumerator Knives(MC_AbilityCtx c, string a)
            {
                // Bounds: 1..40 knives, range at least 8, fan spread 0..180 degrees, speed at
                // least 8; the stand is preset 2.
                int count = Mathf.Clamp(c.count, 1, 40);
                float range = Mathf.Max(8f, c.radius);
                float spread = Mathf.Clamp(F(c, a, "o1"), 0f, 180f);
                float speed = Mathf.Max(8f, F(c, a, "o2"));
                MC_StandPreset p = MC_StandsAb.Get(2, c);
                Color steel = new Color(0.9f, 0.95f, 1f);
                List<DataHandler> foes = MC_AnimeKit.Foes(c, c.Pos, range);
                DataHandler main = MC_AnimeKit.Target(c, range);
                // The main target is put first only when it was missing from the list.
                if (main != null && !foes.Contains(main)) foes.Insert(0, main);
                bool stop = B(c, a, "t1");
                MC_Stand s = Call(c, p, 1f, stop ? 3f : 1.6f);
                List<MC_Knife> knives = new List<MC_Knife>();
                MC_PostFx grey = null;
                if (stop)
                {
                    MC_Banner.Show("ZA WARUDO!", p.Colour);
                    grey = MC_PostFx.Make("Knives", -85f, new Color(0.9f, 0.88f, 1f), 15f, 0.3f, Color.black, 0.1f, 0.15f);
                    // Every foe in range is pinned while time is stopped.
                    MC_CombatHud.Flash(new Color(1f, 0.9f, 0.5f), 0.25f, 0.15f);
                    // Every foe in range is pinned for 2 s with the stop-time key.
                    foreach (DataHandler f in foes) Pin(f, "mc_knife_stop", 2f);
                }
                Vector3 aim = MC_AnimeKit.AimDir(c, main);
                for (int i = 0; i < count; i++)
                {
                    if (!MC_PFx.Alive(c.data)) break;
                    // Knives are dealt round-robin across foes; with no foes the target is null.
                    DataHandler f = foes.Count > 0 ? foes[i % foes.Count] : null;
                    Vector3 start, dir;
                    if (stop && f != null)
                    {
                        // Hanging in the air around them, then they all turn and fly.
                        Vector3 fp = f.mainRig.position;
                        // Consecutive knives step 137.5 degrees around the foe at 2.3 units out,
                        // with random height from -0.2 to 1.1, so they spread without lining up.
                        start = fp + Quaternion.AngleAxis(i * 137.5f, Vector3.up) * Vector3.forward * 2.3f + Vector3.up * UnityEngine.Random.Range(-0.2f, 1.1f);
                        dir = (fp - start).normalized;
                        if (i % 3 == 0) Streak(c.Pos + Vector3.up * 0.5f, start, p.Colour, 0.3f);
                    }
                    else
                    {
                        // The fan's angle runs evenly from -spread/2 to +spread/2. Five knives
                        // over 60 degrees aim at -30, -15, 0, 15 and 30, and a single knife avoids
                        // the division by zero.
                        Vector3 k = Quaternion.AngleAxis(count == 1 ? 0f : Mathf.Lerp(-spread * 0.5f, spread * 0.5f, (float)i / (count - 1)), Vector3.up) * aim;
                        start = c.Pos + Vector3.up * (0.55f + (i % 2) * 0.25f) + k * 1.1f;
                        // A target is led by its velocity times travel time; with no target the
                        // knife flies straight along its fan direction.
                        dir = ((f != null ? f.mainRig.position + f.mainRig.velocity * ((f.mainRig.position - start).magnitude / speed) : start + k * range) - start).normalized;
                    }
                    MC_Knife kn = MC_Knife.Make(c, start, dir, speed, c.amount, f, B(c, a, "t2"));
                    kn.FreezeAfter(0f); // they hold until Release below
                    knives.Add(kn);
                    MC_FxPlus.Glow(start, steel, 0.5f, 0.2f, true);
                    // Pauses 0.02 s after every fourth knife so they appear in quick waves.
                    if (i % 4 == 0) yield return new WaitForSeconds(0.02f);
                }
                if (s != null && main != null) s.Anchor(c.Pos + aim * 0.7f + Vector3.up * 0.2f, main.mainRig.position);
                // Time stop holds 1.3 s; otherwise the charge helper decides the pause.
                float charge = stop ? 1.3f : MC_AnimeKit.Charge(c, 0.3f);
                if (charge > 0f) yield return new WaitForSeconds(charge);
                if (stop)
                {
                    if (grey != null) grey.End(0.3f);
                    MC_Banner.Show("TIME RESUMES", Color.white);
                }
                MC_Feel.PlayWords("knife", new[] { "throw", "whoosh", "knife", "swing" }, c.Pos, 0.8f, 1.2f);
                if (s != null) s.Punch(c.Pos + aim * 2f, 1, 0.12f);
                // Releases all frozen knives, yielding a frame after each sixth.
                for (int i = 0; i < knives.Count; i++)
                {
                    if (knives[i] != null) knives[i].Release();
                    if (i % 6 == 5) yield return null;
                }
            }
        }
    }
}
