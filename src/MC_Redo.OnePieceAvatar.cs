/*
 * These coroutines run character abilities, each driven by an MC_AbilityCtx that supplies the
 * caster, target search helpers and the three tuning values amount, radius and duration. They
 * share one pattern: set clamped locals from those values, play a telegraph, wait, and stop early
 * if the caster died during the wait. Then they run a timed loop that yields once per frame,
 * firing damage and effects on separate timers. Spawned line renderers and objects get a delayed
 * Destroy as a fallback and are also destroyed in a finally block, which runs when the loop ends
 * or the iterator is disposed. No state is shared between abilities; each call keeps its own
 * locals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using GarneNo;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        private static partial class OnePiece
        {
            /// <summary>
            /// Inflates the caster for a short wind-up, then for the buff duration bounces the
            /// caster and throws a haki fist at a nearby foe on a timer.
            /// </summary>
            internal static IEnumerator GearFourth(MC_AbilityCtx c)
            {
                Color red = MC_AnimeKit.Col(c, HakiRed);
                // The duration is clamped to at least one second; power is amount as a fraction,
                // so amount 50 gives 0.5 and the boundman buff's second value becomes 1.3.
                float secs = Mathf.Max(1f, c.duration), power = c.amount / 100f;
                Transform body = c.data.mainRig.transform;
                Say(c, "GEAR FOURTH!!", red, 1.1f);
                MC_AnimeKit.Root(c, 0.6f);
                MC_Vfx.Burst(HandT(c, false).position, SteamCol, 20, 2.5f, 0.4f, 0.6f, -0.4f, 0.3f);
                MC_FxPlus.Puffs(body, SteamCol, 0.7f, 150f, 2.2f, 2.2f);
                // The inflate phase ticks every 0.1 s while t is below the wind-up time, and the
                // crackle radius grows with t (0.5, 0.6, 0.7, …), so a 0.5 s wait gives about five
                // growing crackles.
                for (float inflate = Wait(c, 0.5f), t = 0f; t < inflate && Alive(c.data); t += 0.1f)
                { Crackle(body.position, 0.5f + t, 2); yield return new WaitForSeconds(0.1f); }
                // The caster can die during the inflate phase; without this check the form, buffs
                // and effects would start on a dead unit.
                if (!Alive(c.data)) yield break;
                MC_Banner.Show("GEAR FOURTH", red);
                MC_Vfx.HitStop(0.06f);
                Shockwave(c.Feet, red, 7f, 0.6f);
                Impact(c.Pos, HakiBlack, 2f, ImpactStyle.Dark);
                Crackle(c.Pos, 1.5f, 8);
                MC_CamShake.Shake(0.3f, 0.4f);
                // Giant growth only starts when a host exists and is not already giant, so a
                // second cast during the form does not start a second growth coroutine.
                if (c.host != null && !c.host.giant) c.host.StartCoroutine(c.host.Giant(1.4f, secs));
                var bb = MC_TimedBuff.For(c.data);
                // The null-conditional means a unit without a timed-buff component simply gets no
                // speed buff; the rest of the ability still runs.
                bb?.Set("mc_boundman", 1.15f, 0.8f + power, 0.35f, secs);
                MC_Passives.GiveHaki(c.data, secs);
                MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Preset("Gear Fourth", red), secs);
                MC_FxPlus.Flames(body, new Color(0.04f, 0.02f, 0.03f, 0.9f), secs, 40f, 2.2f, 0.5f, 0.5f);
                MC_FxPlus.Puffs(body, SteamCol, secs, 10f, 1.2f, 1.6f);
                MC_SeriesLook.HakiArcs(c.data, secs);
                // nextBounce starts at 0, so the first bounce fires on the first frame; the first
                // punch waits 0.8 s; each punch deals 40 + amount, e.g. amount 60 gives 100.
                float end = Time.time + secs, nextBounce = 0f, nextPunch = Time.time + 0.8f, dmg = 40f + c.amount;
                while (Time.time < end && Alive(c.data))
                {
                    // A bounce every 0.55 s pushes the caster up, and the upright hold lasts 0.6
                    // s, slightly longer than the interval, so the holds overlap across
                    // consecutive bounces.
                    if (Time.time >= nextBounce)
                    {
                        nextBounce = Time.time + 0.55f;
                        MC_UnitOps.Impulse(c.data, Vector3.up * 3.5f);
                        MC_StayUpright.For(c.data, 0.6f);
                        Shockwave(c.Feet, new Color(1f, 1f, 1f, 0.35f), 2f, 0.25f);
                    }
                    // The 1.4 s punch cooldown is only spent when a foe is within 10 units; with
                    // no foe in reach the check retries after 0.3 s, so a punch follows soon after
                    // someone comes close.
                    if (Time.time >= nextPunch)
                    {
                        DataHandler foe = Tgt(c, 10f);
                        if (foe != null && (foe.mainRig.position - c.Pos).magnitude < 10f)
                        {
                            nextPunch = Time.time + 1.4f;
                            float sz = Sz(c);
                            Limb arm = new Limb(c, HakiBlack, HakiBlack, 0.28f * sz, 0.75f * sz, Tip.Fist, 2f);
                            MC_Vfx.Trail(arm.tip, red, 0.8f, 0.15f, 1f);
                            // Each punch picks either hand at random, and the limb's start
                            // delegate reads that hand's position whenever it is called.
                            Transform hand = HandT(c, UnityEngine.Random.value < 0.5f);
                            DataHandler hitT = foe;
                            // The hit callback receives the point the fist reached; it checks the
                            // foe is still alive, because the foe can die while the arm is still
                            // stretching.
                            R.StartCoroutine(Stretch(c, arm,
                                delegate () { return hand.position; }, Track(c, foe, 5f),
                                0.08f, 0.08f, 0.18f, delegate (Vector3 at)
                                {
                                    if (Alive(hitT))
                                    {
                                        Vector3 d = Fl(at - c.Pos);
                                        Hit(c, hitT, dmg, d * 20f, 6f);
                                        Pow(at, d, red, 1.5f, ImpactStyle.Dark);
                                        Crackle(at, 0.7f, 2);
                                    }
                                }, 0f, 0f, null, 0.1f, 0.8f, 0f));
                        }
                        else nextPunch = Time.time + 0.3f;
                    }
                    // Yield one frame so the bounce and punch timers are polled every frame
                    // against Time.time.
                    yield return null;
                }
            }

            // Gear 5th: drums while winding up, then the Nika look, a buff, and rubber
            // fists at the two nearest foes every so often.
            internal static IEnumerator GearFifth(MC_AbilityCtx c)
            {
                // The drum wind-up only runs when the wait is positive; yielding the nested
                // enumerator makes this coroutine continue only after the drums finish.
                float wait = Wait(c, 1.2f);
                if (wait > 0f) yield return MC_LuffyGear.Drums(c.data, wait);
                if (!Alive(c.data)) yield break;
                // The duration is clamped to at least 0.5 s, and the buff key includes the ability
                // slot.
                float secs = Mathf.Max(0.5f, c.duration);
                MC_LuffyGear.NikaLook(c, secs);
                MC_TimedBuff.For(c.data)?.Set("mc_anime_" + c.slot, 1.3f, 0.5f, 0.3f, secs);
                // The radius is clamped to at least 2 and searched with 4 extra units, so radius 0
                // still finds foes within 6 units.
                float r = Mathf.Max(2f, c.radius), dmg = c.amount;
                float end = Time.time + secs, next = Time.time + 0.6f;
                while (Time.time < end && Alive(c.data))
                {
                    if (Time.time >= next)
                    {
                        // A volley fires every 1.1 s, with the first one 0.6 s after the form
                        // starts.
                        next = Time.time + 1.1f;
                        List<DataHandler> near = Near(c, c.Pos, r + 4f);
                        // At most two foes are struck per volley, the first two in the order Near
                        // returns them.
                        for (int i = 0; i < near.Count && i < 2; i++)
                        {
                            DataHandler foe = near[i];
                            // Half the time a stamp: a longer limb from the foot, aimed just
                            // above the target.
                            bool stamp = UnityEngine.Random.value < 0.5f;
                            Limb arm = new Limb(c, Nika, Nika, 0.17f, stamp ? 0.9f : 0.7f, stamp ? Tip.Sole : Tip.Fist, 2f);
                            // A stamp always starts from the foot; fists use one hand for the
                            // first foe and the other hand for the second.
                            Transform from = stamp ? FootT(c) : HandT(c, i == 0);
                            Func<Vector3> to = Track(c, foe, 3f);
                            // A stamp aims 0.5 units above the tracked point, and the trailing
                            // arguments use 4 for a stamp and 1.5 for a fist, with a sign that is
                            // positive for the first limb and negative for the second.
                            R.StartCoroutine(Stretch(c, arm,
                                delegate () { return from.position; }, delegate () { return to() + Vector3.up * (stamp ? 0.5f : 0f); },
                                0.12f, 0.08f, 0.18f, delegate (Vector3 at)
                                {
                                    if (Alive(foe))
                                    {
                                        // A stamp passes 2 as the last Hit argument and a fist
                                        // passes 9; damage is amount unchanged.
                                        Hit(c, foe, dmg, Fl(at - c.Pos) * 10f, stamp ? 2f : 9f);
                                        MC_SeriesLook.Cartoon(foe, 0.7f);
                                        Pow(at, stamp ? Vector3.down : Fl(at - c.Pos), Color.white, 1.2f, ImpactStyle.Blunt);
                                    }
                                }, stamp ? 4f : 1.5f, i == 0 ? 1f : -1f, null, 0f, 0f, 0f));
                        }
                    }
                    yield return null;
                }
            }

            // Shambles: after a ROOM telegraph, the foes in range swap places (a lone foe
            // lands at a random spot in the radius), flashing at both ends; two rounds.
            internal static IEnumerator Shambles(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(0.5f, 0.8f, 1f));
                // The radius is clamped to at least 3; gp fixes the centre of the room at the
                // caster's feet when cast, so later rounds search around the same point even if
                // the caster moves.
                float r = Mathf.Max(3f, c.radius);
                Vector3 gp = c.Feet;
                Say(c, "ROOM.", col, 0.9f);
                R.StartCoroutine(MC_FxPlus.Shield(gp, r, 1.8f, col, null, null));
                MC_FxPlus.Glow(c.Pos + Vector3.up * 0.5f, col, 2f, 0.4f, false);
                // The telegraph always lasts at least 0.2 s, even if Wait returns less.
                yield return new WaitForSeconds(Mathf.Max(0.2f, Wait(c, 0.45f)));
                if (!Alive(c.data)) yield break;
                Say(c, "SHAMBLES!", col, 1f);
                // Up to two swap rounds; a round stops the loop if the caster is dead, and a round
                // with no foes ends it at once.
                for (int round = 0; round < 2 && Alive(c.data); round++)
                {
                    List<DataHandler> near = Near(c, gp, r);
                    if (near.Count == 0) break;
                    List<Vector3> spots = new List<Vector3>();
                    // spots is filled in the same order as near, so index i of both lists refers
                    // to the same foe until the rotation.
                    foreach (DataHandler d in near) spots.Add(d.mainRig.position);
                    // rotate the positions by a random offset so everyone lands on someone else's spot
                    if (spots.Count == 1) spots[0] = gp + Fl(UnityEngine.Random.insideUnitSphere) * r * 0.7f + Vector3.up;
                    else
                    {
                        // start is drawn from 1 to Count-1 (the int Range upper bound is
                        // exclusive), so the shift is never zero and each foe takes another foe's
                        // spot; with three foes and start 2, foe 0 gets spot 2, foe 1 gets spot 0
                        // and foe 2 gets spot 1.
                        int start = UnityEngine.Random.Range(1, spots.Count);
                        List<Vector3> rot = new List<Vector3>();
                        for (int i = 0; i < spots.Count; i++) rot.Add(spots[(i + start) % spots.Count]);
                        spots = rot;
                    }
                    for (int i = 0; i < near.Count; i++)
                    {
                        Vector3 from = near[i].mainRig.position;
                        MC_FxRework.Cube(from, 1.4f, col, 0.35f);
                        Slash(from, Vector3.Cross(Vector3.up, Fl(from - gp)), col, 1f, SlashStyle.Cross);
                        // The argument is the displacement from the foe's current position to its
                        // new spot plus 0.3 units of lift; a lone foe's spot already carries one
                        // unit of lift as well.
                        MC_UnitOps.Teleport(near[i], spots[i] + Vector3.up * 0.3f - from);
                        MC_FxRework.Cube(spots[i], 1.4f, Color.white, 0.25f);
                    }
                    MC_CamShake.Shake(0.1f, 0.15f);
                    // Between rounds the foes are searched again around gp, so foes that were
                    // thrown out of the radius drop out of round two.
                    yield return new WaitForSeconds(0.45f);
                }
            }

            // Seismic Quake: the hand charges, the air in front shatters, then a line of
            // eruptions runs out to radius; each foe on the line is hit once and knocked up.
            internal static IEnumerator SeismicQuake(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(0.9f, 0.95f, 1f));
                // The line length is at least 4; the target is searched 5 units beyond it, and the
                // line faces the target, or the caster's facing when there is none.
                float len = Mathf.Max(4f, c.radius);
                DataHandler tgt = Tgt(c, len + 5f);
                Vector3 dir = tgt != null ? Fl(tgt.mainRig.position - c.Pos) : c.Forward;
                Transform rk = HandT(c, false);
                MC_AnimeKit.Root(c, 0.8f);
                // The charge glow follows the hand transform for its lifetime instead of staying
                // where it spawned.
                MC_FxPlus.GlowPiece(rk.position, col, 1.4f, 0.5f, false).follow = rk;
                MC_FxRework.Ring(rk.position, dir, col, 0.2f, 0.9f, 0.4f);
                yield return new WaitForSeconds(Wait(c, 0.35f));
                if (!Alive(c.data)) yield break;
                Vector3 trig = c.Pos + dir * 1.5f + Vector3.up * 0.4f;
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                // Nine cracks spaced 40 degrees apart cover a full turn around dir, each jittered
                // by up to 12 degrees and given a random length between 1.4 and CrossMax.
                for (int i = 0; i < 9; i++)
                {
                    Vector3 at = Quaternion.AngleAxis(i * 40f + UnityEngine.Random.Range(-12f, 12f), dir) * side
                        * UnityEngine.Random.Range(1.4f, CrossMax);
                    MC_Vfx.Lightning(trig, trig + at, col, 0.05f, 0.6f, 6, 0.25f);
                }
                MC_FxPlus.Glow(trig, Color.white, 3f, 0.2f, true);
                MC_FxRework.Ring(trig, dir, Color.white, 0.4f, 3f, 0.4f);
                MC_Vfx.HitStop(0.06f);
                MC_Feel.PlayBass(trig);
                // The set records struck foes, so a foe inside several overlapping eruption
                // circles is hit only once.
                HashSet<DataHandler> hit = new HashSet<DataHandler>();
                float dmg = c.amount;
                // Eruptions start 2 units out and step 1.7 units; with len 8 they fall at 2, 3.7,
                // 5.4 and 7.1, and the shake grows with distance, 0.2125 at the first step.
                for (float s = 2f; s <= len && Alive(c.data); s += 1.7f)
                {
                    Vector3 p = MC_PFx.Ground(c.Pos + dir * s);
                    Debris(p, col, 1.1f);
                    MC_FxPlus.Eruption(p, new Color(0.55f, 0.5f, 0.45f), 0.7f, false);
                    MC_Decals.Place(p, "crack", new Color(0.08f, 0.07f, 0.06f, 0.9f), CrossMax, 10f, false, -1f);
                    MC_CamShake.ShakeDir(dir, 0.15f + s / len * 0.25f, 0.2f);
                    // The 2.3-unit hit radius is wider than the 1.7 step, so neighbouring circles
                    // overlap; HashSet.Add returns false for a foe already hit.
                    foreach (DataHandler d in Near(c, p + Vector3.up * 0.5f, 2.3f))
                        if (hit.Add(d)) Hit(c, d, dmg, dir * 8f, 9f);
                    yield return new WaitForSeconds(0.05f);
                }
            }

            // Santoryu Tatsumaki: a spin slash, then a green twister travels toward the
            // target, lifting and spinning the foes it catches with damage ticks; a closing
            // cross slash throws them out.
            internal static IEnumerator SwordTornado(MC_AbilityCtx c)
            {
                Color green = MC_AnimeKit.Col(c, new Color(0.4f, 0.9f, 0.5f));
                float len = Mathf.Max(4f, c.radius);
                DataHandler tgt = Tgt(c, len + 5f);
                Vector3 dir = tgt != null ? Fl(tgt.mainRig.position - c.Pos) : c.Forward;
                Say(c, "SANTORYU... TATSUMAKI!", green, 0.9f);
                MC_AnimeKit.Root(c, 0.5f);
                // The bite glow uses the head when the unit has one, otherwise the main rig.
                Transform mouthBite = c.data.head != null ? c.data.head : c.data.mainRig.transform;
                MC_FxPlus.Glow(HandT(c, true).position, Color.white, 0.8f, 0.25f, true);
                MC_FxPlus.Glow(HandT(c, false).position, Color.white, 0.8f, 0.25f, true);
                MC_FxPlus.Glow(mouthBite.position, Color.white, 0.8f, 0.25f, true);
                yield return new WaitForSeconds(Wait(c, 0.3f));
                if (!Alive(c.data)) yield break;
                Slash(c.Feet + Vector3.up * 0.8f, dir, green, 2f, SlashStyle.Spin);
                // the twister: six rings stacked up the funnel
                LineRenderer[] rings = new LineRenderer[6];
                for (int i = 0; i < 6; i++)
                {
                    // Each ring also gets a 5-second delayed Destroy as a fallback; the finally
                    // block destroys them when the travel ends.
                    rings[i] = MC_PFx.NewLine("MC_OP_Tornado", new Color(green.r, green.g, green.b, 0.55f), 0.12f, 28, true);
                    UnityEngine.Object.Destroy(rings[i].gameObject, 5f);
                }
                List<DataHandler> caught = new List<DataHandler>();
                // tick is an eighth of amount, so amount 80 gives 10 per tick and 20 for the
                // closing hit.
                float travelled = 0f, nextTick = 0f, nextArc = 0f, tick = c.amount / 8f;
                Vector3 start = c.Feet + dir * 1.5f;
                Vector3 at = start;
                try
                {
                    // The twister moves at 9 units per second until it covers len, so len 9 lasts
                    // about one second; this loop does not check whether the caster is alive.
                    while (travelled < len)
                    {
                        travelled += 9f * Time.deltaTime;
                        at = MC_PFx.Ground(start + dir * travelled);
                        for (int i = 0; i < 6; i++)
                        {
                            // Ring heights run from 0.3 to 3.8 and radii from 0.6 to 2.35, so the
                            // funnel widens upward, and each ring is offset 30 degrees in spin.
                            float y = 0.3f + i * 0.7f;
                            MC_PFx.SetRing(rings[i], at + Vector3.up * y, 0.6f + i * 0.35f, Time.time * 600f + i * 30f);
                        }
                        // random slash arcs around the funnel, every 60ms
                        if (Time.time >= nextArc)
                        {
                            nextArc = Time.time + 0.06f;
                            float y = UnityEngine.Random.Range(0.3f, 4f);
                            // rot is a random horizontal axis, and fwd tilts straight up by at
                            // most 25 degrees about it, giving near-vertical arcs at random
                            // bearings.
                            Vector3 rot = Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.up) * Vector3.forward;
                            Vector3 fwd = Quaternion.AngleAxis(UnityEngine.Random.Range(-25f, 25f), rot) * Vector3.up;
                            MC_SlashVary.Arc(MC_SlashVary.Look.Triple, c.data, at + Vector3.up * y, rot, fwd,
                                0.8f + y * 0.4f, 200f, UnityEngine.Random.value < 0.3f ? Color.white : green, 0.15f, 0.14f);
                            MC_Vfx.Burst(at + Vector3.up * 0.2f, new Color(0.7f, 0.8f, 0.7f, 0.5f),
                                3, 3f, 0.25f, 0.4f, -0.5f, 1f);
                        }
                        // Foes are only ever added, so a foe caught once stays carried and ticked
                        // until the twister ends, even if it leaves the search radius.
                        foreach (DataHandler d in Near(c, at + Vector3.up, CrossMax))
                            if (!caught.Contains(d)) caught.Add(d);
                        foreach (DataHandler d in caught)
                        {
                            if (!Alive(d)) continue;
                            MC_Hover.For(d, 0.2f);
                            // Each foe's orbit phase comes from its hash code modulo 360,
                            // spreading foes around a 1.2-unit circle 2.4 units up; moving a
                            // quarter of the gap each frame eases them in instead of snapping.
                            Vector3 want = at + Quaternion.AngleAxis(
                                (Time.time * 500f + (d.GetHashCode() % 360)), Vector3.up) * Vector3.forward * 1.2f
                                + Vector3.up * 2.4f;
                            MC_UnitOps.Teleport(d, (want - d.mainRig.position) * 0.25f);
                        }
                        // Damage ticks every 0.15 s with zero knockback, so the foes stay in the
                        // funnel.
                        if (Time.time >= nextTick)
                        {
                            nextTick = Time.time + 0.15f;
                            foreach (DataHandler d in caught) if (Alive(d)) Hit(c, d, tick, Vector3.zero, 0f);
                        }
                        yield return null;
                    }
                }
                finally
                {
                    foreach (LineRenderer r in rings) if (r != null) UnityEngine.Object.Destroy(r.gameObject);
                }
                // the "landing": a big cross with a shockwave when it dissipates
                Slash(at + Vector3.up * 1.5f, dir, Color.white, 2.5f, SlashStyle.Cross);
                // The closing hit deals twice the tick and pushes each living caught foe away from
                // the twister's last position.
                Shockwave(at, green, 4f, 0.45f);
                foreach (DataHandler d in caught)
                    if (Alive(d)) Hit(c, d, tick * 2f, Fl(d.mainRig.position - at) * 9f, 7f);
            }

            // Airbending: a funnel of rings grows at the caster's feet, pulls in the foes
            // around, spins them upward with damage ticks, then flings them out.
            internal static IEnumerator AirTornado(MC_AbilityCtx c)
            {
                Color air = MC_AnimeKit.Col(c, new Color(0.85f, 0.95f, 1f));
                // The duration is clamped to at least 0.5 s and the radius to at least 2.
                float secs = Mathf.Max(0.5f, c.duration), r = Mathf.Max(2f, c.radius);
                Say(c, "AIRBENDING!", air, 0.9f);
                LineRenderer[] rings = new LineRenderer[8];
                for (int i = 0; i < 8; i++)
                {
                    // Ring alpha falls from 0.6 at the bottom ring to about 0.29 at the top, while
                    // line width grows from 0.08 to 0.22.
                    rings[i] = MC_PFx.NewLine("MC_OP_AirFunnel", new Color(air.r, air.g, air.b, 0.25f + 0.35f * (1f - i / 8f)), 0.08f + i * 0.02f, 32, true);
                    UnityEngine.Object.Destroy(rings[i].gameObject, secs + 1f);
                }
                MC_Vfx.Stream(c.data.mainRig.transform, air, 120f, secs, 0.3f, 4f, -1.5f, r * 0.4f);
                Shockwave(c.Feet, air, r, 0.5f);
                List<DataHandler> caught = new List<DataHandler>();
                float t0 = Time.time, end = t0 + secs, nextHit = 0f, nextDust = 0f;
                try
                {
                    while (Time.time < end && Alive(c.data))
                    {
                        Vector3 feet = c.Feet;
                        // grow ramps from 0 to 1 over the first 0.3 s, scaling ring heights and
                        // radii so the funnel rises out of the ground.
                        float grow = Mathf.Clamp01((Time.time - t0) / 0.3f);
                        for (int i = 0; i < 8; i++)
                        {
                            // k spans 0 to 1 over the eight rings; with r 4 the top ring sits 7.2
                            // units up with radius 4 and the bottom ring has radius 1.
                            float k = i / 7f;
                            float sway = Mathf.Sin(Time.time * 4f + i) * 0.25f * k;
                            MC_PFx.SetRing(rings[i], feet + Vector3.up * (k * r * 1.8f * grow) + Vector3.right * sway,
                                r * (0.25f + 0.75f * k) * grow, Time.time * (700f - i * 50f));
                        }
                        if (Time.time >= nextDust)
                        {
                            nextDust = Time.time + 0.12f;
                            MC_Vfx.Burst(feet + Vector3.up * 0.2f, new Color(0.75f, 0.72f, 0.65f, 0.5f), 4, 4f, 0.35f, 0.5f, -0.3f, r * 0.3f);
                            MC_FxPlus.Streaks(feet + Vector3.up * r * 0.6f, air, 5, 9f, 0.3f, 0.08f, -0.5f);
                        }
                        foreach (DataHandler d in Near(c, c.Pos, r * 1.3f))
                            if (!caught.Contains(d)) caught.Add(d);
                        // The loop walks backwards so RemoveAt on a dead foe does not skip the
                        // next entry.
                        for (int i = caught.Count - 1; i >= 0; i--)
                        {
                            DataHandler d = caught[i];
                            if (!Alive(d)) { caught.RemoveAt(i); continue; }
                            Vector3 off = Fl(d.mainRig.position - c.Pos);
                            // h is the foe's height above the feet, capped at 1.2 r.
                            float h = Mathf.Min(r * 1.2f, d.mainRig.position.y - feet.y + 0.04f);
                            // The target point rotates the foe's offset by 300 degrees per second
                            // about the vertical, scales it by a factor rising from 0.6 r to 0.9 r
                            // as h climbs to its cap, and adds 2.4 units per second of rise;
                            // moving 35% toward it each frame makes foes spiral up.
                            Vector3 want = feet + Quaternion.AngleAxis(300f * Time.deltaTime, Vector3.up) * off
                                * Mathf.Lerp(r * 0.6f, r * 0.9f, h / (r * 1.2f))
                                + Vector3.up * (h + 0.6f * Time.deltaTime * 4f);
                            MC_Hover.For(d, 0.15f);
                            MC_UnitOps.Teleport(d, (want - d.mainRig.position) * 0.35f);
                        }
                        if (Time.time >= nextHit)
                        {
                            // Ticks every 0.25 s deal a quarter of amount with no knockback;
                            // amount 40 gives 10 per tick and a closing hit of 20.
                            nextHit = Time.time + 0.25f;
                            foreach (DataHandler d in caught) Hit(c, d, c.amount * 0.25f, Vector3.zero, 0f);
                        }
                        yield return null;
                    }
                }
                finally
                {
                    foreach (LineRenderer ring in rings) if (ring != null) UnityEngine.Object.Destroy(ring.gameObject);
                }
                // The final burst runs after the loop and the cleanup, so it also fires when the
                // caster died early; only living caught foes are flung.
                Shockwave(c.Feet, air, r * 1.6f, 0.4f);
                MC_FxRework.Ring(c.Pos + Vector3.up * r, Vector3.up, air, r * 0.5f, r * 1.5f, 0.4f);
                foreach (DataHandler d in caught)
                    if (Alive(d)) Hit(c, d, c.amount * 0.5f, Fl(d.mainRig.position - c.Pos) * 14f, 5f);
            }

            // ---- Avatar State ----------------------------------------------------------
            // Fire, water and earth orbit the caster inside a spinning wind ring; every half
            // second each foe in reach is struck by a random element (streak + impact), and
            // fire also burns. amount scales the buff and the element damage.
            internal static IEnumerator AvatarState(MC_AbilityCtx c)
            {
                Color glow = MC_AnimeKit.Col(c, new Color(0.75f, 0.95f, 1f));
                // Negative amounts are clamped to zero power; the reach is clamped to at least
                // 1.5.
                float secs = Mathf.Max(1f, c.duration), power = Mathf.Max(0f, c.amount) / 100f;
                float reach = Mathf.Max(1.5f, c.radius);
                Transform body = c.data.mainRig.transform;
                MC_AnimeKit.Root(c, 0.4f);
                MC_FxPlus.Glow(c.Pos, glow, 2f, 0.4f, false);
                yield return new WaitForSeconds(Wait(c, 0.35f));
                if (!Alive(c.data)) yield break;
                MC_Banner.Show("AVATAR STATE", glow);
                MC_Vfx.GlowEyes(c.unit, Color.white, secs);
                MC_FormLook.Begin(c.data, c.bp, MC_FormLook.Preset("Avatar State", glow), secs);
                MC_FxPlus.Pillar(c.Feet, glow, 1.8f, 20f, 1f);
                Shockwave(c.Feet, glow, 8f, 0.6f);
                MC_Vfx.Flash(c.Pos, glow, 15f, 7f, 0.5f);
                MC_CamShake.Shake(0.3f, 0.4f);
                var bb = MC_TimedBuff.For(c.data);
                // At amount 100 the buff values are 1.5, 0.7 and 0.4; the third caps at 0.6, which
                // is reached from amount 150 upward.
                bb?.Set("mc_anime_" + c.slot, 1f + power * 0.5f, power * 0.7f, Mathf.Min(0.6f, power * 0.4f), secs);
                MC_UnitOps.Impulse(c.data, Vector3.up * 4f);
                Color fireC = new Color(1f, 0.45f, 0.1f), waterC = new Color(0.3f, 0.6f, 1f),
                    dustC = new Color(0.5f, 0.4f, 0.3f);
                GameObject fireOrb = MC_Vfx.Orb(fireC, 0.4f, true);
                MC_FxPlus.Flames(fireOrb.transform, fireC, secs, 50f, 0.6f, 0.15f, 0.3f);
                GameObject waterOrb = MC_Vfx.Orb(waterC, 0.4f, true);
                GameObject[] rocks = new GameObject[3];
                for (int i = 0; i < 3; i++) rocks[i] = MC_Rocks.Make(c.Pos, 0.45f, glow);
                LineRenderer wind = MC_PFx.NewLine("MC_OP_AvatarWind", new Color(0.9f, 0.97f, 1f, 0.5f), 0.1f, 40, true);
                // all gathers every spawned object, so the delayed Destroy and the finally block
                // cover the same set.
                GameObject[] all = new GameObject[] { fireOrb, waterOrb, rocks[0], rocks[1], rocks[2], wind.gameObject };
                foreach (GameObject x in all) UnityEngine.Object.Destroy(x, secs + 1f);
                // The index of cols matches the element roll: 0 fire, 1 water, 2 earth, 3 wind
                // from the caster's centre.
                Color[] cols = new Color[] { fireC, waterC, dustC, Color.white };
                float end = Time.time + secs, nextHit = Time.time + 0.5f;
                // Element hits deal 20 × (1 + power), e.g. amount 50 gives 30; a fire hit also
                // starts a burn with a fifth of that.
                float hitDmg = 20f * (1f + power);
                try
                {
                while (Time.time < end && Alive(c.data))
                {
                    Vector3 o = c.Pos;
                    float ang = Time.time * 3.5f;
                    // Fire and water circle half a turn apart at 0.6 reach, fire slightly above
                    // and water below the centre.
                    fireOrb.transform.position = o + new Vector3(Mathf.Cos(ang), 0.3f, Mathf.Sin(ang)) * reach * 0.6f;
                    waterOrb.transform.position = o + new Vector3(Mathf.Cos(ang + Mathf.PI), -0.2f, Mathf.Sin(ang + Mathf.PI)) * reach * 0.6f;
                    for (int i = 0; i < 3; i++)
                    {
                        // The rocks turn the opposite way at 0.8 speed, spaced a third of a turn
                        // apart at 0.8 reach, bobbing up to 0.3 units.
                        float a = -ang * 0.8f + i * Mathf.PI * 2f / 3f;
                        rocks[i].transform.position = o + new Vector3(Mathf.Cos(a) * reach * 0.8f, 0.1f + Mathf.Sin(Time.time * 2f + i) * 0.3f, Mathf.Sin(a) * reach * 0.8f);
                        rocks[i].transform.Rotate(60f * Time.deltaTime, 90f * Time.deltaTime, 0f);
                    }
                    MC_PFx.SetRing(wind, o + Vector3.up * 0.9f, reach * 0.95f, Time.time * 400f);
                    if (Time.time >= nextHit)
                    {
                        nextHit = Time.time + 0.5f;
                        foreach (DataHandler d in Near(c, o, reach * 1.2f))
                        {
                            int el = UnityEngine.Random.Range(0, 4);
                            // Earth strikes always streak from the first rock, and wind strikes
                            // from the caster's centre.
                            Vector3 from = el == 0 ? fireOrb.transform.position : el == 1 ? waterOrb.transform.position : el == 2 ? rocks[0].transform.position : o;
                            MC_Redo.Streak(from, d.mainRig.position, cols[el], 0.6f);
                            Impact(d.mainRig.position, cols[el], 0.8f, el == 0 ? ImpactStyle.Blast : el == 2 ? ImpactStyle.Blunt : ImpactStyle.Energy);
                            Hit(c, d, hitDmg, Fl(d.mainRig.position - o) * 4f, 1f);
                            if (el == 0) MC_AnimeKit.Burn(c, d, hitDmg * 0.2f, 2f);
                        }
                    }
                    yield return null;
                }
                }
                finally
                {
                    foreach (GameObject x in all) if (x != null) UnityEngine.Object.Destroy(x);
                }
            }

            // ---- Earth pillar ----------------------------------------------------------
            // Raises a stone pillar against the target in range; nothing happens without one.
            internal static IEnumerator EarthPillar(MC_AbilityCtx c)
            {
                // The target search uses the radius directly; with no target the coroutine ends
                // before any shout or effect.
                DataHandler t = Tgt(c, c.radius);
                if (t == null) yield break;
                Say(c, "EARTHBENDING!", new Color(0.7f, 0.6f, 0.45f), 0.9f);
                // Yielding the nested enumerator runs the pillar as part of this coroutine, so
                // this ability ends when the pillar does.
                yield return MC_Crush2.EarthPillar(c, t, c.amount, 20f);
            }

        }
    }
}
