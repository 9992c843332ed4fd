/*
 * A floating spirit companion lives on a unit as a component. Summon creates or refreshes it on
 * the caster, and Start builds its sphere body, tail pieces, halo and light. Update then drives it
 * every frame until the owner dies, its 300-second lifetime ends, or play leaves battle with no
 * try mode active. While free it orbits the owner, and every gap seconds TryPossess picks the
 * nearest eligible foe and starts the Dive coroutine. Dive sets flying so Update stops moving the
 * body; on arrival it records the host and its team, switches the host to the owner's team and
 * hides the body, which Update then keeps over the host until Release is called when the host dies
 * or hostUntil passes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using Landfall.TABS;
using GarneNo.UnitCreator;

namespace GarneNo
{
    public static partial class MC_Redo
    {
        #region mobs

        private static partial class Mob
        {
            /// <summary>
            /// Shared tint for the body, tail, halo, light and every possession effect.
            /// </summary>
            readonly static Color Green = new Color(0.45f, 1f, 0.55f);
            readonly static string[] SpiritWords = { "ghost", "spirit", "skelet", "undead", "curse", "phantom", "wraith",
                "spectre", "specter", "zombie", "demon", "vampire", "mummy" };

            // a small spirit orbits the caster, dives into the nearest foe and turns it
            // for a few seconds, then lets go when the time runs out. very large units are left alone
            internal sealed partial class DimpleSpirit : MonoBehaviour
            {
                /// <summary>
                /// owner is the caster whose team possessed units join and whose rig the spirit
                /// circles; until is the absolute Time.time at which Update destroys the component.
                /// </summary>
                internal DataHandler owner;
                internal float until;
                /// <summary>
                /// Absolute time of the next possession attempt; Update pushes it forward by gap
                /// before each TryPossess, so a search that finds nobody still waits a full gap
                /// before the next one.
                /// </summary>
                float nextPossess;

                /// <summary>
                /// An existing DimpleSpirit on the unit is reused, so a repeat cast only refreshes
                /// settings and timers instead of adding a second spirit. Start runs later, before
                /// the component's first Update, so owner is already set when Start places the
                /// body.
                /// </summary>
                internal static void Summon(MC_AbilityCtx c)
                {
                    DimpleSpirit d = c.data.unit.GetComponent<DimpleSpirit>() ?? c.data.unit.gameObject.AddComponent<DimpleSpirit>();
                    d.owner = c.data;
                    // Radius falls back to 12, possession length to 4 seconds and the retry gap to
                    // a count of 10, never below 2 seconds; a count of 1 still gives a 2-second
                    // gap.
                    d.range = Def(c.radius, 12f);
                    d.possess = Def(c.duration, 4f);
                    d.gap = Mathf.Max(2f, DefI(c.count, 10));
                    // The spirit lasts 300 seconds and makes its first possession attempt 2.5
                    // seconds after the cast.
                    d.until = Time.time + 300f;
                    d.nextPossess = Time.time + 2.5f;
                    MC_FxPlus.Glow(c.Pos + Vector3.up * 1.6f, Green, 1.6f, 0.4f, true);
                    MC_FxRework.Poof(c.Pos + Vector3.up * 1.6f, 0.6f);
                }

                GameObject body;
                /// <summary>
                /// host is the unit currently possessed, hostTeam the team it had before the
                /// switch, hostUntil when the possession ends; flying is true only while Dive moves
                /// the body.
                /// </summary>
                DataHandler host;
                Team hostTeam;
                float hostUntil;
                bool flying;

                void Start()
                {
                    // a sphere body, white eyes with dark pupils, a small bow and a tail that follows
                    body = new GameObject("MC_Dimple");
                    Part(body.transform, PrimitiveType.Sphere, Green, Vector3.zero, new Vector3(0.5f, 0.58f, 0.45f), true);
                    Part(body.transform, PrimitiveType.Sphere, Color.white, new Vector3(-0.1f, 0.08f, 0.2f), Vector3.one * 0.11f, false);
                    Part(body.transform, PrimitiveType.Sphere, Color.white, new Vector3(0.1f, 0.08f, 0.2f), Vector3.one * 0.11f, false);
                    Part(body.transform, PrimitiveType.Sphere, Color.black, new Vector3(-0.1f, 0.08f, 0.25f), Vector3.one * 0.05f, false);
                    Part(body.transform, PrimitiveType.Sphere, Color.black, new Vector3(0.1f, 0.08f, 0.25f), Vector3.one * 0.05f, false);
                    Part(body.transform, PrimitiveType.Sphere, new Color(0.95f, 0.2f, 0.25f),
                        new Vector3(0.17f, -0.05f, 0.17f), Vector3.one * 0.05f, true);   // the red bow
                    // body has no parent, so each tail piece sits at the scene root and gets no
                    // motion from the body's transform; Tail moves them every frame instead.
                    // Segment scale shrinks by 0.08 per index: 0.32, 0.24, 0.16 and so on.
                    for (int i = 0; i < tail.Length; i++)
                    {
                        GameObject o = new GameObject("tail");
                        o.transform.SetParent(body.transform.parent, false);
                        Part(o.transform, PrimitiveType.Sphere, Green, Vector3.zero, Vector3.one * (0.32f - i * 0.08f), true);
                        tail[i] = o.transform;
                    }
                    // The halo lasts 300 seconds, matching the spirit's lifetime, and follows the
                    // body with a slight pulse.
                    MC_FxAnim halo = MC_FxPlus.GlowPiece(body.transform.position,
                        new Color(Green.r, Green.g, Green.b, 0.35f), 1.4f, 300f, false);
                    halo.follow = body.transform; halo.pulse = 0.15f; halo.pulseSpeed = 3f;
                    Light l = body.AddComponent<Light>();
                    l.color = Green; l.range = 3f; l.intensity = 1.4f;
                    l.shadows = LightShadows.None;   // no per-frame shadow maps
                    if (owner != null && owner.mainRig != null) body.transform.position = owner.mainRig.position + Vector3.up * 1.6f;
                    // Filling the history with the starting position keeps the tail from
                    // stretching back toward the world origin on the first frames.
                    for (int i = 0; i < trail.Length; i++) trail[i] = body.transform.position;
                }

                void Update()
                {
                    if (!MC_PFx.Alive(owner) || Time.time > until || (!MC_Battle.InBattleNow() && !MC_Feel.TryActive))
                    { Destroy(this); return; }
                    // While flying, Dive owns the body position and the tail, so Update leaves
                    // both alone.
                    if (body == null || flying) return;
                    Camera cam = MC_CombatHud.Cam();
                    if (host != null)
                    {
                        // Release is reached when the host dies or the possession time is up;
                        // until then the hidden body rides 1.3 units above the host's main rig.
                        if (!MC_PFx.Alive(host) || Time.time > hostUntil) Release();
                        else body.transform.position = host.mainRig.position + Vector3.up * 1.3f;
                    }
                    else
                    {
                        // The orbit point circles the owner at radius 1.1 and 70 degrees per
                        // second, 1.5 units up and bobbing by 0.2 on a sine of time times 3.
                        Vector3 orbit = owner.mainRig.position
                                        + Quaternion.AngleAxis(Time.time * 70f, Vector3.up) * Vector3.forward * 1.1f
                                        + Vector3.up * (1.5f + Mathf.Sin(Time.time * 3f) * 0.2f);
                        // Each frame the body covers 8% of the remaining distance, so it trails
                        // the orbit point smoothly; a gap of 1 unit shrinks to 0.92 after one
                        // frame.
                        body.transform.position = Vector3.Lerp(body.transform.position, orbit, 0.08f);
                        if (Time.time >= nextPossess) { nextPossess = Time.time + gap; TryPossess(); }
                    }
                    if (cam != null)   // face the camera with a slight sway
                        body.transform.rotation = Quaternion.LookRotation(Flat(cam.transform.position - body.transform.position), Vector3.up)
                                                  * Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 2f) * 10f);
                    Tail();
                }

                // the tail lags the body through a position history, thickest at the first segment
                void Tail()
                {
                    // Shifting the history one slot per frame makes trail[k] the body position k
                    // frames ago; segment i reads trail[3 + 3i], so segments lag by 3, 6, 9 frames
                    // and trail must hold more than 3 times tail.Length entries.
                    for (int i = trail.Length - 1; i > 0; i--) trail[i] = trail[i - 1];
                    trail[0] = body.transform.position;
                    for (int i = 0; i < tail.Length; i++)
                        if (tail[i] != null)
                        {
                            tail[i].position = trail[3 + i * 3] + Vector3.down * (0.12f + i * 0.08f);
                            // Segments hide along with the body while it is possessing a unit.
                            tail[i].gameObject.SetActive(body.activeSelf);
                        }
                }

                void TryPossess()
                {
                    // Distance is measured from the owner, not the spirit, and starts at range, so
                    // only a foe strictly inside range can win; units on the owner's team, without
                    // a unit, or above 3000 max health are skipped, and if none qualifies nothing
                    // happens until the next gap.
                    DataHandler best = null; float bestD = range;
                    foreach (DataHandler d in MC_PFx.Units())
                    {
                        if (!MC_PFx.Alive(d) || d.team == owner.team || d.unit == null || d.maxHealth > 3000) continue;
                        float dist = (d.mainRig.position - owner.mainRig.position).magnitude;
                        if (dist < bestD) { bestD = dist; best = d; }
                    }
                    if (best != null) StartCoroutine(Dive(best));
                }

                IEnumerator Dive(DataHandler d)
                {
                    flying = true;
                    Vector3 from = body.transform.position;
                    MC_Vfx.Trail(body.transform, Green, 0.25f, 0.3f, 0.8f);
                    float t0 = Time.time;
                    while (Time.time < t0 + 0.35f && MC_PFx.Alive(d) && body != null)
                    {
                        // f runs from 0 to 1 over 0.35 seconds; squaring it starts the dive slowly
                        // and speeds it up, while the sine term lifts the path by up to 1.2 units
                        // at the midpoint.
                        float f = (Time.time - t0) / 0.35f;
                        body.transform.position = Vector3.Lerp(from, d.mainRig.position, f * f)
                                                  + Vector3.up * Mathf.Sin(f * Mathf.PI) * 1.2f;
                        Tail();
                        yield return null;
                    }
                    // flying is cleared before the checks, so if the target died or the owner is
                    // gone the spirit simply drifts back to its orbit on the next Update.
                    flying = false;
                    if (!MC_PFx.Alive(d) || body == null || !MC_PFx.Alive(owner)) yield break;
                    // The original team is kept in hostTeam before the switch, and the tint, eye
                    // and outline effects all last possess seconds to match hostUntil.
                    host = d; hostTeam = d.team; hostUntil = Time.time + possess;
                    MC_TeamSwitch.Switch(d.unit, owner.team);
                    MC_Vfx.GlowEyes(d.unit, Green, possess);
                    MC_FxRework.Go(MC_FxPlus.TintBody(d.unit, Green, possess, 0.35f, 3f, 0.4f));
                    // The outline's stop condition turns true as soon as host is no longer this
                    // unit, ending the rim light early on release.
                    MC_Redo.R.StartCoroutine(MC_Redo.Mob.Outline(d.mainRig.transform, Green, possess, 0.9f,
                        false, d, null, () => host != d));   // green rim light pulses the whole body
                    MC_FxPlus.Glow(d.mainRig.position, Green, 2.4f, 0.3f, true);
                    MC_FxRework.Ring(d.mainRig.position, Vector3.up, Green, 0.2f, 1.6f, 0.4f);
                    body.SetActive(false);
                }
            }
        }

        #endregion

    }
}
