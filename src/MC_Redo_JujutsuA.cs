/*
 * Coroutines for a set of jujutsu-style abilities, each run frame by frame: they read timing and
 * strength from the ability context `c`, start visuals and combat effects, and keep going until a
 * duration runs out, a distance is covered, or `Ok(c)` turns false. Durations are floored at half
 * a second. `c.amount` acts as a percentage for the amplification and the basket, and as raw
 * damage for the counters. Each coroutine keeps its timers, baselines and hit sets in locals, so
 * separate casts share no state. The two projectile drivers let `MC_InfinityGuard` stop them
 * mid-flight, and in that case they end early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class JujutsuA
        {
            // ------- DOMAIN AMPLIFICATION --------------------------------
            // An optional rooted charge, then a protective amplification that breaks
            // enemy domains in reach.
            internal static IEnumerator DomainAmplification(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(0.6f, 0.85f, 1f));
                // The floor keeps a zero or negative duration from ending the amplification, the
                // protection and the look in the same frame; a duration of 0 gives 0.5 s.
                float secs = Mathf.Max(0.5f, c.duration);
                // A charge of zero or less skips the rooted wind-up, and the amplification starts
                // in the cast frame.
                float charge = MC_AnimeKit.Charge(c, 0.25f);
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge);
                    MC_FxPlus.Shockwave(c.Feet, 2.5f, 0.3f, col, charge);
                    // The hold outlives the charge by 0.05 s, so the glow is still showing when
                    // the wait ends.
                    Hold(c.data.mainRig.transform, col, 2f, charge + 0.05f, false);
                    yield return new WaitForSeconds(charge);
                }
                // The caster may have died during the charge wait, so this check comes after the
                // yield and before any effect is applied.
                if (!Ok(c)) yield break;
                // `c.amount` is read as a percentage and clamped: 40 gives 0.4, 150 gives 1, and a
                // negative value gives 0.
                MC_CombatHooks.Amplify(c.unit, Mathf.Clamp(c.amount, 0f, 100f) / 100f, secs);
                MC_DomainRules.Protect(c.data, secs, "DOMAIN AMPLIFICATION");
                MC_FormLook.Begin(c.data, c.bp, new MC_FormLook.Look
                {
                    rim = new Color(0.7f, 0.9f, 1f),
                    rimBoost = 2f,
                    rimFlicker = 0.3f,
                    inflate = 0.06f,
                    aura = col,
                    auraAlpha = 0.25f
                }, secs);
                // The shield is started as its own coroutine on `R`, so this method does not wait
                // for it; its alpha is set to half.
                R.StartCoroutine(MC_FxPlus.Shield(c.Feet, 1.1f, secs, new Color(col.r, col.g, col.b, 0.5f),
                    null, c.data.mainRig.transform));
                MC_FxPlus.Glow(c.Pos, Color.white, 3f, 0.2f, true);
                // The visuals use radii floored at 3 and 1, but `BreakNear` below uses the raw
                // `c.radius`, so the visible reach can be wider than the breaking reach.
                MC_Waves.Ring(c.Pos, Mathf.Max(3f, c.radius), 0.5f, 0.1f);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, Mathf.Max(1f, c.radius), col, 0.6f);
                // Shards, glass and the "DOMAIN BROKEN" text appear only when at least one enemy
                // domain was actually broken.
                if (MC_DomainClash.BreakNear(c.Team, c.Pos, c.radius) > 0)
                {
                    MC_ProjFx.Shards(c.Pos + Vector3.up * 2f, new Vector3(c.radius, 3f, c.radius), col, 30, 8f);
                    MC_ProjFx.Glass(c.Pos);
                    MC_HeroFx.ImpactFrame(c.Pos, col, 1f);
                    MC_WorldText.Show(c.Pos + Vector3.up * 2.5f, "DOMAIN BROKEN", col, 1.1f, 1.3f, true, default(Vector3));
                }
                MC_Vfx.Stream(c.data.mainRig.transform, col, 30f, secs, 0.18f, 0.6f, 0f, 0.6f);
            }

            // ------- FALLING BLOSSOM EMOTION -----------------------------
            // While it lasts, every hit taken is answered by a counter slash on the
            // nearest foe.
            internal static IEnumerator FallingBlossom(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(0.55f, 0.75f, 1f));
                float secs = Mathf.Max(0.5f, c.duration);
                MC_DomainRules.Protect(c.data, secs, "FALLING BLOSSOM EMOTION");
                MC_FxRework.Petals(c.Pos, 1.5f, secs, col);
                MC_Vfx.Stream(c.data.mainRig.transform, col, 30f, secs, 0.15f, 0.8f, -0.1f, 0.9f);
                MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Simple(col, false, 0.6f), secs);
                MC_FxRework.Ring(c.Pos, Vector3.up, Color.white, 0.3f, 2.5f, 0.35f);
                MC_HeroFx.Say(c.data, "Falling Blossom Emotion.", col, 0.8f, 1.2f);
                // A negative amount becomes zero damage rather than healing the foe.
                float dmg = Mathf.Max(0f, c.amount);
                float end = Time.time + secs;
                // The health snapshot is the baseline for spotting a hit; it is refreshed every
                // frame further down.
                float hp = c.data.health;
                float nextCounter = 0f;
                float nextRing = 0f;
                while (Time.time < end && Ok(c))
                {
                    // A hit counts only when health fell by more than 0.5 since the last frame.
                    // For example, 100 to 99.2 triggers a counter, but 100 to 99.6 does not, and
                    // because the baseline then moves, a run of small ticks never adds up to a
                    // counter.
                    if (c.data.health < hp - 0.5f && Time.time >= nextCounter)
                    {
                        // Only foes within 3.5 units of the caster are considered.
                        global::DataHandler foe = MC_PQ.Nearest(c.Pos, 3.5f, true, c.Team, false, null);
                        if (foe != null)
                        {
                            // The 0.25 s cooldown starts only when a foe was found, so a hit with
                            // nobody in reach does not block the next counter.
                            nextCounter = Time.time + 0.25f;
                            Vector3 d = MC_Redo.Flat(foe.mainRig.position - c.Pos);
                            // The slash is placed slightly back along `d`, on the caster's side of
                            // the foe.
                            MC_Redo.Slash(foe.mainRig.position - d * 0.4f, d, col, 1.6f, MC_Redo.SlashStyle.Crescent);
                            MC_FxPlus.Glow(foe.mainRig.position, Color.white, 1.6f, 0.12f, true);
                            MC_Vfx.HitStop(0.03f);
                            MC_AnimeKit.Hurt(c, foe, dmg, d * 6f, 1f);
                        }
                    }
                    // The baseline moves even while the cooldown blocks a counter, so a hit taken
                    // during the cooldown is never answered later.
                    hp = c.data.health;
                    if (Time.time >= nextRing)
                    {
                        nextRing = Time.time + 0.45f;
                        MC_FxRework.Ring(MC_PFx.Ground(c.Pos) + Vector3.up * 0.06f, Vector3.up,
                            new Color(col.r, col.g, col.b, 0.45f), 1.3f, 1.6f, 0.45f);
                    }
                    yield return null;
                }
            }

            // ------- HOLLOW WICKER BASKET --------------------------------
            // A woven basket of turning strands around the caster that cuts incoming damage.
            internal static IEnumerator WickerBasket(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(0.9f, 0.82f, 0.55f));
                float secs = Mathf.Max(0.5f, c.duration);
                MC_DomainRules.Protect(c.data, secs, "HOLLOW WICKER BASKET");
                // The buff value is 1 - amount/100, clamped to 0..1: amount 30 gives 0.7, 100 or
                // more gives 0, and a negative amount gives 1. The `?.` skips the buff when `For`
                // returns null.
                MC_TimedBuff.For(c.data)?.Set("mc_wicker", Mathf.Clamp01(1f - c.amount / 100f), 0f, 0.2f, secs);
                Hold(Hand(c), col, 1f, 0.4f, true);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 2f, col, 0.4f);
                MC_HeroFx.Say(c.data, "Hollow Wicker Basket.", col, 0.8f, 1.2f);
                // There are twelve strands, each made of 6 points, which matches the `j < 6` loop
                // that positions them.
                LineRenderer[] lines = new LineRenderer[12];
                for (int i = 0; i < lines.Length; i++)
                    lines[i] = MC_Vfx.Line("MC_WickerStrand", new Color(col.r, col.g, col.b, 0.85f), 0.045f, 6);
                LineRenderer rim = MC_FxPlus.MakeLoop("MC_WickerRim", col, 0.06f, 40);
                LineRenderer top = MC_FxPlus.MakeLoop("MC_WickerTop", col, 0.04f, 40);
                float start = Time.time;
                float end = start + secs;
                while (Time.time < end && Ok(c))
                {
                    float age = Time.time - start;
                    // `rise` grows from 0 to 1 over the first 0.25 s, so the basket grows up out
                    // of the floor.
                    float rise = Mathf.Clamp01(age * 4f);
                    Vector3 floor = MC_PFx.Ground(c.Pos) + Vector3.up * 0.05f;
                    // The weave turns at 25 degrees per second.
                    float turn = age * 25f;
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (lines[i] == null) continue;
                        // Even and odd strands turn in opposite directions, which gives the
                        // crossed weave.
                        float dir = i % 2 == 0 ? 1f : -1f;
                        float baseAngle = turn * dir + i * 60f;
                        for (int j = 0; j < 6; j++)
                        {
                            // `k` runs 0, 0.2, ..., 1 along a strand. Each strand sweeps 90
                            // degrees as it climbs on a radius of 1.2, and its top point (j = 5)
                            // sits 1.7 × `rise` above the floor.
                            float k = j / 5f;
                            float ang = (baseAngle + dir * k * 90f) * Mathf.Deg2Rad;
                            lines[i].SetPosition(j, floor + new Vector3(Mathf.Cos(ang) * 1.2f, k * 1.7f * rise, Mathf.Sin(ang) * 1.2f));
                        }
                    }
                    if (rim != null) MC_FxPlus.SetLoop(rim, floor, 1.2f, 0f, turn);
                    // The top loop follows the strand tops as they rise and spins against the rim.
                    if (top != null) MC_FxPlus.SetLoop(top, floor + Vector3.up * 1.7f * rise, 1.2f, 0f, -turn);
                    yield return null;
                }
                // Cleanup runs whether the timer ran out or `Ok` failed, so no strand, rim or top
                // line is left in the scene.
                foreach (LineRenderer line in lines)
                {
                    if (line != null) UnityEngine.Object.Destroy(line.gameObject);
                }
                if (rim != null) UnityEngine.Object.Destroy(rim.gameObject);
                if (top != null) UnityEngine.Object.Destroy(top.gameObject);
                // The closing glow shows only if the caster is still ok.
                if (Ok(c)) MC_FxPlus.Glow(c.Pos, col, 2.5f, 0.2f, false);
            }

            /// <summary>
            /// Shared palette values. `Black` and `Ink` set their own alpha, while the
            /// three-argument colours default to an alpha of 1.
            /// </summary>
            internal static readonly Color Red = new Color(0.92f, 0.05f, 0.1f);
            internal static readonly Color Black = new Color(0.03f, 0f, 0.03f, 1f);
            internal static readonly Color CursedBlue = new Color(0.30f, 0.55f, 1.00f);
            internal static readonly Color Ink = new Color(0.08f, 0.02f, 0.03f, 0.95f);
            internal static readonly Color Flesh = new Color(0.78f, 0.64f, 0.60f);

            // ------- FLYING PANE ----------------------------------------
            // A pane arcs into the target in 0.3 s, spinning, and shatters on it; an
            // Infinity guard can stop it mid-flight.
            internal static IEnumerator FlyPane(MC_AbilityCtx c, GameObject pane, global::DataHandler t,
                float dmg, bool frameThem, Color col)
            {
                // The start point is captured once, and every frame's position is worked out from
                // it rather than from the previous frame.
                Vector3 from = pane.transform.position;
                float start = Time.time;
                MC_Vfx.Trail(pane.transform, new Color(col.r, col.g, col.b, 0.8f), 0.25f, 0.15f, 0.5f);
                MC_FxPlus.Glow(from, Color.white, 1f, 0.12f, true);
                while (pane != null && Time.time < start + 0.3f)
                {
                    // If the target dies mid-flight, the aim falls back to the start point, so the
                    // arc bends back to where it began.
                    Vector3 to = MC_PFx.Alive(t) ? t.mainRig.position + Vector3.up * 0.4f : from;
                    float k = (Time.time - start) / 0.3f;
                    // The `k * k` term starts slow and speeds up, and the sine adds a hop that
                    // peaks 1 unit up at mid-flight. At k = 0.5 the pane is a quarter of the way
                    // along and 1 unit high.
                    Vector3 next = Vector3.Lerp(from, to, k * k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1f;
                    // `HoldsShot` may change `next` through `ref`. When it reports a hold, the
                    // pane hangs, then shatters without dealing damage, and the coroutine ends.
                    if (MC_InfinityGuard.HoldsShot(pane.transform.position, ref next, c.Team, c.unit, 0.8f, false))
                    {
                        yield return MC_InfinityGuard.Hang(pane.transform, next, c.Team, c.unit, 0.8f);
                        if (pane != null)
                        {
                            MC_ProjFx.Shards(pane.transform.position, new Vector3(0.8f, 1.2f, 0.1f), col, 16, 7f);
                            UnityEngine.Object.Destroy(pane);
                        }
                        yield break;
                    }
                    Vector3 step = next - pane.transform.position;
                    pane.transform.position = next;
                    // Near-zero steps skip the rotation, so `LookRotation` is never given a zero
                    // vector. The roll reaches 900 degrees over the full flight.
                    if (step.sqrMagnitude > 0.0001f)
                        pane.transform.rotation = Quaternion.LookRotation(step.normalized) * Quaternion.Euler(0f, 0f, k * 900f);
                    yield return null;
                }
                // If the pane was destroyed elsewhere during flight, there is no impact and no
                // damage.
                if (pane == null) yield break;
                // The hit point is the pane's last position, which can fall just short of the
                // target because the loop stops at 0.3 s rather than at k = 1.
                Vector3 hit = pane.transform.position;
                UnityEngine.Object.Destroy(pane);
                MC_ProjFx.Shards(hit, new Vector3(0.8f, 1.2f, 0.1f), col, 16, 7f);
                MC_ProjFx.Glass(hit);
                MC_FxPlus.Glow(hit, Color.white, 1.8f, 0.15f, true);
                if (MC_PFx.Alive(t))
                {
                    MC_AnimeKit.Hurt(c, t, dmg, MC_Redo.Flat(t.mainRig.position - c.Pos) * 3f, 0.6f);
                    // A frame is made only when it is asked for and the target does not already
                    // have one.
                    if (frameThem && MC_ProjFrame.Of(t) == null)
                        MC_ProjFrame.Make(c.data, t, 0.6f, true, 1f, col);
                }
            }

            // ------- PURPLE SHOT ----------------------------------------
            // A purple orb travels straight out from the hands, hitting each foe once and
            // quaking the ground as it goes, then bursts at the end of its run.
            internal static IEnumerator PurpleShot(MC_AbilityCtx c, float length, float width, float speed,
                float dmg, float size, bool trench)
            {
                Color col = MC_AnimeKit.Col(c, MC_HeroKits.GojoPurple);
                // The target search reaches at least 20 units, or 10 beyond the shot's length.
                global::DataHandler target = MC_AnimeKit.Target(c, Mathf.Max(20f, length + 10f));
                Vector3 dir = MC_AnimeKit.AimDir(c, target);
                Vector3 from = MC_HeroKits.Hands(c, 1.2f) + Vector3.up * 0.4f;
                GameObject orb = MC_Vfx.Orb(col, size, false);
                orb.transform.position = from;
                // The pieces get a long life and are parented to the orb below, so destroying the
                // orb removes them with it.
                MC_FxAnim glow = MC_FxPlus.GlowPiece(from, new Color(0.9f, 0.85f, 1f, 0.8f), size * 3f, 99f, false);
                glow.follow = orb.transform;
                glow.pulse = 0.3f;
                glow.pulseSpeed = 14f;
                MC_FxAnim core = MC_FxPlus.GlowPiece(from, new Color(0.15f, 0.02f, 0.3f, 0.9f), size * 1.8f, 99f, false);
                core.follow = orb.transform;
                MC_FxAnim ring = MC_FxPlus.Piece("MC_PurpleRing", MC_FxPlus.Quad, MC_FxPlus.RingTex,
                                                 col, from, Quaternion.identity, 99f);
                ring.follow = orb.transform;
                ring.billboard = true;
                ring.from = ring.to = Vector3.one * size * 3.6f;
                ring.spin = -300f;
                ring.inFrac = ring.outFrac = 0.001f;
                glow.transform.SetParent(orb.transform, true);
                core.transform.SetParent(orb.transform, true);
                ring.transform.SetParent(orb.transform, true);
                MC_HeroFx.ImpactFrame(from, col, 1.1f);
                MC_Waves.Ring(from, size * 3f, 0.5f, 0.12f);
                // This set makes sure each foe is damaged only once per shot, even though the
                // overlap check runs every frame.
                var hit = new HashSet<global::DataHandler>();
                float travelled = 0f;
                float lastQuake = 0f;
                float held = 0f;
                Vector3 heldAt = from;
                while (travelled < length && orb != null)
                {
                    Vector3 prev = orb.transform.position;
                    // The distance advances by `speed` × `deltaTime`, and the position is rebuilt
                    // from `from`, so the path stays a straight line.
                    travelled += Time.deltaTime * speed;
                    Vector3 pos = from + dir * travelled;
                    if (MC_InfinityGuard.HoldsShot(prev, ref pos, c.Team, c.unit, width, false))
                    {
                        // While the shot is held, that frame's advance is undone, so the orb makes
                        // no progress. Held time adds up across frames, not necessarily in a row,
                        // and once it passes 0.8 s the run ends.
                        travelled -= Time.deltaTime * speed;
                        heldAt = pos;
                        held += Time.deltaTime;
                        if (held > 0.8f)
                        {
                            orb.transform.position = pos;
                            break;
                        }
                    }
                    orb.transform.position = pos;
                    // A quake fires every 1.6 units travelled; the first comes only after the orb
                    // has covered 1.6.
                    if (travelled - lastQuake > 1.6f)
                    {
                        lastQuake = travelled;
                        Vector3 ground = MC_PFx.Ground(pos);
                        MC_FxPlus.Shockwave(ground, 0.5f, width * 1.3f, col, 0.5f);
                        MC_Feel.RaiseDebris(ground, 1.2f, 1.2f, 8);
                        MC_CamShake.Shake(0.12f, 0.2f);
                        MC_Vfx.Lightning(pos, pos + UnityEngine.Random.onUnitSphere * size * 2f,
                            Color.Lerp(col, Color.white, 0.4f), 0.08f, 0.2f, 6, 0.5f);
                    }
                    foreach (global::DataHandler foe in MC_AnimeKit.Foes(c, pos, width))
                    {
                        if (hit.Add(foe))
                        {
                            MC_AnimeKit.Hurt(c, foe, dmg, dir * 30f + Vector3.up * 6f, 8f);
                            MC_FxPlus.Streaks(foe.mainRig.position, col, 25, 12f, 0.4f, 0.1f, 0f);
                            MC_Redo.Impact(foe.mainRig.position, col, 1f, MC_Redo.ImpactStyle.Dark);
                        }
                    }
                    yield return null;
                }
                // Any hold at all makes the burst happen at the last held position. Otherwise the
                // burst is at the full length, including when the orb was destroyed early.
                Vector3 endAt = held > 0f ? heldAt : from + dir * length;
                if (orb != null) UnityEngine.Object.Destroy(orb);
                MC_FxPlus.Glow(endAt, Color.white, size * 4f, 0.35f, true);
                MC_FxPlus.Glow(endAt, col, size * 6f, 0.6f, false);
                MC_FxPlus.Shockwave(MC_PFx.Ground(endAt), 1f, width * 3f, col, 0.8f);
                MC_Waves.Ring(endAt, width * 3f, 0.6f, 0.12f);
                // The optional trench runs from the launch point to the burst point, at three
                // quarters of the shot's width.
                if (trench)
                    MC_HeroFx.Trench(from, endAt, width * 0.75f, new Color(0.7f, 0.3f, 1f, 0.8f));
            }
        }
    }
}
