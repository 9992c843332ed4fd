/*
 * Holds a series of ability coroutines plus a few drawing helpers used by them. Each coroutine
 * takes an MC_AbilityCtx, clamps its duration, count, amount or radius into a usable range, starts
 * visual and sound effects, and then advances over frames with yields. After most waits it checks
 * MC_PFx.Alive on the caster or the target again, and stops early when that check fails. Pentagram
 * and Heart draw ribbon shapes. SetSag fills a reused point buffer for a LineRenderer, and RodTip
 * both places the rod and returns where the fishing line starts. Some abilities change health,
 * maxHealth or host state directly, and these changes stay after the coroutine ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        #region MIXED — the rest of the late series

        private static partial class Mixed
        {
            /// <summary>FUTURE DEVIL — granted dodges, with afterimages flickering around the user while they last.</summary>
            internal static IEnumerator FutureDevil(MC_AbilityCtx c)
            {
                // The colour literal is the fallback given to Col, and every effect below uses the
                // result.
                Color col = Col(c, new Color(0.95f, 0.6f, 0.2f));
                // The floor keeps the dodge window and the eye glow above zero: a duration of 0
                // becomes 0.5 s.
                float secs = Mathf.Max(0.5f, c.duration);
                // The count is clamped to 1..20, so a count of 0 still grants one dodge and a
                // count of 50 grants 20.
                MC_Passives.GiveDodges(c.data, Mathf.Clamp(c.count, 1, 20), secs, col);
                MC_HeroFx.Say(c.data, "I see it.", col, 0.8f, 1.2f);
                Eye(c.Pos + Up * 1.6f + c.Forward * 0.8f, c.Forward, col, 1.4f, 1f);
                MC_Vfx.GlowEyes(c.unit, col, secs);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 3f, col, 0.5f);
                // The end time is fixed once, so the afterimages stop when the window ends or when
                // the user is no longer alive, whichever comes first.
                float end = Time.time + secs;
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    // With no unit there is nothing to copy, but the loop still waits out the
                    // window.
                    if (c.unit != null)
                    {
                        // Each ghost lands up to 1.5 to either side and 0.3 to 1.2 ahead, tinted
                        // at 0.25 alpha.
                        Vector3 side = Side(c.Forward) * Random.Range(-1.5f, 1.5f);
                        MC_FxPlus.GhostUnit(c.unit, side + c.Forward * Random.Range(0.3f, 1.2f),
                            new Color(col.r, col.g, col.b, 0.25f), 0.45f);
                    }
                    // One ghost every 0.6 s, so a 3 s window shows about five.
                    yield return new WaitForSeconds(0.6f);
                }
            }

            /// <summary>FOX DEVIL — lockon, charge, then the Fox Mask snaps shut dealing a full eating hit.</summary>
            internal static IEnumerator FoxDevil(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(1f, 0.65f, 0.25f));
                DataHandler tgt;
                // The aim reaches 30 units. tgt may come back null, and then only the point at is
                // used.
                Vector3 at = AimPoint(c, 30f, out tgt);
                // Jaw and hit radius have a floor of 1.5.
                float r = Mathf.Max(1.5f, c.radius);
                MC_HeroFx.Say(c.data, "Kon.", col, 0.9f, 1f);
                MC_FxPlus.Glow(Hand(c, true) + c.Forward * 0.3f, col, 0.8f, 0.4f, true);
                // If charge is zero or less, e equals the current time and the marking loop runs
                // zero times.
                float charge = Charge(c, 0.35f);
                // Marks the aim zone while charging, following the lockon.
                for (float e = Time.time + charge; Time.time < e; )
                {
                    // The aim point is re-read every 0.1 s so the marker follows a moving target.
                    // If the target dies, the last known spot stays.
                    if (tgt != null && MC_PFx.Alive(tgt)) at = tgt.mainRig.position;
                    MC_FxPlus.Shockwave(MC_PFx.Ground(at), r * 1.4f, r * 0.4f, col, 0.2f);
                    yield return new WaitForSeconds(0.1f);
                }
                // The head has not been spawned yet, so stopping here leaves nothing to clean up.
                if (!MC_PFx.Alive(c.data)) yield break;
                // The final refresh makes the snap land where the target is now, not where it was
                // at the last marker tick.
                if (tgt != null && MC_PFx.Alive(tgt)) at = tgt.mainRig.position;
                Vector3 g = MC_PFx.Ground(at);
                // face points from the strike spot toward the caster, flattened. LookRotation then
                // aims the head's forward straight up with its top toward the caster.
                Vector3 face = Flat(c.Pos - g);
                // Head size is at least 2.2. For example, r = 3 gives 3.3.
                float size = Mathf.Max(2.2f, r * 1.1f);
                GameObject fox = MC_SeriesLook.Model.FoxHead(new Color(0.95f, 0.55f, 0.2f), size, 1.4f);
                fox.transform.rotation = Quaternion.LookRotation(Vector3.up, face);
                Debris(g, new Color(0.5f, 0.4f, 0.3f), 1.4f);
                MC_FxPlus.Pillar(g, col, r, 6f, 0.6f);
                // The masked head rises out of the ground.
                for (float s = Time.time; fox != null && Time.time < s + 0.18f; )
                {
                    float k = (Time.time - s) / 0.18f;
                    // An ease-out: at k = 0.5 the head has covered 1 - 0.25 = 0.75 of the rise,
                    // from one size below ground to half a size above it.
                    fox.transform.position = Vector3.Lerp(g + Vector3.down * size, g + Up * (size * 0.5f), 1f - (1f - k) * (1f - k));
                    yield return null;
                }
                // The snap: both jaws sweep shut.
                Vector3 mid = g + Up;
                // Two mirrored arcs share this axis, one built with Up and one with -Up, so the
                // jaws close from above and below.
                Vector3 ax = Side(face);
                Ribbon(Arc(mid, ax, Up, r, 20f, 160f, 12), Color.white, 0.25f, 0.3f);
                Ribbon(Arc(mid, ax, -Up, r, 20f, 160f, 12), Color.white, 0.25f, 0.3f);
                // Every foe within r + 0.5 of a point one unit above the ground takes the full
                // amount, a 0.6 s stun and blood.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, g + Up, r + 0.5f))
                {
                    Hurt(c, f, c.amount, Vector3.zero, 6f);
                    Stun(f, 0.6f);
                    MC_SeriesLook.Blood(f.mainRig.position, 1f);
                }
                Impact(mid, col, r, ImpactStyle.Blunt);
                MC_CamShake.Shake(0.25f, 0.3f);
                MC_Feel.PlayHit(MC_Element.Meat, mid, 1f);
                // The head stays visible for 0.4 s before sinking.
                yield return new WaitForSeconds(0.4f);
                // The sink is linear and ends 1.2 sizes below ground, deeper than where the head
                // started, so it fully disappears. The fox != null check stops the loop if the
                // head was destroyed elsewhere.
                for (float s = Time.time; fox != null && Time.time < s + 0.4f; )
                {
                    fox.transform.position = Vector3.Lerp(g + Up * (size * 0.5f), g + Vector3.down * (size * 1.2f),
                        (Time.time - s) / 0.4f);
                    yield return null;
                }
                // The final null check covers a head that is already gone.
                if (fox != null) Object.Destroy(fox);
            }

            // ======================== GUN DEVIL ========================

            /// <summary>GUN DEVIL — a sky of bullets rains over the whole area for the duration.</summary>
            internal static IEnumerator GunDevil(MC_AbilityCtx c)
            {
                DataHandler dummy;
                // Only the point matters here, so the locked target is discarded.
                Vector3 center = AimPoint(c, 40f, out dummy);
                float r = Mathf.Max(2f, c.radius);
                // The bullet total is clamped to 1..200.
                int n = Mathf.Clamp(c.count, 1, 200);
                float secs = Mathf.Max(0.3f, c.duration);
                Color col = Col(c, new Color(1f, 0.85f, 0.4f));
                Vector3 g = MC_PFx.Ground(center);
                MC_FxRework.Ring(g + Up * 0.06f, Vector3.up, new Color(0.9f, 0.2f, 0.1f), r, r, secs + 0.3f);
                MC_FxRework.Smoke(g + Up * 14f, new Color(0.15f, 0.15f, 0.18f, 0.7f), secs + 0.5f, r, 30f);
                // gap is the time between bullets. For example, 2 s and 40 bullets gives 0.05 s.
                // The accumulator pays out one bullet per elapsed gap, so a slow frame fires
                // several at once and the total stays n.
                float gap = secs / n;
                float acc = 0f;
                int fired = 0;
                float nextSound = 0f;
                // The loop checks only the bullet count, not the caster, so the storm finishes
                // even if the caster dies.
                while (fired < n)
                {
                    acc += Time.deltaTime;
                    // The foe list is rebuilt each frame and shared by all bullets fired in that
                    // frame.
                    List<DataHandler> foes = MC_AnimeKit.Foes(c, g, r);
                    while (acc >= gap && fired < n)
                    {
                        acc -= gap;
                        fired++;
                        // Bullets strike around the area, weighted toward foes, falling from the sky.
                        Vector3 spot = foes.Count > 0 && Random.value < 0.6f
                            ? foes[Random.Range(0, foes.Count)].mainRig.position
                            : MC_PFx.Ground(g + Flat(Random.insideUnitSphere) * Random.Range(0f, r)) + Up * 0.1f;
                        // Shots come from a random point within 0.8 r, between 10 and 16 units up,
                        // and point at the chosen spot.
                        Vector3 from = g + Flat(Random.insideUnitSphere) * (r * 0.8f) + Up * Random.Range(10f, 16f);
                        MC_SeriesLook.Tracer(from, spot);
                        MC_FxPlus.Streaks(spot, col, 4, 6f, 0.15f, 0.04f, 1f);
                        // Every fifth bullet (5, 10, 15…) adds a muzzle glow and a dust burst,
                        // which keeps the effect count lower than once per bullet.
                        if (fired % 5 == 0)
                        {
                            MC_FxPlus.Glow(from, col, 1.2f, 0.08f, true);
                            MC_Vfx.Burst(MC_PFx.Ground(spot), new Color(0.5f, 0.45f, 0.4f), 6, 3f, 0.15f, 0.4f, 1f, 0.2f);
                        }
                        // Each bullet hits every foe within 0.9 of its spot, so overlapping
                        // bullets can hit the same foe twice.
                        foreach (DataHandler f in MC_AnimeKit.Foes(c, spot, 0.9f))
                            Hurt(c, f, c.amount, Vector3.down, 0f);
                    }
                    // Gunshot loop during the storm.
                    if (Time.time >= nextSound)
                    {
                        // Sound plays at most every 0.12 s, whatever the bullet rate.
                        nextSound = Time.time + 0.12f;
                        MC_Feel.PlayWords("gun", new[] { "gunshot", "rifle", "pistol", "shot", "bullet" }, g, 0.7f,
                            Random.Range(0.9f, 1.2f));
                    }
                    yield return null;
                }
            }

            /// <summary>
            /// DEVIL CONTRACT — signing with the devil: pay part of max health, and get back
            /// a long-lasting power boost, with a pentagram, a signed parchment and crimson fire.
            /// </summary>
            internal static IEnumerator DevilContract(MC_AbilityCtx c)
            {
                Color dev = new Color(0.6f, 0f, 0.1f);
                // The price is a fraction from 0.01 to 0.90. For example, a count of 30 gives 0.3.
                float pay = Mathf.Clamp(c.count, 1, 90) / 100f;
                // boost is not clamped. An amount of 50 gives 0.5, so the first value passed to
                // Set below is 1 + 0.5 × 0.4 = 1.2.
                float boost = c.amount / 100f;
                Vector3 g = c.Feet;
                Pentagram(g + Up * 0.06f, 2.5f, dev, 2.5f);

                // A parchment floats in front of the signer.
                GameObject paper = MC_SeriesLook.Model.Box(new Color(0.95f, 0.9f, 0.75f),
                    new Vector3(1f, 1.4f, 0.02f), 2f);
                // The parchment sits 1.2 ahead of the signer and 0.8 up, facing the same way.
                paper.transform.position = c.Pos + c.Forward * 1.2f + Up * 0.8f;
                paper.transform.rotation = Quaternion.LookRotation(c.Forward);
                MC_FxPlus.Glow(paper.transform.position, new Color(1f, 0.9f, 0.6f), 2f, 1.2f, false);
                float charge = Charge(c, 0.5f);
                if (charge > 0f)
                {
                    // Quill of blood drawing the signature between the signer and the parchment.
                    MC_AnimeKit.Root(c, charge);
                    Ribbon(Serpent(Hand(c, true), paper.transform.position, 0.3f, 1f, 0f, 10), BloodRed, 0.12f, charge + 0.2f);
                    yield return Wait(charge);
                }
                // If the signer dies during the charge, no health is taken and no buff is given.
                if (!MC_PFx.Alive(c.data)) yield break;

                // The cost: part of current and max health given away.
                c.data.maxHealth *= 1f - pay;
                // Example: maxHealth 200 with pay 0.3 becomes 140. Health of 180 drops to 140,
                // while health of 100 stays 100.
                c.data.health = Mathf.Min(c.data.health, c.data.maxHealth);
                // The prize: timed power for a long window.
                MC_TimedBuff.For(c.data)?.Set("mc_contract", 1f + boost * 0.4f, boost, 0.1f, 9999f);
                MC_Vfx.GlowEyes(c.unit, dev, 9999f);

                // The paper catches flame and is gone.
                if (paper != null)
                {
                    MC_FxPlus.Flames(paper.transform, new Color(1f, 0.4f, 0.1f), 0.8f, 60f, 1.2f, 0.4f, 0.3f);
                    // The destroy delay matches the 0.8 s flame effect on the parchment.
                    Object.Destroy(paper, 0.8f);
                }
                MC_Banner.Show("CONTRACT SIGNED", dev);
                MC_FxPlus.Pillar(g, dev, 1.4f, 9f, 0.9f);
                MC_FxPlus.Glow(c.Pos, dev, 5f, 0.5f, true);
                MC_FxPlus.Flames(c.data.mainRig.transform, dev, 2.5f, 60f, 2.4f, 0.5f, 0.5f);
                MC_Vfx.Flash(c.Pos, dev, 10f, 5f, 0.4f);
                MC_Feel.PlayBass(c.Pos);
            }

            /// <summary>A real pentagram outline — a star with five points — inscribed under the signer.</summary>
            private static void Pentagram(Vector3 g, float r, Color col, float life)
            {
                Vector3[] pts = new Vector3[6];
                for (int i = 0; i < 6; i++)
                {
                    // Star order: every second of the five points, closed back to the first.
                    float ang = (90f + i * 144f) * Mathf.Deg2Rad;
                    pts[i] = g + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
                }
                Ribbon(pts, col, 0.12f, life);
                // Inscribing circle.
                Ribbon(Arc(g, Vector3.forward, Vector3.right, r * 1.05f, 0f, 360f, 32), col, 0.1f, life);
                MC_FxPlus.GroundGlow(null, g, new Color(col.r, col.g, col.b, 0.5f), r * 2.4f, life);
            }

            /// <summary>A heart-shaped ribbon standing across the given facing.</summary>
            private static void Heart(Vector3 at, Vector3 facing, Color col, float size, float life)
            {
                Vector3 right = Side(facing);
                const int n = 24;
                Vector3[] pts = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    // Dividing by n - 1 makes t run from 0 to 2π inclusive, so the last point
                    // equals the first and the outline closes.
                    float t = i / (float)(n - 1) * Mathf.PI * 2f;
                    float x = 16f * Mathf.Pow(Mathf.Sin(t), 3f);
                    // The curve spans x in [-16, 16]. y is 13 - 5 - 2 - 1 = 5 at t = 0 (the top
                    // notch) and -13 - 5 + 2 - 1 = -17 at t = π (the tip).
                    float y = 13f * Mathf.Cos(t) - 5f * Mathf.Cos(2f * t) - 2f * Mathf.Cos(3f * t) - Mathf.Cos(4f * t);
                    // Dividing by 16 turns size into the half-width. For example, size 0.6 gives a
                    // heart 1.2 wide, drawn on the plane of right and Up.
                    pts[i] = at + (right * x + Up * y) * size / 16f;
                }
                Ribbon(pts, col, 0.1f * size, life);
            }

            /// <summary>
            /// Writes a curve from a to b into buf that dips by sin(tπ) × sag: zero at both ends
            /// and deepest at the middle. buf needs at least two entries and is sized to match the
            /// point count given to MC_Vfx.Line. The buffer is overwritten on each call, so one
            /// array serves every frame.
            /// </summary>
            private static void SetSag(LineRenderer lr, Vector3[] buf, Vector3 a, Vector3 b, float sag)
            {
                // Returning on a missing line lets callers keep calling after the line object has
                // been destroyed.
                if (lr == null) return;
                for (int i = 0; i < buf.Length; i++)
                {
                    float t = i / (float)(buf.Length - 1);
                    buf[i] = Vector3.Lerp(a, b, t) + Vector3.down * Mathf.Sin(t * Mathf.PI) * sag;
                }
                lr.SetPositions(buf);
            }

            /// <summary>BUNGEE GUM — a gum jet snaps the foe to it and holds them close, dragging them along.</summary>
            internal static IEnumerator BungeeGum(MC_AbilityCtx c)
            {
                // The target search reaches at least 3 units. With no target the ability does
                // nothing.
                DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (t == null) yield break;
                Color col = Col(c, new Color(1f, 0.5f, 0.8f));
                MC_FxPlus.Glow(Hand(c, true), col, 0.8f, 0.4f, true);
                float charge = Charge(c, 0.2f);
                if (charge > 0f) yield return Wait(charge);
                // Both sides are checked again after the charge, because either may have died
                // during it.
                if (!MC_PFx.Alive(t) || !MC_PFx.Alive(c.data)) yield break;
                LineRenderer gum = MC_Vfx.Line("MC_BungeeGum", col, 0.14f, 12);
                // The timed destroy removes the line after 3 s even if the coroutine stops early.
                // The normal path destroys it sooner.
                Object.Destroy(gum.gameObject, 3f);
                Vector3[] buf = new Vector3[12];
                // The jet shoots out first; the pull starts a beat later.
                float fireT = Time.time;
                while (Time.time < fireT + 0.15f && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                {
                    // k runs from 0 to 1 over 0.15 s, so the far end of the gum travels from the
                    // hand to the target.
                    float k = (Time.time - fireT) / 0.15f;
                    SetSag(gum, buf, Hand(c, true), Vector3.Lerp(Hand(c, true), t.mainRig.position, k), 0.2f);
                    yield return null;
                }
                if (MC_PFx.Alive(t))
                {
                    // The glow follows the target's rig and matches the stun length, which has a
                    // floor of 0.5 s and 0.3 s respectively.
                    MC_FxPlus.GlowPiece(t.mainRig.position, col, 1.4f, Mathf.Max(0.5f, c.duration), false).follow = t.mainRig.transform;
                    MC_Vfx.Burst(t.mainRig.position, col, 16, 3f, 0.15f, 0.5f, 0.5f, 0.2f);
                    Stun(t, Mathf.Max(0.3f, c.duration));
                }
                // Held slack for a beat, then reeled in toward the caster.
                float sagUntil = Time.time + 0.2f;
                float pullEnd = Time.time + 0.75f;
                while (Time.time < pullEnd && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                {
                    bool hold = Time.time < sagUntil;
                    SetSag(gum, buf, Hand(c, true), t.mainRig.position, hold ? 0.8f : 0.05f);
                    if (!hold)
                    {
                        Vector3 dest = c.Pos + c.Forward * 1.2f;
                        Vector3 rel = dest - t.mainRig.position;
                        // The pull stops once the target is within 1.2 of the point 1.2 ahead of
                        // the caster.
                        if (rel.magnitude < 1.2f) break;
                        // The target is pushed at 70 along the unit direction every frame while
                        // the pull lasts.
                        MC_PFx.Push(t, rel.normalized * 70f);
                    }
                    yield return null;
                }
                if (gum != null) Object.Destroy(gum.gameObject);
                if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                {
                    // The final strike knocks the target away from the caster, scaled by 8.
                    MC_HeroKits.Strike(c, t, c.amount, Flat(t.mainRig.position - c.Pos) * 8f, 2f, col, MC_Element.Meat, false);
                    // The heart floats 1.2 above the target and faces back toward the caster.
                    Heart(t.mainRig.position + Up * 1.2f, c.Pos - t.mainRig.position, col, 0.6f, 0.8f);
                }
            }

            /// <summary>CHAIN JAIL — a chain ties the caster to the foe, then coils around them and binds them.</summary>
            internal static IEnumerator ChainJail(MC_AbilityCtx c)
            {
                // The target search reaches at least 3 units. With no target nothing happens.
                DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(3f, c.radius));
                if (t == null) yield break;
                Color chain = Col(c, new Color(0.8f, 0.82f, 0.92f));
                float secs = Mathf.Max(0.3f, c.duration);
                // Without a right hand, the chain starts from the main rig.
                Transform src = c.data.rightHand != null ? c.data.rightHand : c.data.mainRig.transform;
                // A real connectable chain first — it visibly ties the caster to the bound.
                MC_ChainLink.Make(src, t.mainRig.transform, 0.7f, chain);
                // Then a bolt runs along it to the foe.
                MC_Vfx.Lightning(src.position, t.mainRig.position, chain, 0.05f, 0.25f, 10, 0.15f);
                // The 0.12 s pause lets the bolt show before the bind takes hold.
                yield return new WaitForSeconds(0.12f);
                if (!MC_PFx.Alive(t)) yield break;
                // The buff uses the same secs window that the coil loop below runs for.
                MC_TimedBuff.For(t)?.Set("mc_chainjail", 0.02f, -0.95f, 0f, secs);
                MC_FxPlus.Glow(t.mainRig.position, Color.white, 2f, 0.25f, true);
                MC_Feel.PlayWords("chain", new[] { "chain", "metal", "clank" }, t.mainRig.position, 1f, 1f);
                float end = Time.time + secs;
                float spin = 0f;
                const int n = 30;
                // Only the bound target's life ends the loop. The caster may die and the coil
                // keeps going.
                while (Time.time < end && MC_PFx.Alive(t))
                {
                    Vector3 g = MC_PFx.Ground(t.mainRig.position);
                    Vector3[] pts = new Vector3[n];
                    for (int i = 0; i < n; i++)
                    {
                        float t01 = i / (float)(n - 1);
                        // Four full turns are spread over 30 points, and spin offsets the start
                        // angle each tick.
                        float ang = spin + t01 * Mathf.PI * 2f * 4f;
                        // A helix of radius 0.55 that climbs from 0.3 to 1.9 above the ground
                        // under the target.
                        pts[i] = g + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 0.55f + Up * (0.3f + t01 * 1.6f);
                    }
                    // The ribbon lasts 0.55 s, a bit longer than the 0.5 s tick, so each coil
                    // overlaps the next and leaves no gap.
                    Ribbon(pts, chain, 0.1f, 0.55f);
                    MC_FxPlus.Glow(pts[Random.Range(0, n)], Color.white, 0.5f, 0.15f, true);
                    // Each tick turns the coil 0.7 rad, about 40°.
                    spin += 0.7f;
                    yield return new WaitForSeconds(0.5f);
                }
                if (MC_PFx.Alive(t)) MC_FxPlus.Streaks(t.mainRig.position, chain, 14, 5f, 0.3f, 0.06f, 1f);
            }

            /// <summary>EMPEROR TIME — a crimson aura of raised power that bleeds the user's own health while it lasts.</summary>
            internal static IEnumerator EmperorTime(MC_AbilityCtx c)
            {
                Color col = Col(c, new Color(1f, 0.1f, 0.15f));
                float secs = Mathf.Max(0.5f, c.duration);
                float boost = c.amount / 100f;
                // drain is a share of max health from 0 to 0.5 per tick.
                float drain = Mathf.Clamp(c.count, 0, 50) / 100f;
                // The caster is captured so the tick callback works on it directly.
                DataHandler me = c.data;
                Transform body = c.data.mainRig.transform;
                MC_Vfx.GlowEyes(c.unit, col, secs);
                MC_FxPlus.Glow(MC_HeroKits.Head(c.data), col, 1.6f, 0.5f, true);
                MC_FxPlus.Pillar(c.Feet, col, 1.2f, 7f, 0.7f);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 4f, col, 0.5f);
                MC_SeriesLook.NenAura(c.data, col, secs);
                MC_FxPlus.Orbit(body, MC_FxPlus.Hot(col, 0.3f), secs, 6, 1.1f, 220f, false);
                MC_Feel.PlayBass(c.Pos);
                // Each tick costs a share of max health, never dropping below one.
                MC_AnimeKit.Aura(c, secs, col, 1f + boost * 0.5f, boost, 0.25f, 0f, 0f, () =>
                {
                    if (MC_PFx.Alive(me))
                    {
                        // Example: maxHealth 200 and drain 0.1 take 20 per tick, and health 15
                        // drops to 1. The floor of 1 means the drain alone never kills.
                        me.health = Mathf.Max(1f, me.health - me.maxHealth * drain);
                        MC_Vfx.Burst(me.mainRig.position, new Color(0.6f, 0f, 0.05f), 6, 2f, 0.1f, 0.5f, 1f, 0.2f);
                    }
                }, 1f);
                // Nothing is left to wait for here. The timed parts run inside the effect calls
                // and Aura.
                yield break;
            }

            /// <summary>FISHING ROD — a long rod reels the foe in for a heavy hook.</summary>
            internal static IEnumerator FishingRod(MC_AbilityCtx c)
            {
                // The target search reaches at least 5 units.
                DataHandler t = MC_AnimeKit.Target(c, Mathf.Max(5f, c.radius));
                if (t == null) yield break;
                Color gold = Col(c, NenGold);
                MC_HeroFx.Say(c.data, "Got you!", gold, 0.8f, 1f);
                // The rod is 1.8 long on its z axis. RodTip places its centre 0.9 from the hand,
                // so its far end meets the line anchor.
                GameObject rod = MC_SeriesLook.Model.Box(new Color(0.55f, 0.4f, 0.25f), new Vector3(0.05f, 0.05f, 1.8f), 2.5f);
                LineRenderer line = MC_Vfx.Line("MC_FishingLine", new Color(0.92f, 0.92f, 0.88f), 0.03f, 10);
                // The timed destroys remove the line and hook after 2.5 s even if the coroutine
                // stops early.
                Object.Destroy(line.gameObject, 2.5f);
                GameObject hook = MC_Vfx.Orb(new Color(0.85f, 0.85f, 0.9f), 0.12f, true);
                Object.Destroy(hook, 2.5f);
                // Ten points, matching the count given to MC_Vfx.Line.
                Vector3[] buf = new Vector3[10];
                // The cast.
                float castT = Time.time;
                while (Time.time < castT + 0.3f && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                {
                    float k = (Time.time - castT) / 0.3f;
                    Vector3 tip = RodTip(c, rod, t);
                    // The hook follows a straight line from tip to target and lifts up to 2.5
                    // above it, with the peak at k = 0.5.
                    Vector3 bobbing = Vector3.Lerp(tip, t.mainRig.position, k) + Up * (Mathf.Sin(k * Mathf.PI) * 2.5f);
                    hook.transform.position = bobbing;
                    SetSag(line, buf, tip, bobbing, 0.3f);
                    yield return null;
                }
                if (MC_PFx.Alive(t))
                {
                    MC_FxPlus.Glow(t.mainRig.position, gold, 1.5f, 0.25f, true);
                    MC_Vfx.Burst(t.mainRig.position, gold, 12, 3f, 0.12f, 0.4f, 0.3f, 0.2f);
                }
                // The reel: tight line, the foe dragged to the caster.
                float reelT = Time.time;
                while (Time.time < reelT + 0.5f && MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                {
                    Vector3 tip = RodTip(c, rod, t);
                    hook.transform.position = t.mainRig.position;
                    // A sag of 0.02 draws the line nearly straight while the target is reeled in.
                    SetSag(line, buf, tip, t.mainRig.position, 0.02f);
                    Vector3 rel = c.Pos + c.Forward * 1.2f - t.mainRig.position;
                    // The reel stops once the target is within 1.3 of the point 1.2 ahead of the
                    // caster, or after 0.5 s.
                    if (rel.magnitude < 1.3f) break;
                    // The push is 60 toward the caster plus 6 upward each frame, which lifts the
                    // target slightly as it comes.
                    MC_PFx.Push(t, rel.normalized * 60f + Up * 6f);
                    yield return null;
                }
                Object.Destroy(line.gameObject);
                Object.Destroy(hook);
                if (rod != null) Object.Destroy(rod);
                if (MC_PFx.Alive(t) && MC_PFx.Alive(c.data))
                {
                    MC_FxPlus.Glow(Hand(c, true), gold, 1.4f, 0.2f, false);
                    // The hook hit knocks the target away, scaled by 14, which is harder than the
                    // gum strike's 8.
                    MC_HeroKits.Strike(c, t, c.amount, Flat(t.mainRig.position - c.Pos) * 14f, 4f, gold, MC_Element.Meat, false);
                    Impact(t.mainRig.position, gold, 1.4f, ImpactStyle.Blunt);
                }
            }

            /// <summary>The rod's tip: held, long, angled up toward the target; returns the line's anchor.</summary>
            private static Vector3 RodTip(MC_AbilityCtx c, GameObject rod, DataHandler t)
            {
                // The rod points toward the target, tilted up by adding 1.2 of Up before
                // normalizing.
                Vector3 toward = (Flat(t.mainRig.position - c.Pos) + Up * 1.2f).normalized;
                Vector3 hand = Hand(c, true);
                // Without a rod, the anchor is still computed, so callers get a tip even after the
                // rod is gone.
                if (rod != null)
                {
                    rod.transform.position = hand + toward * 0.9f;
                    rod.transform.rotation = Quaternion.LookRotation(toward);
                }
                // The anchor is 1.8 from the hand, the full rod length.
                return hand + toward * 1.8f;
            }

            /// <summary>GON-SAN (ADULT FORM) — a dark burst into a grown, stronger form for a while, optionally followed by a drain.</summary>
            internal static IEnumerator GonSan(MC_AbilityCtx c)
            {
                // The adult form lasts at least 2 s.
                float secs = Mathf.Max(2f, c.duration);
                Color flame = new Color(0.12f, 0.1f, 0.08f);
                Color gold = Col(c, new Color(1f, 0.75f, 0.25f));
                Transform body = c.data.mainRig.transform;
                MC_HeroFx.Say(c.data, "...This is all I need.", gold, 0.9f, 2f);
                // Dark flame is drawn into the body before the burst.
                float charge = Charge(c, 0.5f);
                if (charge > 0f)
                {
                    MC_AnimeKit.Root(c, charge);
                    // Gather runs as its own coroutine on R and is not waited on. The charge wait
                    // on its own sets the timing.
                    R.StartCoroutine(MC_HeroFx.Gather(body, flame, charge, 1.6f));
                    MC_FxPlus.Shockwave(c.Feet, 5f, 0.4f, new Color(0.2f, 0.15f, 0.1f, 0.8f), charge);
                    yield return Wait(charge);
                }
                if (!MC_PFx.Alive(c.data)) yield break;
                MC_HeroFx.ImpactFrame(c.Pos, gold, 1.3f);
                MC_FxPlus.Pillar(c.Feet, new Color(0.15f, 0.12f, 0.1f, 0.9f), 2.2f, 14f, 1.2f);
                MC_FxPlus.Pillar(c.Feet, gold, 0.8f, 12f, 0.9f);
                MC_FxPlus.Eruption(c.Feet, gold, 1.8f, true);
                MC_Feel.Scar(c.Feet, 3.5f, MC_Element.Fire);
                MC_Feel.RaiseDebris(c.Feet, 1.5f, 2f, 18);
                MC_Feel.PlayBass(c.Pos);
                MC_CamShake.Shake(0.4f, 0.6f);
                // Every foe within 6 is pushed outward and slightly up by the burst.
                foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, 6f))
                    MC_UnitOps.Impulse(f, Flat(f.mainRig.position - c.Pos) * 8f + Up * 2f);
                // The adult: bigger, faster, heavier strikes for the window.
                MC_AnimeKit.Aura(c, secs, gold, 1.2f, c.amount / 100f, 0.35f, 0f, 0f, null, 1f);
                MC_FxPlus.Flames(body, flame, secs, 80f, 3.6f, 0.7f, 0.8f);
                MC_FxPlus.Puffs(body, new Color(0.15f, 0.12f, 0.1f, 0.5f), secs, 15f, 1.2f, 1.5f);
                MC_Feel.Haze(body, gold, secs, 1.6f);
                // The host truly grows for the window.
                if (c.host != null && !c.host.giant) c.host.StartCoroutine(c.host.Giant(1.35f, secs));
                // stage is raised to at least 1, and a higher value is kept.
                if (c.host != null) c.host.stage = Mathf.Max(c.host.stage, 1);
                float end = Time.time + secs;
                // While the form lasts, a small shockwave pulses at the feet every 0.7 s.
                while (Time.time < end && MC_PFx.Alive(c.data))
                {
                    MC_FxPlus.Shockwave(c.Feet, 0.3f, 2.5f, new Color(0.2f, 0.15f, 0.1f, 0.6f), 0.5f);
                    yield return new WaitForSeconds(0.7f);
                }
                // The reset only clears stage 1, so a stage raised higher elsewhere during the
                // window stays.
                if (c.host != null && c.host.stage == 1) c.host.stage = 0;
                // The optional drain afterwards settles the price.
                if (MC_PFx.Alive(c.data) && MC_AbilityOptions.B(c, "Gon-san (Adult Form)", "t1"))
                {
                    MC_FloatText.Show(body, "DRAINED", Color.grey);
                    // The drained debuff, the grey tint and the TintBody window all last 10 s.
                    MC_TimedBuff.For(c.data)?.Set("mc_drained", 0.6f, -0.4f, 0f, 10f);
                    if (c.unit != null)
                        MC_FxRework.Go(MC_FxPlus.TintBody(c.unit, new Color(0.55f, 0.55f, 0.55f), 10f, 0.5f, 0f, 0.4f));
                    MC_FxRework.Smoke(c.Pos, new Color(0.4f, 0.4f, 0.4f, 0.5f), 1.5f, 0.8f, 20f);
                }
            }
        }

        #endregion
    }
}
