/*
 * Plays a set of cyber-themed unit abilities as Unity coroutines, each driven by an MC_AbilityCtx.
 * Several of them check MC_Sande.Running for the caster. While it returns true, rockets, pistol
 * rounds and cuts are spawned and held in place, then released once it stops or after a 12-second
 * cap. Without a run they fire at once. SandeShow records foes' health during a run and strikes
 * those that lost health once the run ends. TimeSkip and Immuno keep per-unit counters in the
 * skips and doses dictionaries. Helper coroutines such as Rocket, Round, HangingCut and PushHit
 * are started or called from the entry methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class Cyber
        {
            /// <summary>
            /// Visuals for one run plus a delayed payoff: a growing bubble and shockwaves at the
            /// start, neon traces of the caster's fast movement during the run, and after it ends,
            /// a hit on every foe whose health dropped while the run lasted.
            /// </summary>
            private static IEnumerator SandeShow(MC_AbilityCtx c, bool overclock)
            {
                var me = c.data;
                // If no run is active when this starts, nothing is drawn at all.
                if (!MC_Sande.Running(me)) yield break;
                Color pri = overclock ? Red : new Color(0.25f, 0.55f, 1f);
                Color acc = overclock ? new Color(1f, 0.6f, 0.2f) : Green;
                Vector3 anchor = c.Pos;
                var gd = MC_PFx.Ground(anchor);
                // bubble of suspended time: sphere grows
                var bub = MC_FxPlus.Piece("MC_SandeBubble", MC_Stands.Sphere, MC_FxPlus.GlowTex,
                    A(acc, 0.2f), anchor, Quaternion.identity, 0.7f);
                bub.from = Vector3.one;
                // The bubble grows from scale 1 to 6 when MC_SandeAI.LocalOnly is true and to 28
                // otherwise; easePow 4 makes the growth front-loaded.
                bub.to = Vector3.one * (MC_SandeAI.LocalOnly(me) ? 6f : 28f);
                bub.easePow = 4f;
                MC_FxPlus.Shockwave(gd, 0.3f, 10f, pri, 0.55f);
                MC_FxPlus.Shockwave(gd, 0.3f, 7f, acc, 0.45f);
                MC_FxPlus.Pillar(gd, acc, 0.5f, CleaveMax, 0.45f);

                // Baseline health per foe, taken the first time a scan sees it, so the payoff
                // measures damage from that moment on.
                var hp0 = new Dictionary<DataHandler, float>();
                var last = me.mainRig.position;
                float nextScan = 0f;
                int riftCount = 0;
                while (MC_Sande.Running(me) && MC_PFx.Alive(me))
                {
                    Vector3 now = me.mainRig.position;
                    // Only jumps of more than 1.3 units in a single frame draw a segment. `last`
                    // is reset every frame, so steady walking draws nothing.
                    if ((now - last).magnitude > 1.3f)
                    {
                        // riftCount is incremented before use, so successive segments take
                        // PingPong values 0.25, 0.5, 0.75, 1, 0.75… and swing between the two
                        // colours.
                        Color rc = Color.Lerp(pri, acc, Mathf.PingPong(++riftCount * 0.25f, 1f));
                        Neon(last + Vector3.up * 0.2f, now + Vector3.up * 0.2f, rc, 0.12f, 0.9f);
                    }
                    last = now;
                    if (Time.time >= nextScan)
                    {
                        // Scans are throttled to four per second. Foes within 30 units get an
                        // entry only if they have none, so a later scan never overwrites a
                        // baseline.
                        nextScan = Time.time + 0.25f;
                        foreach (var f in MC_AnimeKit.Foes(c, now, 30f))
                            if (!hp0.ContainsKey(f)) hp0[f] = f.health;
                    }
                    yield return null;
                }
                // If the caster died during the run there is no payoff.
                if (!MC_PFx.Alive(me)) yield break;
                // Waits briefly so damage dealt during the run is reflected in f.health before it
                // is compared.
                yield return new WaitForSeconds(0.08f); // time resumes: the damage dealt lands
                int hit = 0;
                foreach (var kv in hp0)
                {
                    var f = kv.Key;
                    if (!MC_PFx.Alive(f)) continue;
                    float lost = kv.Value - f.health;
                    // Foes that lost 1 or less, or healed, are skipped.
                    if (lost <= 1f) continue;
                    hit++;
                    Vector3 at = f.mainRig.position;
                    Slash(at, UnityEngine.Random.onUnitSphere, acc, 1.3f, SlashStyle.Cross);
                    MC_FxPlus.Streaks(at, Color.white, 10, 7f, 0.3f, 0.08f, 0.3f);
                    // Bonus damage is 15 plus a quarter of the health lost. A foe that lost 40
                    // takes 25. The knockback is the flattened direction away from the caster
                    // times 4.
                    MC_AnimeKit.Hurt(c, f, 15f + lost * 0.25f, MC_AnimeKit.Flat(at - me.mainRig.position) * 4f);
                }
                Shockwave(MC_PFx.Ground(me.mainRig.position), acc, 7f, 0.45f);
                // Impact-frame strength is 0.6 plus 0.05 per hit foe, capped at 1.2 from 12 hits
                // up. With no hits the flash is skipped.
                if (hit > 0) MC_HeroFx.ImpactFrame(me.mainRig.position, acc, Mathf.Min(1.2f, 0.6f + 0.05f * hit));
            }

            /// <summary>
            /// Calls MC_SandeAI.Load with 3 and starts the given move, with no check on whether a
            /// run is active.
            /// </summary>
            internal static void Strain(MC_AbilityCtx c, IEnumerator move)
            {
                MC_SandeAI.Load(c.data, 3f);
                R.StartCoroutine(move);
            }

            /// <summary>
            /// Returns true only during a run. Otherwise the warning text is shown only when the
            /// unit is possessed, and the caller aborts.
            /// </summary>
            private static bool NeedSande(MC_AbilityCtx c)
            {
                if (MC_Sande.Running(c.data)) return true;
                if (MC_PossessKeys.IsPossessed(c.unit))
                    MC_CyberFx.GlitchText(c.data.mainRig.position + Vector3.up * 2.2f, "NEEDS SANDEVISTAN", Cyan, 0.5f);
                return false;
            }

            internal static void TimeSkip(MC_AbilityCtx c)
            {
                // Load is called before the run check, so it happens even when the skip is
                // refused.
                MC_SandeAI.Load(c.data, 3f);
                if (!NeedSande(c)) return;
                var t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (t == null) return;
                // chain: each consecutive skip within the same Sandevistan run +25%
                object key = MC_Sande.KeyOf(c.data);
                // skips stores the run key and chain count per unit. A missing entry gives a
                // default pair with a null Key. If the stored key matches the current run, x
                // continues the chain; otherwise it restarts at 0. The first skip in a run does 1×
                // damage; the third has x = 2, doing 1.5× and showing "x3".
                skips.TryGetValue(c.data, out var chain);
                int x = chain.Key == key ? chain.Value : 0;
                skips[c.data] = new KeyValuePair<object, int>(key, x + 1);
                var col = MC_AnimeKit.Col(c, new Color(0.25f, 1f, 0.45f));
                var from = c.Pos;
                var dest = t.mainRig.position;
                var dir = MC_AnimeKit.Flat(dest - from);
                // The landing point is 1.1 units past the target along the flat approach
                // direction, so the caster ends up on the far side.
                var to = dest + dir * 1.1f; // behind, comes back facing
                MC_FxPlus.GhostUnit(c.unit, Vector3.zero, A(col, 0.5f), 0.6f);
                // The move goes through MC_UnitOps.SafeOffset rather than straight to `to`, so the
                // final position may fall short of it.
                MC_UnitOps.Move(c.data, MC_UnitOps.SafeOffset(from, to - from));
                // c.Pos is read after the move, so the neon line spans the jump from the old spot
                // to wherever the unit landed.
                Neon(from + Vector3.up * 0.2f, c.Pos + Vector3.up * 0.2f, col, 0.1f, 0.6f);
                MC_GameSwing.Toward(c.data, t);
                Impact(t.mainRig.position, col, 0.9f + 0.15f * x, ImpactStyle.Pierce);
                // The knockback is -dir, pushing the target back toward the side the caster came
                // from.
                MC_AnimeKit.Hurt(c, t, c.amount * (1f + 0.25f * x), -dir * 6f);
                if (x > 0) MC_FloatText.Show(t.mainRig.transform, "x" + (x + 1), col);
                // The hanging cut grows 0.2 per chain step, starting at 1.2.
                R.StartCoroutine(HangingCut(c.data, t.mainRig.position, dir, col, 1.2f + 0.2f * x));
            }
            // a cut that hangs in the air while time is stopped, then bleeds
            private static IEnumerator HangingCut(DataHandler me, Vector3 at, Vector3 dir, Color col, float size)
            {
                // `side` is horizontal and perpendicular to the attack. p0 sits high on one side
                // and p1 low on the other, giving a diagonal slash whose length scales with size.
                var side = Vector3.Cross(Vector3.up, dir);
                var p0 = at - side * size + Vector3.up * size * 0.8f;
                var p1 = at + side * size - Vector3.up * size * 0.6f;
                var glow = MC_Vfx.Line("MC_HangingCut", A(col, 0.4f), 0.2f, 2);
                var core = MC_Vfx.Line("MC_HangingCut", Color.white, 0.04f, 2);
                glow.SetPosition(0, p0); glow.SetPosition(1, p1);
                core.SetPosition(0, p0); core.SetPosition(1, p1);
                // The lines stay while the run lasts, capped at 12 seconds. Then they are replaced
                // by a brief red line and blood.
                float limit = Time.time + 12f;
                while (MC_Sande.Running(me) && Time.time < limit) yield return null;
                UnityEngine.Object.Destroy(glow.gameObject);
                UnityEngine.Object.Destroy(core.gameObject);
                Neon(p0, p1, Red, 0.12f, 0.3f);
                MC_SeriesLook.Blood(at, 0.8f);
            }

            internal static IEnumerator ArmLauncher(MC_AbilityCtx c)
            {
                // During a run, count rockets are fired (clamped to 1–20); otherwise exactly one.
                bool slow = MC_Sande.Running(c.data);
                int n = slow ? Mathf.Clamp(c.count, 1, 20) : 1;
                var foes = MC_AnimeKit.NearestFoes(c, n, Mathf.Max(3f, c.radius));
                // With no foe in range nothing is spawned.
                if (foes.Count == 0) yield break;
                var col = new Color(1f, 0.55f, 0.2f);
                var arm = Hand(c.data, false);
                var rockets = new List<GameObject>();
                var lasers = new List<LineRenderer>();
                for (int i = 0; i < n; i++)
                {
                    var r = MC_Vfx.Orb(col, 0.16f);
                    r.transform.position = arm.position + Vector3.up * 0.15f;
                    MC_Vfx.Trail(r.transform, new Color(0.8f, 0.8f, 0.8f, 0.6f));
                    MC_FxPlus.Glow(arm.position, col, 0.9f, 0.12f);
                    MC_Vfx.Flash(arm.position, col);
                    rockets.Add(r);
                    if (slow)
                    {
                        // In slow mode each rocket is fanned out: the yaw is (i − n/2)·15°, so
                        // four rockets sit at −30, −15, 0 and 15°, each 0.1 higher than the last.
                        r.transform.position += Quaternion.AngleAxis((i - n * 0.5f) * 15f, Vector3.up) * c.Forward * 1.2f + Vector3.up * (0.3f + 0.1f * i);
                        // Lasers are added only in slow mode, one per rocket, so lasers[i] matches
                        // rockets[i].
                        lasers.Add(MC_Vfx.Line("MC_RocketLaser", A(Red, 0.7f), 0.02f, 2));
                    }
                    else R.StartCoroutine(Rocket(c, r, foes[i % foes.Count]));
                    // Launches are spaced 0.06 s apart in both modes.
                    yield return new WaitForSeconds(0.06f);
                }
                if (!slow) yield break;
                // rockets hang in the air, lasers tracking their targets until time returns
                float limit = Time.time + 12f;
                while (MC_Sande.Running(c.data) && Time.time < limit)
                {
                    for (int i = 0; i < rockets.Count; i++)
                    {
                        // There may be fewer foes than rockets. With 5 rockets and 2 foes the
                        // targets go 0, 1, 0, 1, 0.
                        var f = foes[i % foes.Count];
                        // If a rocket is gone or its target is dead, that laser is left where it
                        // was last placed.
                        if (rockets[i] != null && MC_PFx.Alive(f))
                        {
                            lasers[i].SetPosition(0, rockets[i].transform.position);
                            lasers[i].SetPosition(1, f.mainRig.position);
                        }
                    }
                    yield return null;
                }
                // Lasers are removed first. Each surviving rocket then flies from its held
                // position.
                foreach (var l in lasers) UnityEngine.Object.Destroy(l.gameObject);
                for (int i = 0; i < rockets.Count; i++)
                    if (rockets[i] != null) R.StartCoroutine(Rocket(c, rockets[i], foes[i % foes.Count]));
            }

            /// <summary>
            /// Homing flight. The start velocity is speed 12, biased upward and toward the goal
            /// with some random spread. Each frame it blends toward the goal direction at speed 28,
            /// at a rate of 2 + 10·age per second, so at age 0.5 the rate is 7 and the turn
            /// tightens over time.
            /// </summary>
            private static IEnumerator Rocket(MC_AbilityCtx c, GameObject r, DataHandler t)
            {
                var pos = r.transform.position;
                // With no live target, the rocket aims 10 units ahead of the caster.
                var goal = MC_PFx.Alive(t) ? t.mainRig.position : pos + c.Forward * 10f;
                var vel = (Vector3.up * 0.7f + MC_AnimeKit.Flat(goal - pos) * 0.6f + UnityEngine.Random.insideUnitSphere * 0.3f).normalized * 12f;
                float age = 0f;
                while (r != null && age < 3f)
                {
                    if (MC_PFx.Alive(t)) goal = t.mainRig.position;
                    vel = Vector3.Lerp(vel, (goal - pos).normalized * 28f, Time.deltaTime * (2f + age * 10f));
                    pos += vel * Time.deltaTime;
                    r.transform.position = pos;
                    age += Time.deltaTime;
                    // Flight ends within 0.8 of the goal, when within 0.1 above the ground, after
                    // 3 seconds, or when the object is destroyed.
                    if ((goal - pos).magnitude < 0.8f || pos.y < MC_PFx.Ground(pos).y + 0.1f) break;
                    yield return null;
                }
                if (r != null) UnityEngine.Object.Destroy(r);
                // The explosion happens at the last position whatever ended the flight, including
                // a timeout.
                MC_AnimeKit.Explode(c, pos, c.amount, 2f, 350f);
                Impact(pos, new Color(1f, 0.6f, 0.2f), 1.1f, ImpactStyle.Blast);
            }

            internal static IEnumerator SmartPistol(MC_AbilityCtx c)
            {
                // Fires count rounds (clamped to 1–20), even if fewer foes are found; targets
                // repeat by i % foes.Count.
                int n = Mathf.Clamp(c.count, 1, 20);
                var col = MC_AnimeKit.Col(c, new Color(1f, 0.3f, 0.6f));
                var hand = Hand(c.data, true);
                var foes = MC_AnimeKit.NearestFoes(c, n, Mathf.Max(3f, c.radius));
                if (foes.Count == 0) yield break;
                // mark every target
                foreach (var f in foes) Glyph(f.mainRig.position + Vector3.up * 0.2f, Red, 0.45f, 0.6f, false);
                bool held = MC_Sande.Running(c.data);
                var rounds = new List<GameObject>();
                // The loop stops early if the caster dies. In held mode there is no wait, so all
                // rounds appear in one frame, stepped 0.25 further forward each.
                for (int i = 0; i < n && MC_PFx.Alive(c.data); i++)
                {
                    var b = MC_Vfx.Orb(col, 0.1f);
                    b.transform.position = hand.position + c.Forward * (0.5f + i * 0.25f) + UnityEngine.Random.insideUnitSphere * 0.2f;
                    MC_FxPlus.Glow(hand.position, new Color(1f, 0.7f, 0.3f), 0.8f, 0.06f);
                    MC_Vfx.Flash(hand.position, new Color(1f, 0.6f, 0.3f));
                    rounds.Add(b);
                    if (!held)
                    {
                        R.StartCoroutine(Round(c, b, foes[i % foes.Count], col)); // per-round lock
                        yield return new WaitForSeconds(0.08f);
                    }
                }
                // Without a run, each round was already launched in the loop with a 0.08 s gap.
                if (!held) yield break;
                float limit = Time.time + 12f;
                while (MC_Sande.Running(c.data) && Time.time < limit) yield return null;
                // Held rounds launch together once the run ends or 12 seconds pass.
                for (int i = 0; i < rounds.Count; i++)
                    if (rounds[i] != null) R.StartCoroutine(Round(c, rounds[i], foes[i % foes.Count], col));
            }

            /// <summary>
            /// Curved flight along a Bezier path from the start point to the target. The control
            /// point sits 40% of the way to the goal, offset sideways by 1.5–3 (random side) and up
            /// by 0.3–1.2.
            /// </summary>
            private static IEnumerator Round(MC_AbilityCtx c, GameObject g, DataHandler t, Color col)
            {
                var p = g.transform.position;
                var goal = MC_PFx.Alive(t) ? t.mainRig.position : p + c.Forward * 10f;
                var bend = Vector3.Cross(Vector3.up, (goal - p).normalized) * (UnityEngine.Random.Range(1.5f, 3f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f)) + Vector3.up * UnityEngine.Random.Range(0.3f, 1.2f);
                // Flight time is distance/40, clamped to 0.25–0.8 s. At 20 units it is 0.5 s; at 5
                // units it becomes 0.25 s.
                float dur = Mathf.Clamp((goal - p).magnitude / 40f, 0.25f, 0.8f);
                float t0 = Time.time;
                var pos = p;
                while (g != null && Time.time < t0 + dur)
                {
                    // The goal follows a live target each frame, and the control point is
                    // recomputed from it, so the curve shifts as the target moves.
                    if (MC_PFx.Alive(t)) goal = t.mainRig.position;
                    float k = (Time.time - t0) / dur;
                    pos = Bezier(p, Vector3.Lerp(p, goal, 0.4f) + bend, goal, k);
                    g.transform.position = pos;
                    yield return null;
                }
                if (g != null) UnityEngine.Object.Destroy(g);
                // Damage applies only if the target is alive and within 2 units of where the round
                // ended; otherwise a miss burst plays.
                if (MC_PFx.Alive(t) && (t.mainRig.position - pos).magnitude < 2f)
                {
                    MC_AnimeKit.Hurt(c, t, c.amount, MC_AnimeKit.Flat(t.mainRig.position - c.Pos) * 2f, 0f);
                    Impact(pos, col, 0.4f, ImpactStyle.Pierce);
                }
                else MC_Vfx.Burst(pos, col, 6, 3f, 0.08f, 0.2f, 0f, 0.2f);
            }

            internal static IEnumerator Synaptic(MC_AbilityCtx c)
            {
                var me = c.data;
                var col = MC_AnimeKit.Col(c, new Color(0.25f, 1f, 0.45f));
                // Duration is at least 0.5 s.
                float dur = Mathf.Max(0.5f, c.duration);
                var tb = MC_TimedBuff.For(me);
                // amount is read as a percentage: 50 becomes 0.5, and negatives become 0. If
                // MC_TimedBuff.For returns null, no buff is set.
                tb?.Set("mc_synapse", 1.3f, Mathf.Max(0f, c.amount) / 100f, 0f, dur);
                MC_CyberFx.GlitchText(c.Pos + Vector3.up * 2.2f, "SYNAPTIC ACCELERATOR", col);
                MC_Vfx.GlowEyes(c.unit, col, dur);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 3f, col, 0.4f);
                MC_FxPlus.Glow(Head(me), col, 1.6f, 0.3f);
                R.StartCoroutine(MC_FxPlus.Crackle(me.mainRig.transform, col, dur));
                float end = Time.time + dur;
                // Every 0.12 s a ghost is left. When horizontal speed exceeds 3, a streak is drawn
                // 1.8 units behind along the movement.
                while (Time.time < end && MC_PFx.Alive(me))
                {
                    MC_FxPlus.GhostUnit(c.unit, Vector3.zero, A(col, 0.3f), 0.25f);
                    var v = me.mainRig.velocity;
                    v.y = 0f;
                    if (v.magnitude > 3f) MC_FxPlus.Beam(new[] { c.Pos + UnityEngine.Random.insideUnitSphere * 0.4f, c.Pos - v.normalized * 1.8f }, A(col, 0.6f), 0.04f, 0.2f, 0.7f);
                    yield return new WaitForSeconds(0.12f);
                }
            }

            internal static void Immuno(MC_AbilityCtx c)
            {
                // Load runs before the dose check, so it happens even when the unit is out of
                // doses.
                MC_Cyber.For(c.data)?.Load(3f);
                var col = MC_AnimeKit.Col(c, new Color(0.6f, 0.9f, 1f));
                doses.TryGetValue(c.data, out int used);
                // The dose limit is count, with at least one. A count of 0 still allows a single
                // dose per unit.
                if (used >= Mathf.Max(1, c.count))
                {
                    MC_CyberFx.GlitchText(c.Pos + Vector3.up * 2.2f, "OUT OF DOSES", col);
                    return;
                }
                doses[c.data] = used + 1;
                var cyber = MC_Cyber.For(c.data);
                if (cyber != null)
                {
                    cyber.Sedate();
                    cyber.Ease(Mathf.Max(0f, c.amount));
                    // Heat is lowered by amount and never goes below 0.
                    cyber.heat = Mathf.Max(0f, cyber.heat - Mathf.Max(0f, c.amount));
                }
                MC_CyberFx.GlitchText(c.Pos + Vector3.up * 2.2f, "IMMUNOSUPPRESSANT", col);
                R.StartCoroutine(ImmunoShow(c, col));
            }

            private static IEnumerator ImmunoShow(MC_AbilityCtx c, Color col)
            {
                var me = c.data;
                var head = Head(me) - Vector3.up * 0.25f;
                MC_FxPlus.Glow(head, Color.white, 1.2f, 0.2f);
                MC_FxPlus.Glow(head, col, 2f, 0.4f, false);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 3.5f, col, 0.6f);
                MC_FxPlus.Puffs(me.mainRig.transform, A(col, 0.5f), 1f, 25f, 0.8f, 0.4f);
                Heartbeat(Head(me) + Vector3.up * 0.8f, Red, false, 0.45f);
                // Three ghosts rise 0.25, 0.5 and 0.75 with alpha 0.35, 0.25 and 0.15, 0.12 s
                // apart. The loop stops if the unit dies.
                for (int i = 1; i <= 3 && MC_PFx.Alive(me); i++)
                {
                    MC_FxPlus.GhostUnit(c.unit, Vector3.up * (0.25f * i), new Color(1f, 0.15f, 0.2f, 0.45f - 0.1f * i), 0.5f);
                    yield return new WaitForSeconds(0.12f);
                }
                // The final heartbeat and shockwave play only if the unit survived the sequence.
                if (MC_PFx.Alive(me))
                {
                    Heartbeat(Head(me) + Vector3.up * 0.8f, col, true, 0.9f); // the suppression lands
                    MC_FxPlus.Shockwave(c.Feet, 0.3f, 2.5f, Color.white, 0.4f);
                }
            }

            // spreads the renderer's points along a horizontal arc around `origin`
            private static void SetArc(LineRenderer lr, Vector3 origin, Vector3 dir, float radius, float degrees, float height)
            {
                // Points are spaced evenly in yaw from −degrees/2 to +degrees/2. This needs at
                // least two points; ForcePush uses 13, so an 80° arc steps about 6.7° per point.
                int n = lr.positionCount;
                for (int i = 0; i < n; i++)
                {
                    float a = Mathf.Lerp(-degrees * 0.5f, degrees * 0.5f, (float)i / (n - 1));
                    lr.SetPosition(i, origin + Quaternion.AngleAxis(a, Vector3.up) * dir * radius + Vector3.up * height);
                }
            }

            internal static IEnumerator ForcePush(MC_AbilityCtx c)
            {
                var me = c.data;
                var col = MC_AnimeKit.Col(c, new Color(0.75f, 0.85f, 1f));
                // Reach is at least 2.
                float reach = Mathf.Max(2f, c.radius);
                var hand = Hand(me, true);
                float charge = MC_AnimeKit.Charge(c, 0.3f);
                if (charge > 0f)
                {
                    R.StartCoroutine(MC_HeroFx.Inflow(hand, Vector3.zero, col, charge, 2f));
                    MC_FxPlus.GlowPiece(hand.position, A(col, 0.6f), 1.2f, charge, false).follow = hand;
                    // The charge wait happens only when MC_AnimeKit.Charge returns a positive
                    // time; the caster's survival is checked after it.
                    yield return new WaitForSeconds(charge);
                }
                if (!MC_PFx.Alive(me)) yield break;
                var dir = MC_AnimeKit.AimDir(c, MC_AnimeKit.Target(c, reach + 5f));
                var origin = c.Pos;
                MC_FxPlus.Glow(hand.position, Color.white, 1.8f, 0.2f);
                MC_CamShake.Shake(Mathf.Clamp(reach * 0.03f, 0.1f, 0.3f), 0.3f);
                // projectiles in the cone switch to your team and fly along the push
                foreach (var mt in MC_SceneCache.Shots())
                {
                    if (mt == null) continue;
                    var dp = mt.transform.position - origin;
                    var th = mt.GetComponent<TeamHolder>();
                    // A shot is taken over only if it lies within reach, within 40° of the push in
                    // flat angle, has a TeamHolder, and is not already on the caster's team.
                    if (!(dp.magnitude <= reach && Vector3.Angle(dir, MC_AnimeKit.Flat(dp)) <= 40f) || th == null || th.team == c.Team) continue;
                    th.team = c.Team;
                    // The shot keeps its speed, raised to at least 10, but now travels along the
                    // push.
                    mt.velocity = dir * Mathf.Max(10f, mt.velocity.magnitude);
                    mt.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                    MC_FxPlus.Glow(mt.transform.position, col, 0.8f, 0.25f);
                }
                var foes = new List<DataHandler>();
                foreach (var f in MC_AnimeKit.Foes(c, origin, reach))
                    if (Vector3.Angle(dir, MC_AnimeKit.Flat(f.mainRig.position - origin)) <= 40f) foes.Add(f);
                // Foes in the cone are sorted nearest first, so the `next` index below can hit
                // them in order as the front passes.
                foes.Sort((x, y) => (x.mainRig.position - origin).sqrMagnitude.CompareTo((y.mainRig.position - origin).sqrMagnitude));
                // the wall: three crest lines expanding along the push, fading as it travels
                var fronts = new LineRenderer[3];
                for (int i = 0; i < 3; i++) fronts[i] = MC_Vfx.Line("MC_ForceFront", A(col, 0.5f), 0.3f, 13);
                float travel = 0.3f;
                float t0 = Time.time;
                int next = 0;
                float nextDust = 0f;
                while (Time.time < t0 + travel)
                {
                    float k = (Time.time - t0) / travel;
                    // Over 0.3 s the front radius grows from 0.8 to reach.
                    float rad = Mathf.Lerp(0.8f, reach, k);
                    for (int i = 0; i < 3; i++)
                    {
                        // The three crests sit 0.15 apart in radius, at heights −0.6, 0.2 and 1.0.
                        // Their alpha fades from 0.55 to 0.22 while width grows from 0.3 to 0.6.
                        SetArc(fronts[i], origin, dir, rad - i * 0.15f, 80f, -0.6f + i * 0.8f);
                        fronts[i].startColor = fronts[i].endColor = A(col, 0.55f * (1f - k * 0.6f));
                        fronts[i].widthMultiplier = 0.3f + 0.3f * k;
                    }
                    if (Time.time >= nextDust)
                    {
                        nextDust = Time.time + 0.05f;
                        MC_Vfx.Burst(MC_PFx.Ground(origin + dir * rad) + Vector3.up * 0.2f, new Color(0.68f, 0.62f, 0.54f, 0.8f), 6, 3f, 0.5f, 0.6f, -0.05f, rad * 0.5f);
                    }
                    // A foe is hit once the front is within 0.5 of its distance. Sorting lets the
                    // loop stop at the first foe still out of reach.
                    while (next < foes.Count && (foes[next].mainRig.position - origin).magnitude <= rad + 0.5f)
                    {
                        PushHit(c, foes[next], origin, dir, reach, col);
                        next++;
                    }
                    yield return null;
                }
                while (next < foes.Count) PushHit(c, foes[next++], origin, dir, reach, col);
                foreach (var fr in fronts) UnityEngine.Object.Destroy(fr.gameObject);
                MC_FxPlus.Shockwave(MC_PFx.Ground(origin), 0.3f, reach * 0.6f, A(col, 0.6f), 0.4f);
            }

            private static void PushHit(MC_AbilityCtx c, DataHandler d, Vector3 origin, Vector3 dir, float reach, Color col)
            {
                if (!MC_PFx.Alive(d)) return;
                // `near` is 1 at the origin and 0 at reach. With reach 10 and a foe 5 away it is
                // 0.5, giving knockback 18 (between 12 and 24).
                float near = 1f - Mathf.Clamp01((d.mainRig.position - origin).magnitude / reach);
                // The direction mixes 40% of the outward direction from the origin with the push
                // direction, so foes off to the side are spread outward.
                var blow = (MC_AnimeKit.Flat(d.mainRig.position - origin) * 0.4f + dir).normalized;
                MC_AnimeKit.Hurt(c, d, c.amount, blow * Mathf.Lerp(12f, 24f, near), 5f);
                Impact(d.mainRig.position, A(col, 0.8f), 0.8f, ImpactStyle.Blunt);
            }

            internal static IEnumerator ForceChoke(MC_AbilityCtx c)
            {
                var me = c.data;
                // Without a target in radius nothing happens, including no rooting.
                var t = MC_AnimeKit.Target(c, c.radius);
                if (t == null) yield break;
                var col = MC_AnimeKit.Col(c, new Color(0.55f, 0.6f, 0.75f));
                // Duration is at least 0.5 s. The caster is rooted and the target lifted and kept
                // hovering for that time.
                float dur = Mathf.Max(0.5f, c.duration);
                MC_AnimeKit.Root(c, dur);
                MC_UnitOps.Impulse(t, Vector3.up * 5f);
                MC_Hover.For(t, dur);
                MC_TimedBuff.For(t)?.Set("mc_choke", 0.02f, -0.95f, 0f, dur);
                var limbs = new[] { t.footLeft, t.footRight, t.head };
                float end = Time.time + dur;
                // The loop repeats every 0.25 s, about four ticks per second, until the time runs
                // out or either unit dies. At 0.25·amount per tick, a 2 s choke does about
                // 2·amount in total.
                while (Time.time < end && MC_PFx.Alive(t) && MC_PFx.Alive(me))
                {
                    var head = Head(t) - Vector3.up * 0.15f;
                    // tightening ring around the throat
                    var ring = MC_FxPlus.Piece("MC_ChokeRing", MC_FxPlus.Quad, MC_FxPlus.RingTex,
                        A(col, 0.85f), head, Quaternion.Euler(90f, 0f, 0f), 0.3f);
                    ring.from = Vector3.one;
                    ring.to = Vector3.one * 0.3f;
                    ring.easePow = 2f;
                    // the grip: a beam jitters from your hand to their throat for the duration
                    var a = Hand(me, true).position;
                    var b = head;
                    var bend = Vector3.Cross(Vector3.up, (b - a).normalized);
                    var pts = new Vector3[6];
                    for (int i = 0; i < 6; i++)
                    {
                        float k = i / 5f;
                        // Sideways wobble of 1.5 waves along the beam, moving over time. The
                        // sin(πk) envelope is zero at both ends, so the beam stays anchored at the
                        // hand and the throat.
                        pts[i] = Vector3.Lerp(a, b, k) + bend * (Mathf.Sin(k * Mathf.PI * 3f + Time.time * 12f) * 0.12f * Mathf.Sin(k * Mathf.PI));
                    }
                    MC_FxPlus.Beam(pts, A(col, 0.3f), 0.15f, 0.27f, 0.6f);
                    MC_AnimeKit.Hurt(c, t, c.amount * 0.25f, Vector3.zero, 0f);
                    foreach (var l in limbs)
                    {
                        // Limbs that are null or have no Rigidbody are skipped; the others get a
                        // random velocity jolt of 3.
                        var rb = l != null ? l.GetComponent<Rigidbody>() : null;
                        if (rb != null) rb.AddForce(UnityEngine.Random.onUnitSphere * 3f, ForceMode.VelocityChange);
                    }
                    MC_Vfx.Burst(head, A(col, 0.6f), 3, 1f, 0.12f, 0.3f, 0f, 0.1f);
                    yield return new WaitForSeconds(0.25f);
                }
                // A surviving target is slammed downward when the choke ends.
                if (MC_PFx.Alive(t))
                {
                    MC_UnitOps.Impulse(t, Vector3.down * 6f);
                    MC_FxPlus.Shockwave(MC_PFx.Ground(t.mainRig.position), 0.2f, 1.5f, A(col, 0.6f), 0.3f);
                }
            }
        }
    }
}
