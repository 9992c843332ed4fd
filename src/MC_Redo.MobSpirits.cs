/*
 * Implements the Mob group's abilities: possessing an enemy, copying an enemy's strongest ability,
 * a salt spray, absorbing nearby corpses, a damaging dome, a persuasion attempt and a steam aura.
 * Each one takes an MC_AbilityCtx that supplies the caster, team and tunable radius, amount,
 * duration and count, and Def or DefI fills in a fallback for each of these. Timed loops check
 * MC_PFx.Alive on every step and stop early when the caster or target dies. Helper coroutines
 * (Outline, Wisp, Dizzy, Dome) are started through R.StartCoroutine; some of them watch a captured
 * local flag such as done or broken to know when to stop. Two pieces of static state are shared
 * between casts: the stealing counter, which blocks nested Steal, and the absorbed collection,
 * which stops a corpse from being absorbed twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        static partial class Mob
        {
            /// <summary>
            /// Sends a wisp from the hidden caster to a target, switches the target to the caster's
            /// team and pins the caster onto it each tick. When the time runs out or either unit
            /// dies, the target's original team is restored and the caster reappears.
            /// </summary>
            internal static IEnumerator Possess(MC_AbilityCtx c)
            {
                DataHandler host = MC_AnimeKit.Target(c, Def(c.radius, 8f));
                if (host is null || host.unit is null) yield break;
                Color col = MC_AnimeKit.Col(c, new Color(0.4f, 1f, 0.6f));
                DataHandler me = c.data;
                // The host's original team is saved so it can be restored after possession ends.
                Team before = host.team;
                // A duration of 0.01 or less counts as unset and becomes 120 seconds.
                float secs = c.duration > 0.01f ? c.duration : 120f;

                var wisp = MC_Vfx.Orb(col, 0.35f, true);
                UnityEngine.Object.Destroy(wisp, 2f);
                Vector3 from = me.mainRig.position + Vector3.up * 0.5f;
                MC_FxPlus.Glow(from, col, 2f, 0.3f, true);
                c.unit.GetAllRenderers();
                // The caster's renderers stay hidden for the whole possession, so every exit path
                // below has to show them again.
                c.unit.ShowRenderers(false);
                float t0 = Time.time;
                while (Time.time < t0 + 0.35f && MC_PFx.Alive(host) && wisp != null)
                {
                    float t = (Time.time - t0) / 0.35f;
                    // The squared t eases the wisp's start, and the sine adds an arc. At t = 0.5
                    // the wisp is a quarter of the way along and 1.5 units above the line.
                    wisp.transform.position = Vector3.Lerp(from, host.mainRig.position, t * t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 1.5f;
                    yield return null;
                }
                if (wisp != null) UnityEngine.Object.Destroy(wisp);
                // If the wisp flight ended because either unit died, visibility is restored and
                // nothing is switched.
                if (!MC_PFx.Alive(host) || !MC_PFx.Alive(me))
                {
                    if (c.unit != null) c.unit.ShowRenderers(true);
                    yield break;
                }
                // The Outline lambda reads this flag, so setting it true after the loop ends the
                // outline early.
                bool done = false;

                MC_TeamSwitch.Switch(host.unit, c.Team);
                MC_Vfx.GlowEyes(host.unit, col, secs);
                // The body tint lasts at most 30 seconds, even when possession lasts longer.
                MC_FxRework.Go(MC_FxPlus.TintBody(host.unit, col, Mathf.Min(secs, 30f), 0.25f, 2f, 0.3f));
                R.StartCoroutine(Outline(host.mainRig.transform, col, secs, 0.95f, false, host, null, () => done));
                MC_FxPlus.Glow(host.mainRig.position, col, 2.5f, 0.3f, true);
                MC_FxRework.Ring(host.mainRig.position, Vector3.up, col, 0.2f, 1.8f, 0.4f);

                float end = Time.time + secs;
                while (MC_PFx.Alive(me) && MC_PFx.Alive(host) && Time.time < end)
                {
                    MC_TimedBuff.For(me)?.Set("mc_possess", 0.05f, -0.95f, 1f, 0.5f);
                    // Teleport receives the offset from the caster to a point half a unit above
                    // the host, so the caster is moved onto the host every 0.2 seconds.
                    MC_UnitOps.Teleport(me, host.mainRig.position + Vector3.up * 0.5f - me.mainRig.position);
                    yield return new WaitForSeconds(0.2f);
                }
                done = true;
                // The team is restored only if the host is still alive.
                if (MC_PFx.Alive(host) && host.unit != null) MC_TeamSwitch.Switch(host.unit, before);
                if (c.unit != null) c.unit.ShowRenderers(true);
                if (MC_PFx.Alive(me))
                {
                    Vector3 back = me.mainRig.position;
                    MC_FxRework.Poof(back, 1f);
                    MC_Vfx.Burst(back, col, 40, 6f, 0.3f, 0.6f, 0.3f, 0.2f);
                    MC_FxRework.Ring(back, Vector3.up, col, 0.2f, 2f, 0.4f);
                }
            }

            /// <summary>
            /// Searches up to 6 of the nearest foes for one with an enabled ability slot, seals
            /// that slot on the victim, flies an orb back and fires the same slot from the caster's
            /// own host, scaled by amount.
            /// </summary>
            internal static IEnumerator Steal(MC_AbilityCtx c)
            {
                // A nonzero counter means a Steal is already firing a copied ability, so a nested
                // Steal exits here instead of recursing.
                if (stealing > 0) yield break;
                Color col = MC_AnimeKit.Col(c, new Color(0.85f, 0.35f, 0.95f));
                DataHandler victim = null;
                MC_UnitPowers vp = null;
                int pick = 0;
                foreach (DataHandler foe in MC_AnimeKit.NearestFoes(c, 6, Def(c.radius, 20f)))
                {
                    var up = foe.unit != null ? foe.unit.GetComponent<MC_UnitPowers>() : null;
                    if (up is null || up.Blueprint is null) continue;
                    // Starting at -1 lets a slot with amount 0 still be picked. The strict
                    // comparison keeps the lower slot number on ties.
                    float best = -1f; int b = 0;
                    for (int i = 1; i <= 32; i++)
                    {
                        if (!MC_UnitPowerStore.B(up.Blueprint, "ab" + i + ".enabled")) continue;
                        float dmg = MC_UnitPowerStore.F(up.Blueprint, "ab" + i + ".amount");
                        if (dmg > best) { best = dmg; b = i; }
                    }
                    // The first foe in NearestFoes order with any enabled slot wins, even if a
                    // later foe has a stronger one.
                    if (b > 0) { victim = foe; vp = up; pick = b; break; }
                }
                R.StartCoroutine(Outline(c.data.mainRig.transform, col, 1.2f, 1f, false, c.data));
                if (victim is null)
                {
                    // With no victim, a ring of half the search radius (10 by default) shows the
                    // miss.
                    MC_FxRework.Ring(c.Feet + Vector3.up * 0.1f, Vector3.up, col, 0.3f, Def(c.radius, 20f) * 0.5f, 0.5f);
                    yield break;
                }
                Vector3 hand = c.Pos + Vector3.up * 0.5f + c.Forward * 0.4f;
                float t0 = Time.time;
                // The beam grows from the hand to the victim over 0.2 seconds.
                while (Time.time < t0 + 0.2f && MC_PFx.Alive(victim))
                {
                    Vector3 to = Vector3.Lerp(hand, victim.mainRig.position, (Time.time - t0) / 0.2f);
                    MC_Vfx.Lightning(hand, to, col, 0.08f, 0.1f, 10, 0.5f);
                    yield return null;
                }
                if (!MC_PFx.Alive(victim) || !MC_PFx.Alive(c.data)) yield break;
                // The move name is read before Seal, from the victim's own blueprint.
                string moveName = MC_AbilityCatalog.Action(MC_UnitPowerStore.I(vp.Blueprint, "ab" + pick + ".action")).Name;
                // Seal is called with the chosen slot and 10.
                vp.Seal(pick, 10f);
                MC_FxRework.Go(MC_FxPlus.TintBody(victim.unit, new Color(0.4f, 0.4f, 0.45f), 3f, 0.55f, 0f, 0.4f));
                MC_FxPlus.Glow(victim.mainRig.position, col, 2f, 0.3f, true);
                MC_Vfx.HitStop(0.05f);
                var orb = MC_Vfx.Orb(col, 0.45f, true);
                UnityEngine.Object.Destroy(orb, 2f);
                Vector3 from = victim.mainRig.position;
                t0 = Time.time;
                while (orb != null && Time.time < t0 + 0.35f && MC_PFx.Alive(c.data))
                {
                    float t = (Time.time - t0) / 0.35f;
                    Vector3 to = c.Pos + Vector3.up * 0.5f;
                    orb.transform.position = Vector3.Lerp(from, to, t * t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.8f;
                    if (UnityEngine.Random.value < 0.4f) MC_Vfx.Lightning(orb.transform.position, victim.mainRig.position, col, 0.04f, 0.12f, 8, 0.4f);
                    yield return null;
                }
                if (orb != null) UnityEngine.Object.Destroy(orb);
                // c.host is passed to Fire below, so a null host ends the ability after the
                // visuals.
                if (!MC_PFx.Alive(c.data) || c.host is null) yield break;
                MC_FxPlus.Glow(c.Pos, col, CrossMax, 0.3f, true);
                MC_FxPlus.Shockwave(c.Feet, 0.3f, 3f, col, 0.4f);
                MC_FloatText.Show(c.data.mainRig.transform, moveName.ToUpperInvariant() + "!", col);
                // The counter is raised around Fire and lowered in finally, so it drops back even
                // if Fire throws. While it is raised, any Steal started from inside Fire exits at
                // the guard.
                stealing++;
                // The scale is amount divided by 100, with a floor of 0.1. The default 100 gives
                // 1.0, 50 gives 0.5 and 5 gives 0.1.
                try { MC_AbilityKit.Fire(c.host, pick, false, Mathf.Max(0.1f, Def(c.amount, 100f) / 100f), vp.Blueprint); }
                finally { stealing--; }
            }

            /// <summary>
            /// Lowercases the unit's blueprint name, or the unit's own name when the blueprint is
            /// null, and returns true if it contains any entry of SpiritWords.
            /// </summary>
            static bool IsSpirit(DataHandler d)
            {
                if (d.unit is null) return false;
                string n = (d.unit.unitBlueprint != null ? d.unit.unitBlueprint.name : d.unit.name).ToLowerInvariant();
                foreach (string w in SpiritWords) if (n.Contains(w)) return true;
                return false;
            }

            /// <summary>
            /// Throws a cone of white cubes and damages foes inside a 35 degree cone within range
            /// plus 0.5. Spirits take triple damage and get extra effects.
            /// </summary>
            internal static void Salt(MC_AbilityCtx c)
            {
                float range = Def(c.radius, 4f);
                float amount = Def(c.amount, 25f);
                // The target search reaches 4 units past the damage range and is only used to
                // choose the aim direction.
                DataHandler pick = MC_AnimeKit.Target(c, range + 4f);
                Vector3 dir = MC_AnimeKit.AimDir(c, pick);
                Vector3 mouth = c.Pos + Vector3.up * 0.5f + dir * 0.5f;
                MC_HeroFx.Say(c.data, "SALT SPLASH!", Color.white, 0.9f, 1.6f);
                // The particle count scales with clamped quality. A quality of 0.2 clamps to 0.4
                // and gives 11 cubes; a quality of 1 gives 28.
                int count = Mathf.RoundToInt(28f * Mathf.Clamp(MC_CombatHooks.Quality, 0.4f, 1f));
                float floor = MC_PFx.Ground(mouth).y;
                for (int i = 0; i < count; i++)
                {
                    var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    // Removing the collider keeps the debris out of physics. MC_RockBit moves each
                    // cube using its vel, gravity and ground values.
                    UnityEngine.Object.Destroy(o.GetComponent<Collider>());
                    o.name = "MC_Salt";
                    o.GetComponent<MeshRenderer>().sharedMaterial = MC_ModelKit.Mat(Color.white, true);
                    o.transform.position = mouth;
                    o.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.04f, 0.08f);
                    var rb = o.AddComponent<MC_RockBit>();
                    Vector3 v = Quaternion.AngleAxis(UnityEngine.Random.Range(-30f, 30f), Vector3.up) * dir;
                    // With the default range of 4, forward speed is 7.2 to 11.2, plus 1 to 3
                    // upward.
                    rb.vel = v * range * UnityEngine.Random.Range(1.8f, 2.8f) + Vector3.up * UnityEngine.Random.Range(1f, 3f);
                    rb.spin = UnityEngine.Random.insideUnitSphere * 600f;
                    rb.gravity = 12f;
                    rb.ground = floor;
                    rb.life = 1.0f;
                    UnityEngine.Object.Destroy(o, 1.1f);
                }
                MC_Vfx.Burst(mouth + dir * range * 0.4f, Color.white, 20, 5f, 0.05f, 0.4f, 0.8f, 0.4f);
                MC_FxPlus.Glow(mouth, Color.white, 0.9f, 0.15f, true);
                foreach (DataHandler foe in MC_AnimeKit.Foes(c, c.Pos, range + 0.5f))
                {
                    Vector3 to = Flat(foe.mainRig.position - c.Pos);
                    // The angle uses the flattened offset, so height differences do not push a foe
                    // out of the cone.
                    if (Vector3.Angle(dir, to) > 35f) continue;
                    bool esp = IsSpirit(foe);
                    // Damage is 25 by default, or 75 against a spirit.
                    MC_AnimeKit.Hurt(c, foe, esp ? amount * 3f : amount, to * 9f, 2f);
                    MC_Vfx.Burst(foe.mainRig.position, Color.white, 12, 3f, 0.06f, 0.4f, 0.5f, 0.2f);
                    if (esp)
                    {
                        MC_FxRework.Smoke(foe.mainRig.position, new Color(1f, 1f, 1f, 0.7f), 1f, 1.2f, 30f);
                        MC_FxPlus.Glow(foe.mainRig.position, Color.white, 2.2f, 0.3f, true);
                        MC_FxRework.Go(MC_FxPlus.TintBody(foe.unit, Color.white, 0.6f, 0.6f, 0f, 0.4f));
                    }
                }
            }

            /// <summary>
            /// Collects up to count dead units within range that have not been absorbed before,
            /// then sends one healing wisp per corpse, 0.18 seconds apart.
            /// </summary>
            internal static IEnumerator Absorb(MC_AbilityCtx c)
            {
                Color col = MC_AnimeKit.Col(c, new Color(0.55f, 1.0f, 0.7f));
                float range = Def(c.radius, 12f);
                float heal = Def(c.amount, 60f);
                // The count defaults to 5 and is clamped to between 1 and 30.
                int max = Mathf.Clamp(DefI(c.count, 5), 1, 30);
                var list = new List<DataHandler>();
                foreach (var u in MC_SceneCache.Units())
                {
                    if (list.Count >= max) break;
                    if (u is null || u.data is null || !u.data.Dead || u.data.mainRig is null || absorbed.Contains(u.data)) continue;
                    if ((u.data.mainRig.position - c.Pos).magnitude > range) continue;
                    // The corpse is marked here, before its wisp arrives. It stays claimed even if
                    // the caster dies and the wisp never heals.
                    absorbed.Add(u.data);
                    list.Add(u.data);
                }
                if (list.Count == 0)
                {
                    MC_FxRework.Ring(c.Feet + Vector3.up * 0.1f, Vector3.up, col, 0.3f, range, 0.6f);
                    yield break;
                }
                // The outline covers the whole wisp stream. For 5 corpses it lasts 0.6 + 0.9 + 0.6
                // = 2.1 seconds.
                R.StartCoroutine(Outline(c.data.mainRig.transform, col, 0.6f + list.Count * 0.18f + 0.6f, 1f, false, c.data));
                MC_SeriesLook.InkPuddle(c.Feet, 2f, 1.5f);
                foreach (DataHandler d in list)
                {
                    // If the caster dies, no further wisps are launched, though earlier ones keep
                    // running.
                    if (!MC_PFx.Alive(c.data)) break;
                    R.StartCoroutine(Wisp(c, d.mainRig.position, col, heal, d.GetInstanceID()));
                    yield return new WaitForSeconds(0.18f);
                }
            }

            /// <summary>
            /// Flies an orb from a corpse up and over to the caster, then heals the caster, adds a
            /// permanent per-corpse buff and grows the caster by 5 percent.
            /// </summary>
            static IEnumerator Wisp(MC_AbilityCtx c, Vector3 from, Color col, float heal, int id)
            {
                var w = MC_Vfx.Orb(col, 0.3f, true);
                UnityEngine.Object.Destroy(w, 3f);
                MC_FxPlus.Glow(from, col, 1.4f, 0.4f, false);
                Vector3 rise = from + Vector3.up * 1.8f;
                float t0 = Time.time;
                while (w != null && Time.time < t0 + 0.7f && MC_PFx.Alive(c.data))
                {
                    float t = (Time.time - t0) / 0.7f;
                    // The destination is recomputed every frame, so the wisp follows a moving
                    // caster.
                    Vector3 to = c.Pos + Vector3.up * 0.4f;
                    Vector3 up = Vector3.Lerp(from, rise, t);
                    Vector3 over = Vector3.Lerp(rise, to, t);
                    // Lerping two lerps gives a curve from the corpse through the raised point to
                    // the caster. The cross product gives a sideways axis, and along it one full
                    // sine cycle sways the orb up to 0.6 units each way.
                    w.transform.position = Vector3.Lerp(up, over, t) + Vector3.Cross(Vector3.up, (to - from).normalized) * Mathf.Sin(t * Mathf.PI * 2f) * 0.6f;
                    yield return null;
                }
                if (w != null) UnityEngine.Object.Destroy(w);
                if (!MC_PFx.Alive(c.data)) yield break;
                MC_FxPlus.Glow(c.Pos, col, 2.2f, 0.25f, true);
                MC_FxRework.Ring(c.Pos, Vector3.up, col, 0.2f, 1.4f, 0.3f);
                MC_PFx.Heal(c.data, heal);
                // The key includes the corpse id, so each absorbed corpse adds its own buff entry
                // instead of refreshing a shared one.
                MC_TimedBuff.For(c.data)?.Set("mc_spirit_" + id, 1.02f, 0.05f, 0f, 9999f);
                if (c.unit != null)
                {
                    MC_ScaleSync.Ensure(c.unit);
                    var t = c.unit.transform;
                    // Each absorb multiplies scale by 1.05, and each axis is capped at 3.
                    t.localScale = Vector3.Min(t.localScale * 1.05f, Vector3.one * 3f);
                }
            }

            /// <summary>
            /// Traps one target under a dome for the duration, stunning it and dealing damage every
            /// 0.25 seconds. The broken flag ends the dome when the loop finishes.
            /// </summary>
            internal static IEnumerator SpiritWorld(MC_AbilityCtx c)
            {
                DataHandler foe = MC_AnimeKit.Target(c, Def(c.radius, 12f));
                if (foe is null) yield break;
                Color col = MC_AnimeKit.Col(c, new Color(0.35f, 0.1f, 0.45f));
                float duration = Def(c.duration, 3f);
                // dps is multiplied by Boost(c) here, unlike the other damage values in these
                // abilities.
                float dps = Def(c.amount, 30f) * Boost(c);
                Vector3 center = MC_PFx.Ground(foe.mainRig.position);

                MC_Vfx.Lightning(c.Pos + Vector3.up * 0.5f, foe.mainRig.position, col, 0.05f, 0.3f, 10, 0.5f);
                bool broken = false;
                R.StartCoroutine(MC_Vfx.Dome(center, 2.4f, duration, new Color(col.r * 0.5f, col.g * 0.3f, col.b * 0.6f, 0.55f), () => broken));
                MC_SeriesLook.InkPuddle(center, 3f, duration);
                MC_SeriesLook.GreyOut(foe, duration);
                R.StartCoroutine(Outline(foe.mainRig.transform, col, duration, 0.9f, false, foe, null));
                MC_FxRework.Ring(center + Vector3.up * 0.1f, Vector3.up, col, 3.5f, 0.5f, 0.4f);

                float end = Time.time + duration;
                while (MC_PFx.Alive(foe) && Time.time < end)
                {
                    // A 0.4 second stun refreshed every 0.25 seconds overlaps, so the target stays
                    // stunned with no gaps.
                    Stun(foe, 0.4f);
                    // A quarter of dps per quarter-second tick deals dps per second. The default
                    // 30 over 3 seconds gives about 12 ticks, roughly 90 damage before Boost.
                    MC_AnimeKit.Hurt(c, foe, dps * 0.25f, Vector3.zero, 0f);
                    if (UnityEngine.Random.value < 0.5f) MC_Vfx.Lightning(foe.mainRig.position, foe.mainRig.position + UnityEngine.Random.onUnitSphere * 1.6f, col, 0.04f, 0.2f, 6, 0.4f);
                    yield return new WaitForSeconds(0.25f);
                }
                broken = true;
                if (MC_PFx.Alive(foe))
                {
                    MC_FxPlus.Glow(foe.mainRig.position, Color.white, 2.5f, 0.2f, true);
                    MC_FxRework.Ring(foe.mainRig.position, Vector3.up, Color.white, 0.4f, 3f, 0.3f);
                }
            }
            /// <summary>
            /// Targets the foe with the highest max health in range, stuns it, plays three speech
            /// pulses, then converts it if its max health is at most amount (300 by default) or
            /// stuns and dizzies it otherwise.
            /// </summary>
            internal static IEnumerator TalkDown(MC_AbilityCtx c)
            {
                DataHandler foe = null;
                foreach (DataHandler d in MC_AnimeKit.Foes(c, c.Pos, Def(c.radius, 12f)))
                    if (foe is null || d.maxHealth > foe.maxHealth) foe = d;
                if (foe is null) yield break;
                Color col = MC_AnimeKit.Col(c, new Color(0.95f, 0.85f, 0.4f));
                float secs = Def(c.duration, 4f);
                float joinAt = Def(c.amount, 300f);
                MC_HeroFx.Say(c.data, "NOW LISTEN HERE...", col, 0.9f, 1.6f);
                Stun(foe, 1.2f);
                // The gap between pulses comes from Charge and is never shorter than 0.12 seconds.
                float gap = Mathf.Max(0.12f, MC_AnimeKit.Charge(c, 0.3f));
                for (int i = 0; i < 3 && MC_PFx.Alive(foe) && MC_PFx.Alive(c.data); i++)
                {
                    MC_SeriesLook.SpeechMark(c.data, col, 2.5f);
                    Vector3 a = c.data.head != null ? c.data.head.position : c.Pos + Vector3.up * 0.6f;
                    Vector3 b = foe.mainRig.position + Vector3.up * 0.6f;
                    Vector3 dir = (b - a).normalized;
                    for (int j = 1; j <= 3; j++)
                        MC_FxRework.Ring(Vector3.Lerp(a, b, j / 3.5f), dir, new Color(col.r, col.g, col.b, 0.7f), 0.2f, 0.7f + j * 0.15f, 0.35f);
                    yield return new WaitForSeconds(gap);
                }
                if (!MC_PFx.Alive(foe) || foe.unit is null) yield break;
                if (foe.maxHealth <= joinAt)
                {
                    MC_TeamSwitch.Switch(foe.unit, c.Team);
                    MC_FxPlus.Pillar(MC_PFx.Ground(foe.mainRig.position), col, 0.9f, 6f, 0.8f);
                    MC_FxPlus.Glow(foe.mainRig.position, col, 2.4f, 0.4f, true);
                    MC_FloatText.Show(foe.mainRig.transform, "CONVINCED", col);
                }
                else
                {
                    Stun(foe, secs);
                    R.StartCoroutine(Dizzy(foe, secs, col));
                }
                // Both outcomes mark the foe for secs.
                MC_StatusRunner.Mark(foe, secs, col);
            }
            /// <summary>
            /// Keeps three glow pieces orbiting above the unit's head until secs pass or the unit
            /// dies, then destroys them.
            /// </summary>
            static IEnumerator Dizzy(DataHandler d, float secs, Color col)
            {
                var stars = new List<MC_FxAnim>();
                Vector3 hp = d.head != null ? d.head.position : d.mainRig.position;
                for (int i = 0; i < 3; i++) stars.Add(MC_FxPlus.GlowPiece(hp, col, 0.35f, secs, true));
                float end = Time.time + secs;
                while (Time.time < end && MC_PFx.Alive(d))
                {
                    // Without a head, the loop uses a point 0.7 above mainRig, while the initial
                    // spawn used mainRig itself.
                    hp = d.head != null ? d.head.position : d.mainRig.position + Vector3.up * 0.7f;
                    for (int i = 0; i < stars.Count; i++)
                        if (stars[i] != null)
                            stars[i].transform.position = hp + Vector3.up * 0.4f + Quaternion.AngleAxis(Time.time * 240f + i * 120f, Vector3.up) * Vector3.forward * 0.35f;
                    yield return null;
                }
                foreach (var s in stars) if (s != null) UnityEngine.Object.Destroy(s.gameObject);
            }
            /// <summary>
            /// Turns the caster into a steam aura for the duration. Every 0.25 seconds it damages
            /// foes within range of the caster's current position and pushes closer foes harder.
            /// </summary>
            internal static IEnumerator Steam(MC_AbilityCtx c)
            {
                DataHandler me = c.data;
                Color heat = MC_AnimeKit.Col(c, new Color(1f, 0.45f, 0.25f));
                float dps = Def(c.amount, 30f);
                float range = Def(c.radius, 6f);
                float duration = Def(c.duration, 4f);
                // The fixed steam and smoke effects stay where the cast started, but damage
                // follows the caster as it moves.
                Vector3 center = c.Feet;
                MC_FormLook.Begin(me, c.bp, MC_FormLook.Simple(heat, false, 0.9f), duration);
                MC_StayUpright.For(me, duration);
                MC_FxPlus.Shockwave(center, 0.5f, range * 1.2f, SteamCol, 0.6f);
                MC_FxPlus.Glow(c.Pos, heat, range * 0.8f, 0.4f, false);
                MC_FxRework.Steam(center, range * 0.5f, duration);
                MC_FxRework.Smoke(c.Pos + Vector3.up * 3f, new Color(1f, 1f, 1f, 0.45f), duration, range * 0.6f, 30f);
                MC_FxPlus.Puffs(me.mainRig.transform, SteamCol, duration, 16f, 1.4f, 2.5f);
                MC_CamShake.Shake(0.15f, 0.4f);
                float end = Time.time + duration;
                while (Time.time < end && MC_PFx.Alive(me))
                {
                    Vector3 at = me.mainRig.position;
                    for (int i = 0; i < 2; i++)
                        MC_Vfx.Burst(MC_PFx.Ground(at + Flat(UnityEngine.Random.insideUnitSphere) * range * 0.5f) + Vector3.up * 0.3f, SteamCol, 14, 6f, 0.7f, 0.8f, -0.6f, 0.3f);
                    foreach (DataHandler foe in MC_AnimeKit.Foes(c, at, range))
                    {
                        // prox is 1 at the caster and 0 at the edge. With range 6, a foe 3 units
                        // away gets prox 0.5, so the push multiplier is 3 + 4.5 = 7.5.
                        float prox = 1f - Mathf.Clamp01((foe.mainRig.position - at).magnitude / range);
                        MC_AnimeKit.Hurt(c, foe, dps * 0.25f, Flat(foe.mainRig.position - at) * (3f + 9f * prox), 1f);
                        MC_FxRework.Go(MC_FxPlus.TintBody(foe.unit, heat, 0.3f, 0.25f, 0f, 0.4f));
                    }
                    yield return new WaitForSeconds(0.25f);
                }
                if (MC_PFx.Alive(me)) MC_FxPlus.Shockwave(MC_PFx.Ground(me.mainRig.position), 0.5f, range, SteamCol, 0.5f);
            }
        }
    }
}
